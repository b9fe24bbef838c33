// Stand-in for the Unity engine's meshes, renderers, materials, shaders, textures, cameras and image
// conversion. Nothing is drawn: a camera render fills its target with the background colour.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Vector4[] _t = new Vector4[0];
        private int[] _tri = new int[0];
        private BoneWeight[] _bw = new BoneWeight[0];
        private Matrix4x4[] _bind = new Matrix4x4[0];
        public Il2CppStructArray<Vector3> vertices { get => _v.ToArray(); set => _v = value.ToArray(); }
        public Il2CppStructArray<Vector3> normals { get => _n.ToArray(); set => _n = value.ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => _uv.ToArray(); set => _uv = value.ToArray(); }
        public Il2CppStructArray<Vector4> tangents => _t.ToArray();
        /// <summary>
        /// The engine recalculates bounds when triangles are assigned, but here bounds stay as they
        /// are until RecalculateBounds is called.
        /// </summary>
        public Il2CppStructArray<int> triangles { get => _tri.ToArray(); set => _tri = value.ToArray(); }
        public Il2CppStructArray<BoneWeight> boneWeights { get => _bw.ToArray(); set => _bw = value.ToArray(); }
        public Il2CppStructArray<Matrix4x4> bindposes { get => _bind.ToArray(); set => _bind = value.ToArray(); }
        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => _v.Length;
        /// <summary>
        /// Always 0, as blend shapes are not kept.
        /// </summary>
        public int blendShapeCount => 0;
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            Vector3 lo = _v[0], hi = _v[0];
            foreach (var p in _v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Per-vertex tangents from the triangles' UV directions, made orthogonal to the normal.</summary>
        public void RecalculateTangents()
        {
            var acc = new Vector3[_v.Length];
            for (int i = 0; i + 2 < _tri.Length; i += 3)
            {
                int a = _tri[i], b = _tri[i + 1], c = _tri[i + 2];
                Vector3 e1 = _v[b] - _v[a], e2 = _v[c] - _v[a];
                Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-12f) continue;
                var t = (e1 * d2.y - e2 * d1.y) / det;
                acc[a] += t; acc[b] += t; acc[c] += t;
            }
            _t = new Vector4[_v.Length];
            for (int i = 0; i < _v.Length; i++)
            {
                var n = i < _n.Length ? _n[i] : Vector3.zero;
                var t = (acc[i] - n * Vector3.Dot(n, acc[i])).normalized;
                // w is always 1 here, whereas the engine's tangents carry -1 where the UV mapping
                // is mirrored.
                _t[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                var m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var b = m.bounds;
                // Only scales the mesh box, while the engine's world bounds also grow to enclose a
                // rotated box, so rotated objects get smaller bounds here.
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(transform.lossyScale, b.size));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Il2CppReferenceArray<Transform>(0);
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, while the engine's mesh getter gives the object its own
        /// copy on first use.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> Properties;
        internal Shader(string name, params string[] props) { this.name = name; Properties = new HashSet<string>(props); }

        private static readonly string[] UnlitProps = { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Cutoff", "_AlphaClip", "_Surface", "_Cull" };
        private static readonly Dictionary<string, Shader> Pipeline = new Dictionary<string, Shader>
        {
            ["Universal Render Pipeline/Lit"] = new Shader("Universal Render Pipeline/Lit", UnlitProps.Concat(new[] {
                "_Smoothness", "_Metallic", "_WorkflowMode", "_BumpMap", "_BumpScale", "_EmissionMap", "_EmissionColor",
                "_MetallicGlossMap", "_SpecGlossMap", "_GlossMapScale", "_SpecularHighlights", "_EnvironmentReflections",
                "_DetailAlbedoMap", "_DetailAlbedoMapScale", "_SrcBlend", "_DstBlend", "_ZWrite" }).ToArray()),
            ["Universal Render Pipeline/Unlit"] = new Shader("Universal Render Pipeline/Unlit", UnlitProps),
            ["Unlit/Texture"] = new Shader("Unlit/Texture", "_MainTex"),
        };
        /// <summary>
        /// Knows only the three shaders listed above, each with a fixed property list that
        /// HasProperty reads, and any other name gives null.
        /// </summary>
        public static Shader Find(string name) => Pipeline.TryGetValue(name, out var s) ? s : null;
    }

    /// <summary>Keeps its shader, property values, keywords and tags.</summary>
    public class Material : Object
    {
        public Shader shader { get; }
        public readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        public readonly Dictionary<string, Vector2> Scales = new Dictionary<string, Vector2>(), Offsets = new Dictionary<string, Vector2>();
        public readonly HashSet<string> Keywords = new HashSet<string>();
        public readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material m)
        {
            shader = m.shader; name = m.name; renderQueue = m.renderQueue;
            Textures = new Dictionary<string, Texture>(m.Textures); Colors = new Dictionary<string, Color>(m.Colors);
            Floats = new Dictionary<string, float>(m.Floats); Scales = new Dictionary<string, Vector2>(m.Scales);
            Offsets = new Dictionary<string, Vector2>(m.Offsets); Keywords = new HashSet<string>(m.Keywords);
            Tags = new Dictionary<string, string>(m.Tags);
        }

        public bool HasProperty(string n) => shader != null && shader.Properties.Contains(n);
        public void SetTexture(string n, Texture t) => Textures[n] = t;
        public Texture GetTexture(string n) => Textures.TryGetValue(n, out var t) ? t : null;
        public void SetColor(string n, Color c) => Colors[n] = c;
        public Color GetColor(string n) => Colors.TryGetValue(n, out var c) ? c : default;
        public void SetFloat(string n, float f) => Floats[n] = f;
        public void SetTextureScale(string n, Vector2 s) => Scales[n] = s;
        public Vector2 GetTextureScale(string n) => Scales.TryGetValue(n, out var s) ? s : new Vector2(1, 1);
        public void SetTextureOffset(string n, Vector2 o) => Offsets[n] = o;
        public void EnableKeyword(string k) => Keywords.Add(k);
        public void DisableKeyword(string k) => Keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => Tags[tag] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        /// <summary>Pixels bottom row first, as the engine stores them.</summary>
        internal Color32[] Pixels = new Color32[0];
        internal void Resize(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Log2(Math.Max(width, height)) + 1 : 1;
        }

        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixels32(Il2CppStructArray<Color32> px)
        {
            if (px.Length != Pixels.Length) throw new ArgumentException("SetPixels32: wrong pixel count");
            Pixels = px.ToArray();
        }
        /// <summary>
        /// Empty, as there is no GPU copy to upload to; mipmaps are never generated either.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>Marks the texture block-compressed; the stand-in keeps the pixels as they are.</summary>
        public void Compress(bool highQuality) { format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5; }

        /// <summary>
        /// Always four RGBA bytes per pixel for the top level, whatever the format and even after
        /// Compress, whereas the engine returns bytes in the texture's own format with all mips.
        /// </summary>
        public byte[] GetRawTextureData() => Pixels.SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray();
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != Pixels.Length * 4) throw new ArgumentException("LoadRawTextureData: wrong size");
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        /// <summary>Reads from RenderTexture.active into this texture at (x, y).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public class Texture2DArray : Texture
    {
        internal readonly Color32[][] Slices;
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear)
        {
            Resize(width, height);
            Slices = Enumerable.Range(0, depth).Select(_ => new Color32[width * height]).ToArray();
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// depth is ignored, and no depth buffer is kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// srcElement is ignored and a Texture2DArray source gives its base pixel buffer rather
        /// than a slice, unlike the engine, which copies the given element; no format check is
        /// made.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement)
        {
            if (src.width != dst.width || src.height != dst.height) throw new ArgumentException("CopyTexture: size mismatch");
            var target = dst is Texture2DArray a ? a.Slices[dstElement] : dst.Pixels;
            Array.Copy(src.Pixels, target, target.Length);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG/JPG bytes into the texture (resized to the image); false when the bytes are not an image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.Pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[(tex.height - 1 - y) * tex.width + x];
                    int d = (y * tex.width + x) * 4;
                    data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b; data[d + 3] = c.a;
                }
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }

    public class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        /// <summary>No renderer: clears the target to the background colour.</summary>
        public void Render()
        {
            // clearFlags is ignored, so a Skybox camera also gets a flat fill here, and nothing in
            // the scene is drawn.
            if (targetTexture != null) Array.Fill(targetTexture.Pixels, (Color32)backgroundColor);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
