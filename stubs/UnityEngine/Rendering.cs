// Stand-in for Unity's render types: renderers, meshes, materials with the property list their shader
// declares, shaders from a fixed table, textures (ImageConversion reads a PNG's or JPEG's size), lines
// and lights. They hold what is set; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        static Texture2D black, white;
        public static Texture2D blackTexture => black ??= new Texture2D(4, 4) { name = "UnityBlack" };
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };

        /// <summary>
        /// An array of any length is kept as a copy, while Unity throws when it holds fewer than
        /// width times height colors.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Apply has an empty body here, while in Unity it uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }

        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's IHDR or a JPEG's frame header; anything else is refused.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Pixels are not decoded: a PNG or JPEG only resizes the texture and drops its pixels,
            // where Unity fills them from the image.
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        tex.Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public class Shader : Object
    {
        internal (string name, ShaderPropertyType type)[] properties = new (string, ShaderPropertyType)[0];
        public bool isSupported { get; internal set; } = true;

        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        static Shader()
        {
            Declare("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range),
                    ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_BumpMap", ShaderPropertyType.Texture),
                    ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture), ("_Mode", ShaderPropertyType.Float),
                    ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float));
            Declare("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
        }

        /// <summary>Adds a shader to the table Find reads, with the properties it declares.</summary>
        public static Shader Declare(string name, params (string, ShaderPropertyType)[] props)
        {
            var s = new Shader { name = name, properties = props };
            known[name] = s;
            return s;
        }

        public static Shader Find(string name) => known.TryGetValue(name, out var s) ? s : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key;

        public int GetPropertyCount() => properties.Length;
        public ShaderPropertyType GetPropertyType(int i) => properties[i].type;
        public string GetPropertyName(int i) => properties[i].name;
        internal bool Declares(string n) => properties.Any(p => p.name == n);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public Shader shader { get; set; }
        /// <summary>
        /// This starts at 2000 for any shader, while Unity reports the shader's own queue until one
        /// is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source.values) values[p.Key] = p.Value;
            foreach (var k in source.keywords) keywords.Add(k);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
        }

        public bool HasProperty(string n) => shader != null && shader.Declares(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? "");

        T Get<T>(string n, T fallback) => values.TryGetValue(n, out var v) && v is T t ? t : fallback;

        public void SetFloat(string n, float v) => values[n] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string n) => Get(n, 0f);
        public void SetInt(string n, int v) => values[n] = (float)v;
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        /// <summary>
        /// A color never set falls back by its name, black when the name contains Emission and
        /// white otherwise, where Unity gives the default the shader declares for that property.
        /// </summary>
        public Color GetColor(string n) => Get(n, n.Contains("Emission") ? Color.black : Color.white);
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTextureScale(string n, Vector2 s) => values[n + "_ST.scale"] = s;
        public void SetTextureOffset(string n, Vector2 o) => values[n + "_ST.offset"] = o;
        public Vector2 GetTextureScale(string n) => Get(n + "_ST.scale", Vector2.one);
        public Vector2 GetTextureOffset(string n) => Get(n + "_ST.offset", Vector2.zero);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Bounds
    {
        public Vector3 center, size;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[][] submeshes = { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; private set; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                // As in Unity, 16-bit indices cannot reach past 65535 vertices.
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                    throw new ArgumentException("Mesh.vertices is too large for 16-bit indices.");
                verts = (Vector3[])value.Clone();
            }
        }

        public int vertexCount => verts.Length;

        public int subMeshCount
        {
            get => submeshes.Length;
            set
            {
                var resized = new int[Math.Max(1, value)][];
                for (int i = 0; i < resized.Length; i++) resized[i] = i < submeshes.Length ? submeshes[i] : new int[0];
                submeshes = resized;
            }
        }

        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void SetTriangles(int[] tris, int submesh)
        {
            if (tris.Length % 3 != 0) throw new ArgumentException("Triangles must be a multiple of 3.");
            if (tris.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Triangles index past the vertices.");
            submeshes[submesh] = (int[])tris.Clone();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var min = new Vector3(verts.Min(v => v.x), verts.Min(v => v.y), verts.Min(v => v.z));
            var max = new Vector3(verts.Max(v => v.x), verts.Max(v => v.y), verts.Max(v => v.z));
            bounds = new Bounds { center = (min + max) * 0.5f, size = max - min };
        }

        /// <summary>
        /// Every normal is set to (0, 0, -1) whatever the triangles are, while Unity computes each
        /// from the faces that share the vertex.
        /// </summary>
        public void RecalculateNormals() => normals = Enumerable.Repeat(new Vector3(0f, 0f, -1f), verts.Length).ToArray();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        [NonSerialized] bool ownCopies;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])value.Clone(); ownCopies = false; } }

        // The first read gives this renderer its own copies, as in Unity.
        public Material[] materials
        {
            get
            {
                if (!ownCopies)
                {
                    shared = shared.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    ownCopies = true;
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public bool useWorldSpace { get; set; } = true;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int i, Vector3 p) => points[i] = p;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>
    /// Animator has no members here, while Unity's carries parameters, layers and playback control.
    /// </summary>
    public class Animator : Behaviour { }
}
