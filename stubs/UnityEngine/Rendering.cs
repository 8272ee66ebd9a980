// Stand-in for Unity's meshes, materials, shaders, textures and renderers: they keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Color[] _colors = Array.Empty<Color>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Vector2[] _uv2 = Array.Empty<Vector2>();
        private List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };

        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;

        public bool isReadable { get; private set; } = true;

        public Vector3[] vertices
        {
            get => Readable(_vertices);
            set => _vertices = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => Readable(_normals);
            set => _normals = (Vector3[])value.Clone();
        }

        public Vector4[] tangents => Readable(_tangents);

        public Color[] colors => Readable(_colors);

        public Vector2[] uv
        {
            get => Readable(_uv);
            set => _uv = (Vector2[])value.Clone();
        }

        public Vector2[] uv2 => Readable(_uv2);

        public int[] triangles
        {
            get => GetTriangles(0);
            // Unity rejects triangle indices that point past the vertex count; neither this setter
            // nor SetTriangles checks them.
            set
            {
                _subMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(Array.Empty<int>());
                }

                _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        public int vertexCount => _vertices.Length;

        private T[] Readable<T>(T[] values)
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false)");
            }

            return (T[])values.Clone();
        }

        public int[] GetTriangles(int submesh) => Readable(_subMeshes[submesh]);

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _colors = Array.Empty<Color>();
            _uv = Array.Empty<Vector2>();
            _uv2 = Array.Empty<Vector2>();
            _subMeshes = new List<int[]> { Array.Empty<int>() };
        }

        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> values) => _vertices = values.ToArray();
        public void SetNormals(List<Vector3> values) => _normals = values.ToArray();
        public void SetTangents(List<Vector4> values) => _tangents = values.ToArray();
        public void SetColors(List<Color> values) => _colors = values.ToArray();

        /// <summary>
        /// Unity keeps a separate array per channel, so channel 1 is uv2 and higher channels are
        /// further UV sets; here every channel but 0 overwrites uv2.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values)
        {
            if (channel == 0)
            {
                _uv = values.ToArray();
            }
            else
            {
                _uv2 = values.ToArray();
            }
        }

        public void SetTriangles(int[] values, int submesh, bool calculateBounds = true)
        {
            _subMeshes[submesh] = (int[])values.Clone();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }

            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>With markNoLongerReadable the vertex data can no longer be read back.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // In Unity a mesh that has given up its CPU data stays unreadable; here a later call
            // with false makes it readable again.
            isReadable = !markNoLongerReadable;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        /// <summary>The colour and float properties a material of this shader has, with their starting values.</summary>
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> Floats = new Dictionary<string, float>();

        /// <summary>A shader the game ships with; Find returns null for any other name.</summary>
        public static Shader Create(string name, string[] colors, string[] floats)
        {
            var shader = new Shader { name = name };
            foreach (string color in colors)
            {
                shader.Colors[color] = Color.white;
            }

            foreach (string property in floats)
            {
                shader.Floats[property] = 0f;
            }

            Shaders[name] = shader;
            return shader;
        }

        public static Shader Find(string name) => Shaders.TryGetValue(name, out Shader shader) ? shader : null;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }

            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors;
        private readonly Dictionary<string, float> _floats;

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            _colors = new Dictionary<string, Color>(shader.Colors);
            _floats = new Dictionary<string, float>(shader.Floats);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string property) => _colors.ContainsKey(property) || _floats.ContainsKey(property);

        public Color GetColor(string property) => _colors.TryGetValue(property, out Color value) ? value : default;

        public void SetColor(string property, Color value)
        {
            if (_colors.ContainsKey(property))
            {
                _colors[property] = value;
            }
        }

        public float GetFloat(string property) => _floats.TryGetValue(property, out float value) ? value : 0f;

        public void SetFloat(string property, float value)
        {
            if (_floats.ContainsKey(property))
            {
                _floats[property] = value;
            }
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    /// <summary>Keeps its pixels, so what was drawn into it can be read back.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>
        /// Unity requires at least width * height colours. This stub takes an array of any length,
        /// so GetPixels32 can return a different count than the texture's size.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public class Renderer : Component
    {
        [SerializeField]
        private Material[] _materials = Array.Empty<Material>();
        private bool _instanced;

        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        /// <summary>The block set last, as the renderer would draw with it.</summary>
        public MaterialPropertyBlock PropertyBlock;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = (Material[])value.Clone();
                _instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    for (int i = 0; i < _materials.Length; i++)
                    {
                        _materials[i] = _materials[i] != null ? new Material(_materials[i]) { name = _materials[i].name + " (Instance)" } : null;
                    }

                    _instanced = true;
                }

                return (Material[])_materials.Clone();
            }
        }

        public Material material => materials.Length > 0 ? materials[0] : null;

        /// <summary>
        /// Unity copies the block's values when it is set, so later changes need another
        /// SetPropertyBlock call. Here the block itself is kept, so later changes show at once.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) => PropertyBlock = block;
    }

    public sealed class MaterialPropertyBlock
    {
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();

        public void SetColor(int nameID, Color value) => Colors[nameID] = value;
        public void SetFloat(int nameID, float value) => Floats[nameID] = value;
        public void Clear()
        {
            Colors.Clear();
            Floats.Clear();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
    }

    public sealed class Light : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume = 1f;
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;

        public void Play(bool withChildren) => isPlaying = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public static class SystemInfo
    {
        /// <summary>Null on a dedicated server, which has no graphics device; the host sets which it is.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.UI
{
    public sealed class RawImage : MonoBehaviour
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    /// <summary>
    /// Unlike Unity's RectMask2D, this one clips nothing.
    /// </summary>
    public sealed class RectMask2D : MonoBehaviour
    {
    }
}
