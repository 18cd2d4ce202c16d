/*
 * Stand-in for the Unity engine (UnityEngine): renderers, meshes, materials, textures, lights,
 * cameras, colliders and physics. There is no graphics device and no physics scene: state is kept
 * and computed, nothing is drawn or simulated, images are neither decoded nor encoded, and every
 * physics cast misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Point }
    public enum LightShadows { None }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    [Flags] public enum CollisionFlags { None = 0, Below = 4 }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private Material[] _materials = Array.Empty<Material>();

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1]; m[0] = value; _materials = m; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public Bounds bounds
        {
            get { var f = GetComponent<MeshFilter>(); return World(transform, f && f.sharedMesh ? f.sharedMesh.bounds : default); }
        }

        // World-space box around a local box under transform t.
        internal static Bounds World(Transform t, Bounds local)
        {
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private readonly Dictionary<int, Vector2[]> _uvs = new Dictionary<int, Vector2[]>();
        private readonly List<int[]> _triangles = new List<int[]> { Array.Empty<int>() };
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(Array.Empty<int>());
                if (value >= 0 && value < _triangles.Count) _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetTriangles(int[] tris, int submesh)
        {
            // An index past the last submesh grows subMeshCount to fit, and the triangle indices
            // are not checked against vertexCount. Unity reports an out-of-range submesh or vertex
            // index instead of accepting it.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _triangles[submesh] = (int[])tris.Clone();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals() { } // nothing is lit, so no normals are kept
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static Dictionary<string, Shader> _known;
        internal readonly Dictionary<int, object> defaults = new Dictionary<int, object>();

        private Shader(string name, params (string, object)[] props)
        {
            this.name = name;
            foreach (var (p, v) in props) defaults[PropertyToID(p)] = v;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            _known ??= new Dictionary<string, Shader>
            {
                ["Standard"] = new Shader("Standard", ("_Color", Color.white), ("_MainTex", null), ("_Metallic", 0f),
                    ("_Glossiness", 0.5f), ("_EmissionColor", Color.black)),
                ["Diffuse"] = new Shader("Diffuse", ("_Color", Color.white), ("_MainTex", null)),
                ["Semibot Body"] = new Shader("Semibot Body", ("_AlbedoColor", Color.white), ("_Color", Color.white), ("_EmissionColor", Color.black),
                    ("_FresnelColor", Color.black), ("_Glossiness", 0.5f)),
            };
            // Only these three shaders exist, each with a fixed set of property defaults. Any
            // other name gives null here, as Unity gives for a shader it cannot find, even where a
            // real project would have that shader.
            return name != null && _known.TryGetValue(name, out var s) ? s : null;
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader) foreach (var kv in shader.defaults) _props[kv.Key] = kv.Value;
        }
        public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public bool HasProperty(int id) => shader && shader.defaults.ContainsKey(id);
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int id, float v) => _props[id] = v;
        public float GetFloat(int id) => _props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public void SetColor(int id, Color c) => _props[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => _props.TryGetValue(id, out var v) && v is Color c ? c : default;
        public void SetTexture(int id, Texture t) => _props[id] = t;
        public Texture GetTexture(int id) => _props.TryGetValue(id, out var v) ? v as Texture : null;

        public void EnableKeyword(string k) => _keywords.Add(k);

        public void CopyPropertiesFromMaterial(Material m)
        {
            _props.Clear(); foreach (var kv in m._props) _props[kv.Key] = kv.Value;
            _keywords.Clear(); _keywords.UnionWith(m._keywords);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] pixels;
        public TextureFormat format;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.format = format; Reinitialize(width, height); }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void Apply() { } // pixels live in memory only; there is no device to upload to
    }

    public sealed class RenderTexture : Texture { }

    // No graphics device: images are neither decoded nor encoded.
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => throw new NotSupportedException("The stand-in has no graphics device to encode a PNG.");
        /// <summary>
        /// This always returns false and leaves tex unchanged: its size, format and pixels stay as
        /// they were. Unity decodes PNG or JPG data into the texture and resizes it to the image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, depth;
        public Rect rect = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture;

        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; depth = other.depth; rect = other.rect; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) root = c; }
                return root;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Renderer.World(transform, new Bounds(center, size));
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get { var s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); return new Bounds(transform.TransformPoint(center), Vector3.one * 2 * r); }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public override Bounds bounds => sharedMesh ? Renderer.World(transform, sharedMesh.bounds) : base.bounds;
    }

    // Moves freely; the ground is the plane y = 0.
    public sealed class CharacterController : Collider
    {
        public float height = 2f, radius = 0.5f, stepOffset = 0.3f;
        public Vector3 center;
        public bool detectCollisions = true;
        [SerializeField] private bool _grounded;
        public bool isGrounded => _grounded;
        public override Bounds bounds => Renderer.World(transform, new Bounds(center, new Vector3(radius * 2, Mathf.Max(height, radius * 2), radius * 2)));

        /// <summary>
        /// Only the plane y = 0 stops motion, so stepOffset, radius, height and every other
        /// collider are ignored, and any move ending at or below that plane is clamped to it.
        /// Unity's controller slides along whatever colliders it touches.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 p = transform.position + motion;
            _grounded = p.y <= 0f;
            if (_grounded) p.y = 0f;
            transform.position = p;
            return _grounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    // Keeps velocities; forces change them. Torque uses mass in place of an inertia tensor.
    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 linearVelocity, angularVelocity;
        /// <summary>
        /// Velocity changes at once, inside the call, and a kinematic body ignores the force. Unity
        /// queues added forces and applies them in the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += Change(force, mode); }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Change(torque, mode); }
        private Vector3 Change(Vector3 f, ForceMode mode) => mode switch
        {
            ForceMode.Impulse => f / mass,
            ForceMode.VelocityChange => f,
            ForceMode.Acceleration => f * Time.fixedDeltaTime,
            _ => f * Time.fixedDeltaTime / mass,
        };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    // The stand-in world has no physics scene, so there are no colliders to hit: every cast misses.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        { hitInfo = default; return false; }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Array.Empty<RaycastHit>();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers) => false;
    }
}
