using System.Collections.Generic;
using UnityEngine;

namespace ElderDragons.Gameplay
{
    // Runs after Valheim's own update order for the carried thing, so it is always the last word on
    // where a rider / grabbed creature is standing.
    [DefaultExecutionOrder(100)]
    /// <summary>
    /// A thing in an elder dragon's claws. Attached to the rider, the grabbed creature, the vagon or the
    /// item; every tick it is parked where the claws are right now.
    /// Collisions with the dragon are ignored per collider pair for as long as the pair is attached.
    /// </summary>
    public class Carried : MonoBehaviour
    {
        public ZDOID Id { get; private set; }
        public Elder By { get; private set; }
        public Elder.Hold Kind { get; private set; }

        private ZNetView _nview;
        private Character _character;
        private Player _player;
        private ItemDrop _item;
        private Rigidbody _body;

        private Vector3 _hang;                    // claw point -> hang point, in the dragon's yaw
        private Quaternion _turn;                 // orientation relative to the dragon's yaw
        private ImpactEffect[] _impacts;
        private bool _itemAutoPickup;
        private bool _released;
        private readonly List<(Collider, Collider)> _ignored = new List<(Collider, Collider)>();

        private static readonly Dictionary<Character, Carried> s_byCharacter = new Dictionary<Character, Carried>();
        private static readonly HashSet<GameObject> s_objects = new HashSet<GameObject>();
        private static readonly Dictionary<(Collider, Collider), int> s_ignoreCount = new Dictionary<(Collider, Collider), int>();
        private static readonly Dictionary<ZDOID, float> s_ignoreUntil = new Dictionary<ZDOID, float>();
        private static readonly int s_groundMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "piece_nonsolid");
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];

        /// <summary>Is this game object parked in somebody's claws right now?</summary>
        public static bool IsCarried(GameObject go) => s_objects.Count > 0 && s_objects.Contains(go);

        /// <summary>The parking spot for this rider / creature on any elder dragon, if it is being carried.</summary>
        public static Carried For(Character c) => c != null && s_byCharacter.TryGetValue(c, out var a) ? a : null;

        /// <summary>
        /// Is this the local player, still ignoring grabs from this dragon for a few seconds after getting out of its claws?
        /// </summary>
        public static bool Ignoring(GameObject go, ZDOID dragon)
            => go.GetComponent<Player>() == Player.m_localPlayer
               && s_ignoreUntil.TryGetValue(dragon, out var until) && Time.time < until;

        /// <summary>
        /// There is one entry per dragon, and a later call replaces the earlier time.
        /// </summary>
        public static void Ignore(ZDOID dragon, float seconds) => s_ignoreUntil[dragon] = Time.time + seconds;

        /// <summary>Is this player in a state where a dragon may take it right now?</summary>
        public static bool LocalPlayerCanBeTaken(Player p)
        {
            if (p == null || p.IsDead() || p.IsAttached() || p.IsRiding() || p.IsTeleporting() ||
                p.InCutscene() || p.InBed() || p.IsSleeping()) return false;
            if (!Cfg.GrabPlayers.Value) return false;
            if (Cfg.GrabPlayersNeedsPvP.Value && !p.IsPVPEnabled()) return false;
            return true;
        }

        public void Setup(Elder by, ZDOID id, int slot)
        {
            By = by;
            Id = id;
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _player = _character as Player;
            _item = GetComponent<ItemDrop>();
            _body = GetComponent<Rigidbody>() ?? (_character != null ? _character.m_body : null);
            if (_character != null) s_byCharacter[_character] = this;
            s_objects.Add(gameObject);

            Kind = _player != null ? Elder.Hold.Player
                 : _character != null ? Elder.Hold.Creature
                 : _item != null ? Elder.Hold.Item
                 : GetComponent<Vagon>() != null ? Elder.Hold.Cart
                 : Elder.Hold.Log;

            // Hang below the parking point: a player is picked up by the shoulders, carried items are spread into a
            // small cluster of spots under the claws, and anything else hangs straight off the claw point.
            var above = TopAbove();
            var hang = Vector3.down * above;
            // A player hangs a fixed 1.75 m down, whatever its colliders measure.
            if (Kind == Elder.Hold.Player) hang = Vector3.down * 1.75f;
            // Items spread around the claw point, 137.5° apart on a 0.35 m ring, with slot 0 in
            // the centre. For example, slot 1 sits at 137.5°, slot 2 at 275° and slot 3 at 52.5°,
            // so nearby slots rarely overlap.
            if (Kind == Elder.Hold.Item) hang = Vector3.down * 0.25f + Quaternion.Euler(0f, slot * 137.5f, 0f) * Vector3.forward * (slot == 0 ? 0f : 0.35f);
            // The current dragon yaw is removed here and Place adds the live yaw back, so the
            // offset turns with the dragon. An offset that points forward at grab time stays in
            // front of the dragon after it turns.
            _hang = Quaternion.Euler(0f, -by.ShownRotation.eulerAngles.y, 0f) * hang;
            // Players and creatures only turn with the dragon's yaw. Everything else keeps its
            // grab-time rotation relative to that yaw.
            _turn = Kind == Elder.Hold.Player || Kind == Elder.Hold.Creature
                ? Quaternion.identity
                : Quaternion.Euler(0f, -by.ShownRotation.eulerAngles.y, 0f) * transform.rotation;

            // ignore collision with the dragon for as long as we are attached - the same colliders, ours and theirs
            foreach (var myC in GetComponentsInChildren<Collider>(true))
            {
                if (myC == null || myC.isTrigger) continue;
                foreach (var theirC in by.Colliders)
                {
                    if (theirC == null || theirC.isTrigger) continue;
                    IgnorePair(myC, theirC);
                    _ignored.Add((myC, theirC));
                }
            }
            if (_item != null)
            {
                // Auto pickup is switched off while the item hangs and the original setting is put
                // back on release.
                _itemAutoPickup = _item.m_autoPickup;
                _item.m_autoPickup = false;
            }
            _impacts = GetComponentsInChildren<ImpactEffect>(true);
            // Impact effects are off while held. Release turns every one back on, whatever it was
            // before.
            foreach (var e in _impacts)
            {
                e.CancelInvoke("ResetHitTimer");
                e.m_hitEffectEnabled = false;
            }

            if (_player != null && _player == Player.m_localPlayer)
            {
                _player.Message(MessageHud.MessageType.Center,
                    Lang.T(Cfg.PlayersBreakFree.Value ? "ed_claw_caught_free" : "ed_claw_caught", by.Character.GetHoverName()));
            }

            // The rigidbody is only moved on the owner. Other clients only move the transform.
            Place(Owns);
        }

        private static void IgnorePair(Collider a, Collider b)
        {
            // Pairs are reference-counted. A pair grabbed again before an earlier release's
            // delayed restore runs stays ignored until both have let go.
            s_ignoreCount.TryGetValue((a, b), out var n);
            s_ignoreCount[(a, b)] = n + 1;
            Physics.IgnoreCollision(a, b, true);
        }

        private float TopAbove()
        {
            var top = 0.5f;
            var has = false;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                var d = c.bounds.max.y - transform.position.y;
                // The first solid collider is always taken, even when it is lower than the 0.5
                // default.
                if (!has || d > top) { top = d; has = true; }
            }
            // With no solid collider the result stays 0.5. A top below the pivot clamps to 0.2,
            // and a very tall one clamps to 12.
            return Mathf.Clamp(top, 0.2f, 12f);
        }

        /// <summary>Where the claws are right now, as seen from this frame.</summary>
        private void Place(bool physics)
        {
            if (By == null || !By.Valid)
            {
                Release("the dragon is gone");
                return;
            }
            // Only the dragon's yaw is followed; its pitch and roll never tilt the held thing.
            var tilt = Quaternion.Euler(0f, By.ShownRotation.eulerAngles.y, 0f);
            var claw = By.ClawPoint;
            var pos = claw + tilt * _hang;

            // Don't let it go through the ground below the claws: lift it onto whatever is there, ignoring the
            // dragon itself and anything else being carried. This can only raise the point.
            var dist = claw.y - pos.y;
            // When the hang point is within 0.05 m below the claws, the ground check is skipped.
            if (dist > 0.05f)
            {
                // The ray reaches 0.5 m past the hang point. Only the first 16 hits are looked at.
                var hits = Physics.RaycastNonAlloc(claw, Vector3.down, s_hits, dist + 0.5f, s_groundMask, QueryTriggerInteraction.Ignore);
                var best = float.MinValue;
                for (var i = 0; i < hits; i++)
                {
                    var col = s_hits[i].collider;
                    if (col == null) continue;
                    if (col.transform.root == By.transform.root) continue;
                    if (col.GetComponentInParent<Carried>() != null) continue;
                    best = Mathf.Max(best, s_hits[i].point.y);
                }
                // The point is only ever raised, to 0.05 m above the highest hit, and never
                // lowered.
                if (best > float.MinValue) pos.y = Mathf.Max(pos.y, best + 0.05f);
            }
            var rot = tilt * _turn;
            transform.SetPositionAndRotation(pos, rot);
            // This keeps the local player's view in line with the new rotation.
            if (_player != null && _player == Player.m_localPlayer)
                _player.UpdateEyeRotation();

            if (!physics || _body == null) return;
            _body.position = pos;
            _body.rotation = rot;
            // The body is given the claws' velocity, so it keeps moving with them rather than
            // sitting still between steps.
            _body.linearVelocity = By.ClawVelocity;
            _body.angularVelocity = Vector3.zero;
            if (_character != null) _character.m_maxAirAltitude = pos.y;
        }

        private bool Owns => _nview != null && _nview.IsValid() && _nview.IsOwner();

        /// <summary>Places the object including its rigidbody; only on the object's owner.</summary>
        public void OwnerStep()
        {
            if (_released) return;
            if (Owns) Place(true);
        }

        private void FixedUpdate()
        {
            if (_released) return;
            if (!Owns)
            {
                // not ours to move; just keep it from falling through the world before its owner syncs it
                if (_body != null && !_body.isKinematic)
                {
                    _body.useGravity = false;
                    _body.linearVelocity = Vector3.zero;
                    _body.angularVelocity = Vector3.zero;
                }
                return;
            }
            // A local player who can no longer be taken, for example while asleep or with grabbing
            // turned off, breaks free at once. A dead player stays.
            if (_player != null && _player == Player.m_localPlayer && !LocalPlayerCanBeTaken(_player) && !_player.IsDead())
            {
                BreakFree(); // dead is fine - it just rides to the grave with the body
                return;
            }
            if (_character == null) OwnerStep(); // anything without a character is moved here
        }

        // the frame in which PlaceNow already placed it; LateUpdate skips that frame
        private int _placedFrame = -1;

        private void LateUpdate()
        {
            // LateUpdate skips the frame in which PlaceNow already placed it, so it is not placed
            // twice.
            if (_released || _placedFrame == Time.frameCount) return;
            Place(false);
        }

        /// <summary>Called by the dragon that carries it on its owner, right after its own logic.</summary>
        public void PlaceNow()
        {
            if (_released) return;
            Place(false);
            _placedFrame = Time.frameCount;
        }

        /// <summary>Get out of the claws and tell the dragon to let go.</summary>
        public void BreakFree()
        {
            if (_released || By == null) return;
            // For 3 s the local player cannot be grabbed again by this dragon.
            Ignore(By.NView.GetZDO().m_uid, 3f);
            // Only the dragon's owner can drop it from the claws; any other client asks the owner
            // by RPC. Either way it is released locally right away.
            if (By.NView.IsOwner()) By.ReleaseOne(Id);
            else By.NView.InvokeRPC(Keys.RpcLetGo, Id);
            Release("broke free");
        }

        /// <summary>Let go; the object is back under its own physics (and, for a creature, its normal controller).</summary>
        public void Release(string why = "let go")
        {
            if (_released) return;
            // This is set first so the calls that come back here return early: OnDestroy, which
            // Destroy(this) triggers, and Place when the dragon is gone.
            _released = true;
            ElderDragonsPlugin.Log.LogInfo($"{name} leaves the claws ({why}, at {(By != null ? By.ClawVelocity.magnitude : 0f):0.0} m/s).");
            if (_character != null) s_byCharacter.Remove(_character);
            s_objects.Remove(gameObject);
            var velocity = By != null ? By.ClawVelocity : Vector3.zero;

            // give the rigidbody a moment to fall clear of the claws before the dragon's own colliders collide with it again
            if (_ignored.Count > 0 && ElderDragonsPlugin.Instance != null)
                ElderDragonsPlugin.Instance.StartCoroutine(RestoreCollisions(new List<(Collider, Collider)>(_ignored), 1.5f));
            _ignored.Clear();
            if (_item != null) _item.m_autoPickup = _itemAutoPickup;
            if (_impacts != null)
                foreach (var e in _impacts)
                    if (e != null) e.m_hitEffectEnabled = true;

            // Only the owner sets the drop velocity and starts fall watching, so the drop is not
            // applied twice.
            if (Owns)
            {
                // The body leaves with the claws' velocity at release, or stands still if the
                // dragon is gone.
                if (_body != null) { _body.linearVelocity = velocity; _body.WakeUp(); }
                if (_character != null) _character.m_maxAirAltitude = transform.position.y;

                // creatures other than players are watched for fall damage from where they were dropped
                if (_character != null && _player == null && Cfg.CreatureFallDamage.Value)
                    FallWatch.Start(_character, transform.position.y);
            }
            Object.Destroy(this);
        }

        /// <summary>Turns collisions between the given pairs back on after a delay, once no other grab still ignores them.</summary>
        private static System.Collections.IEnumerator RestoreCollisions(List<(Collider, Collider)> pairs, float delay)
        {
            yield return new WaitForSeconds(delay);
            foreach (var p in pairs)
            {
                // A pair that is no longer counted is skipped.
                if (!s_ignoreCount.TryGetValue(p, out var n)) continue;
                if (n > 1) s_ignoreCount[p] = n - 1;
                else
                {
                    s_ignoreCount.Remove(p);
                    // Either collider may have been destroyed during the delay.
                    if (p.Item1 != null && p.Item2 != null) Physics.IgnoreCollision(p.Item1, p.Item2, false);
                }
            }
        }

        private void OnDestroy()
        {
            // These entries are removed even when Release already took them out. Removing them
            // twice does no harm.
            if (_character != null) s_byCharacter.Remove(_character);
            s_objects.Remove(gameObject);
            if (!_released) Release("destroyed");
        }
    }
}
