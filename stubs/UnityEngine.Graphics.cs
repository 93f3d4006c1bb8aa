// Stand-in for UnityEngine's assets and scene parts that draw, light, animate and collide: shaders,
// materials (every property exists), textures that keep their bytes and pixels, sprites, meshes,
// renderers, lights, particle systems whose modules write through to the system, the animator,
// colliders and raycasts against box colliders, and an Addressables catalogue that holds nothing.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        // Every shader is found; the stand-in draws nothing with it.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public Texture mainTexture;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => true;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4, BGRA32 = 14, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        byte[] raw = new byte[0];
        Color32[] pixels;
        public readonly TextureFormat format;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture => white ? white : white = Filled(new Texture2D(4, 4, TextureFormat.RGBA32, false), Color.white);
        static Texture2D Filled(Texture2D texture, Color color) { texture.SetPixels32(Enumerable.Repeat((Color32)color, 16).ToArray()); return texture; }

        /// <summary>
        /// Keeps bytes of any length, while Unity refuses data too short for the texture's size and
        /// format.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => raw = (byte[])data.Clone();
        public byte[] GetRawTextureData() => raw;
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Takes an array of any length, which Unity rejects when its length does not fit the
        /// texture's width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => pixels;
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture.name };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds;

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
            foreach (var vertex in vertices) bounds.Encapsulate(vertex);
        }
    }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial;
        /// <summary>
        /// Hands out the shared material itself, so edits reach every renderer that shares it;
        /// Unity's renderer makes an instance of its own on first read of this property.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        public int sortingOrder;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Cone }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    /// <summary>
    /// Keeps its settings and a particle count: Emit adds particles up to the maximum, stopping
    /// with clear removes them. Nothing is simulated.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // The modules are objects held by the system, so a module read into a local writes through.
        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public bool isPlaying;
        public int particleCount;

        public void Play() => isPlaying = true;
        public void Emit(int count) => particleCount = Math.Min(particleCount + count, main.maxParticles);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        public class MainModule
        {
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation;
            public MinMaxGradient startColor;
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float radius = 1f, radiusThickness = 1f;
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
    }

    /// <summary>Remembers the state last played; with no controller loaded, every layer is layer 0.</summary>
    public class Animator : Behaviour
    {
        public string playingState;
        public int GetLayerIndex(string layerName) => 0;
        public void Play(string stateName, int layer) => playingState = stateName;
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest hit among the box colliders on the masked layers, each taken as an axis-aligned
        /// box in world space.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var found = false;
            direction = direction.normalized;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>().Where(b => (layerMask & 1 << b.gameObject.layer) != 0))
            {
                Vector3 center = box.transform.TransformPoint(box.center), half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                // Starting near at zero makes a box that holds the origin a hit at distance zero,
                // whereas Unity's raycast does not detect a collider its origin is inside.
                float near = 0f, far = maxDistance;
                var normal = Vector3.zero;
                var hit = true;
                for (var axis = 0; axis < 3 && hit; axis++)
                {
                    float low = center[axis] - half[axis], high = center[axis] + half[axis];
                    if (Math.Abs(direction[axis]) < 1e-7f)
                    {
                        hit = origin[axis] >= low && origin[axis] <= high;
                        continue;
                    }
                    float enter = ((direction[axis] > 0f ? low : high) - origin[axis]) / direction[axis];
                    float exit = ((direction[axis] > 0f ? high : low) - origin[axis]) / direction[axis];
                    if (enter > near)
                    {
                        near = enter;
                        normal = axis == 0 ? new Vector3(-Math.Sign(direction.x), 0f, 0f) : axis == 1 ? new Vector3(0f, -Math.Sign(direction.y), 0f) : new Vector3(0f, 0f, -Math.Sign(direction.z));
                    }
                    far = Math.Min(far, exit);
                    hit = near <= far;
                }
                if (hit && (!found || near < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = origin + direction * near, normal = normal, distance = near, collider = box };
                }
            }
            return found;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { Zero, One }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>The catalogue holds none of the game's assets, so every load comes back empty.</summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => default;
    }

    public struct AsyncOperationHandle<T>
    {
        public T Result;
        public T WaitForCompletion() => Result;
    }
}
