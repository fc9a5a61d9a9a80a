// Stand-in for Unity: cameras, lights, renderers, materials, meshes, textures and render settings (plain state, nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Nothing reaches a GPU: draw, blit, render and pixel-write calls do nothing, and most types
    /// just keep what they are given.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }
    public enum LightShadows { None }
    public enum LightType { Point, Directional }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum SpriteMeshType { FullRect }
    public enum PrimitiveType { Cylinder, Cube, Quad }
    public enum Space { Self }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        /// <summary>
        /// Returns the first enabled Camera, without the MainCamera tag check Unity makes.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>())
                    if (camera.enabled) return camera;
                return null;
            }
        }

        /// <summary>
        /// The ray starts at the camera position rather than on the near clip plane as in Unity.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float w = h * PixelWidth / pixelHeight;
            return new Ray(transform.position, transform.rotation * new Vector3((pos.x * 2f - 1f) * w, (pos.y * 2f - 1f) * h, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            float w = h * PixelWidth / pixelHeight;
            return new Vector3((local.x / w + 1f) * 0.5f * PixelWidth, (local.y / h + 1f) * 0.5f * pixelHeight, local.z);
        }

        public void Render() { }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public LightType type { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public static class RenderSettings
    {
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color fogColor { get; set; }
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float fogStartDistance { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int layer { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    }

    public static class GeometryUtility
    {
        /// <summary>
        /// Every box passes, and CalculateFrustumPlanes leaves the array as it was, where Unity
        /// fills it.
        /// </summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => true;
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public static class Resources
    {
        /// <summary>
        /// The path is ignored and each call builds a new object, where Unity returns the named
        /// built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Activator.CreateInstance(typeof(T));
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>
        /// Any name gives a new shader, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) { }
        public static void SetGlobalVector(int nameID, Vector4 value) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
            _floats = new Dictionary<int, float>(source._floats);
        }

        public Shader shader { get; set; }
        public Color GetColor(string name) => _colors.TryGetValue(Shader.PropertyToID(name), out Color c) ? c : default;
        /// <summary>
        /// True only after SetColor or SetFloat with this name, where Unity asks the shader.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(Shader.PropertyToID(name)) || _floats.ContainsKey(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => _colors[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => _floats[Shader.PropertyToID(name)] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        public void Clear() => _colors.Clear();
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int subMeshCount { get; set; } = 1;
        public int[] triangles { get; set; } = Array.Empty<int>();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, Dictionary<int, Color>> _blocks = new Dictionary<int, Dictionary<int, Color>>();

        /// <summary>
        /// A zero-size box at the transform's position, not the world bounds of the drawn mesh as
        /// in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out var colors))
                foreach (var pair in colors) properties._colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        // A null block clears the renderer's (or that slot's) block, as in Unity.
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _blocks.Remove(materialIndex);
            else _blocks[materialIndex] = new Dictionary<int, Color>(properties._colors);
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public AnimationCurve widthCurve { get; set; }
        public Color endColor { get; set; } = Color.white;
        public Color startColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public float endWidth { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public AnimationCurve widthCurve { get; set; }
        public Color endColor { get; set; } = Color.white;
        public Color startColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        /// <summary>
        /// Always empty, whatever LODs Unity would hold for the group.
        /// </summary>
        public LOD[] GetLODs() => Array.Empty<LOD>();
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int height { get; set; }
        public int width { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture => s_white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels32(Color32[] colors) { }
    }

    public class RenderTexture : Texture
    {
        private bool _created = true;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// True from construction until Release, where Unity reports false until the texture is
        /// created.
        /// </summary>
        public bool IsCreated() => _created;
        public void Release() => _created = false;
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => new Sprite();
    }
}
