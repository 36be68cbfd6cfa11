// Stand-in for Unity's rendering side (renderers, meshes, shaders, materials, textures, PNG files, cameras,
// lights, reflection probes, render and quality settings, particle systems, spherical harmonics, the
// post-processing stack) and UnityEngine.Events. Nothing is drawn: these objects hold what is set on them,
// with real math where src/ reads a result (bounds, viewport points, spherical harmonics, PNG bytes).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 }
    public enum RenderTextureFormat { ARGB32, ARGBHalf }
    public enum RenderingPath { Forward, DeferredShading }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum CameraClearFlags { Skybox }
    public enum CameraType { Game = 1 }
    public enum LightType { Directional, Point }
    public enum LightRenderMode { Auto, ForcePixel }
    public enum LightShadows { None, Soft }
    public enum FogMode { ExponentialSquared, Linear }
    public enum ShadowResolution { Medium, High }
    public enum ShadowQuality { All }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemShapeType { Box, Cone }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum LineTextureMode { Stretch }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        /// <summary>
        /// Always false in this stub; in Unity it is true while any camera renders the object.
        /// </summary>
        public bool isVisible => false; // nothing is drawn
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        internal Dictionary<int, Color> propertyBlock = new Dictionary<int, Color>();
        public void SetPropertyBlock(MaterialPropertyBlock block) { propertyBlock = new Dictionary<int, Color>(block.colors); }
        internal virtual Mesh boundsMesh { get { var filter = GetComponent<MeshFilter>(); return filter ? filter.sharedMesh : null; } }
        // World-space box around the 8 corners of the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                var mesh = boundsMesh;
                // A renderer with no MeshFilter mesh, such as a LineRenderer or
                // ParticleSystemRenderer, gets a zero-size box at its position here; in Unity its
                // bounds enclose what it draws.
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = mesh.bounds.center, e = mesh.bounds.extents;
                var result = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return result;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh boundsMesh => sharedMesh;
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale, cameraVelocityScale, maxParticleSize = .5f, sortingFudge;
    }
    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true, loop;
        public int numCapVertices, numCornerVertices;
        public float widthMultiplier = 1f;
        public LineTextureMode textureMode;
        internal Vector3[] positions = new Vector3[2];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
        public void SetPositions(Vector3[] points) { Array.Copy(points, positions, Math.Min(points.Length, positions.Length)); }
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        /// <summary>
        /// Here, assigning vertices or triangles leaves this unchanged, and only RecalculateBounds
        /// or a direct assignment changes it; Unity recalculates the bounds when triangles are
        /// assigned.
        /// </summary>
        public Bounds bounds;
        public Mesh() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>
        /// Empty here, so no tangents are produced; Unity computes them from the mesh's normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        Shader() { } // asset bundles make blank shaders through Activator.CreateInstance(type, true)
        /// <summary>
        /// Fixed at true here; Unity reports whether the shader can run on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        static readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        static readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        public static void SetGlobalFloat(string name, float value) { floats[name] = value; }
        /// <summary>
        /// Nothing in this stub fills the texture and vector tables, so GetGlobalTexture gives null
        /// and GetGlobalVector gives zero for every name; Unity returns what was set globally.
        /// </summary>
        public static Texture GetGlobalTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public static Vector4 GetGlobalVector(string name) => vectors.TryGetValue(name, out var v) ? v : default;
    }

    public class Material : Object
    {
        public Shader shader;
        /// <summary>
        /// Fixed at one here; in Unity the count comes from the passes of the material's shader.
        /// </summary>
        public int passCount => 1;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Color color { get => properties.TryGetValue("_Color", out var c) ? (Color)c : Color.white; set => properties["_Color"] = value; }
        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => properties["_MainTex"] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetVector(string name, Vector4 value) { properties[name] = value; }
        public void SetVectorArray(string name, Vector4[] values) { properties[name] = (Vector4[])values.Clone(); }
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        /// <summary>
        /// True here for _Color and for any name already set on this material; Unity instead asks
        /// whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || properties.ContainsKey(name);
    }
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) { colors[id] = value; }
    }

    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture
    {
        Texture2D() { } // asset bundles make blank textures through Activator.CreateInstance(type, true)
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void ReadPixels(Rect source, int destX, int destY) { } // there is no renderer
        public void Apply() { }
    }
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public TextureDimension dimension = TextureDimension.Tex2D;
        public bool useMipMap, autoGenerateMips = true;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        /// <summary>
        /// Returns true without allocating anything; Unity creates the texture on the graphics
        /// device.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class ImageConversion
    {
        // Takes the size from a PNG's IHDR; the pixels are not kept (nothing is drawn).
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (data != null && data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' && data[12] == 'I' && data[13] == 'H' && data[14] == 'D' && data[15] == 'R')
            { texture.width = BigEndian(data, 16); texture.height = BigEndian(data, 20); }
            // Returns true even when the bytes are not a PNG, and then the size stays as it was;
            // Unity returns false when the data cannot be decoded.
            return true;
        }
        static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        // A valid black 8-bit RGB PNG of the texture's size.
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            var row = new byte[1 + texture.width * 3]; // filter byte 0, then black pixels
            uint a = 1, b = 0;
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                for (int y = 0; y < texture.height; y++)
                {
                    deflate.Write(row, 0, row.Length);
                    foreach (var v in row) { a = (a + v) % 65521; b = (b + a) % 65521; }
                }
            Put(zlib, b << 16 | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            Put(header, (uint)texture.width); Put(header, (uint)texture.height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5); // depth 8, RGB, deflate, no filter, no interlace
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Put(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var v in body) { crc ^= v; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            Put(s, (uint)data.Length); s.Write(body, 0, body.Length); Put(s, ~crc);
        }
    }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
        public RenderingPath renderingPath;
        /// <summary>
        /// Always mirrors renderingPath here; in Unity it can differ when the hardware cannot use
        /// the requested path.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath;
        public DepthTextureMode depthTextureMode;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public bool allowHDR = true;
        public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;
        public int cullingMask = -1;
        public CameraType cameraType = CameraType.Game;
        public void CopyFrom(Camera other)
        {
            renderingPath = other.renderingPath; depthTextureMode = other.depthTextureMode; clearFlags = other.clearFlags;
            allowHDR = other.allowHDR; fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            targetTexture = other.targetTexture; cullingMask = other.cullingMask; cameraType = other.cameraType;
        }
        /// <summary>
        /// Render does nothing here, and RenderToCubemap reports success without filling the
        /// cubemap; in Unity both draw the scene.
        /// </summary>
        public void Render() { }
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask) => true;
        // Perspective projection: (0,0) bottom left, (1,1) top right, z = depth along the view axis in world units.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // Without a target texture the aspect is fixed at 16:9 here; in Unity it follows the
            // camera's aspect, which comes from the screen unless set.
            float aspect = targetTexture && targetTexture.height > 0 ? targetTexture.width / (float)targetTexture.height : 16f / 9f;
            float tanHalf = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(.5f + .5f * local.x / (local.z * tanHalf * aspect), .5f + .5f * local.y / (local.z * tanHalf), local.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, shadowStrength = 1f, shadowBias = .05f, shadowNormalBias = .4f;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public class ReflectionProbe : Behaviour
    {
        public Vector3 size = new Vector3(10, 10, 10);
        public ReflectionProbeMode mode;
        public int resolution = 128, cullingMask = -1;
        public bool hdr = true;
        public float intensity = 1f, farClipPlane = 1000f;
        public Texture customBakedTexture;
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static AmbientMode ambientMode;
        public static Color ambientSkyColor, ambientEquatorColor, ambientGroundColor, ambientLight;
        public static float ambientIntensity = 1f;
        public static SphericalHarmonicsL2 ambientProbe;
        public static bool fog;
        public static FogMode fogMode;
        public static float fogStartDistance = 0f, fogEndDistance = 300f;
        public static Color fogColor;
        public static Light sun;
    }

    public static class QualitySettings
    {
        public static float shadowDistance = 150f;
        public static int shadowCascades = 2, pixelLightCount = 4;
        public static ShadowResolution shadowResolution = ShadowResolution.Medium;
        public static ShadowQuality shadows = ShadowQuality.All;
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    // The modules are classes owned by their system, so `var main = ps.main; main.duration = 7f;` changes the system.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }
        public class MainModule
        {
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
        }
        public class EmissionModule { public MinMaxCurve rateOverTime = 10f; }
        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
            public float radius = 1f, angle = 25f;
        }
        public class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public class NoiseModule { public bool enabled; public MinMaxCurve strength = 1f, scrollSpeed; public float frequency = .5f; public int octaveCount = 1; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public bool useAutoRandomSeed = true;
        public uint randomSeed;
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        /// <summary>
        /// Changes only through Stop and Simulate here, since nothing advances it per frame; in
        /// Unity it grows every frame while the system plays.
        /// </summary>
        public float time { get; private set; }

        public void Play() { isPlaying = true; isPaused = false; }
        public void Pause() { isPlaying = false; isPaused = true; }
        /// <summary>
        /// Ignores withChildren and stopBehavior here; in Unity, withChildren also stops the child
        /// systems, and StopEmittingAndClear removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = isPaused = false; time = 0f; }
        // Fast-forwards by t seconds (from the start when restart), then leaves the system paused.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { time = (restart ? 0f : time) + t; isPlaying = false; isPaused = true; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox, Trilight }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum IndexFormat { UInt16, UInt32 }
    public enum TextureDimension { Tex2D, Cube }
    public enum GraphicsDeviceType { Null, OpenGLCore }
    public enum LightProbeUsage { BlendProbes }

    // Order-2 spherical harmonics, 9 coefficients per colour channel. The coefficients are projections of the
    // incoming light onto the orthonormal real SH basis Y0..Y8, so sum_i c_i * Y_i(n) rebuilds the light.
    // Copy-on-write storage keeps value semantics for the struct.
    public struct SphericalHarmonicsL2
    {
        float[] c;
        public float this[int channel, int coefficient]
        {
            get => c == null ? 0f : c[channel * 9 + coefficient];
            set { Write(); c[channel * 9 + coefficient] = value; }
        }
        void Write() { c = c == null ? new float[27] : (float[])c.Clone(); }

        // A constant radiance L over the sphere projects only onto Y0 = 1/(2 sqrt(pi)): c0 = L * 4pi * Y0 = L * 2 sqrt(pi).
        public void AddAmbientLight(Color color)
        {
            Write();
            float k = (float)(2.0 * Math.Sqrt(Math.PI));
            c[0] += color.r * k; c[9] += color.g * k; c[18] += color.b * k;
        }

        // A directional light is a delta in direction d: its projection is c_i = colour * intensity * Y_i(d), with
        // Y0 = 1/2 sqrt(1/pi); Y1..Y3 = sqrt(3/(4pi)) * (y, z, x); Y4 = 1/2 sqrt(15/pi) xy; Y5 = 1/2 sqrt(15/pi) yz;
        // Y6 = 1/4 sqrt(5/pi) (3z^2 - 1); Y7 = 1/2 sqrt(15/pi) xz; Y8 = 1/4 sqrt(15/pi) (x^2 - y^2).
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            var d = direction.normalized;
            float x = d.x, y = d.y, z = d.z;
            double pi = Math.PI, l1 = Math.Sqrt(3 / (4 * pi)), l2 = .5 * Math.Sqrt(15 / pi);
            var basis = new[] {
                .5 * Math.Sqrt(1 / pi), l1 * y, l1 * z, l1 * x, l2 * x * y, l2 * y * z,
                .25 * Math.Sqrt(5 / pi) * (3 * z * z - 1), l2 * x * z, .25 * Math.Sqrt(15 / pi) * (x * x - y * y) };
            Write();
            for (int i = 0; i < 9; i++)
            {
                c[i] += (float)(color.r * intensity * basis[i]);
                c[9 + i] += (float)(color.g * intensity * basis[i]);
                c[18 + i] += (float)(color.b * intensity * basis[i]);
            }
        }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public enum Tonemapper { None, ACES }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance }
    public enum AmbientOcclusionQuality { Ultra }

    public class PostProcessResources : ScriptableObject { }
    public class SubpixelMorphologicalAntialiasing
    {
        public enum Quality { High }
        public Quality quality = Quality.High;
    }
    public class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, SubpixelMorphologicalAntialiasing }
        public Antialiasing antialiasingMode;
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        public void Init(PostProcessResources resources) { }
        public void OnGlobalVolumesDirty() { }
        public void OnVolumeSettingsChanged() { }
    }
    public class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public PostProcessProfile sharedProfile;
    }
    public class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    public abstract class ParameterOverride { public bool overrideState; }
    public class ParameterOverride<T> : ParameterOverride { public T value; }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public ParameterOverride<bool> enabled = P(true);
        protected static ParameterOverride<T> P<T>(T value) => new ParameterOverride<T> { value = value };
        public void SetAllOverridesTo(bool state, bool excludeEnabled = true)
        {
            foreach (var field in GetType().GetFields())
                if (field.GetValue(this) is ParameterOverride parameter && !(excludeEnabled && parameter == enabled))
                    parameter.overrideState = state;
        }
    }
    public class ColorGrading : PostProcessEffectSettings
    {
        public ParameterOverride<Tonemapper> tonemapper = P(Tonemapper.None);
        public ParameterOverride<float> postExposure = P(0f), contrast = P(0f), saturation = P(0f);
    }
    public class Bloom : PostProcessEffectSettings
    {
        public ParameterOverride<float> intensity = P(0f), threshold = P(1f), softKnee = P(.5f), diffusion = P(7f), clamp = P(65472f);
    }
    public class AmbientOcclusion : PostProcessEffectSettings
    {
        public ParameterOverride<AmbientOcclusionMode> mode = P(AmbientOcclusionMode.ScalableAmbientObscurance);
        public ParameterOverride<AmbientOcclusionQuality> quality = P(AmbientOcclusionQuality.Ultra);
        public ParameterOverride<float> intensity = P(0f), radius = P(.25f);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
    }
}
