/*
 * Runs the multiplayer part of the self-test from a client, with shared helpers and diagnostic
 * dumps. EnterServer saves a fresh local profile, joins a dedicated server by address and waits
 * until the local player has spawned. Multiplayer then checks that the server's config and totem
 * recipe reached the client. It awakens and knocks out a tamed dragon, and moves three far dragons
 * out of the loaded area, handing two of them to other owners. Then it uses a totem and checks
 * which dragons answer the call. Results go through Note and Check, spawned objects are tracked in
 * _spawned, and the test centre is read from _stage after Stage(0) has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ElderDragons.Gameplay;

namespace ElderDragons.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Failures here are only logged with Note, not Check, and the coroutine simply stops. The
        /// caller sees no error and has to read the notes.
        /// </summary>
        private IEnumerator EnterServer(string address)
        {
            var startup = FejdStartup.instance;
            if (startup == null) { Note("join: no FejdStartup"); yield break; }
            // The profile is saved before Game.SetProfile because that call is given only the name
            // and file source, not this object.
            var profile = new PlayerProfile("elderdragonsmp", FileHelpers.FileSource.Local);
            profile.SetName("RiderMP");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("elderdragonsmp", FileHelpers.FileSource.Local);
            // join the way the menu's buttons do
            startup.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            startup.JoinServer();
            Note("join: connecting to " + address);
            // Real time is used so the 240 s limit holds whatever the game's time scale is. The
            // loop yields one frame at a time until the player exists, the scene exists and no
            // teleport is under way.
            float timeout = Time.realtimeSinceStartup + 240f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout) yield return null;
            // Only the player is re-checked after the wait. If time ran out while still
            // teleporting, or with no ZNetScene, the test goes on anyway.
            if (Player.m_localPlayer == null) { Note("join: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(8f);
            Note($"join: spawned at {Player.m_localPlayer.transform.position}, server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}, world time {ZNet.instance.GetTimeSeconds():0} s");
        }

        // a client, at a dedicated server: the Elder must be found, tamed, knocked out and awakened
        // over the network, and the totem's call must reach dragons that are not in this client's
        // memory — both the far ones (whose zone is not loaded here) and the ones held by the server
        private IEnumerator Multiplayer()
        {
            var m = Player.m_localPlayer;
            Check(!ZNet.instance.IsServer(), "this client is not the server");
            // the server's settings apply here: they travel as configsync entries
            long server = ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            long me = ZDOMan.GetSessionID();
            Check(Mathf.Approximately(Cfg.MaturingDays.Value, ServerMaturingDays) && Mathf.Approximately(Cfg.KnockoutSeconds.Value, ServerKnockoutSeconds),
                $"the server's settings reached the client (maturing {Cfg.MaturingDays.Value}, knock-out {Cfg.KnockoutSeconds.Value} s)");
            var totemPiece = ZNetScene.instance.GetPrefab(Pieces.TotemPrefab)?.GetComponent<Piece>();
            // Each resource becomes "name:amount", joined by commas, for example "Stone:3". A
            // missing prefab or Piece gives "-", so the check fails instead of throwing.
            var recipe = totemPiece == null ? "-" : string.Join(",", totemPiece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Check(recipe == ServerTotemRecipe, "the server's totem recipe reached the client (must be Stone:3) = " + recipe);
            yield return StartCoroutine(Stage(0));
            // _stage is read only after Stage(0) has run to completion, and it is used as the
            // centre c for every position below.
            var c = _stage;

            var due = SpawnTame("Dragon_Lightning_4", c + new Vector3(10, 0, 12), 180f, age: 120, full: true);
            var dueE = Elder.For(due);
            yield return WaitFor(() => dueE != null && dueE.Awakened, 15f);
            Check(dueE != null && dueE.Awakened && dueE.OwnerId == m.GetPlayerID(), "a last-stage dragon awakens on the client and answers it");
            // The ZDOID is kept because this GameObject is unloaded during the 700 m trip. The
            // dragon is found again later through FindInstance. ZDOID.None makes those lookups
            // fail.
            var dueId = dueE != null ? dueE.NView.GetZDO().m_uid : ZDOID.None;

            var home = m.transform.position;
            // This spot is 700 m east of c, far enough that its zone unloads once the player is
            // home again.
            var farSpot = c + new Vector3(700, 0, 0);
            yield return StartCoroutine(GoTo(m, farSpot));
            var far = new List<ZDOID>();
            var farNames = new[] { "Dragon_Fire_4", "Dragon_Frost_4", "Dragon_Poison_4" };
            for (int i = 0; i < farNames.Length; i++)
            {
                // The three Elders sit 6, 20 and 34 m east of farSpot. They are dropped from
                // _spawned because these instances vanish when their zone unloads. Their reloaded
                // instances are added again after the call.
                var f = SpawnElder(farNames[i], farSpot + new Vector3(6 + i * 14, 0, 6), 0f, true);
                if (f != null)
                {
                    far.Add(f.NView.GetZDO().m_uid);
                    _spawned.Remove(f.gameObject);
                }
            }
            yield return new WaitForSecondsRealtime(3);
            yield return StartCoroutine(GoTo(m, home));
            yield return WaitFor(() => far.All(id => ZNetScene.instance.FindInstance(id) == null), 30f);
            // Requiring exactly three ids makes a failed spawn fail this check, rather than
            // letting the later loop quietly test fewer Elders.
            Check(far.Count == 3 && far.All(id => ZNetScene.instance.FindInstance(id) == null), "the far Elders' zone has unloaded");
            var fz = far.Select(id => ZDOMan.instance.GetZDO(id)).ToArray();
            Note("far ZDOs known here: " + fz.Count(z => z != null) + ", owners " + string.Join(", ", fz.Select(z => z != null ? (z.GetOwner() == me ? "me" : z.GetOwner().ToString()) : "-")));
            // one far Elder goes to the server, another to a player who has left
            if (fz.Length == 3)
                if (fz.All(z => z != null))
            {
                fz[1].SetOwner(server);
                fz[2].SetOwner(987654321L);
                // The changed ZDOs are pushed out at once, so the new owners hold before the totem
                // is used a few seconds later.
                ZDOMan.instance.ForceSendZDO(far[1]);
                ZDOMan.instance.ForceSendZDO(far[2]);
            }
            yield return new WaitForSecondsRealtime(4);
            Note("far owners after hand-off: " + string.Join(", ", far.Select(id => ZDOMan.instance.GetZDO(id)).Select(z => z != null ? (z.GetOwner() == me ? "me" : z.GetOwner() == server ? "server" : z.GetOwner().ToString()) : "-")));

            // the call
            ClearArea(c, 50f);
            var totemPrefab = ZNetScene.instance.GetPrefab(Pieces.TotemPrefab);
            // The totem stands 20 m west of c, on the ground height there. From it, the awakened
            // dragon at c+(10,0,12) is about 32 m away, so it must move to get under LoadRadius.
            var tp = c + new Vector3(-20, 0, 0);
            tp.y = ZoneSystem.instance.GetGroundHeight(tp);
            var totem = Instantiate(totemPrefab, tp, Quaternion.Euler(0, 180, 0));
            _spawned.Add(totem);
            // one of ours, beside the totem and fully grown
            var near = SpawnElder("Dragon_BigblackD_4", c + new Vector3(40, 0, 30), 0f, true);
            // and one that does not belong to this client
            var stranger = SpawnElder("Dragon_Fire_4", c + new Vector3(-50, 0, 40), 0f, true);
            // Setting Keys.Owner to an id other than this player's makes it someone else's Elder.
            // Seen from the totem it sits at (-30, 40), that is 50 m away, which the final "> 40"
            // check relies on.
            stranger.NView.GetZDO().Set(Keys.Owner, 4242L);
            yield return new WaitForSecondsRealtime(2);
            // knock the awakened one out here: the server's knock-out time applies to it too
            yield return WaitFor(() => ZNetScene.instance.FindInstance(dueId) != null, 20f);
            var live = ZNetScene.instance.FindInstance(dueId);
            var koClient = live != null ? Elder.Of(live.GetComponent<Character>()) : null;
            Check(koClient != null && koClient.Awakened, "the awakened Elder is back when we are");
            if (koClient != null)
            {
                // It is a new instance, so it is tracked again for cleanup.
                _spawned.Add(live);
                // The damage is far above any health value, so without the knock-out rule the
                // dragon would die.
                Hit(koClient.Character, 99999f);
                yield return WaitFor(() => koClient.KnockedOut, 5f);
                Check(koClient.KnockedOut && !koClient.Character.IsDead(), $"the client's Elder falls unconscious instead of dying ({koClient.KnockoutLeft:0} s of {ServerKnockoutSeconds})");
                // KnockoutLeft is read up to 5 s after the hit. The window 67 to 78 s is fixed
                // here and is not derived from ServerKnockoutSeconds, so the two must be kept in
                // step by hand.
                Check(koClient.KnockoutLeft > 67 && koClient.KnockoutLeft <= 78, "for the server's knock-out time");
            }

            Stand(m, tp + new Vector3(0, 0, -3));
            yield return new WaitForSecondsRealtime(1);
            // The player stands 3 m south of the totem. Interact returns whether the totem
            // accepted the use.
            Check(totem.GetComponent<ElderTotem>().Interact(m, false, false), "the totem can be used");
            // This waits up to 40 s until all far Elders are loaded again and the near one is
            // within 40 m of the totem. Then it waits 4 s more so they can settle before distances
            // are measured.
            yield return WaitFor(() => far.All(id => ZNetScene.instance.FindInstance(id) != null) && near != null && Utils.DistanceXZ(near.transform.position, tp) < 40f, 40f);
            yield return new WaitForSecondsRealtime(4);
            // An Elder counts as arrived when it is within this many metres of the totem on the XZ
            // plane.
            const float LoadRadius = 29f;
            // The index matches far: [0] kept its owner, [1] went to the server, [2] went to the
            // departed player. The labels hold only if the hand-off above ran.
            var how = new[] { "still owned by this client", "held by the server", "owned by a player who left" };
            for (int i = 0; i < far.Count; i++)
            {
                var go = ZNetScene.instance.FindInstance(far[i]);
                if (go != null) _spawned.Add(go);
                var d = go != null ? Utils.DistanceXZ(go.transform.position, tp) : -1f;
                // A missing instance gets a height of 99 so the check fails. The |height| < 3
                // limit rejects an Elder that arrived in the air or below the ground.
                var height = go != null ? go.transform.position.y - ZoneSystem.instance.GetGroundHeight(go.transform.position) : 99f;
                var z = ZDOMan.instance.GetZDO(far[i]);
                Check(d >= 0 && d < LoadRadius && Mathf.Abs(height) < 3f, $"a far Elder {how[i]} comes to the totem ({d:0.0} m, {height:0.0} m above ground)");
                // s_follow must hold the caller's player name. This is checked only while the ZDO
                // is known here.
                if (z != null) Check(z.GetString(ZDOVars.s_follow, "") == m.GetPlayerName(), "and follows its caller (" + how[i] + ")");
            }
            var dn = near != null ? Utils.DistanceXZ(near.transform.position, tp) : -1f;
            // A missing stranger gives -1, which also fails the "> 40" check.
            var ds = stranger != null ? Utils.DistanceXZ(stranger.transform.position, tp) : -1f;
            Check(dn >= 0 && dn < LoadRadius, $"a loaded Elder comes too ({dn:0.0} m)");
            Check(ds > 40, $"someone else's Elder stays where it is ({ds:0.0} m)");
            var lying = ZNetScene.instance.FindInstance(dueId);
            // The knocked-out Elder must both reach the totem and still be unconscious, so being
            // called does not wake it.
            Check(lying != null && Utils.DistanceXZ(lying.transform.position, tp) < LoadRadius && koClient != null && koClient.KnockedOut, $"an unconscious Elder is called too ({(lying != null ? Utils.DistanceXZ(lying.transform.position, tp) : -1):0.0} m)");
            Flush();
        }

        /// <summary>
        /// The GameCamera component is disabled so it stops moving its transform, and it is left
        /// disabled. The camera is placed at the player's eye, looking at the given point.
        /// </summary>
        private void AimCamera(Vector3 at)
        {
            var cam = GameCamera.instance;
            cam.enabled = false;
            var eye = Player.m_localPlayer.m_eye.position;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye));
        }

        // the totems that have been built, and not the schematic the builder is carrying or a ghost
        private static IEnumerable<ElderTotem> BuiltTotems() =>
            UnityEngine.Object.FindObjectsByType<ElderTotem>(FindObjectsSortMode.None).Where(t => t != null && t.gameObject != Player.m_localPlayer?.m_placementGhost && t.GetComponent<ZNetView>()?.IsValid() == true);

        // what the pieces' own code reports, not what they are assumed to expose
        private static List<Transform> SnapPoints(GameObject go)
        {
            // go must carry a Piece, or the GetComponent result is null and the call throws.
            var points = new List<Transform>();
            go.GetComponent<Piece>().GetSnapPoints(points);
            return points;
        }

        /// <summary>
        /// Stacks are summed per prefab name within 6 m in 3D. Every wanted name starts at 0, and
        /// duplicate names collapse into one entry. For example, Stone stacks of 3 and 2 nearby
        /// give Stone = 5.
        /// </summary>
        private static Dictionary<string, int> DropsNear(Vector3 at, IEnumerable<string> names)
        {
            var wanted = new HashSet<string>(names);
            var dict = wanted.ToDictionary(n => n, n => 0);
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop != null && Vector3.Distance(drop.transform.position, at) <= 6)
            {
                var pn = Utils.GetPrefabName(drop.gameObject);
                if (wanted.Contains(pn)) dict[pn] += drop.m_itemData.m_stack;
            }
            return dict;
        }

        // ---- dump ----

        private void DumpPrefab(string name)
        {
            // This logs one line for each component that is present and skips the rest. A missing
            // prefab gives only the "missing" line.
            var p = ZNetScene.instance.GetPrefab(name);
            if (p == null) { Note("PREFAB " + name + " missing"); return; }
            var ch = p.GetComponent<Character>();
            Note("PREFAB " + name + ": comps " + string.Join(",", p.GetComponents<Component>().Select(x => x.GetType().Name)));
            if (ch != null)
                Note($"  char name '{ch.m_name}' hp {ch.m_health} faction {ch.m_faction} group {ch.m_group} boss {ch.m_boss} flying {ch.m_flying} fly {ch.m_flySlowSpeed}/{ch.m_flyFastSpeed} run {ch.m_runSpeed} walk {ch.m_walkSpeed} turn {ch.m_turnSpeed} flyTurn {ch.m_flyTurnSpeed} deathAnim {ch.m_deathAnimation} death fx [{string.Join(",", ch.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab ? e.m_prefab.name : "-"))}] hit fx [{string.Join(",", ch.m_hitEffects.m_effectPrefabs.Select(e => e.m_prefab ? e.m_prefab.name : "-"))}] alert fx [{string.Join(",", p.GetComponent<MonsterAI>()?.m_alertedEffects?.m_effectPrefabs?.Select(e => e.m_prefab ? e.m_prefab.name : "-") ?? new string[0])}] tame fx [{string.Join(",", p.GetComponent<Tameable>()?.m_tamedEffect?.m_effectPrefabs?.Select(e => e.m_prefab ? e.m_prefab.name : "-") ?? new string[0])}]");
            Note($"  scale {p.transform.localScale} visual {(p.transform.Find("Visual") ? p.transform.Find("Visual").localScale.ToString() : "-")}");
            var col = p.GetComponent<CapsuleCollider>();
            if (col != null) Note($"  capsule r {col.radius} h {col.height} center {col.center} dir {col.direction}");
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null) Note($"  body mass {rb.mass} drag {rb.linearDamping} constraints {rb.constraints}");
            var ai = p.GetComponent<MonsterAI>();
            if (ai != null) Note($"  ai flyAlt {ai.m_flyAltitudeMin}-{ai.m_flyAltitudeMax} chanceToTakeoff {ai.m_chanceToTakeoff} chanceToLand {ai.m_chanceToLand} groundDur {ai.m_groundDuration} airDur {ai.m_airDuration} pathAgent {ai.m_pathAgentType} consume [{string.Join(",", ai.m_consumeItems.Select(i => i ? i.name : "-"))}]");
            var tm = p.GetComponent<Tameable>();
            if (tm != null) Note($"  tame fed {tm.m_fedDuration} commandable {tm.m_commandable} saddleItem {tm.m_saddleItem?.name} saddle {(tm.m_saddle ? tm.m_saddle.name : "-")} dropSaddle {tm.m_dropSaddleOnDeath}");
            var nv = p.GetComponent<ZNetView>();
            var zs = p.GetComponent<ZSyncTransform>();
            Note($"  znet persistent {nv?.m_persistent} type {nv?.m_type} syncInitialScale {nv?.m_syncInitialScale} zsync scale {zs?.m_syncScale} parentSync {zs?.m_characterParentSync} body {zs?.m_syncBodyVelocity}");
            var h = p.GetComponent<Humanoid>();
            // Only non-null default items are listed, with their AI attack range. Each of them
            // must have an ItemDrop.
            if (h != null) Note("  attacks [" + string.Join(",", h.m_defaultItems.Where(i => i).Select(i => i.name + ":" + i.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackRange)) + "]");
            var gu = p.GetComponent<Growup>();
            if (gu != null) Note($"  growup {gu.m_growTime} -> {(gu.m_grownPrefab ? gu.m_grownPrefab.name : "-")}");
        }

        private void DumpCreatureSize(string name)
        {
            var p = ZNetScene.instance.GetPrefab(name);
            if (p == null) { Note("SIZE " + name + " missing"); return; }
            var ch = p.GetComponent<Character>(); var col = p.GetComponent<CapsuleCollider>(); var rb = p.GetComponent<Rigidbody>();
            // Capsule radius and height are scaled by the root's x scale only, which assumes
            // uniform scale. For example, a radius of 1.5 at scale 2 prints as 3.00. A missing
            // collider prints 0.
            float sc = p.transform.localScale.x;
            Note($"SIZE {name}: hp {ch?.m_health} boss {ch?.m_boss} scale {sc:0.00} capsule r {(col ? col.radius * sc : 0f):0.00} h {(col ? col.height * sc : 0f):0.00} mass {rb?.mass} layer {LayerMask.LayerToName(p.layer)} flying {ch?.m_flying}");
        }

        private void DumpObject(string name)
        {
            var p = ZNetScene.instance.GetPrefab(name);
            if (p == null) { Note("OBJ " + name + " missing"); return; }
            var rb = p.GetComponent<Rigidbody>();
            var cols = p.GetComponentsInChildren<Collider>(true);
            Bounds b = default; bool have = false;
            // This covers trigger-free colliders, including those on inactive children. If there
            // are none, b stays default and its size prints as zero.
            foreach (var c in cols) { if (c.isTrigger) continue; if (!have) { b = c.bounds; have = true; } else b.Encapsulate(c.bounds); }
            var zs = p.GetComponent<ZSyncTransform>();
            // The children list covers direct children only.
            Note($"OBJ {name}: comps {string.Join(",", p.GetComponents<Component>().Select(x => x.GetType().Name))} layer {LayerMask.LayerToName(p.layer)} colliders {cols.Length} layers [{string.Join(",", cols.Select(x => LayerMask.LayerToName(x.gameObject.layer)).Distinct())}] mass {rb?.mass} kinematic {rb?.isKinematic} bounds {b.size} zsync {zs != null} children [{string.Join(",", p.transform.Cast<Transform>().Select(x => x.name))}]");
        }

        // where the limb tips and feet are, in the creature's own space
        private void DumpBones(Character d, string pose)
        {
            var t = d.transform;
            var keys = new[] { "Foot", "Toe", "Hand", "Head", "attachpoint", "Sadel", "Pelvis", "Neck1", "Tail" };
            var found = new List<string>();
            // Names are matched by case-insensitive substring, so "Foot" also catches "L Foot" and
            // "R Foot". Positions are in the root's local space, which divides out its scale, and
            // that is why the root scale is printed alongside.
            foreach (var tr in t.GetComponentsInChildren<Transform>(true))
                if (keys.Any(w => tr.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    found.Add(tr.name + "=" + t.InverseTransformPoint(tr.position).ToString("0.00"));
            Note($"BONES {d.name} {pose} (local, root scale {t.localScale.x:0.00}): " + string.Join(" ", found));
            // and where the left foot sits in the hierarchy
            if (pose == "rest")
            {
                var foot = t.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "L Foot");
                if (foot != null)
                {
                    var path = new List<string>();
                    // The walk goes from the foot up to, but not including, the root. Reversing it
                    // then gives root-to-foot order.
                    for (var x = foot; x != null && x != t; x = x.parent) path.Add(x.name);
                    path.Reverse();
                    Note("PATH " + d.name + " L Foot: " + string.Join("/", path));
                }
            }
        }
    }
}
