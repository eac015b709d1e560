/*
 * Runs a scripted in-game test when an environment variable names an output folder, then quits the
 * game. TryStart attaches the component only if that variable is set and a `-savedir` argument
 * gives a scratch save path. Start hooks the Unity log and starts Run, which waits for the startup
 * screen and item database, resets every plugin config entry to its default, and then either joins
 * a server or builds a local world and runs each flagged Scenario_ method. Check and Note append
 * lines to one report list, and Flush rewrites report.txt from it. Helpers place the player and
 * objects, pose the camera for screenshots, and drive an Elder through grab, carry and drop,
 * comparing heights and health against ElderRules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ElderDragons.Core;
using ElderDragons.Gameplay;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ElderDragons.Dev
{
    /// <summary>
    /// Runs inside the game when ELDERDRAGONS_SELFTEST names a folder, then quits.
    /// Writes the report and the screenshots into that folder.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// The output folder variable uses this name as is. Each flag variable adds "_" and a
        /// suffix to it, for example ELDERDRAGONS_SELFTEST_WORLD or ELDERDRAGONS_SELFTEST_JOIN.
        /// </summary>
        const string EnvPrefix = "ELDERDRAGONS_SELFTEST";
        /// <summary>
        /// TryStart sets this folder right after AddComponent. Unity calls Start later, so the
        /// folder is known by the time Start creates it.
        /// </summary>
        string _out;
        /// <summary>
        /// Only Check changes these counters, and each Check call adds to exactly one of them; Run
        /// writes both into the closing RESULT line.
        /// </summary>
        int _pass, _fail;
        /// <summary>
        /// Scenario_PLAYERCARRY sets this true just before the player is put in the claws and false
        /// again after his fall. Being public and static, other types can read it.
        /// </summary>
        public static bool KeepCarry;
        /// <summary>
        /// Stays null until EnsureTestPatches first runs; a non-null value makes later calls return
        /// at once, so the patches are applied only once.
        /// </summary>
        Harmony _testHarmony;

        /// <summary>
        /// An unset or empty variable returns at once without touching the game, so normal play
        /// never creates the component.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            string env = Environment.GetEnvironmentVariable(EnvPrefix);
            if (string.IsNullOrEmpty(env))
                return;
            // Keeps frames and coroutines running while the game window has no focus, so the timed
            // waits still advance.
            Application.runInBackground = true;
            // The test writes its own profile and world, so the save data path must be a scratch
            // folder named by `-savedir`.
            string[] cli = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so cli[i + 1] always exists. If `-savedir`
            // appears more than once, the last one wins, because each match calls SetSaveDataPath
            // again.
            bool saved = false;
            for (int i = 0; i < cli.Length - 1; i++)
            {
                if (cli[i] == "-savedir" && !string.IsNullOrEmpty(cli[i + 1]))
                {
                    Directory.CreateDirectory(cli[i + 1]);
                    Utils.SetSaveDataPath(cli[i + 1]);
                    saved = true;
                }
            }
            // Without a scratch path, Active stays false and no component is added.
            if (!saved)
            {
                ElderDragonsPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }
            Active = true;
            SelfTest t = host.AddComponent<SelfTest>();
            t._out = env;
        }

        /// <summary>
        /// Set once the self test has been started.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Only the exact text "1" turns a flag on; an unset variable becomes "" and reads as
        /// false. For example, Scenario_PLAYERCARRY runs only when
        /// ELDERDRAGONS_SELFTEST_PLAYERCARRY=1.
        /// </summary>
        static bool Flag(string name) =>
            (Environment.GetEnvironmentVariable(EnvPrefix + "_" + name) ?? "") == "1";

        /// <summary>
        /// OnLog is subscribed here and unsubscribed near the end of Run, so errors logged during
        /// the whole test reach the report.
        /// </summary>
        void Start()
        {
            Directory.CreateDirectory(_out);
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Only errors and exceptions are kept, each with its stack trace. Warnings and plain log
        /// lines are ignored.
        /// </summary>
        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        IEnumerator Run()
        {
            // Give the world and the spawn machinery time to be there.
            float guard = Time.realtimeSinceStartup + 600f;
            // The wait uses real time, so a changed time scale does not stretch it. After 600 s
            // the test goes on even if either instance is still missing.
            while ((FejdStartup.instance == null || ObjectDB.instance == null)
                   && Time.realtimeSinceStartup < guard)
                yield return null;
            yield return new WaitForSecondsRealtime(4f);

            // Every entry goes back to its default, so results do not depend on the local settings
            // file.
            foreach (var kv in ElderDragonsPlugin.Instance.Config)
                kv.Value.BoxedValue = kv.Value.DefaultValue;

            // A set _JOIN variable takes the server path, and the WORLD flag is then ignored, even
            // if it is set.
            string join = Environment.GetEnvironmentVariable(EnvPrefix + "_JOIN");
            if (!string.IsNullOrEmpty(join))
            {
                yield return StartCoroutine(Safe(EnterServer(join)));
                // A missing local player means the join failed; the MP section is then skipped,
                // but the RESULT line is still written.
                if (Player.m_localPlayer != null)
                {
                    _report.Add("=== MP");
                    yield return StartCoroutine(Safe(Multiplayer()));
                }
            }
            else if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null)
                {
                    // Scenario_* in name order, each gated on its own flag, so they stack.
                    var scenarios = typeof(SelfTest)
                        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(m => m.Name.StartsWith("Scenario_") && m.ReturnType == typeof(IEnumerator))
                        .OrderBy(m => m.Name);
                    foreach (var m in scenarios)
                    {
                        // The text after the prefix is the flag suffix, so Scenario_PLAYERCARRY is
                        // gated on Flag("PLAYERCARRY").
                        string name = m.Name.Substring("Scenario_".Length);
                        if (!Flag(name)) continue;
                        _report.Add("=== " + name);
                        // Writing the report before and after each scenario leaves a file on disk
                        // that shows the last scenario entered, even if the game hangs or dies
                        // inside it.
                        Flush();
                        // Scenarios take no arguments, hence the null argument list; the
                        // ReturnType filter above guarantees the cast.
                        yield return StartCoroutine(Safe((IEnumerator)m.Invoke(this, null)));
                        Flush();
                    }
                }
            }
            // This line is written even when nothing ran, which gives "pass 0 fail 0".
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// The whole list is rewritten on each call rather than appended, so the file always
        /// matches _report exactly.
        /// </summary>
        void Flush()
        {
            Directory.CreateDirectory(_out);
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        void Check(bool ok, string what)
        {
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS " : "FAIL ") + what);
        }

        void Note(string s) => _report.Add(s);

        /// <summary>
        /// Saves a fresh profile and world to the legacy file source, makes this instance the
        /// server, and loads the main scene. It then waits up to 300 s for a local player, a
        /// ZNetScene and the end of any teleport.
        /// </summary>
        IEnumerator EnterWorld()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null) { Note("world: no FejdStartup"); yield break; }
            PlayerProfile p = new PlayerProfile("elderdragonstester", FileHelpers.FileSource.Legacy);
            p.SetName("Rider");
            p.m_firstSpawn = false;
            p.Save();
            Game.SetProfile("elderdragonstester", FileHelpers.FileSource.Legacy);
            World w = new World("ElderDragonsTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            w.SaveWorldFWLData(DateTime.Now);
            fs.m_world = w;
            fs.m_startingWorld = true;
            // Hosts the new world locally before the main scene loads.
            ZNet.SetServer(true, false, false, w.m_name, "", w);
            ZNet.ResetServerHost();
            fs.TransitionToMainScene();
            Note("world: loading " + w.m_name + " seed " + w.m_seedName);
            float timeout = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null
                    || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
                yield return null;
            // On timeout this only notes the failure; Run then sees no local player and skips
            // every scenario.
            if (Player.m_localPlayer == null)
            {
                Note("world: player never spawned");
                yield break;
            }
            // The spawn systems need a few seconds of live world to populate the zones.
            yield return new WaitForSecondsRealtime(6f);
            Note("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// The asked height is ignored: the player lands 2 m above the generated terrain height at
        /// x, z. The coroutine then waits for the teleport to end and the zone to load, each wait
        /// with its own limit in seconds, then 2 s more.
        /// </summary>
        IEnumerator GoTo(Player p, Vector3 at)
        {
            at.y = WorldGenerator.instance.GetHeight(at.x, at.z) + 2f;
            p.TeleportTo(at, p.transform.rotation, true);
            yield return WaitFor(() => !p.IsTeleporting(), 60f);
            yield return WaitFor(() => ZoneSystem.instance.IsZoneLoaded(at), 20f);
            yield return new WaitForSecondsRealtime(2f);
        }

        // A camera pose looking at the target from a bearing, a distance and a height.
        static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            Vector3 eye = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist
                          + Vector3.up * height;
            return new Pose(eye, Quaternion.LookRotation(target - eye));
        }

        /// <summary>
        /// GameCamera is switched off so it cannot move the main camera back, the HUD is hidden,
        /// and the field of view is set to 50. All three are put back after the capture.
        /// </summary>
        IEnumerator MainShot(string name, Pose pose)
        {
            Camera main = Utils.GetMainCamera();
            GameCamera gc = GameCamera.instance;
            if (main == null) { Note("mainshot: no camera"); yield break; }
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;
            main.transform.SetPositionAndRotation(pose.position, pose.rotation);
            float fov = main.fieldOfView;
            main.fieldOfView = 50f;
            // Two frames let the moved camera and the hidden HUD render before the capture is
            // asked for.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            Directory.CreateDirectory(_out);
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            // CaptureScreenshot grabs a frame that is rendered later, so the pose is held two more
            // frames before the camera is given back.
            yield return null;
            yield return null;
            main.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// <summary>
        /// Captures the view as it is, without moving the camera or hiding the HUD.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            Directory.CreateDirectory(_out);
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Keeps multi-line text on one report line: "a\nb" becomes "a|b", and null becomes the
        /// word "null".
        /// </summary>
        static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');

        /// <summary>
        /// With no enabled, non-particle renderer, this returns a default Bounds of zero size at
        /// the world origin.
        /// </summary>
        static Bounds RendererBounds(GameObject go)
        {
            Bounds b = new Bounds();
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // A particle system's "bounds" are its emission cone through its max lifetime,
                // not the body it belongs to.
                if (r is ParticleSystemRenderer || !r.enabled)
                    continue;
                // The first renderer seeds the box. Encapsulating into the default Bounds would
                // stretch the box out to the world origin.
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        // State for the cruise checks patched onto Character.UpdateFlying.
        static Character s_cruise;
        static Vector3 s_cruiseVel;
        static float s_cruiseYaw0, s_cruiseTurn, s_cruiseT0;

        /// <summary>
        /// Priority.Last orders these prefixes after other prefixes on the same methods, so
        /// RecordHit sees a hit as the earlier prefixes left it.
        /// </summary>
        void EnsureTestPatches()
        {
            if (_testHarmony != null) return;
            _testHarmony = new Harmony("zap.elderdragons.selftest");
            _testHarmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SelfTest), nameof(RecordHit))) { priority = Priority.Last });
            _testHarmony.Patch(AccessTools.Method(typeof(Character), "UpdateFlying"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SelfTest), nameof(CruisePrefix))) { priority = Priority.Last },
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SelfTest), nameof(CruisePostfix))));
        }

        // The total damage of the last hit each character took.
        static void RecordHit(Character __instance, HitData hit)
        {
            if (hit == null) return;
            s_lastHit[__instance] = hit.GetTotalDamage();
        }

        /// <summary>
        /// _stage is the ground point scenarios build around, and Place measures asked heights from
        /// its y.
        /// </summary>
        Vector3 _home, _stage;

        /// <summary>
        /// The clock only moves forward. Asking for 40000 at 1200 gives 40000, while a clock
        /// already at 50000 stays there. Both values go into the report.
        /// </summary>
        void AgeTheWorld(double atLeast)
        {
            // Moves the server clock forward to at least the given time.
            double t0 = ZNet.instance.m_netTime;
            if (t0 < atLeast) ZNet.instance.m_netTime = atLeast;
            Note($"world time {t0:0} -> {ZNet.instance.m_netTime:0} s");
        }

        const float ServerMaturingDays = 0f;
        const float ServerKnockoutSeconds = 77f;
        const string ServerTotemRecipe = "Stone:3";

        // Brings the claws over the top of the target, a few passes to close in on it.
        IEnumerator AimClaws(Elder e, GameObject target)
        {
            Character d = e.Character;
            for (int i = 0; i < 8 && target != null; i++)
            {
                float top = target.GetComponentsInChildren<Collider>()
                    .Where(x => !x.isTrigger)
                    .Select(x => x.bounds.max.y)
                    .DefaultIfEmpty(target.transform.position.y + 1f)
                    .Max();
                Vector3 off = new Vector3(target.transform.position.x, top + 0.6f, target.transform.position.z)
                              - e.ClawPoint;
                if (i > 0 && off.magnitude < 0.4f) break;
                Vector3 to = d.transform.position + off;
                yield return StartCoroutine(FlyTo(e, to, i == 0 ? 1.5f : 0.4f));
                yield return StartCoroutine(Hover(e, to, 0.5f));
            }
        }

        /// <summary>
        /// An unknown item name returns null and spawns nothing. The item appears 0.3 m above the
        /// ground with the given stack size and is recorded in _spawned.
        /// </summary>
        GameObject Drop(string item, Vector3 at, int stack = 1)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) return null;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            GameObject go = Instantiate(prefab, at, Quaternion.identity);
            go.GetComponent<ItemDrop>().SetStack(stack);
            _spawned.Add(go);
            return go;
        }

        /// <summary>
        /// Example: with the stage at y 30 and ground 32 under the point, a position built from
        /// _stage with y offset 0 gives 32 + 30 - 30 + 0.2 = 32.2, that is 0.2 m above the ground.
        /// Every piece is turned 90 degrees about y.
        /// </summary>
        GameObject Place(string prefab, Vector3 at)
        {
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) { Note("no prefab " + prefab); return null; }
            // The height asked for is kept as a height over the stage.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + at.y - _stage.y + 0.2f;
            GameObject go = Instantiate(p, at, Quaternion.Euler(0f, 90f, 0f));
            _spawned.Add(go);
            return go;
        }

        /// <summary>
        /// Steers the claws onto the target, checks that FindTarget picks it with the expected Hold
        /// kind, grabs it, and flies 30 m forward while measuring how far the load trails the
        /// claws. It then releases the load, waits for the landing, and checks the fall height and,
        /// for creatures, the health lost. ToggleGrab is called twice: the first call grabs and the
        /// second releases.
        /// </summary>
        IEnumerator GrabCarryDrop(Elder e, GameObject target, Elder.Hold kind, string label, float height,
                                  List<GameObject> group = null)
        {
            if (target == null) { Check(false, label + ": target missing"); yield break; }
            Character d = e.Character;
            yield return StartCoroutine(AimClaws(e, target));
            if (target == null) { Check(false, label + ": target vanished before the grab"); yield break; }

            Vector3 over = d.transform.position;
            Elder.Candidate cand = e.FindTarget();
            Note($"{label}: candidate {cand.Kind} '{cand.Name}' at {cand.Distance:0.00} m (claw {e.ClawPoint - target.transform.position})");
            // For a pile, any member of group counts as a match, not only the target itself.
            bool found = cand.View != null && (cand.View.gameObject == target
                         || group != null && group.Contains(cand.View.gameObject));
            Check(cand.Kind == kind && found, $"{label}: the claws find it as {kind}");
            // Reads the on-screen claw hint if there is one, and an empty string otherwise.
            string hint = GameObject.Find("ed_claw_hint")?.GetComponent<Text>()?.text ?? "";
            Note(label + ": hint '" + hint + "'");

            e.ToggleGrab();
            float t0 = Time.time;
            // For up to 4 s, the body is pinned at the grab point with zero velocity each physics
            // step, so the dragon cannot drift off the target before the grab completes.
            while (Time.time - t0 < 4f && !e.Carrying)
            {
                d.m_flying = true;
                d.m_body.position = over;
                d.m_body.linearVelocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
            }
            yield return null;
            Check(e.Carrying && target.GetComponent<Carried>() != null, label + ": in the claws");
            if (group != null)
            {
                int taken = group.Count(g => g != null && g.GetComponent<Carried>() != null);
                Note($"{label}: {taken} of {group.Count} pieces of the pile taken");
            }

            // Fly off forward, climbing to the asked height over the ground ahead.
            float ground = ZoneSystem.instance.GetGroundHeight(over);
            Vector3 to = over + d.transform.forward * 30f;
            to.y = ZoneSystem.instance.GetGroundHeight(to) + height + (over.y - ground);
            float worst = 0f, worstUp = 0f;
            // For items the pivot is compared with a point 0.25 m below the claws; for everything
            // else, the top of its solid colliders is compared with the claws themselves.
            float holdDrop = kind == Elder.Hold.Item ? 0.25f : 0f;
            Vector3 from = d.transform.position;
            t0 = Time.time;
            // Over 3 s, body and transform are both moved along the straight line, and the
            // velocity is set to the matching constant (to - from) / 3, so physics sees the same
            // motion.
            while (Time.time - t0 < 3f)
            {
                float t = (Time.time - t0) / 3f;
                Vector3 at = Vector3.Lerp(from, to, t);
                d.m_flying = true;
                d.m_body.position = at;
                d.transform.position = at;
                d.m_body.linearVelocity = (to - from) / 3f;
                yield return new WaitForFixedUpdate();
                // Samples from the first fifth of the flight are left out, so the load can swing
                // in before it is measured.
                if (target != null && t > 0.2f)
                {
                    worst = Mathf.Max(worst, Utils.DistanceXZ(target.transform.position, e.ClawPoint));
                    float top = kind == Elder.Hold.Item
                        ? target.transform.position.y
                        : target.GetComponentsInChildren<Collider>()
                            .Where(x => !x.isTrigger)
                            .Select(x => x.bounds.max.y)
                            .DefaultIfEmpty(target.transform.position.y)
                            .Max();
                    worstUp = Mathf.Max(worstUp, Mathf.Abs(top - (e.ClawPoint.y - holdDrop)));
                }
            }
            yield return StartCoroutine(Hover(e, to, 0.5f));

            // Only the "log" run checks this. The type is looked up by name, so when it is absent
            // the method comes back null and the check is skipped.
            if (label == "log")
            {
                // Better Riding, when it is installed, must still count the dragon as flying.
                MethodInfo inAir = AccessTools.Method(
                    AccessTools.TypeByName("BetterRiding.Behaviour.MountController"), "IsInAir");
                if (inAir != null)
                {
                    Vector3 lp = target.transform.position;
                    bool air = (bool)inAir.Invoke(null, new object[] { e.Tame.m_saddle });
                    Note($"log: Better Riding IsInAir {air} (dragon {to.y - ZoneSystem.instance.GetGroundHeight(to):0.0} m up, log {lp.y - ZoneSystem.instance.GetGroundHeight(lp):0.0} m up)");
                    Check(air, "log: Better Riding still sees the dragon in the air with a log in its claws");
                }
            }
            Note($"{label}: trailed the claws by at most {worst:0.00} m sideways, {worstUp:0.00} m up or down while flying");
            Check(worst < 1f && worstUp < 1f, label + ": it hangs under the claws in flight");
            Vector3 mid = (e.ClawPoint + target.transform.position) * 0.5f;
            yield return StartCoroutine(MainShot("c_" + label + "_carried",
                Look(mid, d.transform.eulerAngles.y + 90f, 24f, 0f)));

            // The drop height and the starting health are taken before release. Health is read
            // only when the target is a creature.
            float dropY = target.transform.position.y;
            Character tc = target.GetComponent<Character>();
            float hpBefore = tc != null ? tc.GetHealth() : 0f;
            e.ToggleGrab();
            yield return new WaitForSecondsRealtime(0.3f);
            Check(!e.Carrying && (target == null || target.GetComponent<Carried>() == null), label + ": let go");
            float wait = Time.time;
            // Hovers for up to 10 s until the load lands. A creature counts as landed when it is
            // on the ground and FallWatch no longer watches it; anything else counts once it is
            // within 1.5 m of the ground.
            while (Time.time - wait < 10f)
            {
                yield return StartCoroutine(Hover(e, to, 0.2f));
                if (target == null) break;
                bool landed = tc != null
                    ? tc.IsOnGround() && !FallWatch.Watching(tc)
                    : target.transform.position.y < ZoneSystem.instance.GetGroundHeight(target.transform.position) + 1.5f;
                if (landed) break;
            }
            // A target destroyed by the drop only gets a note, with no fall or damage checks.
            if (target == null)
            {
                Note(label + ": gone after the drop");
                yield break;
            }
            float fell = dropY - target.transform.position.y;
            Note($"{label}: fell {fell:0.0} m");
            // The load must fall more than 60 % of the asked height, so a 10 m carry needs over 6
            // m.
            Check(fell > height * 0.6f, label + ": it fell to the ground");
            if (tc != null)
            {
                float due = ElderRules.CreatureFallDamage(fell, tc.GetMaxHealth(), Cfg.CreatureFallScale.Value);
                // A creature that died counts as having lost all of its starting health.
                float lost = hpBefore - (Alive(tc) ? tc.GetHealth() : 0f);
                Note($"{label}: lost {lost:0} health, the rule says {due:0}");
                // The expected loss is capped at the starting health, and the tolerance is the
                // larger of 5 and 15 % of the rule's value. With due 40 and 100 health, the loss
                // must fall between 34 and 46. With due 200, the expected 100 allows 30 either
                // way.
                Check(Mathf.Abs(lost - Mathf.Min(due, hpBefore)) < Mathf.Max(5f, due * 0.15f),
                    label + ": fall damage by the players' rule");
            }
        }

        /// <summary>A player in the claws: held while flying, a jump to break free, the fall, a chair, and what two Elders lift.</summary>
        IEnumerator Scenario_PLAYERCARRY()
        {
            AgeTheWorld(40000);

            yield return StartCoroutine(Stage(5));
            Vector3 c = _stage;
            Player p = Player.m_localPlayer;

            Elder elder = SpawnElder("Dragon_Frost_4", c + new Vector3(0f, 0f, 6f), 0f, true);
            Character dragon = elder.Character;
            yield return new WaitForSecondsRealtime(1.5f);

            Stand(p, c + new Vector3(0f, 0f, 6.5f));
            yield return new WaitForSecondsRealtime(0.5f);

            // The carry list holds the player's ZDOID, and his own client must attach him to the
            // claws within 3 s.
            KeepCarry = true;
            elder.WriteCarry(new List<ZDOID> { p.GetZDOID() });
            yield return WaitFor(() => Carried.For(p) != null, 3f);
            Check(Carried.For(p) != null,
                "the carried player hangs himself into the claws on his own client");
            // Climbs to 18 m above the dragon and 10 m ahead of it.
            Vector3 up = dragon.transform.position + Vector3.up * 18f + dragon.transform.forward * 10f;
            yield return StartCoroutine(FlyTo(elder, up, 2.5f));
            yield return StartCoroutine(Hover(elder, up, 0.5f));
            // The gap is measured from 1.75 m above the player's feet to the claw point and must
            // stay under 0.8 m.
            float gap = Vector3.Distance(p.transform.position + Vector3.up * 1.75f, elder.ClawPoint);
            Note($"player under the claws: gap {gap:0.00} m, player {p.transform.position.y - ZoneSystem.instance.GetGroundHeight(p.transform.position):0.0} m above ground");
            Check(gap < 0.8f, "he hangs under the claws while the dragon flies");
            yield return StartCoroutine(MainShot("p01_player_carried", Look(p.transform.position + Vector3.up * 1.5f,
                dragon.transform.eulerAngles.y + 90f, 11f, -1.5f)));

            // Jump, and the claws give way.
            float baseHp = p.m_baseHP;
            // For this part the player has 200 base health, god mode is off, and he starts at full
            // health, so the fall can cost health that is then measured. The old values are
            // restored after the landing.
            p.m_baseHP = 200f;
            p.SetMaxHealth(200, false);
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            float hp = p.GetHealth();
            // The fall is measured from this height, taken just before the jump.
            float way = p.transform.position.y;
            // Every input is off except jump, the eighth flag. One frame later the player must
            // already be out of the claws.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
            yield return null;
            Check(Carried.For(p) == null, "a jump breaks free");
            float t0 = Time.time;
            while (Time.time - t0 < 3f)
            {
                yield return StartCoroutine(Hover(elder, up, 0.1f));
                if (!elder.Carrying) break;
            }
            Check(!elder.Carrying, "the dragon's claws are empty again");
            yield return WaitFor(() => p.IsOnGround(), 10f);
            yield return new WaitForSecondsRealtime(1f);

            float fell = way - p.transform.position.y;
            // The expected loss is the rule's share times 100, capped at the health he had. He
            // must be alive and within 3 health of that.
            float due = ElderRules.FallShare(fell) * 100f;
            float taken = hp - p.GetHealth();
            Note($"player fell {fell:0.0} m, lost {taken:0} of {hp:0} health (vanilla rule {due:0})");
            // The fall is counted from where he broke free.
            Check(!p.IsDead() && Mathf.Abs(taken - Mathf.Min(due, hp)) < 3f,
                "he takes the game's fall damage, counted from where he broke free");
            p.m_baseHP = baseHp;
            p.SetHealth(p.GetMaxHealth());
            p.SetGodMode(true);
            KeepCarry = false;

            Check(!Elder.SeatedElsewhere(p), "standing, he does not count as seated");
            // Sits 4 m along x and 4 m back along z from the stage point, at ground level.
            var chairGo = Place("piece_chair", c + new Vector3(4f, 0f, -4f));
            yield return new WaitForSecondsRealtime(1f);
            Chair chair = chairGo != null ? chairGo.GetComponentInChildren<Chair>() : null;
            if (chair != null)
            {
                // Uses the chair's attach point if it has one, else the chair's own position. The
                // player is stood 0.8 m in front of it and given 2.5 s to settle before Interact.
                Vector3 seat = chair.m_attachPoint != null ? chair.m_attachPoint.position
                                                           : chair.transform.position;
                Stand(p, seat + chair.transform.forward * 0.8f);
                yield return new WaitForSecondsRealtime(2.5f);
                chair.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(1f);
                Note($"chair: attached {p.IsAttached()}, {Vector3.Distance(p.transform.position, seat):0.00} m from the seat (use {chair.m_useDistance}), seated {Elder.SeatedElsewhere(p)}");
                Check(p.IsAttached() && Elder.SeatedElsewhere(p),
                    "on a chair his seat shows in his ZDO for other clients");
                p.AttachStop();
                yield return new WaitForSecondsRealtime(0.5f);
                Check(!Elder.SeatedElsewhere(p), "and is gone when he stands up");
            }
            else
            {
                Check(false, "a chair to sit on");
            }

            // A black Elder lifts at least a troll, and more than a fire Elder.
            Elder black = SpawnElder("Dragon_BigblackD_4", c + new Vector3(-25f, 0f, 20f), 0f, true);
            Elder fire = SpawnElder("Dragon_Fire_4", c + new Vector3(25f, 0f, 20f), 0f, true);
            yield return new WaitForSecondsRealtime(1.5f);
            if (black != null && fire != null)
            {
                // Both heights use the same config maximum and the factor 1.2, so only each
                // Elder's scale differs. The black one must lift at least as high as the fire one
                // and over 6.7 m.
                float bh = ElderRules.LiftHeight(Cfg.MaxCreatureHeight.Value, black.Scale, 1.2f);
                float fh = ElderRules.LiftHeight(Cfg.MaxCreatureHeight.Value, fire.Scale, 1.2f);
                Note($"lift: black {bh:0.0} m (scale {black.Scale:0.00}), fire {fh:0.0} m (scale {fire.Scale:0.00}); troll 6.6 m");
                Check(bh >= fh && bh > 6.7f, "the black Elder lifts at least a troll, more than a fire Elder");
            }
        }
    }
}
