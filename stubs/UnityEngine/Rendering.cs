// Stand-in for Unity: textures, shaders, materials, meshes and renderers. They hold what is set on them and
// render nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        internal override void OnCloned() { m_pixels = (Color[])m_pixels.Clone(); }

        /// <summary>
        /// The format stays zero, which no member of the enum here names; Unity's default format
        /// for this constructor is RGBA32.
        /// </summary>
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height)
        {
            this.format = format;
        }

        public TextureFormat format { get; private set; }

        private static Texture2D s_white;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4);
                    for (int i = 0; i < s_white.m_pixels.Length; i++) s_white.m_pixels[i] = Color.white;
                }
                return s_white;
            }
        }

        // Stored bytes of the last LoadImage call.
        internal byte[] ImageData { get; private set; }

        /// <summary>
        /// SetPixels and SetPixels32 skip an array of the wrong length without any error, while
        /// Unity reports one.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length == m_pixels.Length) m_pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length) return;
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }

        /// <summary>
        /// Apply does nothing here; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal void StoreImage(byte[] data) { ImageData = data; }
    }

    public static class ImageConversion
    {
        // Keeps the encoded bytes; nothing is decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Width and height stay as they were, and any non-null bytes give true, while Unity
            // resizes the texture to the image and returns false on data it cannot decode.
            if (tex == null || data == null) return false;
            tex.StoreImage(data);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth and format arguments are dropped here; Unity keeps them on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Every call makes a new texture, while Unity may hand back one from its pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public bool Create() { return true; }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>
        /// A new Shader comes back for any name, while Unity returns null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }

        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }

        internal static string NameOfID(int id)
        {
            foreach (KeyValuePair<string, int> pair in s_ids) if (pair.Value == id) return pair.Key;
            return "#" + id;
        }

        private static readonly Dictionary<string, object> s_globals = new Dictionary<string, object>();

        public static void SetGlobalFloat(string name, float value) { s_globals[name] = value; }

        public static float GetGlobalFloat(string name)
        {
            object v;
            return s_globals.TryGetValue(name, out v) && v is float f ? f : 0f;
        }

        public static void SetGlobalTexture(string name, Texture value) { s_globals[name] = value; }
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        private List<string> m_keywords = new List<string>();

        internal override void OnCloned()
        {
            m_values = new Dictionary<string, object>(m_values);
            m_keywords = new List<string>(m_keywords);
        }

        public Material(Material source)
        {
            shader = source.shader;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new List<string>(source.m_keywords);
            renderQueue = source.renderQueue;
            name = source.name;
        }

        public string[] shaderKeywords
        {
            get { return m_keywords.ToArray(); }
            set
            {
                m_keywords.Clear();
                if (value != null) m_keywords.AddRange(value);
            }
        }

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_values.Clear();
            foreach (KeyValuePair<string, object> pair in mat.m_values) m_values[pair.Key] = pair.Value;
            m_keywords.Clear();
            m_keywords.AddRange(mat.m_keywords);
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public void SetTextureScale(string propertyName, Vector2 value) { m_values[propertyName + "_ST.scale"] = value; }
        public Vector2 GetTextureScale(string propertyName) { return Get(propertyName + "_ST.scale", Vector2.one); }
        public void SetTextureOffset(string propertyName, Vector2 value) { m_values[propertyName + "_ST.offset"] = value; }
        public Vector2 GetTextureOffset(string propertyName) { return Get(propertyName + "_ST.offset", Vector2.zero); }

        public Shader shader { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public int renderQueue { get; set; } = -1;

        /// <summary>
        /// Only a property that has been given a value counts here; Unity answers from the shader's
        /// property list.
        /// </summary>
        public bool HasProperty(string propertyName) { return m_values.ContainsKey(propertyName); }

        public void SetColor(string propertyName, Color value) { m_values[propertyName] = value; }
        public Color GetColor(string propertyName) { return Get(propertyName, Color.white); }
        public void SetFloat(string propertyName, float value) { m_values[propertyName] = value; }
        public float GetFloat(string propertyName) { return Get(propertyName, 0f); }
        public void SetTexture(string propertyName, Texture value) { m_values[propertyName] = value; }
        public Texture GetTexture(string propertyName) { return Get<Texture>(propertyName, null); }
        public void SetVector(string propertyName, Vector4 value) { m_values[propertyName] = value; }
        public Vector4 GetVector(string propertyName) { return Get(propertyName, Vector4.zero); }

        // The id forms act on the property whose name Shader.PropertyToID gave that id.
        public bool HasProperty(int nameID) { return HasProperty(Shader.NameOfID(nameID)); }
        public void SetColor(int nameID, Color value) { SetColor(Shader.NameOfID(nameID), value); }
        public Color GetColor(int nameID) { return GetColor(Shader.NameOfID(nameID)); }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.NameOfID(nameID), value); }
        public float GetFloat(int nameID) { return GetFloat(Shader.NameOfID(nameID)); }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.NameOfID(nameID), value); }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.NameOfID(nameID)); }

        private T Get<T>(string propertyName, T fallback)
        {
            object v;
            return m_values.TryGetValue(propertyName, out v) && v is T t ? t : fallback;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public void Clear() { m_values.Clear(); }
        public bool isEmpty { get { return m_values.Count == 0; } }
        public void SetColor(string name, Color value) { m_values[Shader.PropertyToID(name)] = value; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private List<int[]> m_submeshes = new List<int[]>();

        internal override void OnCloned() { m_submeshes = new List<int[]>(m_submeshes); }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        }

        public int vertexCount { get { return m_vertices.Length; } }
        /// <summary>
        /// These arrays are stored and returned as the same reference, while Unity's mesh
        /// properties copy on both get and set.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        public Color32[] colors32
        {
            get
            {
                Color32[] result = new Color32[colors.Length];
                for (int i = 0; i < result.Length; i++) result[i] = colors[i];
                return result;
            }
            set
            {
                Color[] result = new Color[value == null ? 0 : value.Length];
                for (int i = 0; i < result.Length; i++) result[i] = value[i];
                colors = result;
            }
        }

        // All submeshes' indices one after the other; setting it leaves one submesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_submeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                m_submeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() };
            }
        }

        public int subMeshCount
        {
            get { return m_submeshes.Count; }
            set
            {
                while (m_submeshes.Count > value) m_submeshes.RemoveAt(m_submeshes.Count - 1);
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
            }
        }

        public int[] GetTriangles(int submesh) { return (int[])m_submeshes[submesh].Clone(); }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(m_submeshes[submesh]);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= m_submeshes.Count) subMeshCount = submesh + 1;
            m_submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        }

        /// <summary>
        /// Always gives Triangles, because only triangle lists are kept; Unity returns the topology
        /// each submesh was set with.
        /// </summary>
        public MeshTopology GetTopology(int submesh) { return MeshTopology.Triangles; }

        public uint GetIndexCount(int submesh) { return (uint)m_submeshes[submesh].Length; }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_vertices);
        }

        public void SetVertices(List<Vector3> inVertices) { m_vertices = inVertices.ToArray(); }

        /// <summary>
        /// Any channel other than 1 reads the uv array, while Unity has eight separate channels.
        /// </summary>
        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(channel == 1 ? uv2 : uv);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 1) uv2 = uvs.ToArray();
            else uv = uvs.ToArray();
        }

        public void GetColors(List<Color> colors)
        {
            colors.Clear();
            colors.AddRange(this.colors);
        }

        public void GetColors(List<Color32> colors)
        {
            colors.Clear();
            colors.AddRange(colors32);
        }

        public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }

        public void MarkDynamic() { }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_submeshes = new List<int[]>();
            uv = new Vector2[0];
            uv2 = new Vector2[0];
            colors = new Color[0];
            normals = new Vector3[0];
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Does nothing here, so the normals stay as last set, while Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        /// <summary>
        /// In Unity, isVisible means that some camera renders the object; here it only checks that
        /// the renderer is enabled and active in the hierarchy.
        /// </summary>
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }

        /// <summary>
        /// A zero-size box at the transform's position, where Unity gives the world-space box
        /// around the drawn geometry.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                m_materials = value == null ? new Material[0] : new[] { value };
                m_ownsMaterial = false;
            }
        }

        private bool m_ownsMaterial;

        // The first read of material gives this renderer its own copy, as the engine does.
        public Material material
        {
            get
            {
                if (!m_ownsMaterial && m_materials.Length > 0 && m_materials[0] != null)
                {
                    m_materials[0] = new Material(m_materials[0]);
                    m_ownsMaterial = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_ownsMaterial = true;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        private MaterialPropertyBlock m_block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_block = properties; }
        /// <summary>
        /// dest is left as it was; Unity copies the renderer's stored properties into it.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) { }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        /// <summary>
        /// The same mesh object is given back, while Unity's mesh getter first replaces a shared
        /// mesh with this filter's own copy.
        /// </summary>
        public Mesh mesh { get; set; }
        public Mesh sharedMesh
        {
            get { return mesh; }
            set { mesh = value; }
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public int positionCount
        {
            get { return m_positions.Length; }
            set { System.Array.Resize(ref m_positions, value); }
        }

        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }

        public void SetPositions(Vector3[] positions) { m_positions = (Vector3[])positions.Clone(); }
    }

    // A trail renderer that draws nothing records no trail points.
    public sealed class TrailRenderer : Renderer
    {
        public int positionCount { get { return 0; } }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }

        public int GetPositions(Vector3[] positions) { return 0; }

        public void Clear() { }
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class AnimationCurve
    {
    }

    public sealed class Gradient
    {
    }

    public enum LineAlignment
    {
    }

    public enum LineTextureMode
    {
    }
}
