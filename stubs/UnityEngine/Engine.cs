// Stand-in for the Unity engine (UnityEngine.dll): the player loop (Engine, stand-in only), Time and the object lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: runs the frames that Unity's player loop would run.</summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, double due)> s_destroyQueue = new List<(Object, double)>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal class Invocation { public MonoBehaviour owner; public string method; public double due; }
        static bool s_sortDirty;
        static int s_seq;

        /// <summary>Runs one frame: fixed steps with physics, Start, Update, coroutines, LateUpdate, end of frame, destroys.</summary>
        public static void Frame()
        {
            Input.BeginFrame();
            Time.Advance(FrameTime);
            RunStarts();
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-7)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    Physics.BeforeFixed();
                    Each(m => m.FixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                    Coroutine.Resume(Coroutine.Wait.Fixed);
                }
                finally { Time.inFixedTimeStep = false; }
                RunStarts();
            }
            Physics.Interpolate(Mathf.Clamp01((float)((Time.s_time - Time.s_fixedTime) / Time.fixedDeltaTime)));
            RunStarts();
            Each(m => m.Update);
            RunInvokes();
            Coroutine.Resume(Coroutine.Wait.Frame);
            Each(m => m.LateUpdate);
            Coroutine.Resume(Coroutine.Wait.EndOfFrame);
            RunDestroys();
        }

        /// <summary>Runs frames until that much game time passed or Application.Quit was called.</summary>
        public static void Run(float seconds)
        {
            double end = Time.s_time + seconds - 1e-6, realEnd = Time.s_unscaled + seconds - 1e-6;
            // With the clock paused (timeScale 0) the same span of unscaled time ends the run.
            while (Time.s_time < end && !Application.IsQuitRequested && (Time.timeScale > 0f || Time.s_unscaled < realEnd)) Frame();
        }

        /// <summary>Destroys every object at once (OnDestroy runs) and clears Time, Input, Physics settings and the quit flag.</summary>
        public static void Reset()
        {
            for (int guard = 0; s_objects.Count > 0 && guard < 100; guard++)
                foreach (var go in s_objects.ToArray()) if (go.m_transform.m_parent == null || go.m_dead) DestroyNow(go);
            s_objects.Clear(); s_behaviours.Clear(); s_startQueue.Clear(); s_destroyQueue.Clear(); s_invokes.Clear();
            Coroutine.s_all.Clear();
            Time.Clear(); Input.Clear(); Physics.Clear();
            Application.IsQuitRequested = false;
        }

        internal static void Register(GameObject go) { if (!s_objects.Contains(go)) s_objects.Add(go); foreach (var c in go.m_comps) Track(c); }
        static void Track(Component c)
        {
            if (c is MonoBehaviour mb && !s_behaviours.Contains(mb)) { mb.m_seq = ++s_seq; s_behaviours.Add(mb); s_sortDirty = true; }
            if (c is Rigidbody rb && !Physics.s_bodies.Contains(rb)) Physics.s_bodies.Add(rb);
            if (c is Collider col && !Physics.s_colliders.Contains(col)) Physics.s_colliders.Add(col);
        }

        // A component was added: it wakes at once when its GameObject is active.
        internal static void Added(Component c)
        {
            Track(c);
            if (c is MonoBehaviour mb && c.m_go.m_live) Activate(mb);
        }

        // Recomputes activeInHierarchy below go and runs Awake/OnEnable or OnDisable where it changed.
        internal static void Refresh(GameObject go)
        {
            if (go.m_dead) return;
            var p = go.m_transform.m_parent;
            bool live = go.m_activeSelf && (p == null || p.gameObject.m_live);
            if (live != go.m_live)
            {
                go.m_live = live;
                foreach (var mb in go.m_comps.OfType<MonoBehaviour>().ToArray())
                {
                    if (go.m_live != live || mb.m_dead) break;
                    if (live) Activate(mb); else { Deactivate(mb); Coroutine.StopAll(mb); }
                }
                if (!live) s_invokes.RemoveAll(i => i.owner.m_go == go);
            }
            foreach (var ch in go.m_transform.m_children.ToArray()) Refresh(ch.gameObject);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_awoken) { mb.m_awoken = true; Message(mb, "Awake"); }
            if (mb.m_dead || !mb.m_go.m_live) return;
            if (mb.m_enabled && !mb.m_onEnabled) Enable(mb);
        }
        static void Enable(MonoBehaviour mb)
        {
            mb.m_onEnabled = true;
            Message(mb, "OnEnable");
            if (!mb.m_started && !mb.m_queued) { mb.m_queued = true; s_startQueue.Add(mb); }
        }
        static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_onEnabled) return;
            mb.m_onEnabled = false;
            Message(mb, "OnDisable");
        }
        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_dead || !mb.m_go.m_live) return;
            if (mb.m_enabled) { if (!mb.m_awoken) Activate(mb); else if (!mb.m_onEnabled) Enable(mb); }
            else Deactivate(mb);
        }

        static void RunStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var batch = s_startQueue.ToArray();
                s_startQueue.Clear();
                foreach (var mb in batch)
                {
                    mb.m_queued = false;
                    if (mb.m_dead || mb.m_started || !mb.m_onEnabled) continue;
                    mb.m_started = true;
                    if (Message(mb, "Start") is System.Collections.IEnumerator routine && !mb.m_dead && mb.m_go.m_live) mb.StartCoroutine(routine);
                }
            }
        }

        static void Each(Func<Messages, MethodInfo> pick)
        {
            if (s_sortDirty)
            {
                s_behaviours.RemoveAll(b => b.m_dead);
                var sorted = s_behaviours.OrderBy(b => Messages.Of(b.GetType()).Order).ThenBy(b => b.m_seq).ToList();
                s_behaviours.Clear(); s_behaviours.AddRange(sorted);
                s_sortDirty = false;
            }
            foreach (var mb in s_behaviours.ToArray())
            {
                if (mb.m_dead || !mb.m_started || !mb.m_onEnabled) continue;
                var m = pick(Messages.Of(mb.GetType()));
                if (m != null) Call(mb, m, null);
            }
        }

        static void RunInvokes()
        {
            foreach (var inv in s_invokes.ToArray())
            {
                if (Time.s_time < inv.due - 1e-7 || !s_invokes.Contains(inv)) continue;
                s_invokes.Remove(inv);
                if (inv.owner.m_dead) continue;
                var m = inv.owner.GetType().GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
                else Call(inv.owner, m, null);
            }
        }

        internal static object Message(MonoBehaviour mb, string name)
        {
            var m = Messages.Of(mb.GetType()).Get(name);
            return m == null ? null : Call(mb, m, null);
        }
        // Exceptions in a script are logged and the frame goes on, as in Unity.
        internal static object Call(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static void QueueDestroy(Object obj, float t) => s_destroyQueue.Add((obj, Time.s_time + Math.Max(0f, t)));
        static void RunDestroys()
        {
            var due = s_destroyQueue.Where(d => d.due <= Time.s_time + 1e-7).ToList();
            s_destroyQueue.RemoveAll(d => d.due <= Time.s_time + 1e-7);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_dead) return;
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    Collect(go, all);
                    foreach (var g in all) foreach (var mb in g.m_comps.OfType<MonoBehaviour>().ToArray()) { Deactivate(mb); Coroutine.StopAll(mb); }
                    foreach (var g in all) foreach (var mb in g.m_comps.OfType<MonoBehaviour>().ToArray()) if (mb.m_awoken && !mb.m_dead) Message(mb, "OnDestroy");
                    go.m_transform.Detach();
                    foreach (var g in all)
                    {
                        g.m_dead = true; g.m_live = false;
                        foreach (var c in g.m_comps) Forget(c);
                        s_objects.Remove(g);
                    }
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour m)
                    {
                        Deactivate(m); Coroutine.StopAll(m);
                        if (m.m_awoken) Message(m, "OnDestroy");
                    }
                    c.m_go?.m_comps.Remove(c);
                    Forget(c);
                    break;
                default:
                    obj.m_dead = true;
                    break;
            }
        }
        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var ch in go.m_transform.m_children) Collect(ch.gameObject, all);
        }
        static void Forget(Component c)
        {
            c.m_dead = true;
            if (c is MonoBehaviour mb) { s_behaviours.Remove(mb); s_startQueue.Remove(mb); s_invokes.RemoveAll(i => i.owner == mb); }
            if (c is Rigidbody rb) Physics.s_bodies.Remove(rb);
            if (c is Collider col) Physics.Forget(col);
        }

        // The messages a script type answers, found once per type (private ones of base scripts too).
        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            readonly Dictionary<string, MethodInfo> m_byName = new Dictionary<string, MethodInfo>();
            public MethodInfo Update, FixedUpdate, LateUpdate;
            public int Order;
            public static Messages Of(Type t)
            {
                if (s_cache.TryGetValue(t, out var m)) return m;
                m = new Messages();
                m.Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                foreach (var n in new[] { "Awake", "OnEnable", "Start", "Update", "FixedUpdate", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" })
                    for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                    {
                        var mi = k.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (mi != null) { m.m_byName[n] = mi; break; }
                    }
                m.Update = m.Get("Update"); m.FixedUpdate = m.Get("FixedUpdate"); m.LateUpdate = m.Get("LateUpdate");
                return s_cache[t] = m;
            }
            public MethodInfo Get(string name) => m_byName.TryGetValue(name, out var mi) ? mi : null;
        }
    }

    public static class Time
    {
        internal static double s_time, s_fixedTime, s_unscaled;
        public static float time => inFixedTimeStep ? (float)s_fixedTime : (float)s_time;
        public static double timeAsDouble => inFixedTimeStep ? s_fixedTime : s_time;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_deltaTime;
        static float s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_fixedTime;
        /// <summary>
        /// Unity reads the wall clock here. This stub adds a fixed step per simulated frame
        /// instead, so the value counts frames run through Engine.Frame, not real elapsed time, and
        /// it does not change between frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_unscaled;
        public static double realtimeSinceStartupAsDouble => s_unscaled;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            s_unscaled += dt;
            // Unity measures how long each frame took, so its deltaTime varies. Here every frame
            // lasts exactly Engine.FrameTime (1/60 s) times timeScale; a scale of 0.5 gives about
            // 0.00833 s per frame, and a scale of 0 gives 0.
            s_deltaTime = dt * timeScale;
            s_time += s_deltaTime;
        }
        // The clock runs on across a reset, as it does when a game goes back to its menu.
        internal static void Clear()
        {
            s_deltaTime = 0f;
            fixedDeltaTime = 0.02f; timeScale = 1f; inFixedTimeStep = false;
        }
    }
}
