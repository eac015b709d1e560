/*
 * Loads the mod and supplies its effects. On load the plugin records its instance, logger and
 * folder, then binds config, registers text and pieces, applies Harmony patches and may start a
 * self-test. OnDestroy removes the patches. Fx resolves effect prefabs by name from ZNetScene,
 * caching each lookup, and plays them for elder events. Some events also add a fading point light
 * on the elder. Shield scales a prefab shield to the elder's collider, or falls back to
 * ShieldBubble, which draws three spinning line rings and a pulsing light that track the collider
 * centre.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ElderDragons.Gameplay;
using ElderDragons.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ElderDragons
{
    /// <summary>
    /// Jotunn and the Elemental Dragons GUID must be loaded first, while BetterRiding is optional.
    /// Every client must run the mod, with versions matching at minor level.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ElementalDragonsGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(BetterRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ElderDragonsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.elderdragons";
        public const string PluginName = "Elder Dragons";
        public const string PluginVersion = "1.1.0";

        public const string ElementalDragonsGuid = "Ygg.ElementalDragons";
        public const string BetterRidingGuid = "Ygg.BetterRiding";

        private Harmony _harmony;

        public static ElderDragonsPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        /// <summary>
        /// Before Awake sets PluginDir, the empty fallback gives a relative path such as
        /// Assets/x.png instead of throwing.
        /// </summary>
        public static string AssetPath(string fileName) => Path.Combine(PluginDir ?? "", "Assets", fileName);
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Instance, Log and PluginDir are set before the other steps so they can be used during
        /// them. The same Harmony instance goes to PatchSoftDependencies, so any patches made under
        /// this id are also undone by UnpatchSelf.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            Cfg.Bind(Config);
            Lang.Register();
            Pieces.Init();
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(ElderDragonsPlugin).Assembly);
            Gameplay.Patches.PatchSoftDependencies(_harmony);
            Dev.SelfTest.TryStart(gameObject);
        }
        /// <summary>
        /// The null check covers an Awake that failed before _harmony was assigned.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchSelf();
    }
}

namespace ElderDragons.Visual
{
    public static class Fx
    {
        /// <summary>
        /// Each array is an ordered list of fallbacks: Play instantiates only the first name that
        /// resolves, not all of them.
        /// </summary>
        public static string[] AwakenFx = new[] { "fx_Fader_Roar", "vfx_odin_despawn" };
        public static string[] AwakenGlowFx = new[] { "vfx_HealthUpgrade" };
        public static string[] AwakenSfx = new[] { "sfx_dragon_scream", "sfx_dragon_alerted" };

        public static string[] KnockoutFx = new[] { "fx_shield_start", "fx_StaffShield_Hit" };
        public static string[] KnockoutSfx = new[] { "sfx_dragon_hurt" };

        public static string[] ShieldFx = new[] { "vfx_StaffShield" };
        public static string[] WakeFx = new[] { "fx_StaffShield_Break", "vfx_odin_despawn" };
        public static string[] WakeSfx = new[] { "sfx_dragon_alerted" };

        public static string[] ArrivalFx = new[] { "vfx_odin_despawn", "vfx_spawn_large" };
        public static string[] ArrivalSfx = new[] { "sfx_OpenPortal", "sfx_spawn" };

        public static string[] GrabSfx = new[] { "sfx_dragon_melee_hit", "sfx_dragon_melee_start" };

        public static string[] TotemFx = new[] { "vfx_Place_portal", "vfx_odin_despawn" };
        public static string[] TotemSfx = new[] { "sfx_dragon_alerted", "sfx_dragon_scream" };


        /// <summary>
        /// Any element not listed here gets plain white.
        /// </summary>
        public static Color ColorOf(Core.Element e) => e switch
        {
            Core.Element.Fire => new Color(1f, 0.45f, 0.12f),
            Core.Element.Frost => new Color(0.45f, 0.75f, 1f),
            Core.Element.Lightning => new Color(1f, 0.72f, 0.25f),
            Core.Element.Poison => new Color(0.45f, 0.95f, 0.3f),
            Core.Element.Black => new Color(0.65f, 0.35f, 1f),
            _ => Color.white
        };

        /// <summary>
        /// Misses are cached as null too, so a missing or rejected name is looked up only once;
        /// nothing here ever clears the cache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, GameObject> s_cache = new();
        private static GameObject Prefab(string name)
        {
            // Calls made while ZNetScene is absent return null without caching, so they are
            // retried later.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
            if (s_cache.TryGetValue(name, out var cached)) return cached;
            var go = ZNetScene.instance.GetPrefab(name);
            // A prefab carrying a ZNetView is treated as missing, so Play only ever instantiates
            // local, non-networked effect objects.
            if (go != null && go.GetComponent<ZNetView>() != null) go = null;
            s_cache[name] = go;
            return go;
        }

        /// <summary>
        /// Play returns the single object it created, or null when headless or when no name
        /// resolves. Scale multiplies the prefab's own localScale. With names {a, b} and a missing,
        /// b is spawned.
        /// </summary>
        public static GameObject Play(string[] names, Vector3 at, Quaternion rot, float scale = 1f)
        {
            if (GUIManagerHeadless()) return null;
            foreach (var n in names)
            {
                var prefab = Prefab(n);
                if (prefab == null) continue;
                var go = Object.Instantiate(prefab, at, rot);
                if (scale != 1f) go.transform.localScale *= scale;
                return go;
            }
            return null;
        }
        private static bool GUIManagerHeadless() => GUIManager.IsHeadless();

        /// <summary>
        /// Effect size is the elder's Scale but never below 1, and the glow is twice that: Scale
        /// 0.8 gives 1 and 2, Scale 3 gives 3 and 6. If no sound prefab resolves, the AI's alerted
        /// effects play instead. The message and camera shake reach only a local player within 60
        /// m.
        /// </summary>
        public static void Awakening(Elder e)
        {
            if (GUIManagerHeadless() || e == null) return;
            var pos = e.transform.position;
            Play(AwakenFx, pos, Quaternion.identity, Mathf.Max(1f, e.Scale));
            Play(AwakenGlowFx, pos, Quaternion.identity, Mathf.Max(1f, e.Scale) * 2f);
            if (Play(AwakenSfx, pos, Quaternion.identity) == null && e.AI != null)
                e.AI.m_alertedEffects.Create(pos, Quaternion.identity);

            e.StartCoroutine(Glow(e, 9.5f, 6f));

            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, pos) < 60f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Lang.T("ed_msg_awaken", e.Character.GetHoverName()));
                GameCamera.instance?.AddShake(pos, 60f, 1.2f, false);
            }
        }
        /// <summary>
        /// A child light 3 m above the elder, with range 18 × max(1, Scale), rises and falls on a
        /// half sine over the duration and flickers between 70% and 100%. With seconds 9.5 and peak
        /// 6, intensity is 0 at start and end and 4.2–6 at 4.75 s.
        /// </summary>
        private static System.Collections.IEnumerator Glow(Elder e, float seconds, float peak)
        {
            var go = new GameObject("ed_glow");
            go.transform.SetParent(e.transform, false);
            go.transform.localPosition = Vector3.up * 3f;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = ColorOf(e.Element);
            l.range = 18f * Mathf.Max(1f, e.Scale);
            l.shadows = LightShadows.None;

            float t0 = Time.time;
            // The loop also ends if the light object has already been destroyed.
            while (go != null && Time.time - t0 < seconds)
            {
                float f = (Time.time - t0) / seconds;
                l.intensity = peak * Mathf.Sin(f * Mathf.PI) * (0.85f + 0.15f * Mathf.Sin(Time.time * 9f));
                yield return null;
            }
            if (go != null) Object.Destroy(go);
        }

        public static void KnockedOut(Elder e)
        {
            if (GUIManagerHeadless() || e == null) return;
            // Unlike Awakening, this uses raw Scale, so a small elder gets a shrunken effect.
            Play(KnockoutFx, e.Character.GetCenterPoint(), Quaternion.identity, e.Scale);
            Play(KnockoutSfx, e.Character.GetCenterPoint(), Quaternion.identity);
        }

        public static void WakeUp(Elder e)
        {
            if (GUIManagerHeadless() || e == null) return;
            // The visual is at the body centre and twice Scale, the sound is at the feet, and the
            // glow is short and dim (2.5 s, peak 3).
            Play(WakeFx, e.Character.GetCenterPoint(), Quaternion.identity, e.Scale * 2f);
            Play(WakeSfx, e.transform.position, Quaternion.identity);
            e.StartCoroutine(Glow(e, 2.5f, 3f));
        }

        public static GameObject Shield(Elder e)
        {
            if (GUIManagerHeadless() || e == null) return null;
            GameObject prefab = null;
            // The first ShieldFx name that resolves is used; if none does, the procedural bubble
            // is returned instead.
            foreach (var n in ShieldFx) if ((prefab = Prefab(n)) != null) break;
            if (prefab == null) return ShieldBubble.Create(e);

            // With no collider, a 4 m cube centred 2 m above the elder's origin stands in for its
            // size.
            var bounds = e.Character.m_collider != null
                ? e.Character.m_collider.bounds
                : new Bounds(e.transform.position + Vector3.up * 2f, Vector3.one * 4f);

            var go = Object.Instantiate(prefab, bounds.center, Quaternion.identity);
            // Removing timed destruction keeps the shield alive until the caller destroys it.
            foreach (var d in go.GetComponentsInChildren<TimedDestruction>(true)) Object.Destroy(d);

            var r = RenderBounds(go);
            // The target size is the largest body dimension × 1.15, and the prefab's rendered size
            // is floored at 0.1 to avoid dividing by zero. The ratio is clamped to 0.5–30. For a
            // 6×8×10 collider and a 2 m prefab, want is 11.5 and the scale becomes 5.75.
            float want = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) * 1.15f;
            float have = Mathf.Max(0.1f, Mathf.Max(r.size.x, r.size.y, r.size.z));
            go.transform.localScale *= Mathf.Clamp(want / have, 0.5f, 30f);

            // Keeping world position preserves the scale just computed, and FollowCenter then pins
            // it to the collider centre each frame.
            go.transform.SetParent(e.transform, worldPositionStays: true);
            go.AddComponent<FollowCenter>().Body = e.Character;
            return go;
        }
        /// <summary>
        /// Returns the union of all non-particle renderer bounds, or a 1 m cube at the object's
        /// position when there are none. The flag marks whether a first renderer has been taken.
        /// </summary>
        private static Bounds RenderBounds(GameObject go)
        {
            var b = new Bounds(go.transform.position, Vector3.one);
            bool first = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!first) { b = r.bounds; first = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        public static void Grab(Elder e)
        {
            if (GUIManagerHeadless() || e == null) return;
            Play(GrabSfx, e.ClawPoint, Quaternion.identity);
        }

        public static void Arrival(Vector3 at)
        {
            if (GUIManagerHeadless()) return;
            // The effect is raised 1 m off the ground and enlarged 2.5 times.
            Play(ArrivalFx, at + Vector3.up, Quaternion.identity, 2.5f);
            Play(ArrivalSfx, at, Quaternion.identity);
        }

        public static void TotemCall(Vector3 at)
        {
            if (GUIManagerHeadless()) return;
            Play(TotemSfx, at, Quaternion.identity);
            Play(TotemFx, at + Vector3.up * 0.2f, Quaternion.identity, 1.5f);
        }

        /// <summary>
        /// Snaps to the body's collider centre after movement each frame, and stays put if the body
        /// or collider is gone.
        /// </summary>
        private class FollowCenter : MonoBehaviour
        {
            public Character Body;
            private void LateUpdate()
            {
                if (Body != null && Body.m_collider != null) transform.position = Body.m_collider.bounds.center;
            }
        }
    }

    /// <summary>
    /// Fallback shield built from code when no shield prefab exists. It owns its materials and
    /// light.
    /// </summary>
    public class ShieldBubble : MonoBehaviour
    {
        private const int Segments = 64;
        private Transform[] _rings;
        private readonly Material[] _materials = new Material[3];
        private Light _light;
        private Elder _elder;
        public static GameObject Create(Elder e)
        {
            var go = new GameObject("ed_shield");
            go.transform.SetParent(e.transform, false);
            go.AddComponent<ShieldBubble>().Build(e);
            return go;
        }

        /// <summary>
        /// The radius is the largest collider extent × 1.05, divided by the elder's scale because
        /// the rings live in its local space. With extent 3 and scale 2, r is 1.575 local, or 3.15
        /// m in world. The light range multiplies back to world and then by 2.5, giving 7.875.
        /// </summary>
        private void Build(Elder e)
        {
            _elder = e;
            var color = Fx.ColorOf(e.Element);
            // If this shader is missing, the rings keep their default material and their
            // _materials slots stay null, which OnDestroy skips.
            var shader = Shader.Find("Sprites/Default");
            var bounds = e.Character.m_collider != null ? e.Character.m_collider.bounds
                       : new Bounds(e.transform.position + Vector3.up * 2f, Vector3.one * 4f);

            transform.position = bounds.center;
            float r = Mathf.Max(bounds.extents.x, bounds.extents.z, bounds.extents.y) * 1.05f
                      / Mathf.Max(0.01f, e.transform.lossyScale.x);


            _rings = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                var ring = new GameObject("ring" + i);
                ring.transform.SetParent(transform, false);
                // Ring i is tilted 60·i° about X and 30·i° about Y (0/0, 60/30, 120/60), so the
                // three rings cross as a sphere.
                ring.transform.localRotation = Quaternion.Euler(60f * i, 30f * i, 0f);
                var lr = ring.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.positionCount = Segments;
                lr.widthMultiplier = 0.12f * e.transform.lossyScale.x;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                if (shader != null) lr.material = _materials[i] = new Material(shader);
                var g = new Gradient();
                // The colour runs from the element tint at the ends to halfway toward white in the
                // middle. Alpha runs 0.15 → 0.75 → 0.15 around the loop.
                g.SetKeys(new[] { new GradientColorKey(color, 0f),
                                new GradientColorKey(Color.Lerp(color, Color.white, 0.5f), 0.5f),
                                new GradientColorKey(color, 1f) },
                          new[] { new GradientAlphaKey(0.15f, 0f), new GradientAlphaKey(0.75f, 0.5f),
                                new GradientAlphaKey(0.15f, 1f) });
                lr.colorGradient = g;
                for (int s = 0; s < Segments; s++)
                {
                    // The 64 points are evenly spaced on a circle of radius r, and loop closes the
                    // last gap. For example, s = 16 gives a = π/2, placed at (0, 0, r).
                    float a = s * Mathf.PI * 2f / Segments;
                    lr.SetPosition(s, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
                }
                _rings[i] = ring.transform;
            }

            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.range = r * e.transform.lossyScale.x * 2.5f;
            _light.intensity = 1.5f;
            _light.shadows = LightShadows.None;
        }

        private void LateUpdate()
        {
            // If the elder or its character is gone, the rings and light freeze rather than
            // throwing.
            if (_elder == null || _elder.Character == null) return;
            if (_elder.Character.m_collider != null) transform.position = _elder.Character.m_collider.bounds.center;
            float t = Time.time;
            // Ring i spins 18 + 9i °/s about its own Y (18, 27, 36) and rolls (i − 1)·6 °/s about
            // Z (−6, 0, 6). The light pulses between 0.7 and 1.7.
            for (int i = 0; i < _rings.Length; i++)
                _rings[i].Rotate(new Vector3(0f, (18f + i * 9f) * Time.deltaTime, (i - 1) * 6f * Time.deltaTime), Space.Self);
            if (_light != null) _light.intensity = 1.2f + 0.5f * Mathf.Sin(t * 2.2f);
        }

        // The rings' materials were made here and are not freed with them, so they go with the shield.
        private void OnDestroy()
        {
            foreach (var m in _materials) if (m != null) Destroy(m);
        }
    }
}
