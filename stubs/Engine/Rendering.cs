// Stand-in for the Unity engine: meshes, renderers, materials, shaders, textures, sprites, asset bundles and cameras.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] v = new Vector3[0], n = new Vector3[0];
        [SerializeField] Vector2[][] uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        [SerializeField] Color[] c = new Color[0];
        [SerializeField] Vector4[] t = new Vector4[0];
        [SerializeField] int[] tri = new int[0];
        [field: SerializeField] public IndexFormat indexFormat { get; set; }
        [field: SerializeField] public Bounds bounds { get; set; }
        public int vertexCount => v.Length;
        public Vector3[] vertices
        {
            get => (Vector3[])v.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535 || tri.Any(i => i >= value.Length)) return;
                int count = value.Length;
                if (count != v.Length)
                {
                    n = Fit(n, count); c = Fit(c, count); t = Fit(t, count);
                    for (int i = 0; i < 4; i++) uvs[i] = Fit(uvs[i], count);
                }
                v = (Vector3[])value.Clone();
            }
        }
        static T[] Fit<T>(T[] a, int count) { if (a.Length == 0) return a; Array.Resize(ref a, count); return a; }
        T[] Channel<T>(T[] value) => value == null || value.Length == 0 ? new T[0] : value.Length == v.Length ? (T[])value.Clone() : null;
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = Channel(value) ?? n; }
        public Vector4[] tangents { get => (Vector4[])t.Clone(); set => t = Channel(value) ?? t; }
        public Color[] colors { get => (Color[])c.Clone(); set => c = Channel(value) ?? c; }
        public Vector2[] uv { get => (Vector2[])uvs[0].Clone(); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => (Vector2[])uvs[1].Clone(); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => (Vector2[])uvs[2].Clone(); set => SetUVs(2, value); }
        public Vector2[] uv4 { get => (Vector2[])uvs[3].Clone(); set => SetUVs(3, value); }
        public int[] triangles { get => (int[])tri.Clone(); set => SetTriangles(value, 0); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        void SetUVs(int channel, Vector2[] value) => uvs[channel] = Channel(value) ?? uvs[channel];
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        /// <summary>
        /// Only submesh 0 is accepted; any other index leaves the triangles unchanged, unlike
        /// Unity, which supports several submeshes.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh != 0 || triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= v.Length)) return;
            tri = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = default; return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var sum = new Vector3[v.Length];
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(v[tri[i + 1]] - v[tri[i]], v[tri[i + 2]] - v[tri[i]]);
                sum[tri[i]] += face; sum[tri[i + 1]] += face; sum[tri[i + 2]] += face;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            n = sum;
        }
        public void RecalculateTangents()
        {
            Vector2[] uv0 = uvs[0].Length == v.Length ? uvs[0] : new Vector2[v.Length];
            var su = new Vector3[v.Length]; var sv = new Vector3[v.Length];
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], d = tri[i + 2];
                Vector3 e1 = v[b] - v[a], e2 = v[d] - v[a];
                Vector2 w1 = uv0[b] - uv0[a], w2 = uv0[d] - uv0[a];
                float det = w1.x * w2.y - w2.x * w1.y, r = Mathf.Abs(det) < 1e-12f ? 0f : 1f / det;
                Vector3 du = (e1 * w2.y - e2 * w1.y) * r, dv = (e2 * w1.x - e1 * w2.x) * r;
                su[a] += du; su[b] += du; su[d] += du; sv[a] += dv; sv[b] += dv; sv[d] += dv;
            }
            var result = new Vector4[v.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 normal = n.Length == v.Length ? n[i] : Vector3.up;
                Vector3 tangent = (su[i] - normal * Vector3.Dot(normal, su[i])).normalized;
                if (tangent == Vector3.zero) tangent = Vector3.Cross(normal, Mathf.Abs(normal.x) < .9f ? Vector3.right : Vector3.forward).normalized;
                result[i] = new Vector4(tangent.x, tangent.y, tangent.z, Vector3.Dot(Vector3.Cross(normal, tangent), sv[i]) < 0f ? -1f : 1f);
            }
            t = result;
        }
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] mats = new Material[0];
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        [field: SerializeField] public Transform probeAnchor { get; set; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] points = { Vector3.zero, Vector3.forward };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Mathf.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; }
        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader, created on first request and cached, unlike Unity, which
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var shader) || !shader) found[name] = shader = new Shader { name = name };
            return shader;
        }
        /// <summary>
        /// Always true here, unlike Unity, which reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        int queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }
        /// <summary>
        /// Without an explicit value this reports 2000, unlike Unity, which falls back to the queue
        /// set by the shader.
        /// </summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// Only properties set on this material count, unlike Unity, which checks the properties
        /// the shader declares.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
        T Get<T>(string name, T fallback) => props.TryGetValue(name, out var value) && value is T typed ? typed : fallback;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetFloatArray(string name, float[] values) => props[name] = values.Clone();
        public float[] GetFloatArray(string name) => (float[])Get(name, new float[0]).Clone();
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var pair in mat.props) props[pair.Key] = pair.Value is float[] array ? array.Clone() : pair.Value;
            queue = mat.queue;
        }
    }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Resize(int width, int height) { w = width; h = height; pixels = new Color[w * h]; }
        static int Wrap(int i, int size, bool clamp) => clamp ? Mathf.Clamp(i, 0, size - 1) : (i % size + size) % size;
        internal int Index(int x, int y) => Wrap(y, h, wrapMode == TextureWrapMode.Clamp) * w + Wrap(x, w, wrapMode == TextureWrapMode.Clamp);
    }

    public sealed class Texture2D : Texture
    {
        internal bool readable = true;
        public Texture2D(int width, int height) => Resize(width, height);
        /// <summary>
        /// The format and mip chain arguments are ignored; pixels are stored as colours either way.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        void Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
        public Color GetPixel(int x, int y) { Readable(); return pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color) { Readable(); pixels[Index(x, y)] = color; }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors.Length < pixels.Length) throw new ArgumentException("SetPixels: " + colors.Length + " colours for " + w + "x" + h + " pixels.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) readable = false; }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            var target = RenderTexture.active;
            if (!target) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < target.w && sy < target.h && sx >= 0 && sy >= 0 && dx >= 0 && dy >= 0 && dx < w && dy < h) pixels[dy * w + dx] = target.pixels[sy * target.w + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> free = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        RenderTextureFormat format;
        /// <summary>
        /// The depth buffer argument is ignored, so a pooled texture is reused whenever width,
        /// height and format match.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var texture = free.FirstOrDefault(t => t && t.w == width && t.h == height && t.format == format);
            if (texture) free.Remove(texture);
            else { texture = new RenderTexture { format = format }; texture.Resize(width, height); }
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !free.Contains(temp)) free.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Each destination pixel takes the nearest source pixel, whatever the filter mode, unlike
        /// Unity, which samples according to filterMode.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (!source || !dest || source.w == 0 || source.h == 0) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    float u = (x + .5f) / dest.w * scale.x + offset.x, v = (y + .5f) / dest.h * scale.y + offset.y;
                    dest.pixels[y * dest.w + x] = source.pixels[source.Index(Mathf.FloorToInt(u * source.w), Mathf.FloorToInt(v * source.h))];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture || rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) return null;
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        /// <summary>
        /// Only the width and height are read from the header, and the texture is resized with
        /// every pixel left at the default colour. Data that fails the signature check returns
        /// false, including formats Unity decodes, such as JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (!tex || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Png) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            tex.readable = !markNonReadable;
            return true;
        }
    }

    public sealed class AssetBundle : Object
    {
        Dictionary<string, string> assets;
        /// <summary>
        /// The data is read as UTF-8 text, one name|value line per asset, unlike Unity, which loads
        /// binary asset bundles. Invalid UTF-8, a line without both parts, or a control character
        /// gives null.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var listing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary ?? new byte[0]); } catch (ArgumentException) { return null; }
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int bar = line.IndexOf('|');
                if (bar <= 0 || bar == line.Length - 1 || line.Any(char.IsControl)) return null;
                listing[line.Substring(0, bar).Trim()] = line.Substring(bar + 1).Trim();
            }
            return listing.Count == 0 ? null : new AssetBundle { assets = listing };
        }
        /// <summary>
        /// Only shaders can be loaded: the stored value is passed to Shader.Find. Any other
        /// requested type gives null, as does a missing name.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
            => assets.TryGetValue(name, out string shader) && typeof(T).IsAssignableFrom(typeof(Shader)) ? Shader.Find(shader) as T : null;
    }

    public sealed class Camera : Behaviour
    {
        [field: SerializeField] public DepthTextureMode depthTextureMode { get; set; }
    }
}
