// Stand-in for the Unity engine (UnityEngine.dll): Object, GameObject, Component, Behaviour, MonoBehaviour and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Objects report as null through == and bool once destroyed. Instantiate copies a GameObject's
    /// whole hierarchy and, by reflection, the serialized fields of its components, pointing
    /// references to the original at the copy. The static finders and the GetComponent family walk
    /// the engine's registered objects and each transform's children.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        internal int m_id = ++s_nextId;
        internal bool m_dead;
        string m_name = "";
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && m_dead;
        public override int GetHashCode() => m_id;
        internal virtual Object CopyAsset() => (Object)MemberwiseClone();

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.m_dead;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Gone(obj)) Engine.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, new Pose(position, rotation));

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var all = FindAll(typeof(T), false).OfType<T>();
            return (sortMode == FindObjectsSortMode.InstanceID ? all.OrderBy(o => o.m_id) : all).ToArray();
        }

        static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in Engine.s_objects.ToArray())
            {
                if (go.m_dead || !(includeInactive || go.m_live)) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) yield return go;
                foreach (var c in go.m_comps.ToArray()) if (type.IsInstanceOfType(c) && !c.m_dead) yield return c;
            }
        }

        // Instantiate: GameObjects (with a Component picking its GameObject) are cloned as a hierarchy, every
        // component's serialized fields copied deep, references into the original re-pointed into the clone.
        // Any other Object (Material, Mesh, ...) is copied field by field.
        static Object Clone(Object original, Transform parent, bool worldStays, Pose? pose)
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = original.CopyAsset();
                copy.m_id = ++s_nextId; copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) Serial.CopyFields(c, pair.Value, map);
            root.name = src.name + "(Clone)";
            var t = root.m_transform; var st = src.m_transform;
            if (pose.HasValue) { t.m_lp = pose.Value.position; t.m_lr = pose.Value.rotation; }
            else if (parent == null || worldStays) { t.m_lp = st.position; t.m_lr = st.rotation; }
            if (parent != null) t.SetParent(parent, pose.HasValue || worldStays);
            foreach (var go in map.Keys.OfType<GameObject>()) Engine.Register((GameObject)map[go]);
            Engine.Refresh(root);
            return map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { m_layer = src.m_layer, m_tag = src.m_tag, m_activeSelf = src.m_activeSelf };
            var st = src.m_transform;
            if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
            var t = go.m_transform;
            map[src] = go; map[st] = t;
            t.m_lp = st.m_lp; t.m_lr = st.m_lr; t.m_ls = st.m_ls;
            foreach (var c in src.m_comps)
            {
                if (c is Transform || c.m_dead) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_go = go; go.m_comps.Add(cc); map[c] = cc;
                if (c is Behaviour b) ((Behaviour)cc).m_enabled = b.m_enabled;
            }
            foreach (var child in st.m_children)
            {
                var ct = CloneTree(child.gameObject, map).m_transform;
                ct.m_parent = t; t.m_children.Add(ct);
            }
            return go;
        }
    }

    // Unity's serialization rules, as far as Instantiate needs them.
    static class Serial
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (t.Assembly == s_engine ? !f.IsDefined(typeof(NonSerializedAttribute)) : IsSerialized(f)) list.Add(f);
                return s_fields[type] = list.ToArray();
            }
        }
        static bool IsSerialized(FieldInfo f) => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsLiteral
            && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && SerializableType(f.FieldType);
        static bool SerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Assembly == s_engine) return t.IsValueType;
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
        public static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Value(f.GetValue(src), map, depth));
        }
        static object Value(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Value(a.GetValue(i), map, depth), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Value(x, map, depth));
                    return nl;
            }
            var t = v.GetType();
            // Other collections only come from the engine's own components, each clone gets its own copy.
            if (v is IEnumerable && t.IsGenericType && t.Assembly == typeof(object).Assembly) return Activator.CreateInstance(t, v);
            if (t.IsPrimitive || t.IsEnum || t.Assembly == s_engine || t.Assembly == typeof(object).Assembly) return v;
            if (depth > 8) return t.IsValueType ? v : null;
            var n = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
                ? RuntimeHelpers.GetUninitializedObject(t) : Activator.CreateInstance(t, true);
            if (t.IsValueType) foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(n, f.GetValue(v));
            CopyFields(v, n, map, depth + 1);
            return n;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true, m_live;
        internal int m_layer;
        internal string m_tag = "Untagged";

        public GameObject(string name) : this(name, false) { Engine.Register(this); Engine.Refresh(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool _)
        {
            this.name = name;
            m_transform = new Transform { m_go = this };
            m_comps.Add(m_transform);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any int is stored with no range check, while Unity reports an error for a layer outside
        /// 0 to 31.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any string is taken as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_live;
        public void SetActive(bool value)
        {
            if (m_dead || m_activeSelf == value) return;
            m_activeSelf = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // A RectTransform takes the place of the plain Transform.
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                var old = m_transform;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                nt.m_go = this; nt.m_lp = old.m_lp; nt.m_lr = old.m_lr; nt.m_ls = old.m_ls; nt.m_parent = old.m_parent;
                if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
                foreach (var ch in old.m_children) ch.m_parent = nt;
                nt.m_children.AddRange(old.m_children);
                m_comps[0] = m_transform = nt; old.m_dead = true;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            m_comps.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in m_comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => m_comps.OfType<T>().ToArray();

        // Without includeInactive only the activeSelf flags inside the searched part of the hierarchy count (not
        // those above it), so a prefab kept under an inactive holder answers as a prefab asset does in Unity.
        IEnumerable<GameObject> Down(bool includeInactive)
        {
            if (!includeInactive && !m_activeSelf) yield break;
            yield return this;
            foreach (var ch in m_transform.m_children.ToArray())
                foreach (var g in ch.gameObject.Down(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Up(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.m_activeSelf) yield return t.gameObject;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Down(includeInactive).SelectMany(g => g.m_comps).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Down(includeInactive).SelectMany(g => g.m_comps).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive) => Up(includeInactive).SelectMany(g => g.m_comps).OfType<T>().FirstOrDefault();

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var go in Engine.s_objects.ToArray())
                    if (go.m_live && go.m_transform.m_parent == null && go.name == parts[0])
                    {
                        var t = go.m_transform.Find(parts[1]);
                        if (t != null && t.gameObject.m_live) return t.gameObject;
                    }
                return null;
            }
            foreach (var go in Engine.s_objects.ToArray()) if (go.m_live && !go.m_dead && go.name == name) return go;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        // A destroyed component has no GameObject to give: asking for it throws, as in the engine.
        public GameObject gameObject => m_dead ? throw new NullReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.") : m_go;
        public Transform transform => m_go?.m_transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; else base.name = value; } }
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) Engine.EnabledChanged(mb); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_onEnabled, m_queued;
        internal int m_seq;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_go == null || !m_go.m_live)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void Invoke(string methodName, float time) => Engine.s_invokes.Add(new Engine.Invocation { owner = this, method = methodName, due = Time.timeAsDouble + time });
        public void CancelInvoke(string methodName) => Engine.s_invokes.RemoveAll(i => i.owner == this && i.method == methodName);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

}
