// Stand-in for Unity's rendering types: Mesh, Material, Shader, renderers, textures, render textures,
// image decoding, Camera, Light, TrailRenderer, ParticleSystem and LOD groups. They hold their values
// and do the small real work callers rely on (bounds, normals, pixels, projection); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Color = 2, Depth = 3, Nothing = 4 }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        // Properties of the built-in shaders materials are made with.
        static readonly Dictionary<string, string> builtIn = new Dictionary<string, string>
        {
            ["Standard"] = "_Color:Color,_MainTex:Texture,_Cutoff:Range,_Glossiness:Range,_Metallic:Range,_BumpMap:Texture,_EmissionColor:Color",
            // The game's fish shader: a palette texture (_Colors) its UVs pick colours from, skins and emission.
            ["Fish"] = "_Colors:Texture,_BaseColor:Color,_Color_Offset:Vector,_Color_Offset_2:Vector,_Use_Skin:Float,_Rainbow_Skin:Float,_Emission:Float",
        };
        readonly List<(string name, ShaderPropertyType type)> props = new List<(string, ShaderPropertyType)>();

        public Shader(string name, params (string name, ShaderPropertyType type)[] properties) { this.name = name; props.AddRange(properties); }
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (known.TryGetValue(name, out var s) && s != null) return s;
            // Find never gives null in this stub: an unknown name gets a new, empty shader. Unity
            // returns null when no shader has that name.
            s = new Shader(name);
            if (builtIn.TryGetValue(name, out var spec))
                foreach (var p in spec.Split(',')) { var kv = p.Split(':'); s.AddProperty(kv[0], Enum.Parse<ShaderPropertyType>(kv[1])); }
            return known[name] = s;
        }
        public void AddProperty(string name, ShaderPropertyType type) { if (FindPropertyIndex(name) < 0) props.Add((name, type)); }
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        public int FindPropertyIndex(string name) => props.FindIndex(p => p.name == name);
    }

    public partial class Material : Object
    {
        Shader _shader;
        internal Renderer owner;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        static Material _default;

        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }
        public static Material DefaultMaterial => _default ? _default : (_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        string MainColor => !Declares("_Color") && (Declares("_BaseColor") || colors.ContainsKey("_BaseColor")) ? "_BaseColor" : "_Color";
        string MainTex => !Declares("_MainTex") && (Declares("_BaseMap") || textures.ContainsKey("_BaseMap")) ? "_BaseMap" : "_MainTex";
        bool Declares(string p) => _shader != null && _shader.FindPropertyIndex(p) >= 0;

        public bool HasProperty(string p) => Declares(p) || colors.ContainsKey(p) || vectors.ContainsKey(p) || floats.ContainsKey(p) || textures.ContainsKey(p);
        public void SetColor(string p, Color c) { colors[p] = c; vectors.Remove(p); }
        public Color GetColor(string p) => colors.TryGetValue(p, out var c) ? c : vectors.TryGetValue(p, out var v) ? new Color(v.x, v.y, v.z, v.w) : new Color(1f, 1f, 1f, 1f);
        public Vector4 GetVector(string p) => vectors.TryGetValue(p, out var v) ? v : colors.TryGetValue(p, out var c) ? new Vector4(c.r, c.g, c.b, c.a) : new Vector4(0f, 0f, 0f, 0f);
        public void SetFloat(string p, float f) => floats[p] = f;
        public float GetFloat(string p) => floats.TryGetValue(p, out var f) ? f : 0f;
        public void SetInt(string p, int i) => floats[p] = i;
        public void SetTexture(string p, Texture t) => textures[p] = t;
        public Texture GetTexture(string p) => textures.TryGetValue(p, out var t) ? t : null;
        public void CopyPropertiesFromMaterial(Material m)
        {
            _shader = m._shader; renderQueue = m.renderQueue;
            foreach (var kv in m.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in m.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in m.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in m.textures) textures[kv.Key] = kv.Value;
            keywords.UnionWith(m.keywords);
        }
    }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0];
        Color32[] _colors32 = new Color32[0];
        int[][] subMeshes = { new int[0] };

        public Mesh() { name = ""; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// isReadable is never checked in this stub, so the arrays can still be read and written
        /// when it is false. Unity refuses script access to the data of a non-readable mesh.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        // A mesh with 16-bit indices holds 65535 vertices at most: a longer array is refused, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { if (indexFormat == IndexFormat.UInt16 && value?.Length > 65535) { Debug.LogError("Mesh.vertices is too large for 16-bit indices: " + value.Length); return; } _vertices = Copy(value); RecalculateBounds(); }
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Vector2[] uv2 { get => (Vector2[])_uv2.Clone(); set => _uv2 = Copy(value); }
        public Color32[] colors32 { get => (Color32[])_colors32.Clone(); set => _colors32 = Copy(value); }
        public int[] triangles { get => subMeshes.SelectMany(t => t).ToArray(); set => subMeshes = new[] { Copy(value) }; }
        public int subMeshCount
        {
            get => subMeshes.Length;
            set { var s = new int[Math.Max(1, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < subMeshes.Length ? subMeshes[i] : new int[0]; subMeshes = s; }
        }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subMeshes.Length) throw new ArgumentException("submesh index out of range: " + submesh);
            foreach (var i in tris) if (i < 0 || i >= _vertices.Length) throw new ArgumentException($"triangle index {i} out of range (vertices: {_vertices.Length})");
            var s = (int[][])subMeshes.Clone(); s[submesh] = Copy(tris); subMeshes = s;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); else if (channel == 1) _uv2 = uvs.ToArray(); }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                    var f = Vector3.Cross(b - a, c - a);
                    n[tris[i]] = n[tris[i]] + f; n[tris[i + 1]] = n[tris[i + 1]] + f; n[tris[i + 2]] = n[tris[i + 2]] + f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        /// <summary>
        /// This does nothing in the stub, and the mesh keeps no tangents. Unity computes them from
        /// the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        // Like Unity, reading material(s) swaps each shared material for a copy this renderer owns.
        public Material material
        {
            get { if (mats.Length == 0) mats = new[] { Material.DefaultMaterial }; return Own(0); }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
            set { sharedMaterials = value; foreach (var m in mats) if (m != null) m.owner = this; }
        }
        Material Own(int i)
        {
            var m = mats[i];
            if (m == null || m.owner == this) return m;
            var copy = new Material(m) { name = m.name.EndsWith(" (Instance)") ? m.name : m.name + " (Instance)" };
            copy.owner = this;
            return mats[i] = copy;
        }
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds; var m = transform.localToWorldMatrix;
                var r = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    r.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? b.max.x : b.min.x, (i & 2) != 0 ? b.max.y : b.min.y, (i & 4) != 0 ? b.max.z : b.min.z)));
                return r;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public partial class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// This is empty in the stub; in Unity, Clear removes all points of the trail.
        /// </summary>
        public void Clear() { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers; }
    }

    public partial class LODGroup : Component
    {
        // Kept flat, as an Object array, so Instantiate points a clone's LODs at the clone's own renderers.
        Renderer[] renderers = new Renderer[0];
        int[] counts = new int[0];
        float[] heights = new float[0];
        public LOD[] GetLODs()
        {
            var r = new LOD[counts.Length];
            for (int i = 0, at = 0; i < r.Length; at += counts[i], i++) r[i] = new LOD(heights[i], renderers.Skip(at).Take(counts[i]).ToArray());
            return r;
        }
    }

    public partial class Texture : Object
    {
        internal int w, h;
        internal Color[] px = new Color[0];
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        internal void Init(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); px = new Color[w * h]; }
    }

    public partial class Texture2D : Texture
    {
        static Texture2D _white;
        bool readable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { Init(width, height); format = textureFormat; name = ""; }

        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture => _white ? _white : (_white = Filled(new Color(1f, 1f, 1f, 1f), "UnityWhite"));
        static Texture2D Filled(Color c, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t.px, c); Object.DontDestroyOnLoad(t);
            return t;
        }

        void CheckReadable() { if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }
        public void SetPixel(int x, int y, Color c) { CheckReadable(); if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }
        public Color[] GetPixels() { CheckReadable(); return (Color[])px.Clone(); }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < px.Length) throw new ArgumentException($"Texture '{name}': SetPixels needs {px.Length} colours, got {colors?.Length ?? 0}");
            Array.Copy(colors, px, px.Length);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// In this stub, Apply only checks readability and may clear the readable flag. In Unity it
        /// also uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) readable = false; }
        internal void MarkNonReadable() => readable = false;
        internal void Load(int width, int height, Color[] pixels) { w = width; h = height; px = pixels; format = TextureFormat.RGBA32; readable = true; }

        // Copies from the active render texture (the screen when none is active, which holds nothing here).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x >= 0 && y >= 0 && x < rt.w && y < rt.h && dx >= 0 && dy >= 0 && dx < w && dy < h) px[dy * w + dx] = rt.px[y * rt.w + x];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { Init(width, height); this.depth = depth; this.format = format; this.readWrite = readWrite; name = ""; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTextureReadWrite readWrite { get; private set; }
        /// <summary>
        /// This is empty in the stub; in Unity, Release frees the texture's hardware resources.
        /// </summary>
        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            pool.RemoveAll(t => t == null);
            var rt = pool.Find(t => t.w == width && t.h == height && t.format == format && t.depth == depthBuffer);
            if (rt == null) return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            pool.Remove(rt);
            rt.readWrite = readWrite;
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
    }

    public static partial class Graphics
    {
        // Draws the source over the whole target: its pixels are resampled (nearest) to the target's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.w == 0 || source.h == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    int sx = Math.Min(source.w - 1, (int)((x + 0.5f) * source.w / dest.w)), sy = Math.Min(source.h - 1, (int)((y + 0.5f) * source.h / dest.h));
                    dest.px[y * dest.w + x] = source.px[sy * source.w + sx];
                }
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            var px = new Color[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f, img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
                }
            tex.Load(img.Width, img.Height, px);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
    }

    public partial class Camera : Behaviour
    {
        // The game world's main camera (Unity: the camera tagged "MainCamera").
        static Camera _main;
        float? _aspect;

        /// <summary>
        /// The stub finds nothing by tag. main stays null until a camera is assigned, and it is
        /// also null while that camera is disabled or its GameObject is inactive.
        /// </summary>
        public static Camera main { get => _main != null && _main.enabled && _main.gameObject.activeInHierarchy ? _main : null; set => _main = value; }

        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (pixelHeight == 0 ? 1f : pixelWidth / (float)pixelHeight); set => _aspect = value; }

        // Perspective projection: x, y in pixels from the bottom left, z the distance in front (negative behind).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            float f = 1f / MathF.Tan(fieldOfView * MathF.PI / 360f), z = MathF.Abs(p.z) < 1e-6f ? (p.z < 0 ? -1e-6f : 1e-6f) : p.z;
            float nx = p.x * f / aspect / z, ny = p.y * f / z;
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, p.z);
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public partial class ParticleSystem : Component
    {
        bool emissionEnabled = true;
        public EmissionModule emission => new EmissionModule(this);

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem ps) { system = ps; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }
    }
}
