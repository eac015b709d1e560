using System;
using ElderDragons.Core;
using HarmonyLib;
using UnityEngine;

namespace ElderDragons.Gameplay
{
    public static class Patches
    {
        /// <summary>
        /// Whether the rider is kept level while he rides an Elder - switched off for good after an error.
        /// The seat's dragon is looked up only when the seat changes: this runs in the camera's late
        /// update, once a frame.
        /// </summary>
        public static bool SteadyRider = true;
        static Transform s_seat;
        static Elder s_seatDragon;
        /// <summary>
        /// Layers counted as ground by LoadIsNotGround's raycast.
        /// </summary>
        static readonly int s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "piece_nonsolid");

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        static class AttachToDragons
        {
            static void Postfix(Tameable __instance)
            {
                // A failure here is only logged, so Tameable.Awake still completes for that
                // creature.
                try { Elder.Attach(__instance.GetComponent<Character>()); }
                catch (Exception e) { ElderDragonsPlugin.Log.LogWarning($"Attaching Elder failed: {e.Message}"); }
            }
        }

        // A creature whose fall is still recorded picks the watch up again when it is loaded.
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        static class ResumeFallWatch
        {
            static void Postfix(Character __instance)
            {
                // Players are never fall-watched.
                if (__instance.IsPlayer()) return;
                if (__instance.m_nview != null && __instance.m_nview.IsValid()) FallWatch.Adopt(__instance);
            }
        }

        /// <summary>Registers the recall RPCs once the game starts.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class RegisterRpcs
        {
            static void Postfix() => Recall.Register();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        static class SpareTheElder
        {
            static bool Prefix(Character __instance)
            {
                // The check acts only once health has reached zero on a creature that is not
                // already dead.
                if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
                var e = Elder.For(__instance);
                // When TryKnockOut succeeds, the death check is skipped and the Elder lives on,
                // knocked out. Otherwise it dies as usual.
                return e == null || !e.TryKnockOut();
            }
        }

        // Runs first among the prefixes: while knocked out the Elder may take no further damage at all.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPriority(Priority.First)]
        static class NoHarmWhileKnockedOut
        {
            static bool Prefix(Character __instance)
            {
                var e = Elder.For(__instance);
                // Returning false skips RPC_Damage entirely, so no later damage prefix sees the
                // hit.
                return e == null || !e.KnockedOut;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class AttackerSide
        {
            static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null) return true;
                var attacker = hit.GetAttacker();

                var hurtBy = Elder.For(attacker);
                // An awakened Elder's outgoing damage is scaled, but not its hits on itself. For
                // example, DamageFactor 2 doubles every damage type.
                if (hurtBy != null && hurtBy.Awakened && __instance != attacker) hit.m_damage.Modify(Cfg.DamageFactor.Value);

                var taken = Elder.For(__instance);
                // The release rules are judged only on the attacking local player's machine.
                if (taken == null || !taken.Awakened || !(attacker is Player player) || player != Player.m_localPlayer) return true;
                var weapon = player.GetCurrentWeapon();
                if (weapon == null || !weapon.m_shared.m_tamedOnly) return true;

                // Only a protected Elder can be released with the tamed-only weapon; an unprotected
                // Elder takes the blow as usual.
                if (!taken.Protected) return true;
                if (!Cfg.ButcherRelease.Value)
                {
                    player.Message(MessageHud.MessageType.Center, Lang.T("ed_release_off"));
                    // Returning false cancels the whole hit, so a refused release also deals no
                    // damage.
                    return false;
                }

                var owner = taken.OwnerId;
                // Owner id 0 means no owner was recorded, and then anyone may release.
                if (owner != 0L && owner != player.GetPlayerID())
                {
                    player.Message(MessageHud.MessageType.Center, Lang.T("ed_release_notyours"));
                    return false;
                }
                if (!taken.KnockedOut)
                {
                    player.Message(MessageHud.MessageType.Center, Lang.T("ed_release_awake", taken.Character.GetHoverName()));
                    return false;
                }

                // Release runs on the ZDO owner; any other machine asks the owner by RPC.
                if (taken.NView.IsOwner()) taken.Release();
                else taken.NView.InvokeRPC(Keys.RpcRelease);
                player.Message(MessageHud.MessageType.Center, Lang.T("ed_released", taken.Character.GetHoverName()));
                return false;
            }
        }

        // Low priority: this postfix runs after default-priority ones, and the Elder's max health is
        // whatever they returned, multiplied by Cfg.HealthFactor.
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        [HarmonyPriority(Priority.Low)]
        static class ElderHealth
        {
            static void Postfix(Character __instance, ref float __result)
            {
                var e = Elder.For(__instance);
                // For example, a base of 1000 with HealthFactor 3 gives 3000.
                if (e != null && e.Awakened) __result = __result * Cfg.HealthFactor.Value;
            }
        }

        // For an awakened Elder the given max health is written to its ZDO as it is, the current
        // health is clamped to the resulting max, and the original call is skipped.
        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
        static class KeepElderHealth
        {
            static bool Prefix(Character __instance, float health)
            {
                var e = Elder.For(__instance);
                if (e == null || !e.Awakened || __instance.m_nview.GetZDO() == null) return true;
                // The stored value is unscaled. The GetMaxHealth call below passes through
                // ElderHealth, so the clamp uses the scaled max.
                __instance.m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
                var max = __instance.GetMaxHealth();
                if (__instance.GetHealth() > max) __instance.SetHealth(max);
                return false;
            }
        }

        // ZSyncTransform.ClientSync smooths the creature toward the position written to its ZDO,
        // so a carried creature would trail behind the dragon - its placement is left to Carried.
        [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.ClientSync))]
        static class CarriedNotSmoothed
        {
            static bool Prefix(ZSyncTransform __instance)
            {
                // Returning false skips smoothing for carried objects only.
                return !Carried.IsCarried(__instance.gameObject);
            }
        }

        // While knocked out the Elder cannot act: nothing moves, nothing flies, nothing attacks.
        // The state is synced via ZDO and the AI only runs on the instance's owner machine.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(ElderDragonsPlugin.BetterRidingGuid)]
        static class StayDownWhileKnockedOut
        {
            static void Postfix(MonsterAI __instance)
            {
                var e = Elder.For(__instance.m_character);
                // Last priority and ordering after Better Riding's patches keep any of their
                // postfixes from turning flying back on afterwards.
                if (e != null && e.KnockedOut) __instance.m_character.m_flying = false;
            }
        }

        // While held or knocked out the creature is stone: nothing moves, nothing flies, nothing attacks.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        static class StillWhileHeld
        {
            static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                var creature = __instance.m_character;
                var knocked = Elder.For(creature);
                // Harmony still runs postfixes when this prefix skips UpdateAI, so
                // StayDownWhileKnockedOut clears flying afterwards as well.
                if ((knocked != null && knocked.KnockedOut) || Carried.For(creature) != null)
                {
                    __instance.StopMoving();
                    // The skipped UpdateAI reports false to its caller.
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
        static class AnimalsStillWhileHeld
        {
            static bool Prefix(AnimalAI __instance, ref bool __result)
            {
                if (Carried.For(__instance.m_character) == null) return true;
                __instance.StopMoving();
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        static class AfterPhysicsStep
        {
            /// <summary>The owner's Elder prepares its step before the physics step runs.</summary>
            static void Prefix(Character __instance)
            {
                // Only the owner steps, since the owner alone writes the creature's ZDO state.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                Elder.For(__instance)?.BeforeStep();
            }

            static void Postfix(Character __instance)
            {
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                var e = Elder.For(__instance);
                // Order: knockout, then turning, then carried placement, then the fall watch.
                if (e != null) { e.OwnerKnockoutStep(); e.TurnStep(); }
                var held = Carried.For(__instance);
                if (held != null) held.OwnerStep();
                // A creature in the air with a recorded fall is adopted here, once; a creature
                // already being watched is not adopted again.
                if (!FallWatch.Watching(__instance) && !__instance.IsPlayer() && !__instance.IsOnGround() && !__instance.IsFlying()
                    && __instance.m_nview.GetZDO().GetFloat(Keys.FallFrom, 0f) != 0f) FallWatch.Adopt(__instance);
                // A creature adopted just above gets its first fall step in this same tick.
                if (FallWatch.Watching(__instance)) FallWatch.Step(__instance);
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        static class NoRideWhileKnockedOut
        {
            static bool Prefix(Sadle __instance, Humanoid character, ref bool __result)
            {
                var e = Elder.For(__instance.GetCharacter());
                if (e == null || !e.KnockedOut) return true;
                if (character != null) character.Message(MessageHud.MessageType.Center, Lang.T("ed_ko_noride", e.Character.GetHoverName()));
                // The saddle interaction is refused and the rider is not seated.
                __result = false;
                return false;
            }
        }

        /// <summary>Re-settles the carried player or the rider's seat right before the camera reads it.</summary>
        // Runs first among the camera's prefixes, so the seat is placed before others read it.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
        [HarmonyPriority(Priority.First)]
        static class SteadyView
        {
            static void Prefix()
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                try
                {
                    var held = Carried.For(player);
                    if (held != null)
                    {
                        held.PlaceNow();
                        // A carried player is placed by the carrier and never also steadied as a
                        // rider.
                        return;
                    }

                    if (!SteadyRider || !player.m_attached || player.m_attachPoint == null || !player.IsRiding()) return;
                    if (player.m_attachPoint != s_seat)
                    {
                        s_seat = player.m_attachPoint;
                        s_seatDragon = s_seat.GetComponentInParent<Elder>();
                    }
                    if (s_seatDragon == null || !s_seatDragon.Valid) return;
                    // The rider's position is overwritten every frame, before the camera reads it.
                    player.transform.position = s_seatDragon.SmoothSeat(s_seat);
                }
                catch (Exception e)
                {
                    // One failure switches steadying off for the session. SteadyRider is public,
                    // so it can be switched back on.
                    SteadyRider = false;
                    ElderDragonsPlugin.Log.LogWarning($"Steady view failed, off from now on: {e.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
        [HarmonyPriority(Priority.First)]
        static class GrowingAppetite
        {
            static bool Prefix(Tameable __instance)
            {
                try
                {
                    var e = Elder.For(__instance.m_character);
                    // Outside these conditions, vanilla feeding runs unchanged.
                    if (e == null || !e.Valid || !__instance.IsTamed() || !__instance.IsHungry()) return true;
                    // When EatOne takes the meal, the original OnConsumedItem is skipped and only
                    // the soothe effect plays.
                    if (!e.EatOne()) return true;
                    __instance.m_sootheEffect.Create(e.Character.GetCenterPoint(), Quaternion.identity);
                    return false;
                }
                catch (Exception e)
                {
                    ElderDragonsPlugin.Log.LogWarning($"Dragon feeding failed: {e.Message}");
                    // On error, vanilla feeding runs instead.
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
        static class MealsInStatus
        {
            static void Postfix(Tameable __instance, ref string __result)
            {
                // The status is compared against the untranslated token, before localization.
                if (__result != "$hud_tamehungry") return;
                var e = Elder.For(__instance.m_character);
                var add = e != null && e.Valid ? e.MealsShown(hungry: true) : null;
                if (add != null) __result += " " + add;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetName))]
        static class ElderName
        {
            // An awakened dragon earns its title.
            static void Postfix(Tameable __instance, ref string __result)
            {
                var e = Elder.For(__instance.m_character);
                if (e == null || !e.Awakened) return;
                // The element's name, lower-cased, picks the key: an element named Fire reads
                // ed_name_fire.
                __result = Lang.T("ed_name_" + e.Element.ToString().ToLowerInvariant());
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        static class ElderHover
        {
            static void Postfix(Tameable __instance, ref string __result)
            {
                try
                {
                    var e = Elder.For(__instance.m_character);
                    if (e == null || !e.Valid || !__instance.m_character.IsTamed()) return;
                    var line = HoverLine(e);
                    if (string.IsNullOrEmpty(line)) return;
                    __result += "\n" + Localization.instance.Localize(line);
                }
                catch (Exception e)
                {
                    ElderDragonsPlugin.Log.LogWarning($"Elder hover failed: {e.Message}");
                }
            }
        }

        public static string HoverLine(Elder e)
        {
            if (e.KnockedOut) return "<color=#9fd0ff>" + Lang.T("ed_hover_ko", ElderRules.Clock(e.KnockoutLeft)) + "</color>";
            if (e.Awakened) return "<color=#ffcc66>" + Lang.T(Cfg.CannotDie.Value ? "ed_hover_elder" : "ed_hover_elder_mortal") + "</color>";
            // Only a dragon on its way to becoming an Elder shows how far it has matured.
            if (!e.ElderStage) return null;
            var needed = Elder.NeededSeconds;
            var lived = e.LivedSeconds;
            // Flooring keeps 99.9% at 99, so 100 never shows early.
            var pct = (int)Math.Floor(ElderRules.Maturity(lived, needed) * 100);
            var days = ElderRules.DaysLeft(lived, needed, Cfg.DaySeconds);
            // Zero or fewer days shows the "due" line; exactly one day takes the singular text.
            return days <= 0 ? Lang.T("ed_hover_maturing_due")
                : Lang.T(days == 1 ? "ed_hover_maturing_one" : "ed_hover_maturing", pct, days);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPriority(Priority.First)]
        static class CarriedPlayerControls
        {
            // While a dragon carries the player he cannot be playing: movement, jump, dodge,
            // crouch and the auto-run toggle are all swept before any of it reads them.
            static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool crouch,
                               ref bool dodge, ref bool run, ref bool autoRun)
            {
                var held = Carried.For(__instance);
                // Only the local player's input is swept.
                if (held == null || __instance != Player.m_localPlayer) return;
                // Jump is read before it is cleared below, so it can still break the player free
                // when that is allowed.
                if (jump && Cfg.PlayersBreakFree.Value) held.BreakFree();
                movedir = Vector3.zero;
                jump = crouch = dodge = run = autoRun = false;
            }
        }

        /// <summary>Shows the claw HUD of the ridden Elder and toggles its grab on the grab key.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class GrabKey
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    var mine = RiddenElder(__instance);
                    ElderDragons.UI.ClawHud.Show(mine);
                    // Grab key presses are ignored while a text field or menu holds the input.
                    if (mine == null || Typing() || !GrabPressed()) return;
                    mine.ToggleGrab();
                }
                catch (Exception e)
                {
                    ElderDragonsPlugin.Log.LogWarning($"Grab key failed: {e.Message}");
                }
            }
        }

        static bool GrabPressed()
        {
            // Read through BepInEx's input, not Unity's directly.
            var key = Cfg.GrabKey.Value;
            // KeyDown on the main key toggles once per press; every modifier must be held.
            // KeyCode.None switches the grab key off.
            if (key.MainKey == KeyCode.None || !BepInEx.UnityInput.Current.GetKeyDown(key.MainKey)) return false;
            foreach (var modifier in key.Modifiers)
                if (!BepInEx.UnityInput.Current.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>The Elder of the saddle the player is riding, if any.</summary>
        public static Elder RiddenElder(Player p)
            => p == null || !p.IsRiding() || !(p.GetDoodadController() is Sadle saddle) ? null : Elder.For(saddle.GetCharacter());

        /// <summary>Any chat, console or dialog window holding its own input.</summary>
        static bool Typing()
            => (Chat.instance != null && Chat.instance.HasFocus())
            || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
            || Minimap.InTextInput() || StoreGui.IsVisible();

        /// <summary>Patches other mods' methods only when they are present.</summary>
        public static void PatchSoftDependencies(Harmony harmony)
        {
            // The postfix is looked up by its method name, so renaming LoadIsNotGround breaks the
            // patch; the failure is only logged.
            TryPatch(harmony, "BetterRiding.Behaviour.MountController", "IsInAir", "LoadIsNotGround");
        }

        static void TryPatch(Harmony harmony, string typeName, string method, string postfix)
        {
            try
            {
                // TypeByName returns null when Better Riding is not loaded, and then nothing is
                // patched.
                var type = AccessTools.TypeByName(typeName);
                var target = type != null ? AccessTools.Method(type, method) : null;
                if (target == null)
                {
                    ElderDragonsPlugin.Log.LogInfo($"Compatibility: {typeName}.{method} not found (Better Riding missing or changed).");
                    return;
                }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(Patches), postfix));
                ElderDragonsPlugin.Log.LogInfo($"Compatibility: patched {typeName}.{method}.");
            }
            catch (Exception e)
            {
                ElderDragonsPlugin.Log.LogWarning($"Compatibility patch {typeName}.{method} failed: {e.Message}");
            }
        }

        // A dragon whose only ground below is what it carries counts as in the air.
        static void LoadIsNotGround(Sadle saddle, ref bool __result)
        {
            // A result that is already "in the air" is kept.
            if (__result || saddle == null) return;
            var e = Elder.For(saddle.GetCharacter());
            // The check applies only while something is carried.
            if (e == null || e.CarriedHere.Count == 0) return;
            var self = e.transform;
            // The ray starts 0.5 m above the dragon and runs 4.5 m, so it reaches 4 m below it.
            foreach (var hit in Physics.RaycastAll(self.position + Vector3.up * 0.5f, Vector3.down, 4.5f, s_groundMask, QueryTriggerInteraction.Ignore))
            {
                // The dragon's own colliders are not ground.
                if (hit.collider == null || hit.collider.transform.root == self.root) continue;
                // Creatures and carried objects are not ground either. The first other hit counts
                // as ground, and the result stays false.
                if (hit.collider.GetComponentInParent<Character>() != null || hit.collider.GetComponentInParent<Carried>() != null) continue;
                return;
            }
            // Only the dragon itself or carried creatures were below, so the dragon counts as in
            // the air.
            __result = true;
        }
    }
}
