/*
 * Measures how much the picture, the dragon and carried loads jitter in flight, and checks the
 * results against thresholds. Scenario_JITTER runs the stages in order: mount a saddled Elder, fly
 * it with the rider-steadying and smooth-turning flags off and then on, carry each test load,
 * carry the player, then watch a due Elder awaken. Every flight goes through FlyFrames, which
 * climbs, cruises and calls Record to sample one Frame per rendered frame. Jolts and TurnJolts
 * turn those samples into deviations from a time-weighted straight path, and RideReport and
 * LoadReport summarise them as RMS and 95th-percentile figures. The static flags
 * Patches.SteadyRider, Elder.SmoothTurning and KeepCarry are changed for single stages and set
 * back afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ElderDragons.Gameplay;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace ElderDragons.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // One recorded frame of a flight: times, camera, dragon, claws, load and body.
        private struct Frame
        {
            /// <summary>
            /// T is seconds since the recording began and Dt is that frame's Time.deltaTime, which
            /// Jolts uses to weight the neighbouring frames; FixedT is Time.fixedTime.
            /// </summary>
            public float T, Dt, FixedT;
            /// <summary>
            /// Load stays Vector3.zero when nothing is carried; Eye is the local player's eye; Body
            /// and Vel come from the dragon's rigidbody, not its transform.
            /// </summary>
            public Vector3 Cam, Dragon, Claw, Load, Eye, Body, Vel;
            /// <summary>
            /// LoadRot is Quaternion.identity when there is no load.
            /// </summary>
            public Quaternion CamRot, DragonRot, LoadRot;
        }

        /// <summary>
        /// Returns up to four keys with the highest counts as "key ×count" joined by "; ", or
        /// "nothing" for an empty map; for example {a:3, b:5} gives "b ×5; a ×3", and ties keep
        /// dictionary order because the sort is stable.
        /// </summary>
        private static string Top(Dictionary<string, int> d) =>
            d.Count == 0 ? "nothing" :
            string.Join("; ", d.OrderByDescending(x => x.Value).Take(4).Select(x => x.Key + " ×" + x.Value));

        /// <summary>
        /// Samples one Frame after each rendered frame for `seconds` of game time, stopping early
        /// if the dragon or camera is gone or a given load disappears. Along the way it counts
        /// ground frames, the frame where the claws let go, and colliders between the eye and the
        /// camera. A Touches component added to the body supplies the contact tally, and it is
        /// removed after the summary note.
        /// </summary>
        private IEnumerator Record(List<Frame> frames, Elder e, GameObject load, float seconds)
        {
            // With no main camera the loop below never runs, and only the summary note is written.
            Camera cam = global::Utils.GetMainCamera();
            Player p = Player.m_localPlayer;
            // Keeps "no load was given" apart from "the load was destroyed", since a destroyed
            // Unity object also compares equal to null.
            bool hadLoad = load != null;
            var touch = e.Character.m_body.gameObject.AddComponent<Touches>();
            Dictionary<string, int> blocks = new Dictionary<string, int>();
            // lostAt stays -1 if the claws never release.
            int grounded = 0, lostAt = -1;
            // Captured once, so lostAt is only set when carrying goes from true at the start to
            // false later.
            bool carrying = e.Carrying;
            // Without a GameCamera the mask is empty, so the sphere cast hits nothing and the
            // tally reads "nothing".
            LayerMask mask = GameCamera.instance != null ? GameCamera.instance.m_blockCameraMask : (LayerMask)0;
            if (load != null)
            {
                ZNetView nv = load.GetComponent<ZNetView>();
                // Logs the load's starting state: whether it has a Carried component, whether this
                // client owns its network view, whether the Elder lists itself as carrying, and
                // its distance from the claw point.
                Note("jitter load at the start: held " + (load.GetComponent<Carried>() != null) + ", ours " + (nv != null && nv.IsValid() && nv.IsOwner()) +
                     ", listed " + e.Carrying + ", " + Vector3.Distance(load.transform.position, e.ClawPoint).ToString("0.0") + " m from the claws");
            }
            // Time.time is scaled game time, so the recording length follows the time scale.
            float t0 = Time.time;
            while (Time.time - t0 < seconds && e != null && cam != null)
            {
                // Sampling at end of frame records the positions that were drawn, after all
                // updates and camera movement.
                yield return new WaitForEndOfFrame();
                if (e == null || cam == null) break;
                if (load == null && hadLoad) { Note("jitter: the load is gone during the flight"); break; }
                if (e.Character.IsOnGround()) grounded++;
                // frames.Count here is the index the frame added below will get.
                if (carrying && !e.Carrying && lostAt < 0) lostAt = frames.Count;
                Vector3 eye = p.m_eye.position;
                Vector3 toCam = cam.transform.position - eye;
                // A 0.2 m sphere swept from the eye to 1 m beyond the camera; every collider it
                // meets is counted once for this frame.
                foreach (RaycastHit h in Physics.SphereCastAll(eye, 0.2f, toCam.normalized, toCam.magnitude + 1f, mask))
                {
                    // Colliders with the same root name, collider name and layer share one key, so
                    // separate objects with equal names merge into one count.
                    string key = h.collider.transform.root.name + "/" + h.collider.name + " (" + LayerMask.LayerToName(h.collider.gameObject.layer) + ")";
                    // A new key leaves n at 0, so its count starts at 1.
                    blocks.TryGetValue(key, out int n);
                    blocks[key] = n + 1;
                }
                frames.Add(new Frame
                {
                    T = Time.time - t0, Dt = Time.deltaTime,
                    Cam = cam.transform.position, CamRot = cam.transform.rotation,
                    Dragon = e.transform.position, DragonRot = e.ShownRotation, Claw = e.ClawPoint,
                    Load = load != null ? load.transform.position : Vector3.zero,
                    LoadRot = load != null ? load.transform.rotation : Quaternion.identity,
                    Eye = p.m_eye.position,
                    Body = e.Character.m_body.position, Vel = e.Character.m_body.linearVelocity, FixedT = Time.fixedTime
                });
            }
            // Example: "the claws let go at frame 37" means the 38th recorded frame was the first
            // with Carrying false.
            Note("jitter flight: the body touched " + Top(touch.Seen) + "; on the ground " + grounded + " frames; " +
                 (carrying ? (lostAt >= 0 ? "the claws let go at frame " + lostAt : "the claws held on") : "nothing carried") +
                 "; the camera ray met " + Top(blocks));
            if (touch != null) Destroy(touch);
        }

        /// <summary>
        /// For each interior frame, predicts the value by linear interpolation between the previous
        /// and next frames at fraction dtA/(dtA+dtB), and reports the miss in millimetres. Example:
        /// values 0, 0.0125, 0.02 m with dtA = dtB = 0.01 give a prediction of 0.01 and a jolt of
        /// 2.5 mm. Steady motion scores zero even with uneven frame times. The first and last
        /// frames get no entry, so fewer than three frames give an empty list.
        /// </summary>
        private static List<float> Jolts(List<Frame> f, System.Func<Frame, Vector3> at)
        {
            List<float> jolt = new List<float>();
            for (int i = 1; i + 1 < f.Count; i++)
            {
                float dtA = f[i].Dt, dtB = f[i + 1].Dt;
                // A zero or negative time step would make the weight undefined, so such frames are
                // skipped.
                if (dtA <= 0f || dtB <= 0f) continue;
                Vector3 pred = at(f[i - 1]) + (at(f[i + 1]) - at(f[i - 1])) * (dtA / (dtA + dtB));
                jolt.Add((at(f[i]) - pred).magnitude * 1000f);
            }
            return jolt;
        }
        /// <summary>
        /// Same scheme for rotations: Slerp between the neighbours at the time-weighted fraction,
        /// and the angle in degrees from the actual rotation.
        /// </summary>
        private static List<float> TurnJolts(List<Frame> f, System.Func<Frame, Quaternion> at)
        {
            List<float> jolt = new List<float>();
            for (int i = 1; i + 1 < f.Count; i++)
            {
                float dtA = f[i].Dt, dtB = f[i + 1].Dt;
                if (dtA <= 0f || dtB <= 0f) continue;
                jolt.Add(Quaternion.Angle(at(f[i]), Quaternion.Slerp(at(f[i - 1]), at(f[i + 1]), dtA / (dtA + dtB))));
            }
            return jolt;
        }
        /// <summary>
        /// Example: [3, 4] gives sqrt(12.5) ≈ 3.54; an empty list gives 0.
        /// </summary>
        private static float Rms(List<float> l) => l.Count == 0 ? 0f : Mathf.Sqrt(l.Average(x => x * x));
        /// <summary>
        /// Picks index floor(n·0.95) of the sorted values, which stays below n for any n ≥ 1; with
        /// 20 values that is index 19, the maximum.
        /// </summary>
        private static float P95(List<float> l) => l.Count == 0 ? 0f : l.OrderBy(x => x).ElementAt((int)(l.Count * 0.95f));
        /// <summary>
        /// Frames per second over the recorded span; the 0.01 s floor avoids dividing by zero when
        /// all frames share one time, and callers pass at least 20 frames.
        /// </summary>
        private static float Fps(List<Frame> f) => f.Count / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T);

        /// <summary>
        /// Reports on the rider's view for one flight: camera position and rotation jolt, dragon
        /// position and rotation jolt, mean speed and the largest pitch or roll. Only camera RMS
        /// under 3 mm and camera turn under 0.1° decide the check; the dragon figures are only
        /// noted.
        /// </summary>
        private void RideReport(string what, List<Frame> f)
        {
            // Fewer than 20 frames fail outright, so an aborted flight never passes.
            if (f.Count < 20) { Check(false, "jitter " + what + ": only " + f.Count + " frames"); return; }
            float rms = Rms(Jolts(f, x => x.Cam)), turn = Rms(TurnJolts(f, x => x.CamRot));
            float rmsD = Rms(Jolts(f, x => x.Dragon));
            // Uses net displacement, so in a turning flight this is lower than the speed actually
            // flown.
            float speed = (f[f.Count - 1].Dragon - f[0].Dragon).magnitude / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T);
            float rollD = Rms(TurnJolts(f, x => x.DragonRot));
            // DeltaAngle(0, a) maps Euler angles into -180..180, so an angle of 359° counts as a
            // 1° tilt rather than 359°.
            float tilt = f.Max(x => Mathf.Max(Mathf.Abs(Mathf.DeltaAngle(0, x.DragonRot.eulerAngles.x)), Mathf.Abs(Mathf.DeltaAngle(0, x.DragonRot.eulerAngles.z))));
            Note("jitter " + what + ": the dragon's body turns jolt rms " + rollD.ToString("0.0000") + "°, tilts up to " + tilt.ToString("0.00") + "°");
            Dump(what, f);
            Note("jitter " + what + ": " + f.Count + " frames at " + Fps(f).ToString("0") + " fps, " + speed.ToString("0.0") + " m/s; " +
                 "camera jolt rms " + rms.ToString("0.00") + " mm (95% " + P95(Jolts(f, x => x.Cam)).ToString("0.00") + "), turn " + turn.ToString("0.000") + "°; " +
                 "dragon jolt rms " + rmsD.ToString("0.00") + " mm");
            Check(rms < 3f && turn < 0.1f, "jitter " + what + ": the rider's picture stays still (camera " + rms.ToString("0.00") + " mm, turn " + turn.ToString("0.000") + "°)");
        }

        /// <summary>
        /// Reports on a carried load: its world position and rotation jolt, the claw point's jolt,
        /// and the load's jolt measured in the dragon's frame. It also reports drift, the largest
        /// distance in millimetres from the load to the claw point plus hangLocal turned by the
        /// dragon's yaw. With check false the figures are only noted.
        /// </summary>
        private void LoadReport(string what, List<Frame> f, Vector3 hangLocal, bool check = true)
        {
            if (f.Count < 20) { Check(false, "jitter " + what + ": only " + f.Count + " frames"); return; }
            float rmsL = Rms(Jolts(f, x => x.Load)), turnL = Rms(TurnJolts(f, x => x.LoadRot));
            // Rotating the offset by the inverse dragon rotation leaves motion caused by the
            // dragon's own turning out of rmsF.
            float rmsR = Rms(Jolts(f, x => x.Claw)), rmsF = Rms(Jolts(f, x => Quaternion.Inverse(x.DragonRot) * (x.Load - x.Dragon)));
            // Only yaw turns hangLocal, matching how hang is measured at pickup, so the dragon's
            // pitch and roll count towards drift.
            float drift = f.Max(x => (x.Load - (x.Claw + Quaternion.Euler(0f, x.DragonRot.eulerAngles.y, 0f) * hangLocal)).magnitude) * 1000f;
            Note("jitter " + what + ": " + f.Count + " frames at " + Fps(f).ToString("0") + " fps; " +
                 "load jolt rms " + rmsL.ToString("0.00") + " mm (95% " + P95(Jolts(f, x => x.Load)).ToString("0.00") + "), turn " + turnL.ToString("0.000") + "°, " +
                 "seen from the dragon " + rmsF.ToString("0.00") + " mm; claws jolt " + rmsR.ToString("0.00") + " mm; " +
                 "drawn off its hold by at most " + drift.ToString("0.0") + " mm");
            // Passing needs all four limits: 3 mm load jolt, 0.1° load turn, 3 mm jolt in the
            // dragon's frame, and under 500 mm off the hold.
            if (check)
                Check(rmsL < 3f && turnL < 0.1f && rmsF < 3f && drift < 500f,
                    "jitter " + what + ": the load hangs still under the claws (jolt " + rmsL.ToString("0.00") + " mm, turn " + turnL.ToString("0.000") +
                    "°, seen from the dragon " + rmsF.ToString("0.00") + " mm, off its hold " + drift.ToString("0") + " mm)");
        }

        private IEnumerator Scenario_JITTER()
        {
            AgeTheWorld(40000d);
            yield return StartCoroutine(Stage(6));
            Vector3 p0 = _stage;
            Player p = Player.m_localPlayer;
            GameCamera gc = GameCamera.instance;
            // The game camera is switched on so the real follow camera is measured, and the HUD is
            // hidden for the test.
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;

            // The Elder spawns 10 m behind the staging point; the loads are placed 14 m ahead of
            // it.
            Elder e = SpawnElder("Dragon_Fire_4", p0 + new Vector3(0f, 0f, -10f), 0f, true);
            Character d = e.Character;
            yield return new WaitForSecondsRealtime(1f);
            // The saddle is added through an RPC on the tame's network view, with one-second
            // real-time waits before and after.
            e.Tame.m_nview.InvokeRPC("AddSaddle");
            yield return new WaitForSecondsRealtime(1f);
            yield return StartCoroutine(Mount(p, e));
            Check(p.IsRiding(), "jitter: the rider sits on the Elder");
            // Pointing the look along the dragon's forward starts each flight with the camera
            // behind it.
            p.SetLookDir(d.transform.forward, 0f);
            p.UpdateEyeRotation();

            // Loads are factories, so each one spawns only when its turn comes; a failed spawn
            // yields null through ?. and is reported at the loop's null check.
            List<(string, System.Func<GameObject>)> loads = new List<(string, System.Func<GameObject>)>
            {
                ("boar", () => SpawnTame("Boar", p0 + new Vector3(16f, 0f, 14f), 0f, 0d, true)?.gameObject),
                ("troll", () => SpawnTame("Troll", p0 + new Vector3(0f, 0f, 14f), 0f, 0d, true)?.gameObject),
                ("wood", () => Drop("Wood", p0 + new Vector3(-16f, 0.3f, 14f), 10)),
                ("cart", () => Place("Cart", p0 + new Vector3(-30f, 0f, 14f))),
                ("log", () => Place("FirTree_log", p0 + new Vector3(30f, 0.5f, 14f)))
            };

            MotionNote("dragon", d);
            MotionNote("rider", p);
            Note("jitter rider's seat: " + BonePath(p.m_attachPoint));

            // ---- the old riding: the view left for the game's smoothing to live in
            Patches.SteadyRider = false;
            // This baseline with SteadyRider off is only noted, never checked.
            List<Frame> frames = new List<Frame>();
            yield return StartCoroutine(FlyFrames(e, null, frames));
            if (frames.Count >= 20)
                Note("jitter riding as the game moves a rider: camera jolt rms " + Rms(Jolts(frames, x => x.Cam)).ToString("0.00") +
                     " mm (95% " + P95(Jolts(frames, x => x.Cam)).ToString("0.00") + "), turn " + Rms(TurnJolts(frames, x => x.CamRot)).ToString("0.000") + "°");
            Patches.SteadyRider = true;

            // With SmoothTurning off the dragon turns as the game turns it, and turnedA records
            // how far as the reference for the smoothed run; if under 20 frames were recorded it
            // stays 0.
            Elder.SmoothTurning = false;
            frames = new List<Frame>();
            float turnedA = 0f;
            yield return StartCoroutine(FlyFrames(e, null, frames, 30f));
            if (frames.Count >= 20)
            {
                Note("jitter turning as the game turns: camera jolt rms " + Rms(Jolts(frames, x => x.Cam)).ToString("0.00") +
                     " mm, dragon turn jolt " + Rms(TurnJolts(frames, x => x.DragonRot)).ToString("0.0000") + "°, " +
                     "seat jolt " + Rms(Jolts(frames, x => x.Eye)).ToString("0.00") + " mm; turned " + (turnedA = TurnedIn(frames)).ToString("0") + "° in " +
                     (frames[frames.Count - 1].T - frames[0].T).ToString("0.0") + " s");
            }
            Elder.SmoothTurning = true;

            frames = new List<Frame>();
            // Runs alongside the next flight, logging yaw and movement state once a second for 8
            // s.
            StartCoroutine(WatchTurn(d, 8f));
            yield return StartCoroutine(FlyFrames(e, null, frames, 30f));
            if (frames.Count >= 20)
            {
                float smooth = Rms(TurnJolts(frames, x => x.DragonRot)), turned = TurnedIn(frames);
                // Reads the 30 passed to Cruise as degrees per second; a 4 s span asks for 120°,
                // and both the smoothed and unsmoothed turns must be within 10° of it.
                float want = 30f * (frames[frames.Count - 1].T - frames[0].T);
                Check(Mathf.Abs(turned - want) < 10f && Mathf.Abs(turnedA - want) < 10f,
                    "jitter: the dragon turns as fast as the game turns it (" + turned.ToString("0") + "°, the game " + turnedA.ToString("0") + "°, asked " + want.ToString("0") + "°)");
                RideReport("riding through a turn", frames);
                // The smoothed dragon's rotation jolt must stay under 0.02°.
                Check(smooth < 0.02f, "jitter: the dragon turns smoothly (turn jolt " + smooth.ToString("0.0000") + "°)");
            }
            frames = new List<Frame>();
            yield return StartCoroutine(FlyFrames(e, null, frames));
            RideReport("riding, nothing in the claws", frames);

            // For each load: spawn it, aim the claws, grab, fly with it, report, then release and
            // destroy it over the network.
            foreach (var (label, make) in loads)
            {
                GameObject go = make();
                yield return new WaitForSecondsRealtime(1.5f);
                if (go == null) { Check(false, "jitter " + label + ": no load"); continue; }
                yield return StartCoroutine(AimClaws(e, go));
                Vector3 over = d.transform.position;
                Elder.Candidate candidate = e.FindTarget();
                Note("jitter " + label + ": candidate " + candidate.Kind + " '" + candidate.Name + "' at " + candidate.Distance.ToString("0.00") + " m");
                e.ToggleGrab();
                float t0 = Time.time;
                while (Time.time - t0 < 4f && !e.Carrying)
                {
                    // Each physics step the body is pinned over the spot where the grab began,
                    // with zero velocity, so the dragon hovers while the grab completes, for at
                    // most 4 s of game time.
                    d.m_flying = true; d.m_body.position = over; d.m_body.linearVelocity = Vector3.zero;
                    yield return new WaitForFixedUpdate();
                }
                yield return WaitFor(() => go == null || go.GetComponent<Carried>() != null, 1f);
                if (go == null || go.GetComponent<Carried>() == null) { Check(false, "jitter " + label + ": not in the claws"); continue; }
                ShaderNote(label, go);
                // The load's offset from the claw point in the dragon's yaw-only frame at pickup,
                // which LoadReport later uses as the expected hold.
                Vector3 hang = Quaternion.Inverse(Quaternion.Euler(0f, d.transform.eulerAngles.y, 0f)) * (go.transform.position - e.ClawPoint);

                frames = new List<Frame>();
                yield return StartCoroutine(FlyFrames(e, go, frames));
                RideReport("riding with a " + label + " in the claws", frames);
                LoadReport(label + " in the claws", frames, hang);

                // The second toggle lets the load go before it is destroyed.
                e.ToggleGrab();
                yield return new WaitForSecondsRealtime(0.5f);
                if (go != null) ZNetScene.instance.Destroy(go);
            }

            // Ends the ride through the saddle and clears the controller before detaching, then
            // waits until the player is neither attached nor riding.
            if (p.IsRiding()) { e.Tame.m_saddle.OnUseStop(p); p.m_doodadController = null; }
            p.AttachStop();
            yield return WaitFor(() => !p.IsAttached() && !p.IsRiding(), 3f);
            yield return new WaitForSecondsRealtime(1f);

            // ---- the player in the claws
            Elder carrier = SpawnElder("Dragon_Frost_4", p0 + new Vector3(20f, 0f, -20f), 0f, true);
            // The frost carrier spawns 20 m to the side; the player is then stood 0.5 m in front
            // of it.
            yield return new WaitForSecondsRealtime(1.5f);
            Stand(p, p0 + new Vector3(20f, 0f, -19.5f));
            yield return new WaitForSecondsRealtime(0.5f);
            // KeepCarry stays true only while the player is carried and is cleared after
            // BreakFree.
            KeepCarry = true;
            // The carry is written as a list holding the player's ZDOID, and the test then waits
            // for a Carried component on the player.
            carrier.WriteCarry(new List<ZDOID> { p.GetZDOID() });
            yield return WaitFor(() => Carried.For(p) != null, 3f);
            Check(Carried.For(p) != null, "jitter: the player hangs in the claws");
            p.SetLookDir(carrier.transform.forward, 0f);
            p.UpdateEyeRotation();
            frames = new List<Frame>();
            yield return StartCoroutine(FlyFrames(carrier, p.gameObject, frames));
            if (frames.Count >= 20)
            {
                float rms = Rms(Jolts(frames, x => x.Cam)), turn = Rms(TurnJolts(frames, x => x.CamRot));
                // Jolts of the camera relative to the eye show movement added by the camera on top
                // of the eye's own path.
                float rel = Rms(Jolts(frames, x => x.Cam - x.Eye));
                Note("jitter carried player: " + frames.Count + " frames at " + Fps(frames).ToString("0") + " fps; camera jolt rms " + rms.ToString("0.00") +
                     " mm, turn " + turn.ToString("0.000") + "°, camera against his eye " + rel.ToString("0.00") + " mm (the game's smoothing)");
                Check(rms < 3f && turn < 0.1f, "jitter: the carried player's picture stays still (camera " + rms.ToString("0.00") + " mm, turn " + turn.ToString("0.000") + "°)");
                Dump("carried player", frames);
                Note("jitter the carrier: turns jolt rms " + Rms(TurnJolts(frames, x => x.DragonRot)).ToString("0.0000") + "° as drawn, turned " +
                     Quaternion.Angle(frames[0].DragonRot, frames[frames.Count - 1].DragonRot).ToString("0") + "°, body jolt rms " + Rms(Jolts(frames, x => x.Dragon)).ToString("0.00") + " mm");
                // The player is expected 1.75 m straight below the claws; these figures are noted
                // but not checked.
                LoadReport("the player in the claws", frames, Vector3.down * 1.75f, check: false);
            }
            Carried.For(p)?.BreakFree();
            KeepCarry = false;
            yield return new WaitForSecondsRealtime(1f);

            // ---- the awakening reads smoothly: every frame the body changes in size must bend neither direction
            Character due = SpawnTame("Dragon_Lightning_4", p0 + new Vector3(-20f, 0f, -20f), 0f, Elder.NeededSeconds + 60d, true);
            // The Elder spawns with an age 60 s past NeededSeconds, so the test waits up to 6 s
            // for it to awaken.
            Elder dueE = Elder.For(due);
            yield return WaitFor(() => dueE != null && dueE.Awakened, 6f);
            // The measurement is taken from the size that shows each frame, against that frame's own time step
            List<(float, float)> scales = new List<(float, float)>();
            // Records, for 9 s of game time, each frame's time step and its x scale relative to
            // the base scale.
            float g0 = Time.time;
            while (dueE != null && Time.time - g0 < 9f)
            {
                yield return new WaitForEndOfFrame();
                scales.Add((Time.deltaTime, dueE.transform.localScale.x / dueE.BaseScale.x));
            }
            List<float> jolts = new List<float>();
            // Uses the same time-weighted prediction as Jolts on the scale ratio; ×10000 turns a
            // ratio miss into millimetres on a 10 m body, so a miss of 0.0001 reads as 1 mm.
            for (int i = 1; i + 1 < scales.Count; i++)
            {
                float dtA = scales[i].Item1, dtB = scales[i + 1].Item1;
                if (dtA <= 0f || dtB <= 0f) continue;
                float pred = scales[i - 1].Item2 + (scales[i + 1].Item2 - scales[i - 1].Item2) * (dtA / (dtA + dtB));
                jolts.Add(Mathf.Abs(scales[i].Item2 - pred) * 10000f);
            }
            // The last ratio is taken as the final size, or 0 if nothing was recorded.
            float gNow = scales.Count > 0 ? scales[scales.Count - 1].Item2 : 0f;
            Note("jitter awakening: " + scales.Count + " frames, grew to " + gNow.ToString("0.000") +
                 "; size jolt rms " + Rms(jolts).ToString("0.00") + " mm, worst " + (jolts.Count > 0 ? jolts.Max() : 0f).ToString("0.00") + " mm on a 10 m body");
            // Passes only if the final ratio is within 0.01 of the configured ElderScale, at least
            // one jolt was measured, and the worst is under 1 mm.
            Check(Mathf.Abs(gNow - Cfg.ElderScale.Value) < 0.01f && jolts.Count > 0 && jolts.Max() < 1f, "jitter: the awakening grows the body smoothly");

            // The HUD is shown again after the last stage.
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// <summary>
        /// Lifts the Elder to 60 m above the ground beneath it and hovers there. It then cruises
        /// level along its forward direction with a velocity of length 12 and the given turn. After
        /// 1.5 s of settling it records 4 s, waits for the cruise to end, and hovers where it
        /// stopped.
        /// </summary>
        private IEnumerator FlyFrames(Elder e, GameObject load, List<Frame> frames, float turn = 0f)
        {
            Character d = e.Character;
            Vector3 up = d.transform.position; up.y = ZoneSystem.instance.GetGroundHeight(up) + 60f;
            yield return StartCoroutine(FlyTo(e, up, 1.5f));
            yield return StartCoroutine(Hover(e, up, 0.5f));

            // Zeroing y keeps the cruise level even if the dragon is pitched.
            Vector3 flat = d.transform.forward; flat.y = 0f;
            Vector3 vel = flat.normalized * 12f;
            Coroutine fly = StartCoroutine(Cruise(e, vel, 6f, turn));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return StartCoroutine(Record(frames, e, load, 4f));
            // Yielding the Coroutine waits until the cruise finishes, so the final hover never
            // overlaps it.
            yield return fly;
            yield return StartCoroutine(Hover(e, d.transform.position, 0.3f));
        }

        /// <summary>
        /// Logs the body yaw, shown yaw, wanted look yaw, move input and rigidbody constraints once
        /// per second of game time until `seconds` pass or the character is gone.
        /// </summary>
        private IEnumerator WatchTurn(Character d, float seconds)
        {
            float t0 = Time.time;
            while (Time.time - t0 < seconds && d != null)
            {
                Note("jitter turn watch " + (Time.time - t0).ToString("0.0") + " s: body yaw " + d.m_body.rotation.eulerAngles.y.ToString("0.0") +
                     ", shown " + Elder.For(d).ShownRotation.eulerAngles.y.ToString("0.0") + ", wanted " + d.m_lookYaw.eulerAngles.y.ToString("0.0") +
                     ", move " + d.m_moveDir.magnitude.ToString("0.00") + ", constraints " + d.m_body.constraints);
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Counts, over the load's non-particle renderers, the materials whose vertex value noise
        /// is on, by keyword or by a float above 0, and whose _MoveableObject float is not above 0.
        /// The check passes only when no such material is found.
        /// </summary>
        private void ShaderNote(string label, GameObject go)
        {
            int shaking = 0, seen = 0;
            HashSet<string> names = new HashSet<string>();
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers are left out of the count.
                if (r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                {
                    // Empty material slots are skipped and not counted as seen.
                    if (m == null) continue;
                    seen++; names.Add(m.shader.name);
                    bool noise = m.IsKeywordEnabled("_VALUENOISEVERTEX_ON") || (m.HasProperty("_ValueNoiseVertex") && m.GetFloat("_ValueNoiseVertex") > 0f);
                    bool selfMove = m.HasProperty("_MoveableObject") && m.GetFloat("_MoveableObject") > 0f;
                    if (noise && !selfMove) shaking++;
                }
            }
            Note("jitter " + label + ": " + seen + " materials (" + string.Join(", ", names) + "), " + shaking + " with world-noise vertices");
            Check(shaking == 0, "jitter " + label + ": no material shakes by world position while carried");
        }
    }
}
