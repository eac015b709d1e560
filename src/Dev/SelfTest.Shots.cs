/*
 * Sets up and captures a scripted series of dragon screenshots. Scenario_SHOTS ages the world,
 * calls Stage to choose and clear a dry, flat spot, then spawns tamed dragons, a totem and a troll
 * and waits in real time before each MainShot or Shot. Stage, FlatSpot and DryFlat choose ground
 * from generated heights. ClearArea removes scenery around a point while sparing players, tamed
 * characters and everything in _spawned. Safe runs a step so that an exception is logged to
 * _report and counted rather than ending the run, and Touches tallies collision contacts by
 * collider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElderDragons.Gameplay;
using HarmonyLib;
using UnityEngine;

namespace ElderDragons.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Safe adds one entry per failed step, as "step failed: " followed by the exception text.
        /// </summary>
        readonly List<string> _report = new List<string>();
        /// <summary>
        /// Objects instantiated here. Stage and the scenario destroy the ones still alive and clear
        /// the list, and ClearArea never removes a listed object.
        /// </summary>
        readonly List<GameObject> _spawned = new List<GameObject>();

        static readonly Dictionary<Character, float> s_lastHit = new Dictionary<Character, float>();
        static readonly string[] HungerKinds = { "Dragon_Fire_0", "Dragon_Frost_1", "Dragon_Lightning_2", "Dragon_Poison_3", "Dragon_BigblackD_4" };
        static readonly string[] Elders = { "Dragon_Fire_4", "Dragon_Frost_4", "Dragon_Lightning_4", "Dragon_Poison_4", "Dragon_BigblackD_4" };

        /// <summary>
        /// The shots run in a fixed order: stage slot 6, the awakening, the totem, the knocked-out
        /// poison elder, then the mounted carry. WaitForSecondsRealtime is used so the pauses are
        /// not scaled by Time.timeScale.
        /// </summary>
        private IEnumerator Scenario_SHOTS()
        {
            AgeTheWorld(40000);
            Cfg.KnockoutSeconds.Value = 600f;
            yield return StartCoroutine(Stage(6));
            Vector3 c = _stage;
            Player p = Player.m_localPlayer;
            // Stage sets debug time 0.38 with debug time-of-day on, and this replaces it with 0.36
            // after staging.
            EnvMan.instance.m_debugTime = 0.36f;

            // The age argument moves the spawn time back by Elder.NeededSeconds plus 30 seconds,
            // so this dragon starts 30 seconds past that threshold.
            Character due = SpawnTame("Dragon_Fire_4", c + new Vector3(0, 0, 12f), 180f, Elder.NeededSeconds + 30, true);
            Stand(p, c + new Vector3(0, 0, -20f));
            Elder ed = Elder.For(due);
            // WaitFor gives up silently after 6 real seconds, so the shots go ahead even if
            // Awakened never becomes true.
            yield return WaitFor(() => ed != null && ed.Awakened, 6);
            yield return new WaitForSecondsRealtime(3);
            yield return StartCoroutine(MainShot("01_awakening", Look(due.transform.position + Vector3.up * 3.5f, 195, 17, 1.2f)));
            yield return new WaitForSecondsRealtime(7);
            yield return StartCoroutine(MainShot("02_elder_fire", Look(due.transform.position + Vector3.up * 3f, 150, 19, 2.5f)));

            // 03/04: a totem with a frost and a lightning elder beside it
            var tprefab = ZNetScene.instance.GetPrefab(Pieces.TotemPrefab);
            Vector3 tp = c + new Vector3(-26f, 0, -4f);
            // The height comes from the loaded ground, so the totem sits on the terrain rather
            // than at the stage's height.
            tp.y = ZoneSystem.instance.GetGroundHeight(tp);
            GameObject totem = UnityEngine.Object.Instantiate(tprefab, tp, Quaternion.Euler(0f, 160, 0f));
            _spawned.Add(totem);
            SpawnElder("Dragon_Frost_4", tp + new Vector3(-10f, 0, 9f), 150, true);
            SpawnElder("Dragon_Lightning_4", tp + new Vector3(9f, 0, 11f), 210, true);
            yield return new WaitForSecondsRealtime(6);
            yield return StartCoroutine(MainShot("03_totem", Look(tp + Vector3.up * 2.5f, 160, 20, 2.5f)));
            yield return StartCoroutine(MainShot("04_totem_close", Look(tp + Vector3.up * 1.6f, 175, 5.5f, 0.5f)));

            // 05: the poison elder is knocked out; it is given time to settle before the hit
            Elder poison = SpawnElder("Dragon_Poison_4", c + new Vector3(30f, 0, 2f), 250f, true);
            yield return new WaitForSecondsRealtime(1.5f);
            Hit(poison.Character, 1e10f, null);
            yield return new WaitForSecondsRealtime(4);
            yield return StartCoroutine(MainShot("05_unconscious", Look(poison.Character.GetCenterPoint(), 160, 17, 3f)));

            // This clears everything spawned for shots 01–05 before the mount sequence. The 110 m
            // radius is wider than the 50 m that Stage cleared, and it covers the totem group
            // about 36 m from the centre.
            foreach (GameObject o in _spawned) if (o != null) ZNetScene.instance.Destroy(o);
            _spawned.Clear();
            ClearArea(c, 110);

            // 06-07: a saddled fire elder, mounted
            Elder red = SpawnElder("Dragon_Fire_4", c + new Vector3(-10f, 0, 0f), 90, true);
            yield return new WaitForSecondsRealtime(1);
            red.Tame.m_nview.InvokeRPC("AddSaddle");
            yield return new WaitForSecondsRealtime(1);
            yield return StartCoroutine(Mount(p, red));

            // 06: a passive troll is grabbed, carried up and framed from above
            Character troll = SpawnTame("Troll", c + new Vector3(10f, 0, 0f), 270, 0, false);
            // SpawnTame returns null when the prefab is missing. In that case shots 06,
            // icon_source and 07 are all skipped.
            if (troll != null)
            {
                troll.GetComponent<MonsterAI>().m_alertRange = 0f;
                troll.GetComponent<MonsterAI>().SetHuntPlayer(false);
            }
            yield return new WaitForSecondsRealtime(1.5f);
            if (troll != null)
            {
                yield return StartCoroutine(AimClaws(red, troll.gameObject));
                red.ToggleGrab();
                yield return WaitFor(() => red.Carrying, 3);
                // The climb target is 10 m along x and 26 m above the dragon's position at the
                // time of the grab.
                Vector3 from = red.transform.position + new Vector3(10f, 26f, 0f);
                yield return StartCoroutine(FlyTo(red, from, 2.5f));
                yield return StartCoroutine(Hover(red, from, 0.8f));
                // This is the midpoint of the claws and the troll, raised 1.5 m. For example,
                // claws at y 30 and troll at y 26 give a target at y 29.5, framing both.
                Vector3 mid = (red.ClawPoint + troll.transform.position) * 0.5f + Vector3.up * 1.5f;
                yield return StartCoroutine(MainShot("06_troll_in_claws", Look(mid, 200f, 28, -4f)));
                yield return StartCoroutine(MainShot("icon_source", Look(mid + Vector3.up * 0.5f, 215f, 18, -5f)));

                // 07: the same carry, seen from the saddle
                p.SetLookDir(red.transform.forward);
                p.m_lookPitch = 20f;
                p.UpdateEyeRotation();
                yield return new WaitForSecondsRealtime(1);
                yield return StartCoroutine(Shot("07_rider_view"));
                red.ToggleGrab();
                yield return new WaitForSecondsRealtime(2);
            }
        }

        /// <summary>
        /// The stage point is slot*60 m along x from _home. If it is not DryFlat, up to eight 45°
        /// rotations at the same radius are tried. At i = 7 the angle is 360°, so the final
        /// fallback is the first point again. Slot 0 never retries and is _home itself.
        /// </summary>
        IEnumerator Stage(int slot)
        {
            Player p = Player.m_localPlayer;
            p.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.38f;
            EnvMan.instance.m_debugEnv = "Clear";
            ClutterSystem.instance.m_quality = ClutterSystem.Quality.Low;
            ClutterSystem.instance.ClearAll();
            foreach (GameObject o in _spawned) if (o != null) ZNetScene.instance.Destroy(o);
            _spawned.Clear();
            // Vector3.zero marks _home as unset, so the FlatSpot search runs only on the first
            // Stage.
            if (_home == Vector3.zero) _home = FlatSpot(p.transform.position);
            Vector3 s = _home + new Vector3(slot * 60f, 0, 0f);
            for (int i = 0; i < 8 && slot > 0 && !DryFlat(s); i++)
                s = _home + Quaternion.Euler(0f, 45f * (i + 1), 0f) * new Vector3(slot * 60f, 0, 0f);
            // The zone may not be loaded yet, so the generator height is a first estimate. The
            // ground height is read again after the loading wait.
            s.y = WorldGenerator.instance.GetHeight(s.x, s.z) + 1f;

            p.transform.position = s + new Vector3(0, 1f, -7f);
            // Setting the rigidbody as well as the transform stops physics from pulling the player
            // back to the old spot.
            p.m_body.position = p.transform.position;
            float limit = Time.realtimeSinceStartup + 20;
            while (Time.realtimeSinceStartup < limit && !ZoneSystem.instance.IsZoneLoaded(s)) yield return null;
            yield return new WaitForSecondsRealtime(1.5f);
            s.y = ZoneSystem.instance.GetGroundHeight(s);
            Note($"stage {slot} at {s} (water {ZoneSystem.instance.m_waterLevel})");
            Stand(p, s + new Vector3(0, 0, -12f));
            yield return new WaitForSecondsRealtime(2.5f);
            ClearArea(s, 50f);
            yield return new WaitForSecondsRealtime(0.5f);
            // _stage is assigned last, so it only ever holds the ground-corrected, cleared
            // position.
            _stage = s;
        }

        /// <summary>
        /// The check accepts a point at least 1.5 m above water whose eight ring samples, 14 m out
        /// and 45° apart, each sit at least 1 m above water and within 2.5 m of the centre. With
        /// water at 30 and the centre at 32, a sample at 29.4 fails. It uses generator heights, so
        /// it works before the zone is loaded.
        /// </summary>
        static bool DryFlat(Vector3 c)
        {
            float w = ZoneSystem.instance.m_waterLevel;
            float vg = WorldGenerator.instance.GetHeight(c.x, c.z);
            if (vg < w + 1.5f) return false;
            for (int i = 0; i < 8; i++)
            {
                Vector3 v = c + Quaternion.Euler(0f, i * 45f, 0) * Vector3.forward * 14f;
                float g = WorldGenerator.instance.GetHeight(v.x, v.z);
                if (g < w + 1f || Mathf.Abs(g - vg) > 2.5f) return false;
            }
            return true;
        }

        static void Stand(Player p, Vector3 at)
        {
            // The player is placed 0.1 m above the ground, and zeroing the velocity stops any fall
            // in progress from carrying on after the move.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Distance is measured on XZ only, so the cleared area is a vertical column of radius r.
        /// Among the characters, only untamed ones are destroyed, and the total destroyed is
        /// logged.
        /// </summary>
        void ClearArea(Vector3 c, float r)
        {
            int n = 0;
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (v == null || !v.IsValid() || v.GetComponent<Player>() != null) continue;
                if (Utils.DistanceXZ(v.transform.position, c) > r || _spawned.Contains(v.gameObject)) continue;
                if (v.GetComponent<TreeBase>() || v.GetComponent<TreeLog>() || v.GetComponent<Destructible>()
                    || v.GetComponent<MineRock>() || v.GetComponent<MineRock5>() || v.GetComponent<Pickable>()
                    || v.GetComponent<ItemDrop>() || (v.GetComponent<Character>() && !v.GetComponent<Character>().IsTamed()))
                { v.Destroy(); n++; }
            }
            Note($"scene: cleared {n} objects");
        }

        /// <summary>
        /// The search covers rings from 60 m to 396 m in 8 m steps (43 rings) at 24 angles 15°
        /// apart. A candidate must be Meadows, at least 2 m above water, and pass 36 samples (12
        /// directions × 6/12/20 m), each over 1.5 m above water and within 1.5 m of the centre. If
        /// none passes, it returns a point 60 m along x, keeping the height of from.
        /// </summary>
        Vector3 FlatSpot(Vector3 from)
        {
            float w = ZoneSystem.instance.m_waterLevel;
            for (float r = 60; r < 400; r += 8)
            {
                for (int a = 0; a < 24; a++)
                {
                    float ang = a * Mathf.PI * 2f / 24f;
                    Vector3 c = new Vector3(from.x + Mathf.Cos(ang) * r, 0, from.z + Mathf.Sin(ang) * r);
                    if (WorldGenerator.instance.GetBiome(c) != Heightmap.Biome.Meadows) continue;
                    float y = WorldGenerator.instance.GetHeight(c.x, c.z);
                    if (y < w + 2) continue;
                    bool ok = true;
                    for (int p = 0; p < 12 && ok; p++)
                    {
                        float pa = p * Mathf.PI / 6f;
                        foreach (float d in new[] { 6f, 12f, 20f })
                        {
                            Vector3 q = c + new Vector3(Mathf.Cos(pa), 0, Mathf.Sin(pa)) * d;
                            float qy = WorldGenerator.instance.GetHeight(q.x, q.z);
                            ok &= qy > w + 1.5f && Mathf.Abs(qy - y) < 1.5f;
                        }
                    }
                    if (ok) return new Vector3(c.x, y, c.z);
                }
            }
            Note("scene: no flat spot found");
            return from + new Vector3(60, 0, 0);
        }

        // placed on the map's ground; age is set by moving the spawn time in its save data back
        Character SpawnTame(string prefab, Vector3 at, float yaw = 0, double age = 0, bool full = true)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            if (template == null) { Note($"spawn: no prefab {prefab}"); return null; }
            // The object is placed 0.3 m above the loaded ground so it does not start intersecting
            // the terrain.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            GameObject g = UnityEngine.Object.Instantiate(template, at, Quaternion.Euler(0f, yaw, 0f));
            _spawned.Add(g);
            Character c = g.GetComponent<Character>();
            ZNetView n = g.GetComponent<ZNetView>();
            if (full)
            {
                Tameable t = g.GetComponent<Tameable>();
                if (t != null) t.Tame();
                else c.SetTamed(true);
            }
            // The wander range is zeroed and the interval set to 9999 s so the creature stays
            // where it was placed.
            MonsterAI ai = g.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetFollowTarget(null);
                ai.m_randomMoveRange = 0f;
                ai.m_randomMoveInterval = 9999f;
            }
            var proc = g.GetComponent<Procreation>();
            if (proc != null) GameObject.Destroy(proc);
            if (n != null && n.GetZDO() != null)
            {
                n.GetZDO().Set("WB_Evaluated", true);
                if (age > 0)
                    n.GetZDO().Set(ZDOVars.s_spawnTime, (ZNet.instance.GetTime().AddSeconds(-age)).Ticks);
            }
            return c;
        }

        /// <summary>
        /// The condition is polled once per frame. A condition already true returns without
        /// yielding, and a timeout ends the wait the same way as success.
        /// </summary>
        IEnumerator WaitFor(Func<bool> cond, float seconds)
        {
            float limit = Time.realtimeSinceStartup + seconds;
            while (!cond() && Time.realtimeSinceStartup < limit) yield return null;
        }

        static bool Alive(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid() && !c.IsDead();

        // runs a step, recording an exception as a failure instead of breaking the whole run
        IEnumerator Safe(IEnumerator inner)
        {
            while (true)
            {
                object current;
                // C# forbids yield inside a try that has a catch, so MoveNext and Current are read
                // in the try and the yield happens after it.
                try
                {
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    _report.Add("step failed: " + e);
                    _fail++;
                    yield break;
                }
                yield return current;
            }
        }

        /// <summary>
        /// Unity calls OnCollisionStay every physics step for each touching collider, so each count
        /// is the number of steps in contact, keyed by root name, collider name and layer.
        /// </summary>
        class Touches : MonoBehaviour
        {
            public readonly Dictionary<string, int> Seen = new Dictionary<string, int>();

            void OnCollisionStay(Collision c)
            {
                string key = c.collider.transform.root.name + "/" + c.collider.name + " (" + LayerMask.LayerToName(c.collider.gameObject.layer) + ")";
                // For a new key TryGetValue leaves n at 0, so the first contact stores 1.
                Seen.TryGetValue(key, out int n);
                Seen[key] = n + 1;
            }
        }
    }
}
