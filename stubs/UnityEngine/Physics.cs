// Stand-in for the Unity engine (UnityEngine.dll): box physics (colliders are their world bounds), rigidbodies, queries and layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Models physics with boxes. Each fixed step moves the non-kinematic bodies under gravity and
    /// damping and sets each one down on the highest top just below it. It then checks each body's
    /// slightly padded box against every live collider and sends OnCollisionEnter, Stay and Exit by
    /// reflection. Ray, sphere and overlap queries test the same box list. Rigidbody interpolation
    /// needs BeforeFixed ahead of each Step and Interpolate between steps.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum Space { World, Self }

    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        // The game's layers, fixed.
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            var t = new (int, string)[] { (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (8, "effect"),
                (9, "character"), (10, "piece"), (11, "terrain"), (12, "item"), (13, "ghost"), (14, "character_trigger"), (15, "static_solid"),
                (16, "piece_nonsolid"), (17, "character_ghost"), (18, "hitbox"), (19, "skybox"), (20, "Default_small"), (21, "WaterVolume"),
                (22, "weapon"), (23, "blocker"), (24, "pathblocker"), (25, "viewblock"), (26, "character_net"), (27, "character_noenv"),
                (28, "vehicle"), (29, "smoke") };
            foreach (var (i, n) in t) s_names[i] = n;
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_point;
        public Vector3 point => m_point;
    }

    public class Collision
    {
        internal Collider m_collider; internal Vector3 m_relVel; internal ContactPoint[] m_contacts;
        public Collider collider => m_collider;
        public Vector3 relativeVelocity => m_relVel;
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public struct RaycastHit
    {
        internal Collider m_Collider; internal Vector3 m_Point; internal float m_Distance;
        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public float distance => m_Distance;
    }

    public class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_go?.GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// The box is computed even for a disabled collider or an inactive object, where Unity
        /// returns an empty box.
        /// </summary>
        public Bounds bounds => transform.WorldBox(LocalBox);
        internal bool Live => !m_dead && m_enabled && m_go != null && m_go.m_live;
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get { var s = Vector3.one * (2f * radius); s[direction] = Mathf.Max(height, 2f * radius); return new Bounds(center, s); }
        }
    }

    public class Rigidbody : Component
    {
        [NonSerialized] internal readonly HashSet<Collider> m_touching = new HashSet<Collider>();
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        // With interpolation the transform shows the body between its last two physics positions during a frame;
        // rigidbody.position stays the physics one. Moving the transform by hand counts as a teleport.
        [NonSerialized] Vector3 m_from, m_to, m_shownLocal;
        [NonSerialized] bool m_track, m_shown;
        public Vector3 position
        {
            get => m_track && m_shown && transform.m_lp == m_shownLocal ? m_to : transform.position;
            set { transform.position = value; m_track = false; }
        }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        // Bodies never fall asleep here, so there is nothing to wake.
        public void WakeUp() { }

        bool Interpolating => interpolation != RigidbodyInterpolation.None && !isKinematic && !m_dead && m_go.m_live;
        internal void BeforeFixed()
        {
            if (!Interpolating) { m_track = false; return; }
            if (m_track && m_shown && transform.m_lp == m_shownLocal) transform.position = m_to;
            m_shown = false;
            m_from = transform.position;
        }
        internal void AfterFixed() { if (Interpolating) { m_to = transform.position; m_track = true; } }
        internal void Interpolate(float alpha)
        {
            if (!m_track || !Interpolating) return;
            if (m_shown ? transform.m_lp != m_shownLocal : transform.position != m_to) { m_track = false; return; }
            transform.position = Vector3.Lerp(m_from, m_to, alpha);
            m_shownLocal = transform.m_lp; m_shown = true;
        }

        // One fixed step: gravity, damping, turn, move, and land on the top of a collider below.
        internal void Step(float dt, List<(Collider c, Bounds b, Rigidbody rb)> world)
        {
            var v = velocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + linearDamping * dt);
            var fc = constraints;
            if ((fc & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((fc & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((fc & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            var w = angularVelocity;
            // Freezing any one rotation axis stops all turning here, while Unity locks only the
            // frozen axes. Angular velocity is also never damped, unlike Unity's default angular
            // damping.
            if (w.sqrMagnitude > 1e-12f && (fc & RigidbodyConstraints.FreezeRotation) == 0)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;

            var mine = Colliders();
            float bottomBefore = Box(mine).min.y;
            var t = transform;
            t.position += v * dt;
            // Only downward motion is tested against other colliders, so sideways and upward moves
            // pass straight through them, where Unity would block them.
            if (v.y <= 0f)
            {
                var box = Box(mine);
                // A body sunk a little into a top (up to half its height, at most 1 m) is pushed back up onto it.
                float bottom = box.min.y, best = float.NegativeInfinity, sink = Mathf.Clamp(box.size.y * 0.5f, 0.05f, 1f);
                foreach (var (c, b, rb) in world)
                {
                    if (c.isTrigger || rb == this || Ignored(mine, c)) continue;
                    float top = b.max.y;
                    if (top > bottomBefore + sink || top < bottom || top <= best) continue;
                    if (b.min.x > box.max.x || b.max.x < box.min.x || b.min.z > box.max.z || b.max.z < box.min.z) continue;
                    best = top;
                }
                if (best > float.NegativeInfinity) { t.position += new Vector3(0, best - bottom, 0); v.y = 0f; }
            }
            velocity = v;
        }
        internal Collider[] Colliders() => m_go.GetComponentsInChildren<Collider>().Where(c => c.m_enabled && !c.isTrigger && c.attachedRigidbody == this).ToArray();
        internal Bounds Box(Collider[] mine)
        {
            if (mine.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = mine[0].bounds;
            for (int i = 1; i < mine.Length; i++) b.Encapsulate(mine[i].bounds);
            return b;
        }
        internal static bool Ignored(Collider[] mine, Collider other) => mine.Any(m => Physics.s_ignore.Contains((m, other)));
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1;
        /// <summary>
        /// Gravity is fixed and read-only in this stub, unlike Unity, which lets scripts set
        /// Physics.gravity.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0, -9.81f, 0);
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly HashSet<(Collider, Collider)> s_ignore = new HashSet<(Collider, Collider)>();

        internal static void Clear() { s_bodies.Clear(); s_colliders.Clear(); s_ignore.Clear(); }
        internal static void Forget(Collider c)
        {
            s_colliders.Remove(c);
            s_ignore.RemoveWhere(p => p.Item1 == (object)c || p.Item2 == (object)c);
            foreach (var b in s_bodies) b.m_touching.Remove(c);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) return;
            if (ignore) { s_ignore.Add((collider1, collider2)); s_ignore.Add((collider2, collider1)); }
            else { s_ignore.Remove((collider1, collider2)); s_ignore.Remove((collider2, collider1)); }
        }
        // Queries read the transforms as they are, so there is nothing held back to push.
        public static void SyncTransforms() { }

        internal static void BeforeFixed() { foreach (var rb in s_bodies.ToArray()) rb.BeforeFixed(); }
        internal static void Interpolate(float alpha) { foreach (var rb in s_bodies.ToArray()) rb.Interpolate(alpha); }

        // One fixed step for every non-kinematic body, then the contact messages.
        internal static void Step(float dt)
        {
            // Triggers are left out of both collider lists, so this step sends no OnTrigger
            // messages, which Unity sends for trigger contacts.
            var world = Live(AllLayers, QueryTriggerInteraction.Ignore).ToList();
            foreach (var rb in s_bodies.ToArray())
                if (!rb.m_dead && rb.m_go.m_live && !rb.isKinematic) rb.Step(dt, world);
            foreach (var rb in s_bodies.ToArray()) rb.AfterFixed();
            world = Live(AllLayers, QueryTriggerInteraction.Ignore).ToList();
            foreach (var rb in s_bodies.ToArray())
            {
                if (rb.m_dead || !rb.m_go.m_live) continue;
                var mine = rb.Colliders();
                var box = rb.Box(mine);
                box.Expand(0.04f);
                var now = new HashSet<Collider>(world.Where(w => w.rb != rb && w.b.Intersects(box) && !Rigidbody.Ignored(mine, w.c)
                    && (!rb.isKinematic || (w.rb != null && !w.rb.isKinematic))).Select(w => w.c));
                foreach (var c in now) Contact(rb, mine, c, rb.m_touching.Contains(c) ? "OnCollisionStay" : "OnCollisionEnter");
                foreach (var c in rb.m_touching.ToArray()) if (!now.Contains(c)) Contact(rb, mine, c, "OnCollisionExit");
                rb.m_touching.Clear(); rb.m_touching.UnionWith(now.Where(c => !c.m_dead));
            }
        }
        // The body hears of the other collider; a collider without a simulated body hears of the body back.
        static void Contact(Rigidbody rb, Collider[] mine, Collider other, string message)
        {
            if (rb.m_dead || other.m_dead) return;
            var otherBody = other.attachedRigidbody;
            var point = new[] { new ContactPoint { m_point = other.bounds.ClosestPoint(rb.transform.position) } };
            var rel = rb.velocity - (otherBody != null ? otherBody.velocity : Vector3.zero);
            Send(rb.gameObject, message, new Collision { m_collider = other, m_relVel = rel, m_contacts = point });
            if (mine.Length > 0 && (otherBody == null || otherBody.isKinematic))
                Send(otherBody != null ? otherBody.gameObject : other.gameObject, message, new Collision { m_collider = mine[0], m_relVel = -rel, m_contacts = point });
        }
        static void Send(GameObject go, string message, Collision c)
        {
            foreach (var mb in go.m_comps.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.m_dead || !mb.m_onEnabled) continue;
                // Only handlers that take a Collision are found, while Unity also calls
                // OnCollisionEnter, Stay and Exit declared without a parameter.
                var m = mb.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null);
                if (m != null) Engine.Call(mb, m, new object[] { c });
            }
        }

        static IEnumerable<(Collider c, Bounds b, Rigidbody rb)> Live(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in s_colliders.ToArray())
                if (c.Live && (layerMask & (1 << c.m_go.m_layer)) != 0 && (q != QueryTriggerInteraction.Ignore || !c.isTrigger)) yield return (c, c.bounds, c.attachedRigidbody);
        }

        // Ray (radius 0) or swept sphere against the boxes, nearest first; a cast starting inside a box does not hit it.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            foreach (var (c, b, _) in Live(layerMask, q))
            {
                var grown = b;
                grown.Expand(radius * 2f);
                if (grown.Contains(origin) || !grown.IntersectRay(origin, dir, out float d) || d > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = c, m_Distance = d, m_Point = b.ClosestPoint(origin + dir * d) });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        /// <summary>
        /// Colliders that the sphere already overlaps at the origin are skipped, while Unity's
        /// SphereCastAll returns them with distance zero.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).Where(x => x.b.SqrDistance(position) <= radius * radius).Select(x => x.c).ToArray();
    }
}
