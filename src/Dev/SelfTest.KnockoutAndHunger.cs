/*
 * Runs self-test scenarios for Elder dragons: a lethal blow knocks an Elder out instead of killing
 * it, it glides down when knocked out in the air, it floats when knocked out over water, and the
 * number of food pieces a tame needs grows with its stage. Helpers spawn an awakened Elder, deal
 * plain damage, mount the rider, and move the dragon by setting its body position on each physics
 * step. Each scenario is a coroutine that first sets config values and the world age, then stages
 * the scene, acts, waits in real time and records results through Check and Note. Cruise shares
 * static fields with CruisePrefix and CruisePostfix, which EnsureTestPatches hooks in: the prefix
 * parks the cruising dragon's acceleration in __state and the postfix puts it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ElderDragons.Gameplay;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElderDragons.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Spawns a full tame with Elder.NeededSeconds + 120 as its fourth argument and returns its
    /// Elder part, or null after a note if there is none. With longAgo it also writes the Elder
    /// flag, the awakening time, the local player as owner and full health into the ZDO, so the
    /// dragon counts as awakened without waiting.
    /// </summary>
    Elder SpawnElder(string prefab, Vector3 at, float yaw = 0f, bool longAgo = true)
    {
        var t = SpawnTame(prefab, at, yaw, Elder.NeededSeconds + 120, full: true);
        var e = Elder.For(t);
        if (e == null) { Note($"no Elder component on {prefab}"); return null; }
        if (longAgo)
        {
            var z = t.m_nview.GetZDO();
            z.Set(Keys.Elder, true);
            // The awakening time is stored in ticks, 600 seconds before the current network time.
            z.Set(Keys.AwokeAt, ZNet.instance.GetTime().AddSeconds(-600).Ticks);
            z.Set(Keys.Owner, Player.m_localPlayer.GetPlayerID());
            t.SetHealth(t.GetMaxHealth());
        }
        return e;
    }

    /// <summary>
    /// Deals only generic damage at the centre point. The attacker's ZDOID is set only when one is
    /// given, which is how the knife tests tell the owner's blow from an anonymous one.
    /// </summary>
    static void Hit(Character c, float damage, Character attacker = null)
    {
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.forward };
        hit.m_damage.m_damage = damage;
        if (attacker != null) hit.m_attacker = attacker.GetZDOID();
        c.Damage(hit);
    }

    IEnumerator Scenario_KNOCKOUT()
    {
        // KnockoutSeconds is 10 here; the wake wait below allows 14 s, which leaves room for the
        // 10.
        AgeTheWorld(40000); Cfg.KnockoutSeconds.Value = 10f;
        yield return StartCoroutine(Stage(1));
        var at = _stage;
        var p = Player.m_localPlayer;

        var e = SpawnElder("Dragon_Lightning_4", at + new Vector3(0, 0, 14f), 180f);
        var d = e?.Character;
        yield return new WaitForSecondsRealtime(1.5f);

        // A lethal blow: the dragon is knocked out instead.
        Hit(d, 1e10f);
        yield return new WaitForSecondsRealtime(1f);
        Check(Alive(d), "a lethal blow does not kill an Elder Dragon");
        Check(e.KnockedOut, "it is unconscious instead");
        // The health must sit at exactly 1, within 0.01.
        Check(Mathf.Abs(d.GetHealth() - 1f) < 0.01f, $"with 1 health ({d.GetHealth():0.0})");
        Check(d.m_aiSkipTarget, "enemies look past it");
        Check(d.transform.Find("ed_shield") != null
            || d.GetComponentsInChildren<Transform>().Any(t => t.name.StartsWith("vfx_StaffShield")),
            "the shield shines round it");

        // While it is unconscious, even 500 damage must leave the health at 1.
        Hit(d, 500);
        yield return new WaitForSecondsRealtime(0.5f);
        Check(Mathf.Abs(d.GetHealth() - 1f) < 0.01f, "blows do not reach it while it is unconscious");

        var hover = d.GetComponent<Tameable>().GetHoverText();
        Note("ko hover: " + Flat(hover));
        // The localized ko text is built with an empty argument and cut at the first '·'. Only the
        // fixed label before the countdown is looked for, not the changing number.
        Check(hover.Contains(Lang.T("ed_hover_ko", "").Split('·')[0].Trim()), "its hover counts down to waking");

        // A sleeping dragon is for looking at, not for riding.
        Stand(p, at + new Vector3(6, 0, 2));
        yield return new WaitForSecondsRealtime(1.5f);
        yield return StartCoroutine(MainShot("k01_unconscious", Look(d.GetCenterPoint(), 200, 16, 3)));
        // Adds the saddle through the RPC, then tries to mount by a direct Interact; if no saddle
        // exists, mounted stays false.
        e.Tame.m_nview.InvokeRPC("AddSaddle");
        yield return new WaitForSecondsRealtime(0.5f);
        var saddle = e.Tame.m_saddle;
        var mounted = saddle != null && saddle.Interact(p, false, false);
        yield return new WaitForSecondsRealtime(0.5f);
        Check(!mounted && !p.IsRiding(), "nobody can mount an unconscious dragon");

        // Waits up to 14 s for the wake. The extra null yield lets one more frame run before the
        // checks.
        yield return WaitFor(() => !e.KnockedOut, 14f);
        yield return null;
        Check(!e.KnockedOut && Alive(d), "it wakes up after the knock-out time");
        var hp = d.GetHealth() / d.GetMaxHealth();
        // The wake health is compared as a fraction of max health within 0.02; with WakeHealth
        // 0.25, anything from 0.23 to 0.27 passes.
        Check(Mathf.Abs(hp - Cfg.WakeHealth.Value) < 0.02f,
            $"with {Cfg.WakeHealth.Value:P0} of its health ({hp:P0})");
        Check(!d.m_aiSkipTarget, "and can be targeted again");

        // Poison and fire knock it out a second time, they do not kill it.
        var hit = new HitData { m_point = d.GetCenterPoint() };
        // Poison and fire of three times max health each, with no generic damage. The wait below
        // allows up to 30 s for them to take effect and stops early on a knock-out or a death.
        hit.m_damage.m_poison = d.GetMaxHealth() * 3; hit.m_damage.m_fire = d.GetMaxHealth() * 3;
        d.Damage(hit);
        yield return WaitFor(() => e.KnockedOut || !Alive(d), 30f);
        Check(Alive(d) && e.KnockedOut, "poison and fire knock it out, they do not kill it");

        // The owner's butcher knife releases an unconscious Elder; it does not
        // touch an awake one, and nobody else can release it.
        var knife = p.GetInventory().AddItem("KnifeButcher", 1, 1, 0, 0, "", false, false);
        // The knife is equipped only if AddItem returned an item; it is unequipped again at the
        // end.
        if (knife is not null) p.EquipItem(knife);
        yield return new WaitForSecondsRealtime(0.5f);

        var releasedAt = d.transform.position;
        // Five damage with the player as attacker; the owner's blow on an unconscious Elder ends
        // its life.
        Hit(d, 5f, p);
        yield return new WaitForSecondsRealtime(3f);
        Check(!Alive(d), "the owner's butcher knife releases an unconscious Elder (it dies)");
        // Drops within 15 m of where it died are only noted, not checked.
        var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(i => Vector3.Distance(i.transform.position, releasedAt) < 15f).Select(i => i.name).ToList();
        Note("drops after release: " + string.Join(", ", drops));

        // A second, awake Elder; hp2 is the baseline that the knife must not change.
        var e2 = SpawnElder("Dragon_Fire_4", at + new Vector3(-20, 0, 20), 180f);
        yield return new WaitForSecondsRealtime(1f);
        var hp2 = e2.Character.GetHealth();
        Hit(e2.Character, 5f, p);
        yield return new WaitForSecondsRealtime(0.5f);
        Check(Alive(e2.Character) && Mathf.Abs(e2.Character.GetHealth() - hp2) < 0.01f,
            "the butcher knife does not touch an awake Elder");

        // With another owner set, the player's knife does not release it.
        e2.NView.GetZDO().Set(Keys.Owner, 12345L);
        Hit(e2.Character, 1e10f);
        yield return new WaitForSecondsRealtime(0.5f);
        Hit(e2.Character, 5f, p);
        yield return new WaitForSecondsRealtime(1f);
        Check(Alive(e2.Character) && e2.KnockedOut, "nobody but the owner can release it");

        // Spawned with 60 as the fourth argument and without SpawnElder's ZDO writes, so this
        // dragon has not awakened and a lethal blow still kills it.
        var young = SpawnTame("Dragon_Frost_4", at + new Vector3(22, 0, 20), 180f, 60, full: true);
        yield return new WaitForSecondsRealtime(1f);
        Hit(young, 1e10f);
        yield return new WaitForSecondsRealtime(1.5f);
        Check(!Alive(young), "a dragon that has not awakened still dies");
        if (knife is not null) p.UnequipItem(knife);
    }

    IEnumerator Scenario_KOFLY()
    {
        // The knock-out lasts 30 s, longer than the 20 s glide loop, so it is still unconscious
        // for every landing check.
        AgeTheWorld(40000); Cfg.KnockoutSeconds.Value = 30f;
        yield return StartCoroutine(Stage(2));
        var at = _stage;
        var p = Player.m_localPlayer;

        var e = SpawnElder("Dragon_Fire_4", at + new Vector3(0f, 0f, 8f), 0f);
        var d = e.Character;
        yield return new WaitForSecondsRealtime(1f);
        e.Tame.m_nview.InvokeRPC("AddSaddle");
        yield return new WaitForSecondsRealtime(1f);
        yield return StartCoroutine(Mount(p, e));
        Check(p.IsRiding(), "the rider sits on the Elder");
        // The ground height is sampled before the flight, so the heights in the notes are measured
        // above the starting ground.
        var ground = ZoneSystem.instance.GetGroundHeight(d.transform.position);
        yield return StartCoroutine(FlyTo(e, d.transform.position + Vector3.up * 30, 2f));
        Note($"aloft: {d.transform.position.y - ground:0.0} m flying {d.IsFlying()}");

        Hit(d, 1e10f);
        var t0 = Time.time;
        var minVy = 0f; var lowest = d.transform.position.y;
        // Steps once per physics update, for up to 20 s, until the dragon is on the ground and the
        // rider is off. Meanwhile it tracks the most negative vertical speed and the lowest
        // height.
        while (Time.time - t0 < 20f && (!d.IsOnGround() || p.IsRiding()))
        {
            yield return new WaitForFixedUpdate();
            minVy = Mathf.Min(minVy, d.m_body.linearVelocity.y);
            lowest = Mathf.Min(lowest, d.transform.position.y);
        }
        Note($"glide: {Time.time - t0:0.0} s, fastest sink {-minVy:0.0} m/s, end {d.transform.position.y - ground:0.0} m above ground, riding {p.IsRiding()}");
        Check(Alive(d) && e.KnockedOut, "knocked out in the air, it lives");
        // The 7.6 limit leaves a little slack over the 7 m/s named in the message.
        Check(-minVy <= 7.6f, "it glides down (sinks at most 7 m/s)");
        Check(d.IsOnGround(), "and lands");
        Check(!p.IsRiding(), "the rider gets off once it is down");
        // Once it is down it must not be lifted back into flight.
        Check(!d.IsFlying(), "it stays on the ground (Better Riding does not lift it)");
        yield return new WaitForSecondsRealtime(2f);
        Check(!d.IsFlying() && d.IsOnGround(), "still down two seconds later");
        yield return StartCoroutine(MainShot("k02_landed_unconscious", Look(d.GetCenterPoint(), 140, 18, 4)));
    }

    IEnumerator Scenario_KOWATER()
    {
        AgeTheWorld(40000); Cfg.KnockoutSeconds.Value = 12f;
        yield return StartCoroutine(Stage(2));
        var p = Player.m_localPlayer;

        // Somewhere that is deep enough for him to swim in.
        var wet = Vector3.zero;
        var water = ZoneSystem.instance.m_waterLevel;
        // Searches rings from 60 m to under 900 m, 20 m apart, in 36 directions 10° apart. It
        // takes the first point whose terrain lies more than 6 m below water level; for example, r
        // = 60 and a = 9 gives 60 m along +x. Vector3.zero means not found, and it also ends the
        // outer loop once the inner break has set wet.
        for (var r = 60f; r < 900f && wet == Vector3.zero; r += 20f)
        for (var a = 0; a < 36; a++)
        {
            var q = _stage + Quaternion.Euler(0, a * 10f, 0) * Vector3.forward * r;
            if (WorldGenerator.instance.GetHeight(q.x, q.z) < water - 6f) { wet = q; break; }
        }
        Check(wet != Vector3.zero, "there is deep water near the test meadow");
        if (wet == Vector3.zero) yield break;

        var e = SpawnElder("Dragon_Frost_4", _stage + new Vector3(0f, 0f, 8f));
        var d = e.Character;
        yield return new WaitForSecondsRealtime(1f);
        e.Tame.m_nview.InvokeRPC("AddSaddle");
        yield return new WaitForSecondsRealtime(1f);
        yield return StartCoroutine(Mount(p, e));
        Check(p.IsRiding(), "the rider sits on the Elder");

        // The point over the water is 20 m above the water level.
        var over = new Vector3(wet.x, water + 20f, wet.z);
        // The dragon rises 20 m over 1.5 s, then crosses to the point over the water in 4 s, then
        // waits up to 20 s for that zone to load.
        yield return StartCoroutine(FlyTo(e, d.transform.position + Vector3.up * 20, 1.5f));
        yield return StartCoroutine(FlyTo(e, over, 4f));
        yield return WaitFor(() => ZoneSystem.instance.IsZoneLoaded(over), 20f);
        // Saddle stamina is emptied before the knock-out; the wake check later expects it to be
        // back at full.
        e.Tame.m_saddle.SetStamina(0f);
        Hit(d, 1e10f);
        var t0 = Time.time;
        while (Time.time - t0 < 20f && p.IsRiding()) yield return new WaitForFixedUpdate();
        Note($"in water: swimming {d.IsSwimming()} riding {p.IsRiding()} after {Time.time - t0:0.0} s, dragon {d.transform.position.y - water:0.0} m to the water");
        Check(Alive(d) && e.KnockedOut, "knocked out over water, it lives");
        Check(!p.IsRiding(), "the rider gets off the floating, unconscious dragon");
        yield return StartCoroutine(MainShot("k03_unconscious_in_water", Look(d.GetCenterPoint(), 120, 18, 5)));

        // The knock-out is 12 s here, so 20 s is enough for the wake.
        yield return WaitFor(() => !e.KnockedOut, 20f);
        yield return null;
        var saddle = e.Tame.m_saddle;
        Note($"woke: stamina {saddle.GetStamina():0}/{saddle.GetMaxStamina():0}");
        Check(!e.KnockedOut && saddle.GetStamina() >= saddle.GetMaxStamina() - 1f,
            "it wakes rested (full saddle stamina), so it does not drown back to sleep");
        // Eight more seconds show it does not fall unconscious again in the water.
        yield return new WaitForSecondsRealtime(8f);
        Check(!e.KnockedOut && Alive(d), "eight seconds later it is still awake");
    }


    /// <summary>
    /// Stands the player 3 m to the dragon's right of the saddle, interacts, and waits up to 5 s
    /// for riding plus half a second to settle. Success is not checked here; callers check
    /// IsRiding.
    /// </summary>
    IEnumerator Mount(Player p, Elder e)
    {
        Stand(p, e.Tame.m_saddle.transform.position + e.transform.right * 3f);
        yield return new WaitForSecondsRealtime(0.5f);
        e.Tame.m_saddle.Interact(p, false, false);
        yield return WaitFor(() => p.IsRiding(), 5f);
        yield return new WaitForSecondsRealtime(0.5f);
    }

    /// <summary>Moves a dragon in the air from where it is to a point, over the given seconds.</summary>
    IEnumerator FlyTo(Elder e, Vector3 to, float seconds)
    {
        var d = e.Character;
        var from = d.transform.position;
        var t0 = Time.time;
        float t;
        // The do-while runs at least once and ends on a step with t = 1, so the dragon finishes
        // exactly on the target. The velocity is the constant average, (to - from) / seconds; 30 m
        // up over 2 s gives 15 m/s up. The flying flag is set again on every step.
        do
        {
            t = Mathf.Clamp01((Time.time - t0) / seconds);
            var p = Vector3.Lerp(from, to, t);
            d.m_flying = true;
            d.m_body.position = p; d.transform.position = p;
            d.m_body.linearVelocity = (to - from) / seconds;
            yield return new WaitForFixedUpdate();
        } while (t < 1f);
        // The velocity is zeroed so the dragon does not keep drifting after the move.
        d.m_body.linearVelocity = Vector3.zero;
    }

    /// <summary>
    /// Holds the dragon flying at one point with zero velocity on every physics step for the given
    /// seconds.
    /// </summary>
    IEnumerator Hover(Elder e, Vector3 at, float seconds)
    {
        var d = e.Character;
        var t0 = Time.time;
        while (Time.time - t0 < seconds)
        {
            d.m_flying = true;
            d.m_body.position = at; d.transform.position = at;
            d.m_body.linearVelocity = Vector3.zero;
            yield return new WaitForFixedUpdate();
        }
    }

    /// <summary>
    /// Writes 0 as the last feeding time; the scenario then checks that the tame reports hungry.
    /// </summary>
    static void MakeHungry(Character d) => d.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);

    /// <summary>
    /// Returns the first non-null entry of the MonsterAI consume list, or null when there is no
    /// MonsterAI.
    /// </summary>
    static ItemDrop FoodOf(Character d)
    {
        var ai = d.GetComponent<MonsterAI>();
        return ai == null ? null : ai.m_consumeItems.FirstOrDefault(i => i != null);
    }

    /// <summary>
    /// Feeds one piece at a time until the tame is no longer hungry or max pieces are given, and
    /// returns the count. It returns 0 if the tame is already fed and max if the tame is still
    /// hungry at the end.
    /// </summary>
    static int FeedUntilFed(Tameable t, ItemDrop food, int max = 25)
    {
        var n = 0;
        for (; t.IsHungry() && n < max; n++) t.OnConsumedItem(food);
        return n;
    }

    IEnumerator Scenario_HUNGER()
    {
        AgeTheWorld(40000);
        yield return StartCoroutine(Stage(7));
        var at = _stage;
        var p = Player.m_localPlayer;
        Stand(p, at + new Vector3(0f, 0f, -14f));

        var dragons = new List<Character>();
        // Dragons stand 14 m apart along x, starting at -28. Kind i is expected at stage i and
        // needs i + 1 pieces.
        for (var i = 0; i < HungerKinds.Length; i++)
            dragons.Add(SpawnTame(HungerKinds[i], at + new Vector3(-28f + i * 14f, 0f, 12f), 180f, 60, full: true));
        var elder = SpawnElder("Dragon_Fire_4", at + new Vector3(0f, 0f, 30f), 180f);
        yield return new WaitForSecondsRealtime(2f);

        for (var i = 0; i < dragons.Count; i++)
        {
            var t = dragons[i];
            var e = Elder.For(t);
            var tam = t != null ? t.GetComponent<Tameable>() : null;
            var food = t != null ? FoodOf(t) : null;
            // A missing dragon, Elder part or food fails that kind and moves on to the next.
            if (e == null || tam == null || food == null) { Check(false, $"hunger {HungerKinds[i]}: dragon, Elder part and food"); continue; }
            Check(e.Stage == i && e.MealsNeeded == i + 1,
                $"hunger {HungerKinds[i]}: stage {e.Stage}, needs {e.MealsNeeded} pieces (want {i + 1})");

            MakeHungry(t);
            Check(tam.IsHungry(), $"hunger stage {i}: hungry to begin with");
            // From stage 1 up, one piece leaves the tame hungry and shows a count; for i = 2, both
            // the status and the hover must contain "1/3".
            if (i >= 1)
            {
                // Half way round: every piece counts, and the count is shown.
                tam.OnConsumedItem(food);
                var ba = tam.m_character.GetBaseAI();
                if (ba is not null) ba.SetAlerted(false);
                var status = Localization.instance.Localize(tam.GetStatusString());
                var hover = Flat(tam.GetHoverText());
                Note($"hunger stage {i}: after one piece status '{status}', hover '{hover}'");
                Check(tam.IsHungry() && status.Contains($"1/{i + 1}") && hover.Contains($"1/{i + 1}"),
                    $"hunger stage {i}: after one piece still hungry, the hover shows 1/{i + 1}");
                // Hunger and the meal count are reset, so the full feeding below counts from zero.
                MakeHungry(t);
                e.NView.GetZDO().Set(Keys.Meals, 0, false);
            }
            var eaten = FeedUntilFed(tam, food);
            Check(eaten == i + 1 && !tam.IsHungry(),
                $"hunger stage {i}: fed after {eaten} pieces (want {i + 1})");
            Check(e.MealsEaten == 0 && !Localization.instance.Localize(tam.GetStatusString()).Contains("/"),
                $"hunger stage {i}: fed, the count is gone");
            // One more piece after it is fed must not start a new count.
            tam.OnConsumedItem(food);
            Check(e.MealsEaten == 0, $"hunger stage {i}: a piece while fed is not counted");
        }

        if (elder != null)
        {
            var tam = elder.Tame;
            MakeHungry(elder.Character);
            var eaten = FeedUntilFed(tam, FoodOf(elder.Character));
            // The awakened Elder needs six pieces.
            Check(elder.MealsNeeded == 6 && eaten == 6 && !tam.IsHungry(),
                $"hunger: the awakened Elder is fed after {eaten} pieces (want 6)");
        }

        // The player can ask for fewer pieces.
        Cfg.Meals[3].Value = 1;
        var t1 = dragons[3];
        if (t1 != null)
        {
            MakeHungry(t1);
            var eaten = FeedUntilFed(t1.GetComponent<Tameable>(), FoodOf(t1));
            Check(eaten == 1, $"hunger: with MealsStage3 = 1 one piece feeds it ({eaten})");
        }
        Cfg.Meals[3].Value = (int)Cfg.Meals[3].DefaultValue;

        // Tamed dragons find food on the ground for themselves. The food goes
        // close by, and the dragon eats the three pieces it needs and leaves the
        // rest of the pile there.
        var eater = dragons[2];
        if (eater != null)
        {
            foreach (var x in dragons.Where(x => x != null && x != eater)) x.transform.position += Vector3.forward * 40;
            MakeHungry(eater);
            var ai = eater.GetComponent<MonsterAI>();
            Note($"hunger ground: consume range {ai.m_consumeRange} m, search {ai.m_consumeSearchRange} m every {ai.m_consumeSearchInterval} s");
            // The pile lies ahead of the dragon, at 2 m or half the consume range, whichever is
            // less. The five pieces are 0.3 m apart, from -0.6 to +0.6 along x, and 0.2 m up.
            var pileAt = eater.transform.position + eater.transform.forward * Mathf.Min(2f, ai.m_consumeRange * 0.5f);
            var pieces = new List<GameObject>();
            for (var n = 0; n < 5; n++)
                pieces.Add(Drop(FoodOf(eater).name, pileAt + new Vector3((n - 2) * 0.3f, 0.2f, 0f)));

            var tam = eater.GetComponent<Tameable>();
            var t0 = Time.realtimeSinceStartup;
            // Waits up to 120 s for the dragon to be fed, then one more search interval plus 2 s
            // to see that it eats nothing extra. A piece counts as left while its ZNetView is
            // still valid; 2 of 5 are expected.
            yield return WaitFor(() => !tam.IsHungry(), 120f);
            yield return new WaitForSecondsRealtime(ai.m_consumeSearchInterval + 2f);
            var left = pieces.Count(x => x != null && x.GetComponent<ZNetView>() != null && x.GetComponent<ZNetView>().IsValid());
            Note($"hunger ground: fed after {Time.realtimeSinceStartup - t0:0} s, {left} of 5 pieces left");
            Check(!tam.IsHungry() && left == 2, $"hunger: from the ground it eats 3 pieces and leaves the rest ({5 - left} eaten)");
        }

        // Better Riding's feeding menu does the same.
        var tryFeed = AccessTools.Method("BetterRiding.DragonUI.DragonFeedingHandler:TryFeed");
        var brDragon = dragons[1];
        if (tryFeed is null) Note("hunger menu: Better Riding's TryFeed not found");
        else if (brDragon != null)
        {
            MakeHungry(brDragon);
            var inv = p.GetInventory();
            var food = FoodOf(brDragon);
            // Five pieces go into the bag and at most four tries are made. The third argument
            // comes back in args[2] as the reason, and the loop stops at the first refusal. The
            // stage-1 dragon needs 2, so 2 are expected.
            inv.AddItem(food.gameObject, 5);
            var fed = 0; var why = "";
            for (var n = 0; n < 4; n++)
            {
                var item = inv.GetItem(food.m_itemData.m_shared.m_name);
                var args = new object[] { brDragon, item, null };
                var ok = (bool)tryFeed.Invoke(null, args);
                why = (string)args[2];
                if (!ok) break;
                fed++;
            }
            Note($"hunger menu: fed {fed} pieces, then '{why}', {inv.CountItems(food.m_itemData.m_shared.m_name)} left in the bag");
            Check(fed == 2 && !brDragon.GetComponent<Tameable>().IsHungry(),
                $"hunger: Better Riding's menu feeds the stage 1 dragon with 2 pieces, then it is full ({fed})");
        }

        yield return StartCoroutine(MainShot("h01_hungry", Look(at + new Vector3(0, 2f, 12f), 180, 26, 6)));
    }

    /// <summary>
    /// Writes one CSV row per frame. The 21 header columns must keep the order of the values below,
    /// formatted with the invariant culture to at most five decimals. Any character that is not a
    /// letter or digit becomes '_', so "fly 2" becomes jit_fly_2.csv in _out, overwriting an
    /// earlier file.
    /// </summary>
    void Dump(string what, List<Frame> f)
    {
        var cols = new[] { "t","dt","fixedT","camX","camY","camZ","dragonX","dragonY","dragonZ","bodyX","bodyY","bodyZ","velX","velY","velZ","clawX","clawY","clawZ","loadX","loadY","loadZ" };
        var b = new System.Text.StringBuilder(string.Join(",", cols) + "\n");
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var x in f)
            b.AppendLine(string.Join(",", new[] { x.T, x.Dt, x.FixedT, x.Cam.x, x.Cam.y, x.Cam.z, x.Dragon.x, x.Dragon.y, x.Dragon.z,
                x.Body.x, x.Body.y, x.Body.z, x.Vel.x, x.Vel.y, x.Vel.z, x.Claw.x, x.Claw.y, x.Claw.z, x.Load.x, x.Load.y, x.Load.z }
                .Select(v => v.ToString("0.#####", ci)).ToArray()));
        var name = new string(what.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        File.WriteAllText(Path.Combine(_out, $"jit_{name}.csv"), b.ToString());
    }
    /// <summary>Keeps the dragon flying along the given velocity, turning at the given rate, for some seconds.</summary>
    IEnumerator Cruise(Elder e, Vector3 velocity, float seconds, float turn = 0f)
    {
        // The patches must be in place before the static cruise fields are set. Only one dragon
        // cruises at a time, and s_cruise is cleared when the time ends or the dragon is gone.
        EnsureTestPatches();
        var d = e.Character;
        s_cruise = d; s_cruiseVel = velocity; s_cruiseYaw0 = Quaternion.LookRotation(velocity).eulerAngles.y; s_cruiseTurn = turn; s_cruiseT0 = Time.fixedTime;
        var t0 = Time.time;
        while (Time.time - t0 < seconds && d != null)
        {
            d.m_flying = true;
            yield return new WaitForFixedUpdate();
        }
        s_cruise = null;
    }

    /// <summary>
    /// For the cruising dragon: takes its acceleration away and sets its heading
    /// and velocity from the cruise, turning at the cruise's rate.
    /// </summary>
    static void CruisePrefix(Character __instance, ref float __state)
    {
        // -1 marks a character other than the cruising dragon, so the postfix leaves its
        // acceleration alone.
        __state = -1f;
        if (__instance != s_cruise) return;
        __state = __instance.m_acceleration;
        __instance.m_acceleration = 0f;
        // Yaw is the start heading plus the turn rate times the fixed time elapsed; a start of 90
        // with a rate of 30 gives 150 after 2 s.
        var yaw = Quaternion.Euler(0f, s_cruiseYaw0 + s_cruiseTurn * (Time.fixedTime - s_cruiseT0), 0f);
        __instance.m_lookYaw = yaw;
        __instance.m_moveDir = yaw * Vector3.forward;
        // While turning, the velocity follows the body's heading.
        __instance.m_currentVel = s_cruiseTurn == 0
            ? s_cruiseVel
            : Quaternion.Euler(0f, __instance.m_body.rotation.eulerAngles.y, 0f) * Vector3.forward * s_cruiseVel.magnitude;
    }

    /// <summary>
    /// Puts back the acceleration that the prefix saved, but only for the cruising dragon.
    /// </summary>
    static void CruisePostfix(Character __instance, float __state)
    {
        if (__state >= 0f) __instance.m_acceleration = __state;
    }



    /// <summary>
    /// Adds up the signed shortest yaw changes between frames, so going from 359 to 1 counts as +2,
    /// not -358. With fewer than two frames the sum is 0.
    /// </summary>
    static float TurnedIn(List<Frame> f)
    {
        var a = 0f;
        for (var i = 1; i < f.Count; i++) a += Mathf.DeltaAngle(f[i - 1].DragonRot.eulerAngles.y, f[i].DragonRot.eulerAngles.y);
        return a;
    }

    /// <summary>The bone's name in its chain, for saying which part of the rig something is parented to.</summary>
    static string BonePath(Transform t)
    {
        // Builds the path from the root down, as "Root/Spine/Head", and returns "none" for null.
        if (t == null) return "none";
        var s = t.name;
        for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }

    /// <summary>Writes down how the animator and the body are set to update.</summary>
    void MotionNote(string what, Component c)
    {
        // Takes the animator from the children and the rigidbody from the component or its
        // parents, or else from its children. It notes the animator's update and culling modes and
        // the body's interpolation, marked when the body is kinematic.
        var anim = c.GetComponentInChildren<Animator>();
        var body = c.GetComponentInParent<Rigidbody>() ?? c.GetComponentInChildren<Rigidbody>();
        Note("jitter " + what + ": animator " + (anim != null ? anim.updateMode + "/" + anim.cullingMode : "none")
            + ", body " + (body != null ? body.interpolation + (body.isKinematic ? " kinematic" : "") : "none"));
    }
}
