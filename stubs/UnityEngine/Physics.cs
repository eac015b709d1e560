// Stand-in for the Unity engine (UnityEngine.dll): box physics (colliders are their world bounds), rigidbodies, queries and layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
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
        public int value { get => m_Mask; set => m_Mask = value; }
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
        internal Vector3 m_point, m_normal; internal Collider m_this, m_other; internal float m_separation;
        public Vector3 point => m_point;
        public Vector3 normal => m_normal;
    }

    public class Collision
    {
        internal Collider m_collider; internal Rigidbody m_body; internal Vector3 m_relVel, m_impulse; internal ContactPoint[] m_contacts;
        public Collider collider => m_collider;
        public Rigidbody rigidbody => m_body;
        public Rigidbody body => m_body;
        public GameObject gameObject => m_body != null ? m_body.gameObject : m_collider.gameObject;
        public Transform transform => gameObject.transform;
        public Vector3 relativeVelocity => m_relVel;
        public int contactCount => m_contacts.Length;
        public ContactPoint GetContact(int index) => m_contacts[index];
    }

    public struct RaycastHit
    {
        internal Collider m_Collider; internal Vector3 m_Point, m_Normal; internal float m_Distance;
        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get => material; set => material = value; }
        public Rigidbody attachedRigidbody => m_go?.GetComponentInParent<Rigidbody>(true);
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        // The collider's box in world space (the box of its eight transformed corners).
        public Bounds bounds
        {
            get
            {
                var lb = LocalBox; var t = transform; Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal bool Live => !m_dead && m_enabled && m_go != null && m_go.m_live;
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Physics.Cast(this, bounds, ray.origin, ray.direction, maxDistance, 0f, ref hitInfo);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (2f * radius));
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
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public class Rigidbody : Component
    {
        Vector3 m_velocity, m_accel;
        [NonSerialized] internal bool m_sleeping;
        [NonSerialized] internal readonly HashSet<Collider> m_touching = new HashSet<Collider>();
        public Vector3 velocity { get => m_velocity; set { m_velocity = value; m_sleeping = false; } }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            m_sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_accel += force / Mathf.Max(1e-6f, mass); break;
                case ForceMode.Acceleration: m_accel += force; break;
                case ForceMode.Impulse: m_velocity += force / Mathf.Max(1e-6f, mass); break;
                default: m_velocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void WakeUp() => m_sleeping = false;
        public bool IsSleeping() => m_sleeping;

        // One fixed step: gravity and forces, damping, move, and land on the top of a collider below.
        internal void Step(float dt, List<(Collider c, Bounds b, Rigidbody rb)> world)
        {
            var v = m_velocity;
            if (useGravity) v += Physics.gravity * dt;
            v += m_accel * dt; m_accel = Vector3.zero;
            v *= 1f / (1f + drag * dt);
            var fc = constraints;
            if ((fc & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((fc & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((fc & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            var w = angularVelocity * (1f / (1f + angularDrag * dt));
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            angularVelocity = w;
            if (w.sqrMagnitude > 1e-12f && (fc & RigidbodyConstraints.FreezeRotation) == 0)
                transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;

            var mine = Colliders();
            float bottomBefore = Box(mine).min.y;
            var t = transform;
            t.position += v * dt;
            if (v.y <= 0f && detectCollisions)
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
            m_velocity = v;
        }
        internal Collider[] Colliders() => m_go.GetComponentsInChildren<Collider>().Where(c => c.m_enabled && !c.isTrigger && c.attachedRigidbody == this).ToArray();
        internal Bounds Box(Collider[] mine)
        {
            if (mine.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = mine[0].bounds;
            for (int i = 1; i < mine.Length; i++) b.Encapsulate(mine[i].bounds);
            return b;
        }
        internal static bool Ignored(Collider[] mine, Collider other)
        {
            foreach (var m in mine) if (Physics.GetIgnoreCollision(m, other) || Physics.GetIgnoreLayerCollision(m.m_go.m_layer, other.m_go.m_layer)) return true;
            return false;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly HashSet<(Collider, Collider)> s_ignore = new HashSet<(Collider, Collider)>();
        static readonly bool[,] s_layerIgnore = new bool[32, 32];

        internal static void Clear()
        {
            s_bodies.Clear(); s_colliders.Clear(); s_ignore.Clear(); Array.Clear(s_layerIgnore);
            gravity = new Vector3(0, -9.81f, 0); queriesHitTriggers = true;
        }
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
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_ignore.Contains((collider1, collider2));
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_layerIgnore[layer1 & 31, layer2 & 31];
        // Queries read the transforms as they are, so there is nothing held back to push.
        public static void SyncTransforms() { }

        // One fixed step for every awake, non-kinematic body, then the contact messages.
        internal static void Step(float dt)
        {
            var world = Live(AllLayers, QueryTriggerInteraction.Ignore).ToList();
            foreach (var rb in s_bodies.ToArray())
            {
                if (rb.m_dead || !rb.m_go.m_live || rb.isKinematic || rb.m_sleeping) continue;
                rb.Step(dt, world);
            }
            world = Live(AllLayers, QueryTriggerInteraction.Ignore).ToList();
            foreach (var rb in s_bodies.ToArray())
            {
                if (rb.m_dead || !rb.m_go.m_live || !rb.detectCollisions) continue;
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
        static void Contact(Rigidbody rb, Collider[] mine, Collider other, string message)
        {
            if (rb.m_dead || other.m_dead) return;
            var otherBody = other.attachedRigidbody;
            var point = other.bounds.ClosestPoint(rb.transform.position);
            var me = mine.Length > 0 ? mine[0] : null;
            var rel = rb.velocity - (otherBody != null ? otherBody.velocity : Vector3.zero);
            var toMe = new Collision { m_collider = other, m_body = otherBody, m_relVel = rel, m_impulse = Vector3.zero,
                m_contacts = new[] { new ContactPoint { m_point = point, m_normal = Vector3.up, m_this = me, m_other = other } } };
            Send(rb.gameObject, message, toMe);
            if (me != null && (otherBody == null || !s_bodies.Contains(otherBody) || otherBody.isKinematic))
            {
                var toThem = new Collision { m_collider = me, m_body = rb, m_relVel = -rel, m_impulse = Vector3.zero,
                    m_contacts = new[] { new ContactPoint { m_point = point, m_normal = Vector3.down, m_this = other, m_other = me } } };
                Send(otherBody != null ? otherBody.gameObject : other.gameObject, message, toThem);
            }
        }
        static void Send(GameObject go, string message, Collision c)
        {
            foreach (var mb in go.m_comps.OfType<MonoBehaviour>().ToArray())
            {
                if (mb.m_dead || !mb.m_onEnabled) continue;
                var m = mb.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null);
                if (m != null) Engine.Call(mb, m, new object[] { c });
            }
        }

        static IEnumerable<(Collider c, Bounds b, Rigidbody rb)> Live(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in s_colliders.ToArray())
                if (c.Live && (layerMask & (1 << c.m_go.m_layer)) != 0 && (triggers || !c.isTrigger)) yield return (c, c.bounds, c.attachedRigidbody);
        }

        // Ray (radius 0) or swept sphere against one box; a cast starting inside the box does not hit it.
        internal static bool Cast(Collider c, Bounds b, Vector3 origin, Vector3 direction, float maxDistance, float radius, ref RaycastHit hit)
        {
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return false;
            if (radius > 0f) b.Expand(radius * 2f);
            if (b.Contains(origin)) return false;
            if (!b.IntersectRay(new Ray(origin, dir), out float d) || d > maxDistance) return false;
            var p = origin + dir * d;
            Vector3 n = Vector3.zero, lo = b.min, hi = b.max;
            float bestGap = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gl = Mathf.Abs(p[i] - lo[i]), gh = Mathf.Abs(p[i] - hi[i]);
                if (gl < bestGap) { bestGap = gl; n = Vector3.zero; n[i] = -1f; }
                if (gh < bestGap) { bestGap = gh; n = Vector3.zero; n[i] = 1f; }
            }
            hit = new RaycastHit { m_Collider = c, m_Distance = d, m_Normal = n, m_Point = radius > 0f ? p - n * radius : p };
            return true;
        }
        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var (c, b, _) in Live(layerMask, q))
            {
                var h = default(RaycastHit);
                if (Cast(c, b, origin, direction, maxDistance, radius, ref h)) hits.Add(h);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n; }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).Where(x => x.b.SqrDistance(position) <= radius * radius).Select(x => x.c).ToArray();
    }
}
