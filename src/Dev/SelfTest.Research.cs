/*
 * Runs an in-game research pass that only logs and screenshots, asserting nothing. It first writes
 * size and shape data for named prefabs, creatures and objects, lists prefab and item names that
 * match keywords, and reports which Harmony owners patch a set of game methods. Then it stages a
 * live session: three adult dragons are spawned, inspected at rest, lifted and held in the air,
 * and landed, the player is put in the intro pose, a saddle is switched on, a frost dragon is
 * killed, and a young dragon is watched for growth. Stage(0) must finish before _stage is read,
 * and every later position is an offset from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElderDragons.Dev
{
    // Automated in-game verification.
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine; each yield return of StartCoroutine waits until the nested
        /// coroutine completes before the next step runs.
        /// </summary>
        private IEnumerator Scenario_RESEARCH()
        {
            Player p = Player.m_localPlayer;
            // Dragon_Fire_3 is added to the elder list because it is the prefab spawned later as
            // the young dragon.
            foreach (string prefab in Elders.Concat(new[] { "Dragon_Fire_3" })) DumpPrefab(prefab);
            foreach (string creature in new[] { "Troll", "Lox", "Boar", "Wolf", "Deer", "Greydwarf", "Greydwarf_Elite", "Fenring", "Serpent", "Seeker", "SeekerBrute", "Gjall", "Hen", "Neck", "Asksvin", "Morgen", "GoblinBrute", "Goblin", "Abomination", "Draugr", "Skeleton", "Bjorn", "Unbjorn", "Player" })
                DumpCreatureSize(creature);
            foreach (string obj in new[] { "Cart", "FirTree_log", "Beech_log", "Wood", "Stone", "raft", "Karve", "Wolfborn_Totem", "guard_stone", "TrophyDragonQueen" })
                DumpObject(obj);
            // Null prefab slots are skipped, and the names are sorted so the keyword lists below
            // print alphabetically.
            List<string> names = ZNetScene.instance.m_prefabs.Where(x => x != null).Select(x => x.name).OrderBy(x => x).ToList();
            string[] keys = new[] { "shield", "odin", "spawn", "tame", "dragon", "moder", "roar", "shout", "revive", "heal", "wake", "aura", "glow", "puff", "smoke", "staff", "ward", "fader", "bonemass", "yagluth", "awake", "eikthyr", "lightning", "frost", "teleport", "portal", "summon", "rune" };
            // Matching is a case-insensitive substring test, so "Dragon_Fire_4" matches the key
            // "dragon". A name that hits several keys still prints once, because the filter runs
            // over names, not keys.
            Note("FX " + string.Join(" ", names.Where(n => keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))));
            // Unlike the FX list, these tests are case-sensitive.
            Note("JJ " + string.Join(" ", names.Where(n => n.EndsWith("_jj") || n.Contains("Ygg") || n.Contains("Dragon") || n.Contains("Cultist"))));
            Note("ITEMS trophies " + string.Join(" ", ObjectDB.instance.m_items.Where(i => i != null).Where(i => i.name.StartsWith("Trophy")).Select(i => i.name)));
            // Each entry prints as prefab name "=" shared item name. It reads the ItemDrop
            // component without a null check.
            Note("ITEMS knives " + string.Join(" ", ObjectDB.instance.m_items.Where(i => i != null).Where(i => i.name.IndexOf("knife", StringComparison.OrdinalIgnoreCase) >= 0).Select(i => i.name + "=" + i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)));
            // Each tuple pairs a type with a method name to look up by reflection.
            foreach ((Type t, string m) in new[] { (typeof(Player), "StopDoodadControl"), (typeof(Character), "CheckDeath"), (typeof(Character), "RPC_Damage"), (typeof(Character), "ApplyDamage"), (typeof(Character), "OnDeath"), (typeof(MonsterAI), "UpdateAI"), (typeof(Tameable), "GetHoverText"), (typeof(Character), "GetHoverName"), (typeof(Player), "SetControls"), (typeof(Sadle), "ApplyControlls"), (typeof(Tameable), "Interact"), (typeof(Character), "GetMaxHealth"), (typeof(Growup), "GrowUpdate") })
            {
                // A method that cannot be found gives null here and is reported as "none", the
                // same as an unpatched one.
                MethodBase method = AccessTools.Method(t, m);
                Patches pa = method != null ? Harmony.GetPatchInfo(method) : null;
                if (pa == null) Note("PATCHES " + t.Name + "." + m + ": none");
                else Note("PATCHES " + t.Name + "." + m + ": pre[" + string.Join(",", pa.Prefixes.Select(x => x.owner)) + "] post[" + string.Join(",", pa.Postfixes.Select(x => x.owner)) + "] trans[" + string.Join(",", pa.Transpilers.Select(x => x.owner)) + "]");
            }
            Animator animator = p.GetComponentInChildren<Animator>();
            if (animator != null) Note("PLAYER anim params: " + string.Join(" ", animator.parameters.Select(x => x.name + ":" + x.type)));
            Note("PLAYER zsync characterParentSync " + p.GetComponent<ZSyncTransform>().m_characterParentSync + " syncScale " + p.GetComponent<ZSyncTransform>().m_syncScale + " autopickup range " + p.m_autoPickupRange + " maxInteract " + p.m_maxInteractDistance);

            // Stage(0) sets _stage, so it is copied only after the nested coroutine has finished.
            yield return StartCoroutine(Stage(0));
            Vector3 at = _stage;
            Character fire = SpawnTame("Dragon_Fire_4", at + new Vector3(0, 0, 6), 90, 0, true);
            Character black = SpawnTame("Dragon_BigblackD_4", at + new Vector3(-30, 0, 22), 90, 0, true);
            Character poison = SpawnTame("Dragon_Poison_4", at + new Vector3(28, 0, 22), 90, 0, true);
            // Realtime waits are not affected by Time.timeScale.
            yield return new WaitForSecondsRealtime(4f);
            foreach (Character c in new[] { fire, black, poison })
            {
                // The Unity null check skips both a spawn that returned null and an object that
                // has since been destroyed.
                if (c == null) continue;
                Note($"LIVE {c.name} spawned {c.GetComponent<BaseAI>().GetTimeSinceSpawned().TotalSeconds:0}s ago scale {c.transform.localScale.x:0.000} radius {c.GetRadius():0.00} height {c.GetHeight():0.00} hp {c.GetHealth():0}/{c.GetMaxHealth():0} level {c.GetLevel()} tamed {c.IsTamed()} flying {c.IsFlying()} deathAnim {c.m_deathAnimation}");
                Bounds b = RendererBounds(c.gameObject);
                // Min and max are offsets from the character's pivot, which shows how far the mesh
                // extends below, above and around the transform.
                Note($"LIVE {c.name} bounds size {b.size} min {b.min - c.transform.position} max {b.max - c.transform.position}");
                DumpBones(c, "rest");
                Animator a = c.GetComponentInChildren<Animator>();
                if (a != null) Note($"LIVE {c.name} animator {a.runtimeAnimatorController?.name} cull {a.cullingMode} root motion {a.applyRootMotion} params: " + string.Join(" ", a.parameters.Select(x => x.name + ":" + x.type)));
            }

            if (fire != null)
            {
                Vector3 target = fire.transform.position + Vector3.up * 2.5f;
                // The camera yaw is the dragon's yaw plus 90 degrees, giving the side view named
                // in the shot.
                yield return StartCoroutine(MainShot("r00_fire_rest_side", Look(target, fire.transform.eulerAngles.y + 90f, 16f, 2f)));
            }
            if (black != null)
                yield return StartCoroutine(MainShot("r01_black_rest_side", Look(black.transform.position + Vector3.up * 5f, black.transform.eulerAngles.y + 90f, 34f, 4f)));

            // Launch all three, then hold them aloft.
            foreach (Character c in new[] { fire, black, poison })
                if (c != null) { c.m_flying = true; c.TakeOff(); }
            // For six real seconds, every frame stops the AI from moving and sets the flying flag
            // again, so each dragon stays aloft in place until the air readings are taken.
            float hold = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < hold)
            {
                foreach (Character c in new[] { fire, black, poison })
                    if (c != null) { c.GetComponent<MonsterAI>().StopMoving(); c.m_flying = true; }
                yield return null;
            }
            foreach (Character c in new[] { fire, black, poison })
                if (c != null)
                {
                    // Height is the transform's y minus ZoneSystem's ground height at the same
                    // point. A value near 0 means the dragon did not get airborne.
                    Note($"AIR {c.name} flying {c.IsFlying()} y above ground {c.transform.position.y - ZoneSystem.instance.GetGroundHeight(c.transform.position):0.00}");
                    DumpBones(c, "air");
                }
            if (fire != null)
                yield return StartCoroutine(MainShot("r02_fire_air_side", Look(fire.transform.position + Vector3.up * 1.5f, fire.transform.eulerAngles.y + 90f, 16f, 1f)));
            if (fire != null)
                yield return StartCoroutine(MainShot("r03_fire_air_below", Look(fire.transform.position, fire.transform.eulerAngles.y + 150f, 12f, -3f)));

            foreach (Character c in new[] { fire, black, poison })
                if (c != null) c.Land();
            // Gives the landing time to finish before the player is placed near the dragons.
            yield return new WaitForSecondsRealtime(4f);

            // Intro pose
            Stand(p, at + new Vector3(-8, 0, -6));
            yield return new WaitForSecondsRealtime(1f);
            // The "intro" animator bool is set directly, and the note two seconds later shows
            // whether InIntro and InCutscene follow it.
            p.m_zanim.SetBool("intro", true);
            yield return new WaitForSecondsRealtime(2f);
            Note($"intro bool: InIntro {p.InIntro()} InCutscene {p.InCutscene()}");
            yield return StartCoroutine(MainShot("r04_player_intro_pose", Look(p.transform.position + Vector3.up * 1f, p.transform.eulerAngles.y + 90f, 4f, 0.3f)));
            // Clears the bool so the player leaves the pose before the saddle and kill steps.
            p.m_zanim.SetBool("intro", false);
            yield return new WaitForSecondsRealtime(1f);

            // The saddle seat
            if (fire != null)
            {
                // includeInactive is true, so a saddle object that is still disabled is found and
                // its state can be logged before and after SetSaddle.
                Sadle saddle = fire.GetComponentInChildren<Sadle>(true);
                Tameable t = fire.GetComponent<Tameable>();
                // The saddle fields are null-guarded, but the Tameable is assumed present on the
                // fire dragon.
                Note($"SADDLE fire: sadle {saddle?.name ?? "none"} active {saddle != null && saddle.gameObject.activeInHierarchy} attach {(saddle != null && saddle.m_attachPoint != null ? (saddle.m_attachPoint.position - fire.transform.position).ToString() : "-")} range {saddle?.m_maxUseRange} anim {saddle?.m_attachAnimation} haveSaddle {t.HaveSaddle()} saddleItem {t.m_saddleItem?.name}");
                t.SetSaddle(true);
                yield return new WaitForSecondsRealtime(1f);
                Note($"SADDLE fire after SetSaddle: haveSaddle {t.HaveSaddle()} active {saddle != null && saddle.gameObject.activeInHierarchy}");
            }

            // Lethal damage through the real damage path
            Character frost = SpawnTame("Dragon_Frost_4", at + new Vector3(0, 0, -20), 0, 0, true);
            yield return new WaitForSecondsRealtime(3f);
            if (frost != null)
            {
                Vector3 deathAt = frost.transform.position;
                Note($"FROST spawned {frost.GetComponent<BaseAI>().GetTimeSinceSpawned().TotalSeconds:0.0}s ago, killing");
                HitData hit = new HitData { m_point = deathAt, m_dir = Vector3.forward };
                // 1e10 damage is far above any health value, so this single hit through Damage is
                // lethal and runs the normal death handling.
                hit.m_damage.m_damage = 1e10f;
                frost.Damage(hit);
                yield return new WaitForSecondsRealtime(4f);
                // After destruction the Unity null check prints "gone" instead of reading IsDead
                // on a dead object.
                Note($"FROST after kill: valid {frost != null && frost.m_nview != null && frost.m_nview.IsValid()} dead {(frost != null ? frost.IsDead().ToString() : "gone")}");
                // Every ItemDrop in the scene within 12 m of the death point is listed, so nearby
                // drops from other sources can appear too.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (Vector3.Distance(d.transform.position, deathAt) < 12f) Note($"FROST drop {d.name} x{d.m_itemData.m_stack}");
            }

            // A young dragon that should grow
            Character young = SpawnTame("Dragon_Fire_3", at + new Vector3(18, 0, -16), 0, 9100, true);
            Note("YOUNG spawned, waiting for growth");
            // WaitFor gives up after 40 seconds. The condition is met once the young dragon object
            // is gone or it carries a Growup component.
            yield return WaitFor(() => young == null || young.GetComponent<Growup>() != null, 40f);
            yield return new WaitForSecondsRealtime(2f);
            // A grown dragon is any Dragon_Fire_4 within 10 m of the young spawn point. StartsWith
            // also accepts names with a suffix, and playerID prints 0 when the ZDO has no such
            // key.
            foreach (Character c in Character.GetAllCharacters())
                if (c.name.StartsWith("Dragon_Fire_4") && Vector3.Distance(c.transform.position, at + new Vector3(18, 0, -16)) < 10f)
                    Note($"GROWN {c.name} tamed {c.IsTamed()} spawned {c.GetComponent<BaseAI>().GetTimeSinceSpawned().TotalSeconds:0.0}s ago playerID {c.m_nview.GetZDO().GetLong("playerID", 0)}");
        }
    }
}
