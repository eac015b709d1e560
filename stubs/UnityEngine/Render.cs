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
            // A name never seen still gets a new shader here, unlike Unity, where Shader.Find
            // returns null for a shader it cannot find. An entry whose shader was destroyed is
            // replaced with a fresh one.
            if (!s_known.TryGetValue(name, out var s) || !s) s_known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.m_floats) m_floats[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        internal override Object CopyAsset() => new Material(this);
        public Shader shader { get; set; }
        /// <summary>
        /// No member here fills m_floats, so HasProperty is false and GetFloat is 0 for every name.
        /// In Unity both reflect the properties that the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_floats.ContainsKey(name);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var f) ? f : 0f;
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture != null ? texture.name : "" };
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Reading material gives back the stored material itself, unlike Unity, which on first
        /// read swaps in a copy owned by this renderer. Changes made through it therefore reach
        /// every holder of that material.
        /// </summary>
        public Material material { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material[] sharedMaterials => (Material[])m_materials.Clone();
        // The box of the drawn shape: the mesh's box where there is one, else a point at the transform.
        public Bounds bounds => transform.WorldBox(LocalBox());
        internal virtual Bounds LocalBox()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : new Bounds();
        }
    }
    public class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class ParticleSystem : Component { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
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
        public GradientColorKey[] colorKeys { get; private set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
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
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        public float fieldOfView { get; set; } = 60f;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }
    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the parameters the controller declares (there is no controller asset here).
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    // Parameters are the controller's plus any other that was set, kept by name hash; a bool never set is false.
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, (string name, AnimatorControllerParameterType type, bool value)> m_params = new Dictionary<int, (string, AnimatorControllerParameterType, bool)>();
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
        AnimatorControllerParameter[] Declared => runtimeAnimatorController?.parameters ?? new AnimatorControllerParameter[0];
        public AnimatorControllerParameter[] parameters => Declared.Concat(m_params.Where(kv => !Declared.Any(d => d.nameHash == kv.Key))
            .Select(kv => new AnimatorControllerParameter { name = kv.Value.name, type = kv.Value.type })).ToArray();
        /// <summary>
        /// A name the controller does not declare is added here and later shows up in parameters.
        /// Unity instead warns that the parameter does not exist and keeps nothing.
        /// </summary>
        void Set(string name, AnimatorControllerParameterType type, bool v) => m_params[StringToHash(name)] = (name, type, v);
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(string name) => m_params.TryGetValue(StringToHash(name), out var p) && p.value;
        /// <summary>
        /// The trigger stays true, since nothing here consumes it, and GetBool reads it as true. In
        /// Unity, a transition that uses a trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
    }

    public static class ScreenCapture
    {
        // Nothing is rendered here, so a screenshot is a blank PNG of a 1920 x 1080 screen.
        public static void CaptureScreenshot(string filename)
        {
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, Png.Encode(1920, 1080));
        }
    }

    // A plain PNG writer for blank (opaque black) images.
    static class Png
    {
        public static byte[] Encode(int w, int h)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { raw.WriteByte(0); raw.WriteByte(0); raw.WriteByte(0); raw.WriteByte(255); }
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
    // The plugin imports this namespace (using UnityEngine.SceneManagement) but calls nothing in it; this type
    // keeps the namespace in the assembly so that the import resolves.
    public static class SceneManager { }
}
