// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): meshes, materials, shaders,
// textures, renderers, lights and cameras. They keep their properties; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, firstVertex, vertexCount, baseVertex;
        public Bounds bounds;
        public MeshTopology topology;
        public SubMeshDescriptor(int start, int count, MeshTopology t = MeshTopology.Triangles) { indexStart = start; indexCount = count; topology = t; firstVertex = 0; vertexCount = 0; baseVertex = 0; bounds = default; }
    }
    public class Volume : Behaviour { public float weight = 1; public bool isGlobal = true; public float priority; }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, BC5 = 27, DXT1Crunched = 28, DXT5Crunched = 29, R8 = 63, RG16 = 62 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, DefaultHDR = 9 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        public Bounds bounds;
        public IndexFormat indexFormat;
        public bool isReadable = true;

        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? new Color[0]).Clone(); }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); while (subs.Count > value && subs.Count > 1) subs.RemoveAt(subs.Count - 1); }
        }
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { subs.Clear(); subs.Add((int[])value.Clone()); RecalculateBounds(); }
        }
        public int[] GetTriangles(int sub) => (int[])subs[sub].Clone();
        public int[] GetIndices(int sub) => GetTriangles(sub);
        public uint GetIndexCount(int sub) => (uint)subs[sub].Length;
        public void SetTriangles(int[] t, int sub) => SetTriangles(t, sub, true);
        public void SetTriangles(int[] t, int sub, bool calcBounds)
        {
            subMeshCount = Math.Max(subMeshCount, sub + 1);
            subs[sub] = (int[])t.Clone();
            if (calcBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        /// <summary>
        /// The topology argument is ignored, so indices are stored as a triangle list whatever is
        /// passed; Unity keeps the topology per submesh.
        /// </summary>
        public void SetIndices(int[] t, MeshTopology top, int sub) => SetTriangles(t, sub);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(Il2CppSystem.Collections.Generic.List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Il2CppSystem.Collections.Generic.List<Vector3> v) => normals = v.ToArray();
        /// <summary>
        /// Only channel 0 is kept and other channels are dropped, while Unity stores UVs for each
        /// channel.
        /// </summary>
        public void SetUVs(int ch, List<Vector2> v) { if (ch == 0) uv = v.ToArray(); }
        public void SetUVs(int ch, Il2CppSystem.Collections.Generic.List<Vector2> v) { if (ch == 0) uv = v.ToArray(); }
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetTangents(Il2CppSystem.Collections.Generic.List<Vector4> v) => tangents = v.ToArray();
        public void SetColors(Color[] c) => colors = c;
        public SubMeshDescriptor GetSubMesh(int i)
        {
            int start = 0;
            for (int k = 0; k < i; k++) start += subs[k].Length;
            return new SubMeshDescriptor(start, subs[i].Length) { vertexCount = verts.Length };
        }
        /// <summary>
        /// Vertex colours are left in place here, though Unity's Clear removes them along with the
        /// rest of the vertex data.
        /// </summary>
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; tans = new Vector4[0]; subs.Clear(); subs.Add(new int[0]); bounds = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        /// <summary>
        /// Tangents come from each normal crossed with a fixed axis, ignoring UVs, and w is always
        /// 1; Unity derives them from the UV layout.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                var nm = i < norms.Length ? norms[i] : Vector3.up;
                var tg = Vector3.Cross(nm, Vector3.forward);
                if (tg.sqrMagnitude < 1e-6f) tg = Vector3.Cross(nm, Vector3.right);
                tg = tg.normalized;
                t[i] = new Vector4(tg.x, tg.y, tg.z, 1);
            }
            tans = t;
        }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void MarkDynamic() { }
        public void Optimize() { }
        /// <summary>
        /// Only positions, normals and the first UV set are combined, and the parts' colours and
        /// tangents are dropped, unlike Unity.
        /// </summary>
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var u = new List<Vector2>(); var tri = new List<int[]>();
            var merged = new List<int>();
            foreach (var p in parts)
            {
                if (p.mesh == null) continue;
                int off = v.Count;
                var pv = p.mesh.verts; var pn = p.mesh.norms;
                for (int i = 0; i < pv.Length; i++)
                {
                    v.Add(useMatrices ? p.transform.MultiplyPoint3x4(pv[i]) : pv[i]);
                    n.Add(i < pn.Length ? (useMatrices ? p.transform.MultiplyVector(pn[i]).normalized : pn[i]) : Vector3.up);
                    u.Add(i < p.mesh.uvs.Length ? p.mesh.uvs[i] : Vector2.zero);
                }
                var idx = p.mesh.subs[Math.Min(p.subMeshIndex, p.mesh.subs.Count - 1)].Select(i => i + off).ToArray();
                if (mergeSubMeshes) merged.AddRange(idx); else tri.Add(idx);
            }
            verts = v.ToArray(); norms = n.ToArray(); uvs = u.ToArray();
            subs.Clear();
            if (mergeSubMeshes) subs.Add(merged.ToArray()); else subs.AddRange(tri);
            if (subs.Count == 0) subs.Add(new int[0]);
            RecalculateBounds();
        }

        internal static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            // The plane is a single quad of four vertices, 10 units wide; Unity's plane is a 10 by
            // 10 grid of quads over the same size.
            if (t == PrimitiveType.Plane || t == PrimitiveType.Quad)
            {
                float h = t == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = t == PrimitiveType.Plane
                    ? new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) }
                    : new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(h, h, 0), new Vector3(-h, h, 0) };
                m.triangles = t == PrimitiveType.Plane ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 2, 1, 0, 3, 2 };
            }
            else
            {
                // Every other primitive, including sphere, capsule and cylinder, gets this unit
                // cube mesh here, unlike Unity.
                var v = new List<Vector3>(); var tr = new List<int>();
                for (int f = 0; f < 6; f++)
                {
                    var n = f switch { 0 => Vector3.right, 1 => Vector3.left, 2 => Vector3.up, 3 => Vector3.down, 4 => Vector3.forward, _ => Vector3.back };
                    var a = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    var b = Vector3.Cross(n, a);
                    int o = v.Count;
                    v.Add((n - a - b) * 0.5f); v.Add((n + a - b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n - a + b) * 0.5f);
                    tr.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
                }
                m.vertices = v.ToArray(); m.triangles = tr.ToArray();
            }
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }

    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public bool isSupported = true;
        public int renderQueue = 2000;
        internal readonly List<(string name, ShaderPropertyType type)> props = new List<(string, ShaderPropertyType)>();
        /// <summary>
        /// Any non-empty name yields a shader, created with a fixed property list on first request,
        /// so an unknown name never gives null. Unity returns null when no shader of that name
        /// exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out var s))
            {
                known[name] = s = new Shader { name = name };
                foreach (var p in new[] { "_BaseColor", "_Color", "_EmissionColor", "_SpecColor" }) s.props.Add((p, ShaderPropertyType.Color));
                foreach (var p in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap" }) s.props.Add((p, ShaderPropertyType.Texture));
                foreach (var p in new[] { "_Metallic", "_Smoothness", "_Glossiness", "_BumpScale", "_Cutoff", "_Surface", "_Blend", "_AlphaClip", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite", "_WorkflowMode", "_ReceiveShadows", "_QueueOffset" }) s.props.Add((p, ShaderPropertyType.Float));
            }
            return s;
        }
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        public int FindPropertyIndex(string n) => props.FindIndex(p => p.name == n);
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var i)) ids[name] = i = ids.Count + 1; return i; }
        internal static string NameOf(int id) => ids.FirstOrDefault(k => k.Value == id).Key;
        public static void SetGlobalFloat(string n, float v) { }
        public static void SetGlobalColor(string n, Color v) { }
    }

    public class Material : Object
    {
        Shader sh;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public int renderQueue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public bool enableInstancing;
        public bool doubleSidedGI;

        public Material(Shader s) { sh = s; name = s?.name ?? ""; }
        public Material(Material m)
        {
            sh = m.sh; name = m.name;
            foreach (var kv in m.values) values[kv.Key] = kv.Value;
            foreach (var k in m.keywords) keywords.Add(k);
            foreach (var kv in m.tags) tags[kv.Key] = kv.Value;
            renderQueue = m.renderQueue; globalIlluminationFlags = m.globalIlluminationFlags;
        }
        public Shader shader { get => sh; set => sh = value; }
        public Color color { get => GetColor("_Color"); set { SetColor("_Color", value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); foreach (var k in value ?? new string[0]) keywords.Add(k); } }
        public bool HasProperty(string n) => values.ContainsKey(n) || (sh != null && sh.FindPropertyIndex(n) >= 0);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? "");
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetFloat(int id, float v) => values[Shader.NameOf(id) ?? id.ToString()] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id) ?? id.ToString());
        public void SetInt(string n, int v) => values[n] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetColor(int id, Color c) => values[Shader.NameOf(id) ?? id.ToString()] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) && v is Color c ? c : (n == "_Color" || n == "_BaseColor") ? Color.white : Color.clear;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id) ?? id.ToString());
        public void SetVector(string n, Vector4 v) => values[n] = v;
        public Vector4 GetVector(string n) => values.TryGetValue(n, out var v) && v is Vector4 x ? x : Vector4.zero;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public void SetTexture(int id, Texture t) => values[Shader.NameOf(id) ?? id.ToString()] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id) ?? id.ToString());
        public void SetTextureScale(string n, Vector2 s) => values[n + "_ST_scale"] = s;
        public Vector2 GetTextureScale(string n) => values.TryGetValue(n + "_ST_scale", out var v) && v is Vector2 s ? s : Vector2.one;
        public void SetTextureOffset(string n, Vector2 s) => values[n + "_ST_offset"] = s;
        public Vector2 GetTextureOffset(string n) => values.TryGetValue(n + "_ST_offset", out var v) && v is Vector2 s ? s : Vector2.zero;
        public string[] GetTexturePropertyNames() => values.Where(kv => kv.Value is Texture).Select(kv => kv.Key).ToArray();
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string t, string v) => tags[t] = v;
        /// <summary>
        /// Only override tags set on this material are read, and searchFallbacks is ignored; Unity
        /// also reads the tags the shader declares.
        /// </summary>
        public string GetTag(string t, bool searchFallbacks) => tags.TryGetValue(t, out var v) ? v : "";
        public string GetTag(string t, bool searchFallbacks, string def) => tags.TryGetValue(t, out var v) ? v : def;
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.values) values[kv.Key] = kv.Value; }
        public void SetShaderPassEnabled(string pass, bool on) { }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> v = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => v[n] = c;
        public void SetFloat(string n, float f) => v[n] = f;
        public void SetTexture(string n, Texture t) => v[n] = t;
        public Color GetColor(string n) => v.TryGetValue(n, out var o) && o is Color c ? c : Color.clear;
        public void Clear() => v.Clear();
        public bool isEmpty => v.Count == 0;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public float mipMapBias;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public int mipmapCount;
        byte[] data;
        Color[] pixels;
        public bool isReadable = true;
        /// <summary>
        /// Each access builds a new 4 by 4 texture, so two reads give different objects; Unity
        /// returns one shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture => Solid(Color.white);
        public static Texture2D blackTexture => Solid(Color.black);
        static Texture2D Solid(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }

        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat f, bool mips) : this(w, h, f, mips, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mips, bool linear)
        {
            width = w; height = h; format = f;
            mipmapCount = mips ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(w, h)))) : 1;
            pixels = new Color[w * h];
        }
        public Texture2D(int w, int h, TextureFormat f, int mipCount, bool linear) : this(w, h, f, mipCount > 1, linear) { mipmapCount = Math.Max(1, mipCount); }

        public void SetPixels(Color[] c) { pixels = (Color[])c.Clone(); data = null; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode is; Unity repeats them
        /// when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels.Length == 0 ? Color.clear : pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Returns the nearest pixel with no blending, whereas Unity interpolates between the four
        /// neighbouring pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] c) => SetPixels(c.Select(x => (Color)x).ToArray());
        public void Apply() { }
        public void Apply(bool updateMips) { }
        public void Apply(bool updateMips, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public void Compress(bool highQuality) { format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5; }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }
        /// <summary>
        /// The raw bytes are only stored for GetRawTextureData and are never decoded into the
        /// pixels, so GetPixel and GetPixels still return the old colours; Unity fills the texture
        /// from these bytes.
        /// </summary>
        public void LoadRawTextureData(byte[] d) => data = (byte[])d.Clone();
        public void LoadRawTextureData(IntPtr p, int len) { data = new byte[len]; System.Runtime.InteropServices.Marshal.Copy(p, data, 0, len); }
        /// <summary>
        /// Without stored raw bytes, pixels are packed as four bytes each in r, g, b, a order
        /// whatever the format is, unlike Unity, which lays the bytes out by the texture's format.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            if (data != null) return (byte[])data.Clone();
            var b = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++) { Color32 c = pixels[i]; b[i * 4] = c.r; b[i * 4 + 1] = c.g; b[i * 4 + 2] = c.b; b[i * 4 + 3] = c.a; }
            return b;
        }
        public void ReadPixels(Rect r, int dx, int dy)
        {
            // The screen is never drawn: what is read is the render target's clear colour.
            var src = RenderTexture.active;
            var c = src != null ? src.clear : Color.black;
            for (int y = 0; y < (int)r.height; y++) for (int x = 0; x < (int)r.width; x++) SetPixel(dx + x, dy + y, c);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        internal Color clear = Color.black;
        public int depth;
        public RenderTextureFormat format;
        public RenderTexture(int w, int h, int d) { width = w; height = h; depth = d; }
        public RenderTexture(int w, int h, int d, RenderTextureFormat f) : this(w, h, d) { format = f; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int w, int h, int d) => new RenderTexture(w, h, d);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r, pivot = pivot, name = t?.name ?? "" };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => Create(t, r, pivot);
    }

    public static class ImageConversion
    {
        /// <summary>A real PNG of the texture's pixels (stored, not compressed beyond zlib's default).</summary>
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = tex.GetPixel(x, y); raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        public static byte[] EncodeToPNG(this Texture2D tex, bool unused) => EncodeToPNG(tex);

        /// <summary>Reads a PNG's size from its header; the pixels stay blank (nothing is drawn here).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored, so isReadable stays unchanged; in Unity, passing true makes
        /// the texture unreadable.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.Reinitialize(w, h);
            tex.format = TextureFormat.RGBA32;
            tex.SetPixels(Enumerable.Repeat(Color.white, w * h).ToArray());
            return true;
        }

        static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; BE(len, 0, data.Length); s.Write(len);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td);
            var crc = new byte[4]; BE(crc, 0, (int)Crc(td)); s.Write(crc);
        }
        static uint Crc(byte[] d)
        {
            uint c = 0xffffffff;
            foreach (var b in d) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1; }
            return c ^ 0xffffffff;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes a PNG of a fresh texture at the Screen size whose pixels are never set, so it
        /// stays transparent black; Unity saves what was rendered.
        /// </summary>
        public static void CaptureScreenshot(string path)
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(t));
        }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
        public static bool fullScreen;
    }

    public class Renderer : Component
    {
        bool en = true;
        Material[] mats = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool isPartOfStaticBatch;
        public int subMeshStartIndex;
        public int lightmapIndex = -1;
        public int sortingOrder;
        public uint renderingLayerMask = 1;
        public bool allowOcclusionWhenDynamic = true;
        public Transform probeAnchor;
        public Transform staticBatchRootTransform;
        Bounds? setBounds;
        public bool enabled { get => en; set => en = value; }
        public bool isVisible => en && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        public Material material
        {
            get { if (mats.Length > 0 && mats[0] != null && !ownMat.Contains(mats[0])) { mats[0] = new Material(mats[0]); ownMat.Add(mats[0]); } return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) if (mats[i] != null && !ownMat.Contains(mats[i])) { mats[i] = new Material(mats[i]); ownMat.Add(mats[i]); } return sharedMaterials; }
            set => sharedMaterials = value;
        }
        readonly HashSet<Material> ownMat = new HashSet<Material>();
        protected virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            set => setBounds = value;
            get
            {
                if (setBounds.HasValue) return setBounds.Value;
                var lb = LocalBounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Bounds localBounds => LocalBounds;
        /// <summary>
        /// These property block calls do nothing: a set block is not stored and GetPropertyBlock
        /// leaves its argument unchanged, while Unity applies the block and copies it back.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b) { }
        public void SetPropertyBlock(MaterialPropertyBlock b, int i) { }
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform rootBone;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
        protected override Bounds LocalBounds => sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Copies the shared mesh as stored, with no bone or blend shape deformation; Unity bakes
        /// the skinned pose.
        /// </summary>
        public void BakeMesh(Mesh m) { if (sharedMesh == null) return; m.vertices = sharedMesh.vertices; m.normals = sharedMesh.normals; m.uv = sharedMesh.uv; m.subMeshCount = sharedMesh.subMeshCount; for (int i = 0; i < sharedMesh.subMeshCount; i++) m.SetTriangles(sharedMesh.GetTriangles(i), i); }
        /// <summary>
        /// Blend shape weights always read 0, and setting one has no effect here.
        /// </summary>
        public float GetBlendShapeWeight(int i) => 0;
        public void SetBlendShapeWeight(int i, float w) { }
    }

    public class LineRenderer : Renderer
    {
        public int positionCount;
        public float startWidth, endWidth, widthMultiplier = 1;
        public Color startColor, endColor;
        public bool useWorldSpace = true, loop;
        readonly List<Vector3> pts = new List<Vector3>();
        public void SetPosition(int i, Vector3 p) { while (pts.Count <= i) pts.Add(Vector3.zero); pts[i] = p; }
        public void SetPositions(Vector3[] p) { pts.Clear(); pts.AddRange(p); positionCount = p.Length; }
        public Vector3 GetPosition(int i) => pts[i];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LODGroup : Component
    {
        public int lodCount;
        public bool enabled = true;
        public int forced = -1;
        public void ForceLOD(int i) => forced = i;
        public void RecalculateBounds() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1, range = 10, spotAngle = 30, innerSpotAngle = 21.8f, bounceIntensity = 1, shadowStrength = 1, shadowBias = 0.05f, shadowNormalBias = 0.4f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
        public float colorTemperature = 6570;
        public bool useColorTemperature;
        public LightShadowResolution shadowResolution = LightShadowResolution.FromQualitySettings;
        public uint renderingLayerMask = 1;
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera current => main;
        public bool allowHDR = true, allowMSAA = true;
        public float fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000, depth, aspect = 16f / 9f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public bool orthographic;
        public float orthographicSize = 5;
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
        public static int allCamerasCount => FindObjectsOfType<Camera>().Length;
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
        public void CopyFrom(Camera c)
        {
            fieldOfView = c.fieldOfView; nearClipPlane = c.nearClipPlane; farClipPlane = c.farClipPlane; depth = c.depth;
            cullingMask = c.cullingMask; clearFlags = c.clearFlags; backgroundColor = c.backgroundColor;
            transform.SetPositionAndRotation(c.transform.position, c.transform.rotation);
        }
        /// <summary>
        /// Nothing is rendered; the only effect is that the target texture's clear colour becomes
        /// backgroundColor, which ReadPixels later reads back.
        /// </summary>
        public void Render() { if (targetTexture != null) targetTexture.clear = backgroundColor; }
        /// <summary>
        /// Always uses a perspective projection from fieldOfView, even when orthographic is set,
        /// unlike Unity; a point at zero depth in camera space gives (0, 0, z).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float f = pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(l.z) < 1e-6f) return new Vector3(0, 0, l.z);
            return new Vector3(pixelWidth * 0.5f + l.x / l.z * f, pixelHeight * 0.5f + l.y / l.z * f, l.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Ray ScreenPointToRay(Vector3 s)
        {
            float f = pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var d = new Vector3(s.x - pixelWidth * 0.5f, s.y - pixelHeight * 0.5f, f);
            return new Ray(transform.position, transform.TransformDirection(d));
        }
        public Ray ViewportPointToRay(Vector3 v) => ScreenPointToRay(new Vector3(v.x * pixelWidth, v.y * pixelHeight, 0));
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode = FogMode.Linear;
        public static float fogDensity = 0.01f, fogStartDistance = 0, fogEndDistance = 300;
        public static Color fogColor = Color.grey, ambientLight = Color.grey, ambientSkyColor = Color.grey;
        public static float ambientIntensity = 1, reflectionIntensity = 1;
        public static AmbientMode ambientMode;
        public static Material skybox;
        public static Light sun;
    }

    public static class QualitySettings
    {
        public static float lodBias = 1, shadowDistance = 150;
        public static int maximumLODLevel, pixelLightCount = 4, vSyncCount = 1;
        /// <summary>
        /// Always 0 here, whereas Unity returns the current quality level index.
        /// </summary>
        public static int GetQualityLevel() => 0;
    }

    public static class Graphics
    {
        public static int DrawnMeshes;
        public static void DrawMesh(Mesh m, Matrix4x4 mx, Material mat, int layer) => DrawnMeshes++;
        public static void DrawMesh(Mesh m, Vector3 p, Quaternion r, Material mat, int layer) => DrawnMeshes++;
        public static void DrawMesh(Mesh m, Matrix4x4 mx, Material mat, int layer, Camera c, int sub) => DrawnMeshes++;
        public static void DrawMesh(Mesh m, Matrix4x4 mx, Material mat, int layer, Camera c, int sub, MaterialPropertyBlock p, bool castShadows, bool receiveShadows) => DrawnMeshes++;
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Only flags static renderers as batched; unlike Unity, no meshes are combined.
        /// </summary>
        public static void Combine(GameObject root)
        {
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                if (r.gameObject.isStatic) r.isPartOfStaticBatch = true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline, defaultRenderPipeline;
    }
}

namespace UnityEngine
{
    public static class GeometryUtility
    {
        /// <summary>The six planes of the camera's view, pointing inward: left, right, bottom, top, near, far.</summary>
        public static void CalculateFrustumPlanes(Camera cam, Plane[] planes)
        {
            var t = cam.transform; var p = t.position; var f = t.forward; var r = t.right; var u = t.up;
            float v = cam.fieldOfView * 0.5f * Mathf.Deg2Rad, h = Mathf.Atan(Mathf.Tan(v) * cam.aspect);
            planes[0] = new Plane(Quaternion.AngleAxis(-(90 - h * Mathf.Rad2Deg), u) * f, p);
            planes[1] = new Plane(Quaternion.AngleAxis(90 - h * Mathf.Rad2Deg, u) * f, p);
            planes[2] = new Plane(Quaternion.AngleAxis(90 - v * Mathf.Rad2Deg, r) * f, p);
            planes[3] = new Plane(Quaternion.AngleAxis(-(90 - v * Mathf.Rad2Deg), r) * f, p);
            planes[4] = new Plane(f, p + f * cam.nearClipPlane);
            planes[5] = new Plane(-f, p + f * cam.farClipPlane);
        }
        public static Plane[] CalculateFrustumPlanes(Camera cam) { var pl = new Plane[6]; CalculateFrustumPlanes(cam, pl); return pl; }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var pl in planes)
            {
                var n = pl.normal;
                var far = b.center + Vector3.Scale(b.extents, new Vector3(Mathf.Sign(n.x), Mathf.Sign(n.y), Mathf.Sign(n.z)));
                if (pl.GetDistanceToPoint(far) < 0) return false;
            }
            return true;
        }
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            var h = s.TrimStart('#');
            // Only six or eight hex digits are accepted; Unity also takes three and four digit
            // forms and colour names such as red.
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xff;
            c = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum LightRenderingMode { Disabled = 0, PerVertex = 2, PerPixel = 1 }
    public class UniversalRenderPipelineAsset : UnityEngine.Rendering.RenderPipelineAsset
    {
        public LightRenderingMode additionalLightsRenderingMode = LightRenderingMode.PerPixel;
        public int maxAdditionalLightsCount = 4;
    }
}
