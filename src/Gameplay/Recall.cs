/*
 * Gathers a player's tamed Elder dragons at a totem through routed RPCs. The calling client
 * samples ground spots in a ring around the totem, putting dry ones first, and sends them to the
 * server. The server checks that the sender really plays that player, finds the player's dragons,
 * skips ridden ones, and gives each remaining dragon the next spot. Each move goes to the dragon's
 * current owner as a warp RPC. Peers that cannot do the move bounce it back to the server, which
 * retries a limited number of times and then takes ownership itself. Afterwards every peer gets
 * the arrival positions for effects, and the caller gets a summary message.
 */
using System.Collections.Generic;
using ElderDragons.Core;
using Jotunn.Managers;
using ElderDragons.Visual;
using UnityEngine;

namespace ElderDragons.Gameplay
{
    public static class Recall
    {
        /// <summary>
        /// Both values go to ElderRules.RecallSlot, together with each slot index, when Call lays
        /// out candidate spots.
        /// </summary>
        public const float RingRadius = 14f;
        public const float RingStep = 12f;

        /// <summary>
        /// Returns without registering anything while ZRoutedRpc.instance is null, so this must run
        /// after the routed RPC system exists.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<ZPackage>(Keys.RpcRecall, RPC_Recall);
            rpc.Register<ZPackage>(Keys.RpcWarp, RPC_Warp);
            rpc.Register<ZPackage>(Keys.RpcArrived, RPC_Arrived);
            rpc.Register<string, string>(Keys.RpcMessage, RPC_Message);
            rpc.Register<long, string, string>(Keys.RpcMessageFor, RPC_MessageFor);
            rpc.Register<ZDOID, long>(Keys.RpcHandOver, RPC_HandOver);
        }

        public static void Call(Player p, Transform totem)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerID());
            pkg.Write(p.GetPlayerName());
            pkg.Write(totem.position);
            List<Vector3> spots = new List<Vector3>();
            List<Vector3> water = new List<Vector3>();
            // Call samples 36 candidates but sends only 18. Because the list always ends up with
            // 36 entries, spots[i] below never goes out of range. Flooded spots are used only when
            // fewer than 18 are dry.
            for (int i = 0; i < 36; i++)
            {
                (float ox, float oz) = ElderRules.RecallSlot(i, RingRadius, RingStep);
                Vector3 at = totem.position + new Vector3(ox, 0f, oz);
                at.y = Ground(at, totem.position.y);
                // Without a ZoneSystem the water line drops to -1000, so practically every slot
                // counts as dry.
                float waterLine = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
                // A slot is dry only if its ground sits more than 0.3 above the water. Flooded
                // slots are placed 0.5 above the water surface.
                if (at.y > waterLine + 0.3f) spots.Add(at);
                else water.Add(new Vector3(at.x, waterLine + 0.5f, at.z));
            }
            spots.AddRange(water); // dry slots first, flooded water surface as overflow
            pkg.Write(18);
            for (int i = 0; i < 18; i++) pkg.Write(spots[i]);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Keys.RpcRecall, pkg);
        }

        /// <summary>
        /// Prefers FindFloor, probed from 30 units above the slot. That floor is accepted only if
        /// it lies within 25 of the totem's height. For example, with the totem at y 40, a floor
        /// found at 70 is rejected and the ground height is used instead. A non-positive ground
        /// height is treated as missing and replaced by the totem's height. Found heights get a 0.3
        /// lift; with no ZoneSystem the fallback is returned unlifted.
        /// </summary>
        static float Ground(Vector3 at, float fallback)
        {
            if (ZoneSystem.instance == null) return fallback;
            if (ZoneSystem.instance.FindFloor(at + Vector3.up * 30f, out float floor) && Mathf.Abs(floor - fallback) < 25f)
                return floor + 0.3f;
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            return (ground > 0f ? ground : fallback) + 0.3f;
        }

        static void RPC_Recall(long sender, ZPackage pkg)
        {
            // Only the server resolves a recall, since it alone can see every dragon ZDO and
            // decide ownership.
            if (!ZNet.instance.IsServer()) return;
            long playerId = pkg.ReadLong();
            // Drops the request when the player id does not belong to the character the sending
            // peer plays.
            if (!SentBy(sender, playerId)) return;
            // This is the player name that Call wrote. It becomes the follow value stored on each
            // dragon.
            string follow = pkg.ReadString();
            Vector3 center = pkg.ReadVector3();
            int n = pkg.ReadInt();
            List<Vector3> spots = new List<Vector3>();
            for (int i = 0; i < n; i++) spots.Add(pkg.ReadVector3());

            int slot = 0, skippedRidden = 0;
            List<Vector3> called = new List<Vector3>();
            List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
            foreach (ZDO z in Dragons(playerId))
            {
                if (Ridden(z, players)) { skippedRidden++; continue; }
                // When RecallStaying is off, dragons with no follow value are left in place and
                // are not counted in either total.
                if (!Cfg.RecallStaying.Value && string.IsNullOrEmpty(z.GetString(ZDOVars.s_follow, ""))) continue;
                // If there are more dragons than spots, the extra ones share one position 1 unit
                // above the totem.
                Vector3 at = slot < spots.Count ? spots[slot] : center + Vector3.up;
                Quaternion rot = Quaternion.LookRotation(Flat(center - at));
                MoveDragon(z, at, rot, follow);
                called.Add(at);
                slot++;
            }
            ZPackage arrived = new ZPackage();
            arrived.Write(called.Count);
            foreach (Vector3 at in called) arrived.Write(at);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Keys.RpcArrived, arrived);
            // The message key depends on the counts. For example, 0 called and 0 ridden gives
            // none, 3 called and 1 ridden gives ridden_one, and 2 ridden gives ridden. Both counts
            // travel as "called|ridden" for Show to split.
            string line = slot == 0 && skippedRidden == 0 ? "ed_totem_none"
                : skippedRidden == 1 ? "ed_totem_called_ridden_one" : skippedRidden > 1 ? "ed_totem_called_ridden" : "ed_totem_called";
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Keys.RpcMessage, line, slot + "|" + skippedRidden);
            ElderDragonsPlugin.Log.LogInfo($"Totem call by {follow}: {slot} Elder Dragons called, {skippedRidden} ridden.");
        }

        // The player id in a request must be the one of the character the sending peer plays.
        static bool SentBy(long sender, long playerId)
        {
            // A request from the server's own session is checked against the local player, because
            // the host has no peer entry for itself.
            if (sender == ZDOMan.GetSessionID())
                return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            // Unknown peers, and peers whose character ZDO is missing, never pass this check.
            return character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId;
        }

        /// <summary>
        /// A dragon counts as ridden only if its s_user matches a character ZDO's user id and that
        /// character is within 16 units. The first matching character decides the result.
        /// </summary>
        static bool Ridden(ZDO z, List<ZDO> players)
        {
            long user = z.GetLong(ZDOVars.s_user, 0L);
            if (user == 0L) return false;
            foreach (ZDO p in players)
                if (p != null && p.m_uid.UserID == user)
                    return Vector3.Distance(p.GetPosition(), z.GetPosition()) < 16f;
            return false;
        }

        public static List<ZDO> Dragons(long playerId)
        {
            List<ZDO> found = new List<ZDO>();
            foreach (string p in ElderRules.ElderPrefabs)
            {
                List<ZDO> zdos = new List<ZDO>();
                int secs = 0;
                // Repeats the iterative query until it reports completion, so the whole search
                // finishes within this call.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(p, zdos, ref secs)) { }
                foreach (ZDO z in zdos)
                {
                    if (z == null || !z.IsValid() || !z.GetBool(Keys.Elder, false) || !z.GetBool(ZDOVars.s_tamed, false)) continue;
                    // The BetterRidingOwner value takes precedence; Owner is used only when it is
                    // zero.
                    long owner = z.GetLong(Keys.BetterRidingOwner, 0L);
                    if (owner == 0L) owner = z.GetLong(Keys.Owner, 0L);
                    if (owner == playerId) found.Add(z);
                }
            }
            return found;
        }

        /// <summary>
        /// A warp goes at most twice to an owner peer. On a bounce the server calls back with
        /// tries+1 and the bouncing peer as failed. For example, if owner A bounces, then tries is
        /// 1 and A is excluded, so the server takes the dragon. If ownership had moved to B and B
        /// bounces, then tries is 2 and the server takes it.
        /// </summary>
        static void MoveDragon(ZDO z, Vector3 at, Quaternion rot, string follow, int tries = 0, long failed = 0L)
        {
            long owner = z.GetOwner();
            // Hand the warp to its owner only if it's real: logged in, and not the peer whose
            // bounce sent us here.
            if (owner != 0L && owner != failed && tries < 2 &&
                (owner == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(owner) != null))
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, Keys.RpcWarp, WarpPackage(z.m_uid, at, rot, follow, tries));
            else
            {
                // Nobody else holds it (or its holder looks dead): we become owner.
                z.SetOwner(ZDOMan.GetSessionID());
                SetCalledState(z, follow);
                z.SetPosition(at);
                z.SetRotation(rot);
                // The ZDO is pushed at once so that peers see the new position without waiting for
                // the normal sync.
                ZDOMan.instance.ForceSendZDO(z.m_uid);
            }
        }

        /// <summary>
        /// All three move paths call this, so the ZDO carries the same called state whichever peer
        /// does the move.
        /// </summary>
        static void SetCalledState(ZDO z, string follow)
        {
            z.Set(ZDOVars.s_follow, follow);
            z.Set(ZDOVars.s_patrol, false);
            z.Set(Keys.BetterRidingCalledFly, false);
        }

        /// <summary>
        /// The write order must match the read order in RPC_Warp.
        /// </summary>
        static ZPackage WarpPackage(ZDOID id, Vector3 at, Quaternion rot, string follow, int tries)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(at);
            pkg.Write(rot);
            pkg.Write(follow);
            pkg.Write(tries);
            return pkg;
        }

        static void RPC_Warp(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 at = pkg.ReadVector3();
            Quaternion rot = pkg.ReadQuaternion();
            string follow = pkg.ReadString();
            int tries = pkg.ReadInt();
            ZDO z = ZDOMan.instance.GetZDO(id);
            // Server double-check: GetOwner can be stale during a hand-off, so the server
            // passes the warp on to whoever truly holds it, or takes it over itself.
            if (ZNet.instance.IsServer() && sender != ZDOMan.GetSessionID() && (z == null || !z.IsOwner()))
            {
                if (z != null) MoveDragon(z, at, rot, follow, tries + 1, sender);
                return;
            }
            if (z == null) { Bounce(id, at, rot, follow, tries); return; }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            // When the ZDO exists but has no scene instance, only its owner edits the position
            // directly.
            if (go == null)
            {
                // ZDO exists but we have no instance of it: only its owner moves it directly.
                if (!z.IsOwner()) { Bounce(id, at, rot, follow, tries); return; }
                SetCalledState(z, follow);
                z.SetPosition(at);
                z.SetRotation(rot);
                return;
            }
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsOwner()) { Bounce(id, at, rot, follow, tries); return; }
            Warp(go.GetComponent<Character>(), at, rot, follow);
        }

        /// <summary>
        /// A client returns the warp with tries unchanged; the server's handler does the
        /// incrementing. The server itself never bounces, so the request ends there.
        /// </summary>
        static void Bounce(ZDOID id, Vector3 at, Quaternion rot, string follow, int tries)
        {
            if (ZNet.instance.IsServer()) return; // the server decides ownership; a handoff race is not an error
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Keys.RpcWarp,
                WarpPackage(id, at, rot, follow, tries));
        }

        /// <summary>
        /// Both the transform and the rigidbody are set, and velocity is cleared, so leftover
        /// motion does not carry the dragon away from the spot.
        /// </summary>
        public static void Warp(Character c, Vector3 at, Quaternion rot, string follow)
        {
            if (c == null) return;
            ZDO z = c.m_nview.GetZDO();
            // Persisted on the ZDO, so the follow survives a relog.
            SetCalledState(z, follow);
            if (c.m_flying) c.Land();
            c.transform.SetPositionAndRotation(at, rot);
            if (c.m_body != null)
            {
                c.m_body.position = at;
                c.m_body.rotation = rot;
                c.m_body.linearVelocity = Vector3.zero;
            }
            z.SetPosition(at);
            z.SetRotation(rot);
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.StopMoving();
                ai.ResetPatrolPoint();
                // The follow target is the first loaded player whose name matches. If none is
                // loaded here, only the follow value stored on the ZDO remains.
                Player target = Player.GetAllPlayers().Find((Player x) => x.GetPlayerName() == follow);
                if (target != null) ai.SetFollowTarget(target.gameObject);
            }
            // Makes the physics scene see the new pose at once rather than after the next
            // simulation step.
            Physics.SyncTransforms();
        }

        static void RPC_Arrived(long sender, ZPackage pkg)
        {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Vector3 at = pkg.ReadVector3();
                // Only arrivals within 150 units of the local player produce effects.
                if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, at) < 150f)
                    Fx.Arrival(at);
            }
        }

        static void RPC_HandOver(long sender, ZDOID id, long newOwner)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            if (z == null) return;
            // Late recheck: the player may have grabbed, started hitching or mounted while
            // the request crossed the network.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go != null)
            {
                // Carried dragons, busy carts and mounts with a valid rider all keep their current
                // owner.
                if (go.GetComponent<Carried>() != null) return;
                Vagon cart = go.GetComponent<Vagon>();
                if (cart != null && Elder.CartBusy(cart)) return;
                // A rider keeps ownership.
                Tameable mount = go.GetComponent<Tameable>();
                if (mount != null && mount.m_saddle != null && mount.m_saddle.HaveValidUser()) return;
            }
            // Only the current holder hands over, or the server when the holder is gone.
            if (!((z.IsOwner()) || (ZNet.instance.IsServer() &&
                  (z.GetOwner() == 0L || ZNet.instance.GetPeer(z.GetOwner()) == null)))) return;
            z.SetOwner(newOwner);
            ZDOMan.instance.ForceSendZDO(id);
        }

        // Elder-specific feedback is routed to whoever currently owns the dragon.
        public static void TellOwner(Elder e, string token, string arg)
        {
            // With no owner id, or no routed RPC system, no message is sent.
            long who = e.OwnerId;
            if (who == 0L || ZRoutedRpc.instance == null) return;
            // The message is broadcast to all peers; RPC_MessageFor shows it only on the peer
            // whose local player has that id.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Keys.RpcMessageFor, who, token, arg);
        }

        static void RPC_MessageFor(long sender, long playerId, string token, string arg)
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                Show(token, arg);
        }

        static void RPC_Message(long sender, string token, string arg) { Show(token, arg); }

        /// <summary>
        /// A null arg becomes a single empty argument. Otherwise each '|'-separated part becomes
        /// one format argument for Lang.T.
        /// </summary>
        static void Show(string token, string arg)
        {
            if (Player.m_localPlayer == null) return;
            object[] args = (arg ?? "").Split(new char[] { '|' });
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Lang.T(token, args));
        }
        /// <summary>
        /// Gives a horizontal unit direction. A vector shorter than 0.1 falls back to forward so
        /// LookRotation never gets a zero vector, for example for the extra spot straight above the
        /// totem.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude < 0.01f ? Vector3.forward : v.normalized; }
    }
}
