#if TEST
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ElderDragons.Gameplay;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ElderDragons.Dev
{
    // A tour through the whole feature. It spawns real creatures, runs the mod's real code
    // paths and sets the camera for each step, so the screenshots show the real mod.
    public partial class SelfTest : MonoBehaviour
    {
        IEnumerator Scenario_AWAKEN()
        {
            EnsureTestPatches();
            AgeTheWorld(40000);
            yield return StartCoroutine(Stage(0));

            Vector3 s = _stage;
            Player player = Player.m_localPlayer;

            Character young = SpawnTame("Dragon_Fire_4", s + new Vector3(-16, 0, 14), 180, 60);
            Character due = SpawnTame("Dragon_Fire_4", s + new Vector3(12, 0, 14), 180, Elder.NeededSeconds + 30);
            Character frost = SpawnTame("Dragon_Frost_3", s + new Vector3(-2, 0, 30), 180, 600);
            Character wild = SpawnTame("Dragon_Poison_4", s + new Vector3(30, 0, 34), 180, Elder.NeededSeconds + 30, false);

            Elder youngElder = Elder.For(young);
            Elder dueElder = Elder.For(due);
            Elder frostElder = Elder.For(frost);
            Elder wildElder = Elder.For(wild);

            Check(youngElder != null && dueElder != null && frostElder != null, "every tame dragon stage has the Elder component");
            Check(youngElder != null && youngElder.ElderStage && frostElder != null && !frostElder.ElderStage,
                "only stage 4 is the Elder stage");

            float scaleBefore = due != null ? due.transform.localScale.x : 0f;
            float healthBefore = due != null ? due.GetMaxHealth() : 0f;
            Note(string.Format("due: scale {0:0.000} max hp {1:0} lived {2:0} need {3:0}",
                scaleBefore,
                healthBefore,
                dueElder?.LivedSeconds, Elder.NeededSeconds));

            // A stage-4 dragon still too young to reign stays a normal dragon. Hover
            // text says how much longer it needs, so it's no mystery what it is waiting for.
            yield return new WaitForSecondsRealtime(0.5f);
            string youngHover = young.GetComponent<Tameable>().GetHoverText();
            Note("young hover: " + Flat(youngHover));
            Check(youngHover.Contains("%") && (youngHover.Contains("Elder") || youngHover.Contains("elder")),
                "a maturing Elder shows its progress in the hover");
            yield return WaitFor(() => dueElder != null && dueElder.Awakened, 6);
            Check(dueElder != null && dueElder.Awakened, "a stage-4 dragon past its maturing time awakens");

            yield return new WaitForSecondsRealtime(2.5f);
            if (due != null)
            {
                yield return StartCoroutine(MainShot("a01_awakening",
                    Look(due.transform.position + Vector3.up * 3, 200, 22, 4)));
            }

            float scaleDuring = due != null ? due.transform.localScale.x : 0;
            yield return new WaitForSecondsRealtime(8);
            float scaleAfter = due != null ? due.transform.localScale.x : 0;
            Note(string.Format("scale: before {0:0.000} during {1:0.000} after {2:0.000}", scaleBefore, scaleDuring, scaleAfter));
            Check(scaleDuring > scaleBefore + 0.01f && scaleDuring < scaleAfter - 0.01f,
                "it grows over a few seconds, not at once");
            Check(Mathf.Abs(scaleAfter - scaleBefore * Cfg.ElderScale.Value) < 0.01f,
                string.Format("it ends at {0:0.00}× its size", Cfg.ElderScale.Value));
            Check(due != null && Mathf.Abs(due.GetMaxHealth() - healthBefore * Cfg.HealthFactor.Value) < 1f,
                string.Format("max health ×{0} ({1:0})", Cfg.HealthFactor.Value, due?.GetMaxHealth()));
            Check(due != null && due.GetHealth() >= due.GetMaxHealth() - 1f, "it is healed to its new strength");
            Check(dueElder != null && dueElder.OwnerId == player.GetPlayerID(),
                "the player nearby becomes its owner for the totem");

            string dueHover = due.GetComponent<Tameable>().GetHoverText();
            string dueName = due.GetHoverName();
            Note("elder hover: " + Flat(dueHover) + " | name " + dueName);
            Check(dueName == Lang.T("ed_name_fire"), "an unnamed Elder is called Elder Fire Dragon");
            Check(dueHover.Contains(Lang.T("ed_hover_elder")), "its hover says it cannot die");
            Check(dueHover.StartsWith(Lang.T("ed_name_fire")), "the hover's first line names its new kind");
            Check(youngElder != null && !youngElder.Awakened, "a young stage-4 dragon has not awakened");
            Check(frostElder != null && !frostElder.Awakened, "a stage-3 dragon never awakens");
            Check(wildElder == null || !wildElder.Awakened, "a wild (untamed) dragon never awakens");

            // An Elder that awoke a long time ago already has its full size when it loads.
            Elder oldDue = SpawnElder("Dragon_Frost_4", s + new Vector3(-30, 0, 30), 160);
            yield return new WaitForSecondsRealtime(1);
            Check(oldDue != null && Mathf.Abs(oldDue.transform.localScale.x - oldDue.BaseScale.x * Cfg.ElderScale.Value) < 0.01f,
                "an Elder that awoke long ago loads at full size");

            // Damage: the Elder hits harder, a young one exactly as hard as before.
            Character dealer = SpawnTame("Lox", s + new Vector3(0, 0, -6), 0, 0);
            yield return new WaitForSecondsRealtime(0.5f);
            Hit(dealer, 100, due);
            yield return new WaitForSecondsRealtime(0.3f);
            float dealtToElder = s_lastHit.TryGetValue(dealer, out float elderHit) ? elderHit : -1f;
            Hit(dealer, 100, young);
            yield return new WaitForSecondsRealtime(0.3f);
            float dealtToYoung = s_lastHit.TryGetValue(dealer, out float youngHit) ? youngHit : -1f;
            Note(string.Format("hit 100 by elder -> {0:0.0}, by young -> {1:0.0}", dealtToElder, dealtToYoung));
            Check(Mathf.Abs(dealtToElder - 100 * Cfg.DamageFactor.Value) < 0.5f && Mathf.Abs(dealtToYoung - 100) < 0.5f,
                string.Format("an Elder hits ×{0}, a young one ×1", Cfg.DamageFactor.Value));

            Stand(player, s + new Vector3(0, 0, -14));
            yield return StartCoroutine(MainShot("a02_young_and_elder",
                Look(s + new Vector3(-2, 3, 14), 180, 34, 6)));

            // Turn to watch the Elder, so the pair read as a pair.
            player.SetLookDir((due.transform.position - player.transform.position).normalized);
            player.UpdateEyeRotation();
            Stand(player, due.transform.position + new Vector3(0, 0, -9));
            yield return new WaitForSecondsRealtime(1);
            yield return StartCoroutine(Shot("a03_elder_hover"));
        }

        // The grab claws: a mounted Elder lifts a troll, a boar, wood, a cart and a log in
        // turn, carries each one and sets it down.
        IEnumerator Scenario_CLAWS()
        {
            AgeTheWorld(40000);
            yield return StartCoroutine(Stage(4));
            Vector3 s = _stage;
            Player player = Player.m_localPlayer;

            // A real Elder, past the awakening the feature needs.
            Elder e = SpawnElder("Dragon_Fire_4", s + new Vector3(0, 0, -10), 0);
            Character ec = e.Character;
            yield return new WaitForSecondsRealtime(1);
            e.Tame.m_nview.InvokeRPC("AddSaddle");
            yield return new WaitForSecondsRealtime(1);

            // Mount first.
            yield return StartCoroutine(Mount(player, e));
            Check(player.IsRiding() && Patches.RiddenElder(player) == e, "the rider sits on the Elder");
            Check(e.CanGrab, "an awakened Elder can grab");
            Check(Elder.SeatedElsewhere(player), "the rider's seat shows in his ZDO for other clients");

            Character troll = SpawnTame("Troll", s + new Vector3(0, 0, 14), 0, 0);
            Character boar = SpawnTame("Boar", s + new Vector3(16, 0, 14), 0, 0);
            List<GameObject> scrap = new List<GameObject>();
            for (int i = 0; i < 4; i++)
            {
                scrap.Add(Drop("Wood", s + new Vector3(-16 + i * 0.4f, 0.3f, 14 + (i % 2) * 0.4f), 10));
            }
            GameObject cart = Place("Cart", s + new Vector3(-30, 0, 14));
            GameObject log = Place("FirTree_log", s + new Vector3(30, 0.5f, 14));
            if (troll != null) { troll.GetComponent<MonsterAI>().m_alertRange = 0; troll.GetComponent<MonsterAI>().SetHuntPlayer(false); }
            yield return new WaitForSecondsRealtime(2);

            // Out of reach: every target here stands too far off.
            Elder.Candidate none = e.FindTarget();
            Check(none.Kind == Elder.Hold.None, "nothing in reach while the targets stand far off");

            // Each of the five, grabbed, carried and set down.
            yield return StartCoroutine(GrabCarryDrop(e, troll != null ? troll.gameObject : null, Elder.Hold.Creature, "troll", 10));
            Character hauled = troll;
            if (hauled != null && Alive(hauled)) { Note(string.Format("troll health after the drop {0:0}/{1:0}", hauled.GetHealth(), hauled.GetMaxHealth())); }
            yield return StartCoroutine(GrabCarryDrop(e, boar != null ? boar.gameObject : null, Elder.Hold.Creature, "boar", 8));
            yield return StartCoroutine(GrabCarryDrop(e, scrap.FirstOrDefault(x => x != null), Elder.Hold.Item, "wood", 8, scrap));
            yield return StartCoroutine(GrabCarryDrop(e, cart, Elder.Hold.Cart, "cart", 8));
            yield return StartCoroutine(GrabCarryDrop(e, log, Elder.Hold.Log, "log", 8));

            Note("landing: boar " + (boar != null ? (Alive(boar) ? "alive" : "dead") : "gone")
                 + ", cart " + (cart != null ? "there" : "gone"));

            // Fly up with a load and land with it: the load must come back down, and not be
            // pushed into the ground.
            GameObject landOn = cart != null ? cart : boar != null ? boar.gameObject : null;
            if (landOn == null)
            {
                yield break;
            }
            yield return StartCoroutine(AimClaws(e, landOn));
            e.ToggleGrab();
            yield return WaitFor(() => e.Carrying, 3);
            Vector3 air = ec.transform.position + Vector3.up * 10;
            yield return StartCoroutine(FlyTo(e, air, 1.5f));
            yield return StartCoroutine(Hover(e, air, 0.5f));
            Check(e.Carrying, "landing: the load is in the claws in the air");
            Vector3 down = air;
            down.y = ZoneSystem.instance.GetGroundHeight(air) + 0.3f;
            yield return StartCoroutine(FlyTo(e, down, 2.0f));
            ec.m_flying = false;
            ec.Land();
            yield return WaitFor(() => !e.Carrying, 6);
            Check(!e.Carrying, "landing: the dragon sets its load down when it lands");
            Check(landOn == null || landOn.transform.position.y > ZoneSystem.instance.GetGroundHeight(landOn.transform.position) - 0.5f,
                "landing: the load is not pushed into the ground");
        }
    }
}
#endif
