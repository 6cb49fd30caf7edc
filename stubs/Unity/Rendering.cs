// Stand-in for UnityEngine's rendering types (not available here): materials, textures, meshes, renderers and cameras as plain holders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum CursorLockMode { None, Locked, Confined }

    public struct LayerMask
    {
        private int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int m) => new LayerMask { mask = m };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); o.name = ""; return o; }
    }

    public static class Resources
    {
        /// <summary>The assets the game packs as resources, by path (the game's content fills it).</summary>
        internal static readonly Dictionary<string, Object> Packed = new Dictionary<string, Object>();

        /// <summary>The asset packed under the path as T; null when there is none.</summary>
        public static T Load<T>(string path) where T : Object => path != null && Packed.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed at 1920 by 1080 and writable here, where Unity's Screen.width and
        /// Screen.height are read-only and report the actual window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        internal readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        /// <summary>One shader per name; it declares the properties that its materials were given.</summary>
        public static Shader Find(string name)
        {
            // Any name that is not null or empty gets a shader, made on first request, where Unity
            // returns null for a shader it cannot find.
            if (string.IsNullOrEmpty(name)) return null;
            if (!Shaders.TryGetValue(name, out var shader)) Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        /// <summary>A number for the property name; the name can be had back from it.</summary>
        public static int PropertyToID(string name)
        {
            int id = name.GetHashCode();
            Names[id] = name;
            return id;
        }

        internal static string NameOf(int id) => Names.TryGetValue(id, out var name) ? name : "#" + id;
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].name);
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;

        /// <summary>
        /// A shader's property list grows here as materials set values on it; in Unity the list
        /// comes from the shader's source and does not change.
        /// </summary>
        internal void Declare(string name, ShaderPropertyType type)
        {
            if (!properties.Exists(p => p.name == name)) properties.Add((name, type));
        }
    }

    /// <summary>A material keeps the values set on it by name; a property exists once it is set on the material or its shader declares it.</summary>
    public class Material : Object
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.properties.Any(p => p.name == name));

        private T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        private static string NameOf(int id) => Shader.NameOf(id);

        private void Set(string name, object value, ShaderPropertyType type) { values[name] = value; shader?.Declare(name, type); }

        public void SetColor(string name, Color value) => Set(name, value, ShaderPropertyType.Color);
        public void SetColor(int id, Color value) => SetColor(NameOf(id), value);
        public Color GetColor(string name) => Get(name, Color.clear);
        public Color GetColor(int id) => GetColor(NameOf(id));
        public void SetFloat(string name, float value) => Set(name, value, ShaderPropertyType.Float);
        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        public void SetVector(string name, Vector4 value) => Set(name, value, ShaderPropertyType.Vector);
        public void SetTexture(string name, Texture value) => Set(name, value, ShaderPropertyType.Texture);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);

        public string[] GetTexturePropertyNames() =>
            values.Where(p => p.Value is Texture).Select(p => p.Key)
                .Concat(shader?.properties.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name) ?? Enumerable.Empty<string>())
                .Distinct().ToArray();

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;

        internal Color32[] pixels = new Color32[0];

        internal Color32 Sample(float u, float v)
        {
            if (pixels.Length == 0 || width == 0 || height == 0) return new Color32(0, 0, 0, 0);
            int x = Mathf.Clamp((int)(u * width), 0, width - 1), y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return pixels[y * width + x];
        }
    }

    /// <summary>A texture with real pixels (RGBA32), written and read by the Set/GetPixel calls.</summary>
    public class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The format, mipChain and linear arguments are ignored: every texture holds one 32-bit
        /// RGBA pixel per texel and has no mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = Enumerable.Repeat(new Color32(205, 205, 205, 255), width * height).ToArray();
        }

        private bool readable = true;
        public override bool isReadable => readable;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Unity throws when reading a texture made unreadable by Apply; here reading works
        /// whatever isReadable says.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Nothing is uploaded: pixel writes are visible at once, without the Apply that Unity
        /// needs before the texture shows them.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }

        /// <summary>Copies pixels of the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    var c = from != null && sx < from.width && sy < from.height && from.pixels.Length > 0 ? from.pixels[sy * from.width + sx] : new Color32(0, 0, 0, 255);
                    SetPixel(destX + x, destY + y, c);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Every call makes a new texture and ReleaseTemporary frees nothing, while Unity reuses
        /// pooled textures of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination, scaled by nearest sampling; a material's shader is not run.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination does nothing here; Unity then draws to the screen.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// pixelsPerUnit is ignored and not kept; the pivot is turned from a fraction of the rect
        /// into pixels, as Sprite.pivot is in Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
    }

    /// <summary>Vertices, triangles and UVs as set; bounds from the vertices when recalculated.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] verticesValue = new Vector3[0];
        private List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor>();

        public Vector3[] vertices { get => (Vector3[])verticesValue.Clone(); set { verticesValue = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])trianglesValue.Clone(); set { trianglesValue = (int[])value.Clone(); subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor { bounds = bounds } }; } }
        private int[] trianglesValue = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
        public int vertexCount => verticesValue.Length;
        /// <summary>
        /// Setting a smaller count keeps the existing submeshes here, where Unity drops the ones
        /// past the new count.
        /// </summary>
        public int subMeshCount { get => Math.Max(1, subMeshes.Count); set { while (subMeshes.Count < value) subMeshes.Add(new SubMeshDescriptor { bounds = bounds }); } }

        public SubMeshDescriptor GetSubMesh(int index) => index < subMeshes.Count ? subMeshes[index] : new SubMeshDescriptor { bounds = bounds };
        /// <summary>
        /// Only channel 0 holds UVs here; any other channel gives an empty list.
        /// </summary>
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (channel == 0) uvs.AddRange(uv); }

        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verticesValue[0], Vector3.zero);
            foreach (var v in verticesValue) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Every normal is set to Vector3.back whatever the triangles, where Unity computes normals
        /// from the triangles.
        /// </summary>
        public void RecalculateNormals() => normals = Enumerable.Repeat(Vector3.back, verticesValue.Length).ToArray();
    }

    public class MeshFilter : Component
    {
        private Mesh meshInstance;
        public Mesh sharedMesh { get; set; }

        /// <summary>The filter's own copy of the shared mesh, made on first read.</summary>
        public Mesh mesh
        {
            get
            {
                if (meshInstance == null && sharedMesh != null) sharedMesh = meshInstance = Instantiate(sharedMesh);
                return meshInstance ?? sharedMesh;
            }
            set => sharedMesh = meshInstance = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }

        /// <summary>The renderer's own copies of its materials, made on first read (as Unity does).</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced) { shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); instanced = true; }
                return (Material[])shared.Clone();
            }
            set { sharedMaterials = value; instanced = true; }
        }

        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set => materials = new[] { value }; }

        public virtual Bounds localBounds { get => localBoundsValue ?? MeshBounds(); set => localBoundsValue = value; }
        private Bounds? localBoundsValue;

        /// <summary>The world box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var t = transform;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        internal virtual Bounds MeshBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds MeshBounds() => sharedMesh?.bounds ?? new Bounds();
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// No trail points are kept, so Clear has nothing to remove and no trail is ever drawn.
        /// </summary>
        public void Clear() { }
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    /// <summary>A camera that projects with a real perspective (vertical field of view) onto the screen or its target texture.</summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity picks only an enabled camera tagged MainCamera and lists only enabled cameras in
        /// allCameras; here disabled cameras count too.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>Screen pixels (origin bottom left) and, in z, the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depthAbs = Mathf.Abs(local.z) < 1E-6f ? 1E-6f : local.z;
            float ndcX = local.x / (depthAbs * tan * aspect), ndcY = local.y / (depthAbs * tan);
            return new Vector3((ndcX + 1f) * 0.5f * pixelWidth, (ndcY + 1f) * 0.5f * pixelHeight, local.z);
        }

        /// <summary>
        /// Render draws nothing, so a target texture keeps its pixels, unlike Unity, which renders
        /// the camera's view into it.
        /// </summary>
        public void Render() { }
    }
}
