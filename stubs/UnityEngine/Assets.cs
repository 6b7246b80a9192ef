// Stands in for the Unity engine's asset API as the game process gives it to a plug-in: meshes,
// textures and image decoding, shaders and materials. A plain stand-in for this plug-in's tests
// and host stand-in, not the engine.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>(), normalVectors = Array.Empty<Vector3>();
        private Vector2[] uvs = Array.Empty<Vector2>();
        private List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => points.Length;

        // A mesh that is no longer readable gives empty arrays and ignores writes, as Unity does
        // after logging an error.
        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])points.Clone() : Array.Empty<Vector3>();
            set { if (isReadable) points = Copy(value); }
        }

        public Vector3[] normals
        {
            get => isReadable ? (Vector3[])normalVectors.Clone() : Array.Empty<Vector3>();
            set { if (isReadable) normalVectors = Copy(value); }
        }

        public Vector2[] uv
        {
            get => isReadable ? (Vector2[])uvs.Clone() : Array.Empty<Vector2>();
            set { if (isReadable) uvs = Copy(value); }
        }

        public int[] triangles
        {
            get
            {
                if (!isReadable) return Array.Empty<int>();
                List<int> all = new List<int>();
                foreach (int[] s in submeshes) all.AddRange(s);
                return all.ToArray();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(Array.Empty<int>());
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            triangles ??= Array.Empty<int>();
            if (triangles.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3");
            int[] stored = new int[triangles.Length];
            for (int i = 0; i < stored.Length; i++)
            {
                stored[i] = triangles[i] + baseVertex;
                if ((uint)stored[i] >= (uint)points.Length) throw new ArgumentException("Some indices are referencing out of bounds vertices");
            }
            submeshes[submesh] = stored;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = points[0], max = points[0];
            foreach (Vector3 p in points)
            {
                for (int i = 0; i < 3; i++)
                {
                    min[i] = Math.Min(min[i], p[i]);
                    max[i] = Math.Max(max[i], p[i]);
                }
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the readable flag changes here, and the vertex, normal, uv and index arrays
            // stay in memory. Unity's markNoLongerReadable frees its system-memory copy after the
            // upload.
            if (markNoLongerReadable) isReadable = false;
        }

        internal Mesh Clone()
        {
            Mesh copy = new Mesh
            {
                name = name + "(Clone)",
                points = (Vector3[])points.Clone(),
                normalVectors = (Vector3[])normalVectors.Clone(),
                uvs = (Vector2[])uvs.Clone(),
                bounds = bounds,
                isReadable = isReadable,
            };
            copy.submeshes = submeshes.ConvertAll(s => (int[])s.Clone());
            return copy;
        }

        private static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal Texture() { }

        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// Format and mipChain are ignored and no pixel storage exists; only width and height are
        /// recorded, whereas Unity allocates the texture in the asked format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // Decodes the image for real; bytes that don't decode leave the texture as it was.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            // Only the decoded size is kept: no pixels are stored and markNonReadable is ignored.
            // Unity also fills the texture with the decoded pixels and, when asked, drops its
            // readable copy.
            tex.Resize(image.Width, image.Height);
            return true;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private readonly HashSet<int> properties = new HashSet<int>();

        static Shader()
        {
            Create("Standard", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale",
                "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecularHighlights",
                "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap",
                "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask",
                "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode",
                "_SrcBlend", "_DstBlend", "_ZWrite");
        }

        private Shader() { }

        /// <summary>
        /// Every shader reports itself supported and in queue 2000, the Geometry queue, whatever it
        /// declares; Unity takes both from the shader's own code and the platform.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = 1000 + ids.Count;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            // Only shaders registered by the static constructor (Standard) or by Create are found;
            // any other name gives null here, while Unity can find any shader included in the
            // build.
            lock (shaders) return name != null && shaders.TryGetValue(name, out Shader found) && found ? found : null;
        }

        // For the host stand-in: makes a shader declaring the given properties and registers it
        // under its name, as the game's own shaders are.
        public static Shader Create(string name, params string[] properties)
        {
            Shader shader = new Shader { name = name };
            foreach (string p in properties) shader.properties.Add(PropertyToID(p));
            lock (shaders) shaders[name] = shader;
            return shader;
        }

        internal bool HasProperty(int nameID) => properties.Contains(nameID);
    }

    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        internal bool IsEmpty => Floats.Count == 0 && Colors.Count == 0 && Textures.Count == 0;

        internal void Clear()
        {
            Floats.Clear();
            Colors.Clear();
            Textures.Clear();
        }

        internal void CopyFrom(PropertyValues other)
        {
            foreach (KeyValuePair<int, float> p in other.Floats) Floats[p.Key] = p.Value;
            foreach (KeyValuePair<int, Color> p in other.Colors) Colors[p.Key] = p.Value;
            foreach (KeyValuePair<int, Texture> p in other.Textures) Textures[p.Key] = p.Value;
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        private readonly PropertyValues values = new PropertyValues();
        private readonly List<string> keywords = new List<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            values.CopyFrom(source.values);
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            keywords.AddRange(source.keywords);
            foreach (KeyValuePair<string, string> t in source.tags) tags[t.Key] = t.Value;
            queue = source.queue;
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => shader != null && shader.HasProperty(nameID);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.Floats.TryGetValue(nameID, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values.Floats[nameID] = value;
        public Color GetColor(int nameID) => values.Colors.TryGetValue(nameID, out Color v) ? v : default;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values.Colors[nameID] = value;
        public Texture GetTexture(int nameID) => values.Textures.TryGetValue(nameID, out Texture v) ? v : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values.Textures[nameID] = value;

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        public Vector2 mainTextureOffset { get; set; } = Vector2.zero;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword)) keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string value)
        {
            if (string.IsNullOrEmpty(value)) tags.Remove(tag);
            else tags[tag] = value;
        }

        // -1 means the shader's own queue, as in Unity.
        public int renderQueue
        {
            get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000;
            set => queue = value;
        }
    }
}
