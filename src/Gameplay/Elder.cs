/*
 * Turns a tameable dragon character into one that can awaken as an elder, grow, count meals, be
 * knocked out instead of dying, and carry players, creatures, items, carts and logs in its claws.
 * All lasting state lives on the dragon's networked ZDO, which only the owning peer writes; every
 * peer reads the carry list each frame in Update and adds or releases Carried components to match
 * it. FixedUpdate samples the claw velocity and watches for landing. LateUpdate re-reads the foot
 * bones into an eased claw point in the dragon's own frame. A once-a-second owner tick handles
 * awakening, owner recovery, knockout timing and carry cleanup. Rotation and seat helpers
 * interpolate between physics steps so loads and riders follow the rendered body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ElderDragons.Core;
using ElderDragons.Visual;
using UnityEngine;

namespace ElderDragons.Gameplay
{
    /// <summary>
    /// Instances are made by Attach, so each sits on a non-player Character that has a Tameable and
    /// a known element. Awake adds it to s_all and s_byCharacter, and OnDestroy takes it out again.
    /// </summary>
    public class Elder : MonoBehaviour
    {
        public Character Character { get; private set; }
        public ZNetView NView { get; private set; }
        public Tameable Tame { get; private set; }
        public MonsterAI AI { get; private set; }
        /// <summary>
        /// Element and ElderStage are set by Attach after AddComponent returns, so they still hold
        /// their defaults while Awake runs.
        /// </summary>
        public Element Element { get; private set; }
        public bool ElderStage { get; private set; }

        // _visualScale is the "Visual" child's own scale, part of the dragon's real size.
        private Vector3 _baseScale;
        /// <summary>
        /// The growth factor last written into localScale; ApplyScale compares against it to skip
        /// rewriting an unchanged scale.
        /// </summary>
        private float _appliedFactor = 1f;
        private float _visualScale = 1f;
        /// <summary>
        /// Time at which the owner's next once-a-second OwnerSlowUpdate is due.
        /// </summary>
        private float _nextSlow;
        /// <summary>
        /// Makes sure the awakening effect is considered at most once per instance on this peer.
        /// </summary>
        private bool _sceneSeen;
        private GameObject _shield;
        /// <summary>
        /// -2 marks a stage not yet looked up; Stage fills it from the prefab name on first read.
        /// </summary>
        private int _stage = -2;
        /// <summary>
        /// The Carried components this peer has attached. UpdateCarryLocal keeps them in step with
        /// the ids listed on the ZDO.
        /// </summary>
        private readonly List<Carried> _carried = new List<Carried>();

        private Transform _footL, _footR;

        private Vector3 _clawLocal;               // the claw point, in the dragon's own frame
        /// <summary>
        /// Written every physics step by TrackClaws: the previous claw point and the eased velocity
        /// derived from it.
        /// </summary>
        private Vector3 _lastClaw;
        private Vector3 _clawVelocity;
        private bool _clawTracked, _clawLocalSet;
        /// <summary>
        /// The render frame in which FollowFeet last ran; -1 makes sure the first read refreshes.
        /// </summary>
        private int _clawFrame = -1;
        /// <summary>
        /// Time constant of the claw easing in seconds: after 0.5 s about 63% (1 - e^-1) of any gap
        /// to the feet is closed.
        /// </summary>
        private const float ClawFollow = 0.5f;

        /// <summary>
        /// Set while a Grab coroutine runs so a second key press cannot start another one.
        /// </summary>
        private bool _grabbing;
        /// <summary>
        /// Set only after the dragon has flown off the ground for more than half a second with a
        /// load. OwnerLandingCheck then releases the load at the next touchdown.
        /// </summary>
        private bool _carryAirborne;
        private float _carryAirTime;

        /// <summary>
        /// Name hashes of the player animator's "attach" bools, collected once and shared by every
        /// instance.
        /// </summary>
        private static int[] s_attachBools;
        /// <summary>
        /// Filled on first use with all child colliders, inactive ones included, and not refreshed
        /// afterwards.
        /// </summary>
        private Collider[] _colliders;

        /// <summary>
        /// Scans every descendant, inactive ones included, and keeps the first transform with each
        /// foot name. When either foot is missing, BoneClawPoint uses its root fallback.
        /// </summary>
        private void FindClawBones()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // The else-if keeps one transform from filling both slots.
                if (_footL == null && t.name == "L Foot") _footL = t;
                else if (_footR == null && t.name == "R Foot") _footR = t;
            }
        }

        /// <summary>
        /// Turns the eased local claw point back into world space with the rendered rotation, so
        /// the claws follow the body as drawn rather than the raw physics pose.
        /// </summary>
        public Vector3 ClawPoint => ShownPoint(ClawLocal);

        // Between the two feet, a little below them; without foot bones, just above the root.
        private Vector3 BoneClawPoint()
        {
            // Example: feet at heights 10 and 12 with Scale 2 give a midpoint at 11, minus 0.5, so
            // the claw point sits at 10.5.
            if (_footL != null && _footR != null)
                return (_footL.position + _footR.position) * 0.5f - Vector3.up * (0.25f * Scale);
            return transform.position + Vector3.up * (0.4f * Scale);
        }

        // Eased a little: foot-transform differences carry Animator sampling noise into velocity.
        public Vector3 ClawVelocity => _clawVelocity;

        /// <summary>
        /// Runs from FixedUpdate with the fixed step. The new velocity is half the old one and half
        /// the latest difference: a 0.2 move over 0.02 s is 10 units/s, which from 0 gives 5.
        /// </summary>
        private void TrackClaws(float dt)
        {
            Vector3 p = ClawPoint;
            // The first sample only seeds _lastClaw, because there is no earlier point to
            // difference against.
            if (_clawTracked && dt > 0f)
                _clawVelocity = Vector3.Lerp(_clawVelocity, (p - _lastClaw) / dt, 0.5f);
            _lastClaw = p;
            _clawTracked = true;
        }

        // Refreshed at most once per render frame, never inside a physics step.
        private Vector3 ClawLocal
        {
            get
            {
                // Inside a physics step the last value is kept, so the claw point does not move
                // mid-step. The very first read still refreshes so the value is never unset.
                if (!_clawLocalSet || (!Time.inFixedTimeStep && _clawFrame != Time.frameCount))
                    FollowFeet();
                return _clawLocal;
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after animation, so the feet are in their rendered pose. It is
            // skipped when a ClawLocal read already refreshed during this frame.
            if (Valid && _clawFrame != Time.frameCount) FollowFeet();
        }

        // The one place the claw point, in the dragon's own frame, gets written.
        private void FollowFeet()
        {
            _clawFrame = Time.frameCount;
            // Converting to the dragon's frame means the easing smooths only the feet's motion
            // relative to the body. The body's own travel is not dragged behind.
            Vector3 point = ShownLocal(BoneClawPoint());
            // The first sample snaps into place instead of easing in from the origin.
            if (!_clawLocalSet) { _clawLocal = point; _clawLocalSet = true; return; }
            // The easing is independent of frame rate: at 60 fps deltaTime is about 0.0167, so
            // each frame closes about 3.3% (1 - e^-0.033) of the gap.
            _clawLocal = Vector3.Lerp(_clawLocal, point, 1f - Mathf.Exp(-Time.deltaTime / ClawFollow));
        }

        /// <summary>
        /// Shared empty list returned when nothing is carried, so it has to stay empty; callers
        /// that remove from a returned list find nothing to remove in it.
        /// </summary>
        private static readonly List<ZDOID> s_none = new List<ZDOID>();

        /// <summary>
        /// Looked up on every access, so callers test Valid first.
        /// </summary>
        private ZDO Zdo => NView.GetZDO();

        /// <summary>
        /// Reads slots Keys.Carry[0] to [n-1] and skips None entries, so the returned count can be
        /// smaller than the stored count.
        /// </summary>
        public List<ZDOID> CarryList()
        {
            if (!Valid) return new List<ZDOID>();
            // A list whose CarrySelf stamp is not this ZDO's own uid counts as empty. A fresh list
            // is returned instead of s_none while local loads are still attached.
            if (!ListIsCurrent()) return _carried.Count == 0 ? s_none : new List<ZDOID>();
            // Clamping keeps a negative or oversized saved count from indexing past the slot keys.
            int n = Mathf.Clamp(Zdo.GetInt(Keys.CarryCount), 0, Keys.MaxCarry);
            // s_none is used only when neither the ZDO nor this peer holds anything.
            if (n == 0 && _carried.Count == 0) return s_none;
            var ids = new List<ZDOID>(n);
            for (int i = 0; i < n; i++)
            {
                ZDOID id = Zdo.GetZDOID(Keys.Carry[i]);
                if (!id.IsNone()) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// True only when the count is positive and the list carries this ZDO's own stamp.
        /// </summary>
        public bool Carrying => Valid && Zdo.GetInt(Keys.CarryCount) > 0 && ListIsCurrent();

        /// <summary>
        /// WriteCarry stamps CarrySelf with the uid whenever it writes a non-empty list, and clears
        /// the stamp when it writes an empty one.
        /// </summary>
        private bool ListIsCurrent() => Zdo.GetZDOID(Keys.CarrySelf) == Zdo.m_uid;
        /// <summary>
        /// Rewrites every slot up to MaxCarry and sets unused slots to None, so writing 2 ids after
        /// 3 clears the third. Ids past MaxCarry are dropped.
        /// </summary>
        internal void WriteCarry(List<ZDOID> ids)
        {
            int n = Mathf.Min(ids.Count, Keys.MaxCarry);
            for (int i = 0; i < Keys.MaxCarry; i++) Zdo.Set(Keys.Carry[i], i < n ? ids[i] : ZDOID.None);
            Zdo.Set(Keys.CarryCount, n);
            Zdo.Set(Keys.CarrySelf, n > 0 ? Zdo.m_uid : ZDOID.None);
        }

        // Releasing has to write the ZDO, which only the owner may do.
        public void ReleaseAll(string why)
        {
            // Only the owner writes, and only when something is actually carried, so repeated
            // calls log nothing.
            if (!Valid || !NView.IsOwner() || !Carrying) return;
            ElderDragonsPlugin.Log.LogInfo($"{name}: the claws open ({why}).");
            // An empty list clears the count and the stamp; UpdateCarryLocal on every peer then
            // releases its Carried components.
            WriteCarry(new List<ZDOID>());
        }
        public void ReleaseOne(ZDOID id)
        {
            if (!Valid || !NView.IsOwner()) return;
            _freedUntil[id] = Time.time + 3f;   // so FindTarget doesn't immediately grab what we are being freed from
            var list = CarryList();
            // The ZDO is written only when the id really was in the list.
            if (list.Remove(id)) WriteCarry(list);
        }

        // Drops loads that are gone from the world and opens the claws without a rider.
        private void OwnerCarryChecks()
        {
            // Runs from the owner's once-a-second tick.
            if (!Carrying) return;
            var list = CarryList();
            // Ids whose ZDO is no longer known to ZDOMan are dropped and the shortened list is
            // written back.
            if (list.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null) > 0)
            {
                ElderDragonsPlugin.Log.LogInfo($"{name}: a load is gone from the world.");
                WriteCarry(list);
            }
            // With Dev.SelfTest.KeepCarry a load stays held without a rider, but never through a
            // knockout.
            if (Dev.SelfTest.KeepCarry && !KnockedOut) return;
            // RiddenByLocal looks only at this peer's player, so the rider that keeps the load is
            // the player on the owning peer.
            if (KnockedOut || !RiddenByLocal()) ReleaseAll(KnockedOut ? "unconscious" : "no rider");
        }

        // A load is let go once the dragon, having flown with it for a moment, is back on the ground.
        private void OwnerLandingCheck()
        {
            // Any failed condition resets the air timer, so an earlier flight never counts toward
            // a later landing.
            if (!NView.IsOwner() || !Carrying || !RiddenByLocal())
            {
                _carryAirborne = false;
                _carryAirTime = 0f;
                return;
            }
            // Runs in FixedUpdate, so the time grows by one fixed step per call: at a 0.02 s step,
            // roughly 25 steps of flying off the ground set the flag.
            if (Character.IsFlying() && !Character.IsOnGround())
            {
                _carryAirTime += Time.fixedDeltaTime;
                if (_carryAirTime > 0.5f) _carryAirborne = true;
            }
            else if (!Character.IsFlying()) _carryAirTime = 0f;
            // The load is released only once flying has stopped and the dragon stands on the
            // ground.
            if (_carryAirborne && !Character.IsFlying() && Character.IsOnGround())
            {
                _carryAirborne = false;
                ReleaseAll("landed");
            }
        }

        /// <summary>
        /// ReleaseOne fills _freedUntil with a 3 s deadline. Expired entries stay in the dictionary
        /// but fail the time test.
        /// </summary>
        private bool RecentlyFreed(ZNetView v)
        {
            ZDO zdo = v.GetZDO();
            return zdo != null && _freedUntil.TryGetValue(zdo.m_uid, out float until) && Time.time < until;
        }

        /// <summary>
        /// True when the local player rides a saddle whose character is this dragon.
        /// </summary>
        public bool RiddenByLocal()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !me.IsRiding()) return false;
            Sadle s = me.GetDoodadController() as Sadle;
            return s != null && s.GetCharacter() == Character;
        }

        /// <summary>
        /// A saddle is required. With GrabNeedsElder switched off, a dragon that has not awakened
        /// can also grab.
        /// </summary>
        public bool CanGrab => Valid && !KnockedOut && !Character.IsDead()
                               && (Awakened || !Cfg.GrabNeedsElder.Value)
                               && Tame != null && Tame.m_saddle != null;

        // The nearest thing the claws can take, measured from the claws to its collider.
        public Candidate FindTarget()
        {
            // A MaxValue distance lets any valid hit win; when nothing qualifies, the Kind stays
            // None.
            var best = new Candidate { Kind = Hold.None, Distance = float.MaxValue };
            if (!CanGrab) return best;
            Vector3 claw = ClawPoint;
            // Reach and lift height both take the dragon's Scale.
            float reach = ElderRules.Reach(Cfg.GrabReach.Value, Scale, 1.2f);
            float lift = ElderRules.LiftHeight(Cfg.MaxCreatureHeight.Value, Scale, 1.2f);
            Player me = Player.m_localPlayer;
            var seen = new HashSet<ZNetView>();
            // The mask -1 covers every layer, and trigger colliders are ignored.
            foreach (Collider col in Physics.OverlapSphere(claw, reach, -1, QueryTriggerInteraction.Ignore))
            {
                // Only colliders on a rigidbody are considered; static geometry is skipped.
                if (col == null || col.attachedRigidbody == null) continue;
                ZNetView v = col.attachedRigidbody.GetComponent<ZNetView>() ?? col.GetComponentInParent<ZNetView>();
                // The seen set tests an object with several colliders only once. It also skips the
                // dragon itself, anything already carried, and anything freed in the last 3 s.
                if (v == null || !v.IsValid() || v.gameObject == gameObject || !seen.Add(v)
                    || v.GetComponent<Carried>() != null || RecentlyFreed(v)) continue;
                Hold kind = KindOf(v, me, lift);
                if (kind == Hold.None) continue;
                // Distance is measured to the collider surface, so a big creature with a near
                // surface can beat a small one with a closer centre. A claw inside a collider
                // gives 0.
                float d = Vector3.Distance(claw, col.ClosestPoint(claw));
                // Items get a 0.5 penalty: an item at 1.0 counts as 1.5, so a creature at 1.3
                // wins.
                if (kind == Hold.Item) d += 0.5f;
                if (d < best.Distance) best = new Candidate { View = v, Kind = kind, Distance = d, Name = NameOf(v) };
            }
            return best;
        }

        private Hold KindOf(ZNetView v, Player me, float lift)
        {
            Character ch = v.GetComponent<Character>();
            if (ch != null)
            {
                // Dead characters and the local player are never taken.
                if (ch.IsDead() || ch == me) return Hold.None;
                if (ch is Player pl)
                {
                    // Players in bed, attached, in a cutscene or seated are refused. With
                    // GrabPlayersNeedsPvP on, only players with PvP enabled can be taken.
                    if (!Cfg.GrabPlayers.Value || pl.InBed() || pl.IsAttached() || pl.InCutscene() || SeatedElsewhere(pl)) return Hold.None;
                    if (Cfg.GrabPlayersNeedsPvP.Value && !pl.IsPVPEnabled()) return Hold.None;
                    return Hold.Player;
                }
                if (!Cfg.GrabCreatures.Value || ch.IsBoss()) return Hold.None;
                Elder other = Of(ch);
                // Another awakened elder cannot be taken, and neither can a creature whose saddle
                // has a rider.
                if (other != null && other.Awakened) return Hold.None;
                Tameable tame = ch.GetComponent<Tameable>();
                if (tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser()) return Hold.None;
                // Creatures taller than the lift height are refused.
                if (HeightOf(ch) > lift) return Hold.None;
                return Hold.Creature;
            }
            if (Cfg.GrabItems.Value)
            {
                ItemDrop item = v.GetComponent<ItemDrop>();
                if (item != null && item.m_itemData != null) return Hold.Item;
            }
            if (Cfg.GrabCarts.Value)
            {
                Vagon cart = v.GetComponent<Vagon>();
                // Busy carts are refused. Logs are gated by the same GrabCarts setting.
                if (cart != null) return CartBusy(cart) ? Hold.None : Hold.Cart;
                if (v.GetComponent<TreeLog>() != null) return Hold.Log;
            }
            return Hold.None;
        }

        // A player sitting on something (chair, bench, ship) shows it in an "attach" animator bool.
        public static bool SeatedElsewhere(Player pl)
        {
            // Reads the synced ZDO values instead of the local animator, so the test also works
            // for remote players.
            ZDO zdo = pl.m_nview != null ? pl.m_nview.GetZDO() : null;
            if (zdo == null || pl.m_animator == null) return false;
            // The hash list comes from the first animator seen and is reused for every player. If
            // that animator has no attach bools, nothing is cached and the next call tries again.
            if (s_attachBools == null)
            {
                var hashes = new List<int>();
                foreach (AnimatorControllerParameter p in pl.m_animator.parameters)
                    if (p.type == AnimatorControllerParameterType.Bool && p.name.StartsWith("attach")) hashes.Add(p.nameHash);
                if (hashes.Count == 0) return false;
                s_attachBools = hashes.ToArray();
            }
            foreach (int h in s_attachBools)
                if (zdo.GetInt(438569 + h) != 0) return true;     // synced animator bools live at this offset
            return false;
        }

        /// <summary>
        /// A cart counts as busy when it is attached or in use, when its ZDO in-use flag is 1, when
        /// its chair is in use, or when a player is within 0.6 of the chair's attach point.
        /// </summary>
        public static bool CartBusy(Vagon cart)
        {
            if (cart.IsAttached() || cart.InUse()) return true;
            ZNetView nv = cart.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null && nv.GetZDO().GetInt(ZDOVars.s_inUse) == 1) return true;
            if (cart.m_chair != null
                && (cart.m_chair.IsInUse() || Player.GetClosestPlayer(cart.m_chair.m_attachPoint.position, 0.6f) != null))
                return true;
            return false;
        }

        /// <summary>
        /// Uses the collider's world bounds, so scale is included. Characters without a collider
        /// fall back to GetHeight.
        /// </summary>
        public static float HeightOf(Character ch)
        {
            Collider col = ch.m_collider;
            if (col == null) return ch.GetHeight();
            return col.bounds.size.y;
        }

        /// <summary>
        /// Example: a stack of 20 shows its localized name followed by " ×20"; a single item shows
        /// the name alone.
        /// </summary>
        private static string NameOf(ZNetView v)
        {
            Character ch = v.GetComponent<Character>();
            if (ch != null) return ch.GetHoverName();
            ItemDrop item = v.GetComponent<ItemDrop>();
            if (item != null)
                return Lang.L(item.m_itemData.m_shared.m_name) + (item.m_itemData.m_stack > 1 ? " ×" + item.m_itemData.m_stack : "");
            Hoverable hover = v.GetComponent<Hoverable>();
            if (hover != null) return Lang.L(hover.GetHoverName());
            return Utils.GetPrefabName(v.gameObject);
        }

        /// <summary>
        /// Starting at -99 lets the first Refuse through at once.
        /// </summary>
        private float _refusedAt = -99f;
        /// <summary>
        /// Owner only. A key press releases a real load, or else looks for a new target and grabs
        /// it.
        /// </summary>
        public void ToggleGrab()
        {
            if (!Valid || !NView.IsOwner()) return;

            if (Carrying)
            {
                var ours = CarryList();
                // Ids still known to ZDOMan and present in the scene count as real. If only stale
                // ids remain, the list is cleared and the same press goes on to grab.
                ours.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null || ZNetScene.instance.FindInstance(id) == null);
                if (ours.Count > 0) { ReleaseAll("key"); return; }
                WriteCarry(new List<ZDOID>());                  // only stale ids were left
            }
            // While a grab is in progress, further presses do nothing.
            if (_grabbing) return;

            Candidate c = FindTarget();
            if (c.Kind == Hold.None)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("ed_claw_nothing"), 0, null);
                return;
            }
            // Runs as a coroutine because handing over ownership takes frames.
            StartCoroutine(Grab(c));
        }

        /// <summary>
        /// Gathers the loads, takes over ownership, waits up to 3 s, rechecks the dragon, then
        /// writes the list. The finally clears _grabbing on every exit.
        /// </summary>
        private System.Collections.IEnumerator Grab(Candidate c)
        {
            _grabbing = true;
            try
            {
                // Items lying close to the chosen one are taken along with it.
                var views = new List<ZNetView> { c.View };
                // Items on the "item" layer within 1.5 of the chosen one are added until the list
                // holds MaxCarry.
                if (c.Kind == Hold.Item)
                    foreach (Collider col in Physics.OverlapSphere(c.View.transform.position, 1.5f,
                                                                   LayerMask.GetMask("item"), QueryTriggerInteraction.Ignore))
                    {
                        ItemDrop it = col.GetComponentInParent<ItemDrop>();
                        ZNetView v = it != null ? it.GetComponent<ZNetView>() : null;
                        if (v != null && v.IsValid() && !views.Contains(v)
                            && v.GetComponent<Carried>() == null && views.Count < Keys.MaxCarry)
                            views.Add(v);
                    }

                // Everything but a player is taken over first; a player stays with its own client.
                if (c.Kind != Hold.Player) foreach (ZNetView v in views) TakeOver(v);

                // Waits one frame at a time until every non-player load is owned here. After 3 s
                // it goes on with whatever it owns.
                float limit = Time.time + 3f;
                while (c.Kind != Hold.Player && Time.time < limit
                       && views.Any(v => v != null && v.IsValid() && !v.IsOwner())) yield return null;
                // The dragon may have been knocked out, lost ownership or become invalid during
                // the wait.
                if (!(Valid && NView.IsOwner() && CanGrab)) yield break;

                // A player's id is written though this peer does not own it; other loads count
                // only once owned here.
                var ids = views.Where(v => v != null && v.IsValid() && (c.Kind == Hold.Player || v.IsOwner()))
                               .Select(v => v.GetZDO().m_uid).ToList();
                if (ids.Count == 0)
                {
                    Character me = Player.m_localPlayer;
                    me?.Message(MessageHud.MessageType.Center, Lang.T("ed_claw_slipped"), 0, null);
                    yield break;
                }
                WriteCarry(ids);
                Fx.Grab(this);
            }
            finally { _grabbing = false; }
        }

        /// <summary>
        /// Does nothing for loads already owned here.
        /// </summary>
        private static void TakeOver(ZNetView v)
        {
            if (v == null || !v.IsValid() || v.IsOwner()) return;
            var zdo = v.GetZDO();
            long owner = zdo.GetOwner();
            // No owner, or (on the server) an owner whose peer is gone: claim it directly.
            // Otherwise the current owner is asked to hand it over.
            if (owner == 0 || (ZNet.instance.IsServer() && ZNet.instance.GetPeer(owner) == null && owner != ZDOMan.GetSessionID()))
            { v.ClaimOwnership(); return; }
            // The current owner is addressed with the load's uid and this peer's session id to ask
            // for the hand-over.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, Keys.RpcHandOver, zdo.m_uid, ZDOMan.GetSessionID());
        }

        // Attaches the listed loads to the claws without writing the list. Every peer runs this.
        private void UpdateCarryLocal()
        {
            // Runs every frame on every peer. Without a rider the list is treated as empty, so
            // loads drop unless Dev.SelfTest.KeepCarry is set.
            bool ridden = Tame != null && Tame.m_saddle != null && Tame.m_saddle.HaveValidUser();
            var ids = ridden || Dev.SelfTest.KeepCarry ? CarryList() : s_none;      // unridden dev can still carry and aim
            // Walks backwards so RemoveAt does not skip entries; loads no longer listed are
            // released.
            for (int i = _carried.Count - 1; i >= 0; i--)
            {
                var c = _carried[i];
                if (c == null) { _carried.RemoveAt(i); continue; }
                if (!ids.Contains(c.Id)) { c.Release(ridden || Dev.SelfTest.KeepCarry ? "not listed any more" : "no rider"); _carried.RemoveAt(i); }
            }
            for (int i = 0; i < ids.Count; i++)
            {
                // Loads that are already attached are left alone.
                if (_carried.Any(x => x != null && x.Id == ids[i])) continue;
                // Only objects instanced on this peer can be attached.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ids[i]) : null;
                if (go == null || !Holdable(go)) continue;
                ZDOID rider = NView.GetZDO().m_uid;
                // When Carried.Ignoring reports true for this object and dragon, the id is
                // refused.
                if (Carried.Ignoring(go, rider)) { Refuse(ids[i]); continue; }
                // An object already held elsewhere is skipped. If it is the local player, the id
                // is also refused so the list drops it.
                if (go.GetComponent<Carried>() != null) { if (go.GetComponent<Player>() == Player.m_localPlayer) Refuse(ids[i]); continue; }
                Player pl = go.GetComponent<Player>();
                if (pl != null && pl == Player.m_localPlayer && !Carried.LocalPlayerCanBeTaken(pl)) { Carried.Ignore(rider, 3f); Refuse(ids[i]); continue; }  // only the client can see the PVP rule
                var held = go.AddComponent<Carried>();
                // The index i is passed to Setup along with the dragon and the id.
                held.Setup(this, ids[i], i);
                _carried.Add(held);
            }
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this reads: the dragon itself, or a Piece that
        /// is not a cart, or a WearNTear that is not a cart. Anything else also needs a Character
        /// or a Rigidbody.
        /// </summary>
        private bool Holdable(GameObject go)
        {
            if (go == base.gameObject || go.GetComponent<Piece>() != null && go.GetComponent<Vagon>() == null
                || go.GetComponent<WearNTear>() != null && go.GetComponent<Vagon>() == null) return false;
            if (go.GetComponent<Character>() == null && go.GetComponent<Rigidbody>() == null) return false;
            // Anyone can write the list, so the load must also be near the claws here: the grab
            // reach plus the lift height plus some room.
            float reach = ElderRules.Reach(Cfg.GrabReach.Value, Scale, 1.2f) + ElderRules.LiftHeight(Cfg.MaxCreatureHeight.Value, Scale, 1.2f) + 12f;
            // An object already carrying a Carried component passes whatever its distance.
            return Vector3.Distance(go.transform.position, ClawPoint) < reach
                   || go.GetComponent<Carried>() != null;           // already ours
        }

        // Throttled to once a second.
        private void Refuse(ZDOID id)
        {
            // A second refusal within one second is dropped, not queued.
            if (Time.time - _refusedAt < 1f) return;
            _refusedAt = Time.time;
            // The owner edits the list directly. Other peers send RpcLetGo, which Start registers
            // to call ReleaseOne, and ReleaseOne acts only on the owner.
            if (NView.IsOwner()) ReleaseOne(id);
            else NView.InvokeRPC(Keys.RpcLetGo, id);
        }

        /// <summary>
        /// Releases this peer's loads without touching the ZDO, which OnDestroy relies on.
        /// </summary>
        private void ReleaseAllLocal()
        {
            foreach (var c in _carried) if (c != null) c.Release("all let go");
            _carried.Clear();
        }

        // This dragon's own colliders.
        public Collider[] Colliders => _colliders ?? (_colliders = GetComponentsInChildren<Collider>(true));
        public IReadOnlyList<Carried> CarriedHere => _carried;

        public static IReadOnlyList<Elder> All => s_all;   // all instances
        private static readonly List<Elder> s_all = new List<Elder>();
        /// <summary>
        /// Eligible are non-player characters without an Elder, whose prefab name maps to an
        /// element and which have a Tameable.
        /// </summary>
        public static void Attach(Character c)
        {
            if (c == null || c.IsPlayer() || c.GetComponent<Elder>() != null) return;
            string name = Utils.GetPrefabName(c.gameObject);
            Element e = ElderRules.ElementOf(name);
            if (e == Element.None || c.GetComponent<Tameable>() == null) return;
            // AddComponent runs Awake right away, before the element and stage are assigned below.
            var d = c.gameObject.AddComponent<Elder>();
            d.Element = e;
            d.ElderStage = ElderRules.IsElderStage(name);
        }
        public static Elder Of(Component c) => c != null ? c.GetComponent<Elder>() : null;

        // The one the Character is attached to.
        private static readonly Dictionary<Character, Elder> s_byCharacter = new Dictionary<Character, Elder>();
        /// <summary>
        /// A dictionary lookup filled in Awake, unlike Of, which calls GetComponent.
        /// </summary>
        public static Elder For(Character c) => c != null && s_byCharacter.TryGetValue(c, out var found) ? found : null;

        private void Awake()
        {
            Character = GetComponent<Character>();
            NView = GetComponent<ZNetView>();
            Tame = GetComponent<Tameable>();
            AI = GetComponent<MonsterAI>();
            // Captured before any growth; ApplyScale always multiplies this base, so factors never
            // compound.
            _baseScale = transform.localScale;
            var vis = transform.Find("Visual");
            // Only the x scale is read, and values near zero are ignored and leave 1.
            if (vis != null && vis.localScale.x > 0.01f) _visualScale = vis.localScale.x;
            FindClawBones();
            s_all.Add(this);
            if (Character != null) s_byCharacter[Character] = this;
        }

        private readonly Dictionary<ZDOID, float> _freedUntil = new Dictionary<ZDOID, float>();

        private void Start()
        {
            // Any carry list the owner finds when the dragon starts is cleared, so nothing
            // reattaches on load.
            if (NView == null || !NView.IsValid()) return;
            if (NView.IsOwner() && Carrying) WriteCarry(new List<ZDOID>());
            NView.Register<ZDOID>(Keys.RpcLetGo, (sender, id) => ReleaseOne(id));
            // RpcRelease acts only while knocked out, and Release itself checks ownership.
            NView.Register(Keys.RpcRelease, sender => { if (KnockedOut) Release(); });
        }

        private void OnDestroy()
        {
            // Removing the entries keeps the static registries from holding destroyed dragons.
            s_all.Remove(this);
            if (Character != null) s_byCharacter.Remove(Character);
            ReleaseAllLocal();      // needs nothing from the ZDO
            DestroyShield();
        }

        // --- Plugin state ----------------------------------------------------------------
        // Stored on the dragon's own ZDO.

        public bool Valid => NView != null && NView.IsValid() && NView.GetZDO() != null;

        public bool Awakened => Valid && Zdo.GetBool(Keys.Elder);
        /// <summary>
        /// All four must hold. Setting Released drops the protection, which lets OwnerKnockoutClock
        /// wake the dragon and lets Release kill it.
        /// </summary>
        public bool Protected => Awakened && Character.IsTamed() && Cfg.CannotDie.Value && !Zdo.GetBool(Keys.Released);

        /// <summary>
        /// BetterRidingOwner takes precedence; Owner is used when it is 0.
        /// </summary>
        public long OwnerId
        {
            get
            {
                if (!Valid) return 0;
                long betterRiding = Zdo.GetLong(Keys.BetterRidingOwner);
                return betterRiding != 0 ? betterRiding : Zdo.GetLong(Keys.Owner);
            }
        }

        // Counted from the creature's spawn time.
        public double LivedSeconds
        {
            // The spawn time is stored as DateTime ticks and subtracted from network time. Without
            // a stored spawn time the result is 0.
            get
            {
                if (!Valid) return 0;
                long spawned = Zdo.GetLong(ZDOVars.s_spawnTime);
                return spawned == 0 ? 0 : (ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds;
            }
        }

        /// <summary>
        /// Depends only on config, so it is the same for every dragon.
        /// </summary>
        public static double NeededSeconds => ElderRules.MaturingSeconds(Cfg.MaturingDays.Value, Cfg.DaySeconds);

        public double SinceAwake
        {
            get
            {
                // -1 means not awakened.
                if (!Valid) return -1;
                long awoke = Zdo.GetLong(Keys.AwokeAt);
                if (awoke == 0) return Awakened ? 1e9 : -1;     // no timestamp: fully grown
                return (ZNet.instance.GetTime() - new DateTime(awoke)).TotalSeconds;
            }
        }

        public float SizeFactor => _appliedFactor;
        /// <summary>
        /// Only the x axis is read, so uniform scale is taken for granted.
        /// </summary>
        public float Scale => transform.localScale.x * _visualScale;   // the dragon's real size, own and inherited

        // --- Size ------------------------------------------------------------------------

        private void Update()
        {
            // Scale is applied first so the rest of the frame sees the new size. The owner tick is
            // throttled by _nextSlow.
            if (!Valid) return;
            ApplyScale();
            UpdateKnockoutLook();
            RiderOffWhenDown();
            UpdateCarryLocal();
            if (NView.IsOwner() && Time.time >= _nextSlow)
            {
                _nextSlow = Time.time + 1f;
                OwnerSlowUpdate();
            }
        }

        // Core tick: the rigidbody steps at a fixed rate, and fixedDeltaTime is that step.
        private void FixedUpdate()
        {
            // Claw sampling and landing checks use fixedDeltaTime, matching the rigidbody's step.
            if (!Valid) return;
            TrackClaws(Time.fixedDeltaTime);
            OwnerLandingCheck();
        }

        private void OwnerSlowUpdate()
        {
            try
            {
                // A tamed, living elder-stage dragon awakens once its lifetime reaches the
                // configured maturing time.
                if (ElderStage && !Awakened && Character.IsTamed() && !Character.IsDead() && LivedSeconds >= NeededSeconds)
                    Awaken();

                // Awakened dragons with no recorded owner get a guessed one, tried again every
                // tick until a guess succeeds.
                if (Awakened && Zdo.GetLong(Keys.Owner) == 0)
                {
                    // Covers an awakened dragon whose owner was never recorded, or was lost.
                    long guess = GuessOwner();
                    if (guess != 0) Zdo.Set(Keys.Owner, guess);
                }

                // Any exception is logged, and the next tick tries again.
                OwnerKnockoutClock();
                OwnerCarryChecks();
            }
            catch (Exception e) { ElderDragonsPlugin.Log.LogWarning("Elder update failed: " + e); }
        }

        public void Awaken()
        {
            // Owner only; a dragon that has already awakened is left as it is.
            if (!Valid || !NView.IsOwner() || Awakened) return;
            Zdo.Set(Keys.Elder, true);
            // AwokeAt is saved as network-time ticks; SinceAwake measures from it, so growth
            // starts at zero.
            Zdo.Set(Keys.AwokeAt, ZNet.instance.GetTime().Ticks);
            long guess = GuessOwner();
            if (guess != 0) Zdo.Set(Keys.Owner, guess);
            // Awakening also restores full health.
            Character.SetHealth(Character.GetMaxHealth());
            ElderDragonsPlugin.Log.LogInfo($"{name} awakened as an Elder Dragon (owner {guess}).");
        }

        // Mostly for the case where the person who tamed it is elsewhere when the time comes.
        private long GuessOwner()
        {
            // Priority: BetterRidingOwner, then the player named in the follow field, then the
            // nearest player within 64. It returns 0 when none applies.
            long br = Zdo.GetLong(Keys.BetterRidingOwner);
            if (br != 0) return br;

            string follow = Zdo.GetString(ZDOVars.s_follow);
            Player near = null;
            float best = 64f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                if (!string.IsNullOrEmpty(follow) && p.GetPlayerName() == follow) return p.GetPlayerID();
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best) { best = d; near = p; }
            }
            return near != null ? near.GetPlayerID() : 0L;
        }

        private void ApplyScale()
        {
            // Time since the last physics step, clamped to one step: Time.time 10.013 and
            // fixedTime 10.00 with a 0.02 step give 0.013.
            float elapsed = Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);
            float factor = Awakened ? ElderRules.GrowthFactor(SinceAwake + elapsed, Cfg.ElderScale.Value) : 1f;
            // Changes below 1e-6 are skipped, so a fully grown or unawakened dragon stops
            // rewriting its scale.
            if (Mathf.Abs(factor - _appliedFactor) < 1e-6f) return;
            _appliedFactor = factor;
            transform.localScale = _baseScale * factor;

            if (!_sceneSeen && Awakened)
            {
                _sceneSeen = true;
                // Only a dragon that awakened less than 12 s ago gets the scene; a peer that loads
                // it later sees none.
                if (SinceAwake < 12) Fx.Awakening(this);               // only just woke
            }
        }

        // --- Food ------------------------------------------------------------------------

        public Vector3 BaseScale => _baseScale;
        public int Stage
        {
            // Cached from the prefab name on first read.
            get { if (_stage == -2) _stage = ElderRules.StageOf(Utils.GetPrefabName(gameObject)); return _stage; }
        }

        /// <summary>
        /// A static buffer shared by all instances, refilled from config on every read.
        /// </summary>
        private static readonly int[] s_meals = new int[6];
        public int MealsNeeded
        {
            get
            {
                for (int i = 0; i < s_meals.Length && i < Cfg.Meals.Length; i++) s_meals[i] = Cfg.Meals[i].Value;
                return ElderRules.MealsNeeded(Stage, Awakened, s_meals);
            }
        }
        public int MealsEaten
        {
            get
            {
                if (!Valid) return 0;
                // A saved negative counts as zero.
                return Mathf.Max(0, Zdo.GetInt(Keys.Meals));
            }
        }

        // Returns true while more meals are needed; the last one resets the counter, writing
        // only when it is not already zero.
        public bool EatOne()
        {
            // Example with 3 needed: eaten 0 writes 1 and returns true, 1 writes 2 and returns
            // true, and at 2 the next meal reaches 3, so it resets to 0 and returns false. With 1
            // needed, every meal returns false.
            if (!Valid) return false;
            int needed = MealsNeeded, next = MealsEaten + 1;
            if (next >= needed)
            {
                if (Zdo.GetInt(Keys.Meals) != 0) Zdo.Set(Keys.Meals, 0);
                return false;
            }
            Zdo.Set(Keys.Meals, next);
            return true;
        }

        // "fed/total" when food is still needed, null when there is nothing to show.
        public string MealsShown(bool hungry)
        {
            int need = MealsNeeded;
            if (!hungry || need <= 1) return null;
            // Capped at need-1 so it never shows a full count: need 4 with 2 eaten shows "2/4".
            return Mathf.Min(MealsEaten, need - 1) + "/" + need;
        }

        // --- Knockout --------------------------------------------------------------------

        public bool KnockedOut => Valid && Zdo.GetLong(Keys.KnockedOut) != 0;
        /// <summary>
        /// Keys.KnockedOut holds the wake time in ticks, and any non-zero value means knocked out.
        /// </summary>
        public double KnockoutLeft
        {
            get
            {
                if (!Valid) return 0;
                return ElderRules.KnockoutLeft(Zdo.GetLong(Keys.KnockedOut), ZNet.instance.GetTime().Ticks);
            }
        }

        // Knocks a protected dragon out instead of letting it die.
        public bool TryKnockOut()
        {
            // Returns true only for a protected dragon on its owner. If it is already knocked out,
            // this only resets health to 1.
            if (!Valid || !NView.IsOwner() || !Protected) return false;
            if (!KnockedOut)
            {
                // Example: 60 configured seconds add 600,000,000 ticks (60 × 10,000,000) to now.
                long wake = ZNet.instance.GetTime().Ticks + (long)(Cfg.KnockoutSeconds.Value * TimeSpan.TicksPerSecond);
                Zdo.Set(Keys.KnockedOut, wake);
                Zdo.Set(Keys.BetterRidingCalledFly, false);
                // The AI stops moving, drops alertness and forgets its targets, so it does not act
                // while asleep.
                if (AI != null) { AI.StopMoving(); AI.SetAlerted(false); AI.m_targetCreature = null; AI.m_targetStatic = null; }
                ReleaseAll("unconscious");
                Character.GetSEMan()?.RemoveAllStatusEffects();
                Character.m_zanim.SetTrigger("sleep");
                Character.m_zanim.SetBool("sleeping", true);
                Recall.TellOwner(this, "ed_msg_ko", Character.GetHoverName());
                ElderDragonsPlugin.Log.LogInfo($"{name} is unconscious for {Cfg.KnockoutSeconds.Value:0} s instead of dying.");
            }
            Character.SetHealth(1f);
            return true;
        }

        /// <summary>
        /// Called from the slow tick, so waking is checked about once a second.
        /// </summary>
        private void OwnerKnockoutClock()
        {
            if (!KnockedOut) return;
            // The protection was switched off, or this dragon was released: nothing holds it unconscious.
            if (!Protected) { WakeUp(false); return; }
            if (KnockoutLeft <= 0) WakeUp(true);
        }

        public void WakeUp(bool heal)
        {
            if (!Valid || !NView.IsOwner()) return;
            Zdo.Set(Keys.KnockedOut, 0L);
            Character.m_zanim.SetBool("sleeping", false);
            Character.m_zanim.SetTrigger("wakeup");
            if (heal)
            {
                // Health rises to at least the WakeHealth fraction of max: max 1000 at 0.5 gives
                // at least 500, while a higher current health is kept.
                Character.SetHealth(Mathf.Max(Character.GetHealth(), Character.GetMaxHealth() * Cfg.WakeHealth.Value));
                Sadle sd = Tame != null ? Tame.m_saddle : null;
                if (sd != null) sd.SetStamina(sd.GetMaxStamina());
                Recall.TellOwner(this, "ed_msg_wake", Character.GetHoverName());
            }
        }

        public void OwnerKnockoutStep()
        {
            // While knocked out, flight is cut and health is held at 1.
            if (!KnockedOut) return;
            Character.m_flying = false;
            Rigidbody body = Character.m_body;
            if (body != null)
            {
                Vector3 v = body.linearVelocity;            // caps the fall speed and damps drift
                // The fall speed is capped at 7 down, and horizontal drift loses 10% per call.
                if (v.y < -7f) v.y = -7f;
                v.x *= 0.9f; v.z *= 0.9f;
                body.linearVelocity = v;
            }
            if (Character.GetHealth() < 1f) Character.SetHealth(1f);
        }

        // The local rider is put off once the unconscious dragon is down on the ground or in water.
        private static readonly int s_floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
        /// <summary>
        /// Runs every frame on every peer but acts only for the local rider. The ray starts 0.5
        /// above the root and reaches 1.5 × max(1, Scale): 4.5 at Scale 3.
        /// </summary>
        private void RiderOffWhenDown()
        {
            if (!KnockedOut) return;
            Player me = Player.m_localPlayer;
            if (me == null || !me.IsRiding()) return;
            Sadle s = me.GetDoodadController() as Sadle;
            if (s == null || s.GetCharacter() != Character) return;
            if (!Character.IsSwimming() && !Character.InLiquid()
                && !Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, 1.5f * Mathf.Max(1f, Scale), s_floorMask, QueryTriggerInteraction.Ignore))
                return;                                    // still going down: released at landing, not in the air
            if (s.IsValid()) s.OnUseStop(me);
            // The controller is cleared after OnUseStop, so the player is no longer riding.
            me.m_doodadController = null;
        }

        public void Release()
        {
            if (!Valid || !NView.IsOwner()) return;
            // Released removes the protection first, so the zero health below leads to the normal
            // death.
            Zdo.Set(Keys.Released, true);
            Zdo.Set(Keys.KnockedOut, 0L);
            ElderDragonsPlugin.Log.LogInfo($"{name} was released by its owner.");
            Character.SetHealth(0f);        // the real death: loot, despawn
        }

        private bool _koLook, _koLookKnown;         // the knockout look changes only when the state does

        /// <summary>
        /// The first call only records the state and plays no effect, so a dragon loaded already
        /// asleep is not replayed. Targeting and the shield still follow the state.
        /// </summary>
        private void UpdateKnockoutLook()
        {
            bool kd = KnockedOut;
            if (_koLookKnown && kd == _koLook) return;
            if (_koLookKnown)
            {
                if (kd) Fx.KnockedOut(this);
                else if (!Zdo.GetBool(Keys.Released) && !Character.IsDead() && Character.GetHealth() > 0f) Fx.WakeUp(this);
            }
            _koLookKnown = true;
            _koLook = kd;
            Character.m_aiSkipTarget = kd;              // nobody targets it while knocked out
            if (kd && _shield == null) _shield = Fx.Shield(this);
            else if (!kd && _shield != null) DestroyShield();
        }

        private void DestroyShield()
        {
            if (_shield != null) UnityEngine.Object.Destroy(_shield);
            _shield = null;
        }

        private Transform _seatOf;
        /// <summary>
        /// _seatStep is the fixedTime of the last sample; -1 marks none yet.
        /// </summary>
        private Vector3 _seatPrev, _seatNow;        // the seat in the dragon's own frame, at the last two physics steps
        private float _seatStep = -1f;

        // The seat's position, interpolated between physics steps as rendered.
        public Vector3 SmoothSeat(Transform seat)
        {
            // The seat is sampled once per physics step in the dragon's frame, and the last two
            // samples are kept. The blend is the fraction of the step already rendered: 0.5
            // halfway through. A different seat resets both samples.
            Vector3 now = ShownLocal(seat.position);
            if (seat != _seatOf) { _seatOf = seat; _seatPrev = _seatNow = now; _seatStep = Time.fixedTime; }
            else if (Time.fixedTime != _seatStep) { _seatPrev = _seatNow; _seatNow = now; _seatStep = Time.fixedTime; }
            float a = Time.fixedDeltaTime > 0 ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f;
            return ShownPoint(Vector3.LerpUnclamped(_seatPrev, _seatNow, a));
        }

        private Transform _visual;
        private Quaternion _visualRest = Quaternion.identity, _turnNow, _turnPrev, _shown;

        /// <summary>
        /// Static, so switching it affects every dragon.
        /// </summary>
        public static bool SmoothTurning = true;    // can be switched at runtime

        internal void BeforeStep()
        {
            // Puts the Visual child back at its rest rotation, undoing the render-only turn.
            if (_visualTurned && _visual != null) _visual.localRotation = _visualRest;
            _visualTurned = false;
        }
        internal void TurnStep()
        {
            // The rest rotation is recorded before the rotation history is shifted. The first call
            // seeds both samples with the current rotation.
            if (_visual != null) _visualRest = _visual.localRotation;
            Quaternion now = transform.rotation;
            if (!_turnSet) { _turnPrev = _turnNow = now; _turnSet = true; return; }
            _turnPrev = _turnNow; _turnNow = now;
        }

        // Inside a physics step the real rotation; otherwise the one being rendered.
        public Quaternion ShownRotation
        {
            get
            {
                // Physics code sees the true rotation; rendering sees the interpolated one.
                if (Time.inFixedTimeStep) return transform.rotation;
                UpdateShownTurn();
                return _shown;
            }
        }
        /// <summary>
        /// ShownPoint and ShownLocal invert each other through the shown rotation and the x lossy
        /// scale. The 0.0001 floor keeps the division from hitting zero.
        /// </summary>
        public Vector3 ShownPoint(Vector3 local) => transform.position + ShownRotation * (local * transform.lossyScale.x);
        public Vector3 ShownLocal(Vector3 world) => Quaternion.Inverse(ShownRotation) * (world - transform.position) / Mathf.Max(0.0001f, transform.lossyScale.x);

        private int _shownFrame = -1;
        private bool _visualTurned;

        // Once per frame: slerps between the last two physics rotations and turns the "Visual" child to match.
        private void UpdateShownTurn()
        {
            // Runs at most once per frame.
            if (_shownFrame == Time.frameCount) return;
            _shownFrame = Time.frameCount;

            Quaternion now = transform.rotation;
            if (_visual == null && Character != null && Character.m_visual != null)
            { _visual = Character.m_visual.transform; if (_visual == transform || _visual.parent != transform) _visual = null; else _visualRest = _visual.localRotation; }
            var rb = Character != null ? Character.m_body : null;
            // Smoothing needs SmoothTurning, a recorded step, ownership, an interpolated rigidbody
            // and a living dragon.
            bool attached = SmoothTurning && _visual != null && _turnSet && Valid && NView.IsOwner() && rb != null
                            && rb.interpolation != RigidbodyInterpolation.None && !Character.IsDead();
            // A rotation more than 0.01° from the last recorded step resets both samples to it, so
            // the slerp returns it unchanged.
            if (attached && Quaternion.Angle(now, _turnNow) > 0.01f) _turnPrev = _turnNow = now;

            if (!attached) { _shown = now; if (_visualTurned && _visual != null) _visual.localRotation = _visualRest; _visualTurned = false; return; }

            // Blends by the fraction of the step already rendered, as in SmoothSeat.
            float a = Time.fixedDeltaTime > 0 ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f;
            _shown = Quaternion.Slerp(_turnPrev, _turnNow, a);
            // The parent stays at its real rotation, and the child is turned so its world rotation
            // equals the interpolated rotation times its rest rotation.
            _visual.localRotation = Quaternion.Inverse(now) * _shown * _visualRest;
            _visualTurned = true;
        }
        private bool _turnSet;

        public struct Candidate
        {
            public ZNetView View;
            public Hold Kind;
            /// <summary>
            /// Includes the 0.5 item penalty, so it is a ranking score rather than a pure distance.
            /// </summary>
            public float Distance;
            public string Name;
        }

        public enum Hold
        {
            /// <summary>
            /// Explicit numbers keep each value fixed even if members are reordered.
            /// </summary>
            None = 0,
            Player = 1,
            Creature = 2,
            Item = 3,
            Cart = 4,
            Log = 5,
        }
    }
}
