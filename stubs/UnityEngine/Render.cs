// Stand-in for the Unity engine (UnityEngine.dll): rendering, animation and effect objects that hold their values (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_known = new Dictionary<string, Shader>();
        // Every shader name resolves to one shared (blank) shader object, as the built-in ones do in a player.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_known.TryGetValue(name, out var s) || !s) s_known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        internal override Object CopyAsset() => new Material(this);
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height; format = textureFormat;
            m_pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        // Pixels live in this object already; there is no GPU copy to update.
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        // The box of the drawn shape: the mesh's box where there is one, else a point at the transform.
        public Bounds bounds
        {
            get
            {
                var local = LocalBox(); var t = transform; Vector3 c = local.center, e = local.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBox()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : new Bounds();
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        internal override Bounds LocalBox() => localBounds.size != Vector3.zero ? localBounds : sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        internal override Bounds LocalBox()
        {
            if (m_positions.Length == 0) return new Bounds();
            var pts = useWorldSpace ? m_positions.Select(p => transform.InverseTransformPoint(p)).ToArray() : m_positions;
            var b = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts) b.Encapsulate(p);
            return b;
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
        static T Between<T>((float t, T v)[] keys, float time, Func<T, T, float, T> lerp, T none)
        {
            if (keys.Length == 0) return none;
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t) return lerp(keys[i - 1].v, keys[i].v, (time - keys[i - 1].t) / Mathf.Max(1e-6f, keys[i].t - keys[i - 1].t));
            return keys[keys.Length - 1].v;
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        // Pinhole projection of the camera's view: x, y in pixels from the bottom left, z the depth in metres.
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime, Fixed = 1 }
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }
    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the parameters the controller declares (there is no controller asset here).
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    // Parameters are the controller's (with their defaults) plus any other that was set, kept by name hash.
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, (string name, AnimatorControllerParameterType type, float value)> m_params = new Dictionary<int, (string, AnimatorControllerParameterType, float)>();
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char ch in name) { h ^= ch; h *= 16777619; }
                return (int)h;
            }
        }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        AnimatorControllerParameter[] Declared => runtimeAnimatorController != null ? runtimeAnimatorController.parameters ?? new AnimatorControllerParameter[0] : new AnimatorControllerParameter[0];
        public AnimatorControllerParameter[] parameters => Declared.Concat(m_params.Where(kv => !Declared.Any(d => d.nameHash == kv.Key))
            .Select(kv => new AnimatorControllerParameter { name = kv.Value.name, type = kv.Value.type })).ToArray();
        void Set(string name, AnimatorControllerParameterType type, float v) => m_params[StringToHash(name)] = (name, type, v);
        void Set(int id, AnimatorControllerParameterType type, float v) =>
            m_params[id] = (m_params.TryGetValue(id, out var p) ? p.name : Declared.FirstOrDefault(x => x.nameHash == id)?.name ?? id.ToString(), type, v);
        float Get(int id)
        {
            if (m_params.TryGetValue(id, out var p)) return p.value;
            var d = Declared.FirstOrDefault(x => x.nameHash == id);
            return d == null ? 0f : d.type == AnimatorControllerParameterType.Float ? d.defaultFloat : d.type == AnimatorControllerParameterType.Int ? d.defaultInt : d.defaultBool ? 1f : 0f;
        }
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1 : 0);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1 : 0);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1);
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 1);
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 0);
        public void ResetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 0);
    }

    public sealed class ParticleSystem : Component
    {
        bool m_playing = true;
        public bool isPlaying => m_playing && m_go != null && m_go.m_live;
        public int particleCount { get; private set; }
        public void Play() => m_playing = true;
        public void Play(bool withChildren) { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (withChildren || p == this) p.m_playing = true; }
        public void Stop() { m_playing = false; particleCount = 0; }
        public void Stop(bool withChildren) { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (withChildren || p == this) p.Stop(); }
        public void Clear() => particleCount = 0;
    }

    public static class ScreenCapture
    {
        // Nothing is rendered here, so a screenshot is a blank PNG of the screen's size.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize), w = Screen.width * s, h = Screen.height * s;
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, Png.Encode(w, h, null));
        }
    }

    // A plain PNG writer (stored deflate blocks) for blank screenshots and textures.
    static class Png
    {
        public static byte[] Encode(int w, int h, Color[] pixels)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    var c = pixels != null ? (Color32)pixels[y * w + x] : new Color32(0, 0, 0, 255);
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var o = new System.IO.MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13];
            BE(hdr, 0, w); BE(hdr, 4, h); hdr[8] = 8; hdr[9] = 6;
            Chunk(o, "IHDR", hdr); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        static void BE(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(System.IO.Stream o, string type, byte[] data)
        {
            var head = new byte[8]; BE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            o.Write(head);
            o.Write(data);
            uint crc = 0xffffffff;
            foreach (var b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
            }
            var tail = new byte[4]; BE(tail, 0, (int)~crc);
            o.Write(tail);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal string m_name;
        public string name => m_name;
        public bool IsValid() => m_name != null;
    }
    public static class SceneManager
    {
        internal static string s_active = "start";
        public static Scene GetActiveScene() => new Scene { m_name = s_active };
    }
}
