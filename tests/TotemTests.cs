/*
 * Covers the Elder Totem build piece: its prefab shape, cost and crafting station, and its refund
 * when removed. It checks how the recipe and station settings rewrite the piece and are applied
 * again on entering a world. It also tests the call itself. A call gathers the user's own matured
 * Elders, whether loaded or only stored as ZDOs, onto rings around the totem. It skips ridden
 * dragons, other players' dragons and young dragons. It is stopped by a cooldown, by finding no
 * Elders, or silently by a ward.
 */
using System.Linq;
using ElderDragons.Gameplay;
using UnityEngine;
using Xunit;

namespace ElderDragons.Tests
{
    public class TotemTests
    {
        /// <summary>
        /// Lists resources as name:amount in their stored order, so comparisons also check the
        /// order.
        /// </summary>
        static string Cost(Piece p) => string.Join(",", p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        static GameObject Place(string prefab, Vector3 offset)
        {
            Vector3 at = Host.Me.transform.position + offset;
            // Placed exactly on the ground, unlike Host.Spawn, which lifts creatures slightly.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        [Fact]
        public void TheTotemIsACrownedPillarInTheHammer()
        {
            Host.Boot();
            var prefab = ZNetScene.instance.GetPrefab("piece_eldertotem");
            var piece = prefab.GetComponent<Piece>();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(prefab, hammer.m_pieces);
            Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
            Assert.Equal("Elder Totem", Lang.L(piece.m_name));
            var crown = prefab.transform.Find("ed_totem_crown");
            Assert.NotNull(crown.Find("head"));
            // The crown is decoration only: it has no colliders or particles anywhere beneath it,
            // and it sits more than 1 unit up.
            Assert.Empty(crown.GetComponentsInChildren<Collider>(true));
            Assert.Empty(crown.GetComponentsInChildren<ParticleSystem>(true));
            Assert.True(crown.localPosition.y > 1f);
            Assert.NotNull(prefab.transform.Find("rune_light").GetComponent<Light>());
            Assert.Equal(1500f, prefab.GetComponent<WearNTear>().m_health);
            Assert.True(piece.m_noInWater);
            Assert.NotNull(prefab.GetComponent<ElderTotem>());
            Assert.NotNull(piece.m_icon);
            Assert.Equal("Stone:20,Crystal:4,DragonTear:2", Cost(piece));
            Assert.All(piece.m_resources, r => Assert.True(r.m_recover));
            Assert.Equal("piece_stonecutter", piece.m_craftingStation.name);

            var placed = Place("piece_eldertotem", new Vector3(0, 0, 6));
            Host.Run(0.2f);
            // Removing a placed piece must refund the full cost, because every resource has
            // m_recover set.
            placed.GetComponent<WearNTear>().Remove();
            Host.Run(0.5f);
            var dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            // Drops are matched by name prefix because instantiated objects carry a clone suffix.
            // Stacks are summed because one cost may drop as several items.
            Assert.Equal(20, dropped.Where(i => i.name.StartsWith("Stone")).Sum(i => i.m_itemData.m_stack));
            Assert.Equal(2, dropped.Where(i => i.name.StartsWith("DragonTear")).Sum(i => i.m_itemData.m_stack));
        }

        [Fact]
        public void RecipeAndStationSettingsRewriteThePiece()
        {
            Host.Boot(world: false);
            var piece = ZNetScene.instance.GetPrefab("piece_eldertotem").GetComponent<Piece>();
            Cfg.TotemRecipe.Value = "Stone:3";
            Assert.Equal("Stone:3", Cost(piece));
            // Entries with a zero amount, three parts or an unknown item are logged and skipped,
            // so only Crystal:2 remains.
            Cfg.TotemRecipe.Value = "Stone:0,Wood:2:1,Nope:4,Crystal:2";
            Assert.Equal("Crystal:2", Cost(piece));
            Assert.Contains("'Stone:0'", Host.Log);
            Assert.Contains("'Wood:2:1'", Host.Log);
            Assert.Contains("unknown item 'Nope'", Host.Log);
            // Text with no valid entry leaves the previous recipe in place.
            Cfg.TotemRecipe.Value = "nothing at all";
            Assert.Equal("Crystal:2", Cost(piece));
            // An empty station clears it; an unknown name is logged and the previous station is
            // kept.
            Cfg.TotemStation.Value = "";
            Assert.Null(piece.m_craftingStation);
            Cfg.TotemStation.Value = "piece_stonecutter";
            Cfg.TotemStation.Value = "no_such_station";
            Assert.Contains("unknown crafting station 'no_such_station'", Host.Log);
            Assert.Equal("piece_stonecutter", piece.m_craftingStation.name);
            Cfg.TotemRecipe.Value = "Stone:3";
            // After the resources are emptied by hand, they are rebuilt from the setting when a
            // world is entered.
            piece.m_resources = new Piece.Requirement[0];
            Program.EnterWorld();
            Assert.Equal("Stone:3", Cost(piece));
        }

        [Fact]
        public void UsingTheTotemCallsTheOwnersElders()
        {
            Host.Boot();
            var me = Host.Me;
            var totem = Place("piece_eldertotem", new Vector3(0, 0, 8));
            Host.Run(0.2f);
            Assert.Contains("[<color=yellow><b>E</b></color>] Call your Elder Dragons", totem.GetComponent<ElderTotem>().GetHoverText());

            var near = Host.SpawnElder("Dragon_Fire_4", new Vector3(200, 0, 0));
            var staying = Host.SpawnElder("Dragon_Frost_4", new Vector3(-200, 0, 50));
            var ridden = Host.SpawnElder("Dragon_Poison_4", new Vector3(0, 0, 3));
            var others = Host.SpawnElder("Dragon_Lightning_4", new Vector3(150, 0, 150));
            // Owned by another player id, so the call must leave it alone.
            others.NView.GetZDO().Set(Keys.Owner, 999L);
            var young = Host.Spawn("Dragon_Fire_4", new Vector3(100, 0, -100), age: 60);
            // A bare ZDO far away with no loaded object; the call must still move its stored
            // position.
            var unloaded = ZDOMan.instance.CreateNewZDO(new Vector3(900, 34, 900), "Dragon_BigblackD_4".GetStableHashCode());
            unloaded.Set(ZDOVars.s_tamed, true);
            unloaded.Set(Keys.Elder, true);
            unloaded.Set(Keys.Owner, me.GetPlayerID());
            unloaded.SetOwner(4242L);                      // a player who has left
            ridden.Tame.SetSaddle(true);
            Host.Run(0.2f);
            Vector3 othersAt = others.transform.position, youngAt = young.transform.position;

            // The player mounts the poison Elder, so it counts as ridden and stays.
            Assert.True(ridden.Tame.m_saddle.Interact(me, false, false));
            Host.Run(0.2f);
            totem.GetComponent<ElderTotem>().Interact(me, false, false);
            // Checked right after Interact with no run in between: the called dragon turns to face
            // the totem at once.
            Assert.True(Quaternion.Angle(near.transform.rotation, Quaternion.LookRotation(Flat(totem.transform.position - near.transform.position))) < 5f);
            Host.Run(0.5f);
            // Three answer: near, staying and the unloaded ZDO. The ridden Elder stays with its
            // rider.
            Assert.Contains("Your Elder Dragons answer: 3 · 1 carries a rider and stays", Host.Messages);
            foreach (var e in new[] { near, staying })
            {
                float d = Vector3.Distance(Flat(e.transform.position), Flat(totem.transform.position));
                // A horizontal distance between 13 and 40 fits the ring radii 14 to 38 seen in
                // RecallSlot's test.
                Assert.True(d > 13f && d < 40f, "ring distance " + d);
                Assert.Equal(me.gameObject, e.AI.GetFollowTarget());
            }
            Assert.True(Vector3.Distance(Flat(unloaded.GetPosition()), Flat(totem.transform.position)) < 40f);
            Assert.True(Vector3.Distance(othersAt, others.transform.position) < 1f);
            Assert.True(Vector3.Distance(youngAt, young.transform.position) < 1f);

            // A second use straight afterwards hits the cooldown message.
            totem.GetComponent<ElderTotem>().Interact(me, false, false);
            Assert.Contains("The totem's call still echoes", Host.Messages);
        }

        [Fact]
        public void TheCallFindsNoneOrIsBlockedByAWard()
        {
            Host.Boot();
            var totem = Place("piece_eldertotem", new Vector3(0, 0, 8)).GetComponent<ElderTotem>();
            Host.Run(0.2f);
            totem.Interact(Host.Me, false, false);
            Host.Run(0.2f);
            Assert.Contains("No Elder Dragon answers your call", Host.Messages);

            // With RecallStaying off, this Elder is not moved by the call.
            Cfg.RecallStaying.Value = false;
            var e = Host.SpawnElder("Dragon_Fire_4", new Vector3(200, 0, 0));
            Host.Run(6f);
            Vector3 at = e.transform.position;
            totem.Interact(Host.Me, false, false);
            Host.Run(0.2f);
            Assert.True(Vector3.Distance(at, e.transform.position) < 1f);
            Cfg.RecallStaying.Value = true;

            // With a ward placed nearby, Interact still reports the use as handled, but it moves
            // nothing and shows no new message.
            Place("guard_stone", new Vector3(5, 0, 5));
            Host.Run(6f);
            at = e.transform.position;
            int shown = Host.Messages.Count;
            Assert.True(totem.Interact(Host.Me, false, false));
            Host.Run(0.5f);
            Assert.True(Vector3.Distance(at, e.transform.position) < 1f);
            Assert.Equal(shown, Host.Messages.Count);
        }

        /// <summary>
        /// Drops the height so that distances and directions are horizontal only.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
