// Stand-in for Unity's rendering, settings and physics surface (Camera, Light, Renderer, Mesh,
// textures, QualitySettings, SystemInfo, Time, Physics, LayerMask…). No renderer is rebuilt: a
// camera's render counts what it sees in the stand-in's scene and, into a target texture, marks
// each visible renderer and light.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// Unlike Unity, where this is wall-clock time since startup, it moves only when Advance
        /// runs, so it stays fixed within a frame.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    public static class Application
    {
        public static string unityVersion => "2022.3 (stand-in)";
        public static bool isBatchMode { get; set; }
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable here, with fixed defaults, while Unity's Screen.width and
        /// Screen.height are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 320;
        public static int height { get; set; } = 180;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
        public static bool graphicsMultiThreaded => false;
        public static string graphicsDeviceName => "stand-in camera (no GPU)";
        public static int graphicsMemorySize => 0;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This is the memory the GC may use, in megabytes, not the machine's physical RAM that
        /// Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024L));
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static float lodBias { get; set; } = 1.5f;
        public static int pixelLightCount { get; set; } = 4;
        public static int vSyncCount { get; set; }
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static int maximumLODLevel { get; set; }
        public static bool softParticles { get; set; } = true;
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] named = { "0:Default", "1:TransparentFX", "2:Ignore Raycast", "4:Water", "5:UI", "9:character", "10:piece",
                "11:terrain", "12:item", "15:static_solid", "16:Default_small", "20:piece_nonsolid" };
            foreach (string n in named) { string[] p = n.Split(':'); s_names[int.Parse(p[0])] = p[1]; }
        }
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? string.Empty : string.Empty;
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public class Collider : Component { public bool enabled = true; }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public static class Physics
    {
        /// <summary>True when an enabled box collider on a layer of the mask crosses the segment.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored and only box colliders are tested, each
            // axis-aligned, without rotation or scale. A segment that starts inside a box counts
            // as a hit, while Unity applies rotation and scale and skips colliders the cast starts
            // inside.
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                Vector3 c = box.transform.position + box.center, h = box.size * 0.5f;
                if (Crosses(start, end, c - h, c + h)) return true;
            }
            return false;
        }

        private static bool Crosses(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            double t0 = 0, t1 = 1;
            float[] pa = { a.x, a.y, a.z }, pb = { b.x, b.y, b.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                double d = pb[i] - pa[i];
                if (Math.Abs(d) < 1e-9) { if (pa[i] < lo[i] || pa[i] > hi[i]) return false; continue; }
                double u = (lo[i] - pa[i]) / d, v = (hi[i] - pa[i]) / d;
                t0 = Math.Max(t0, Math.Min(u, v));
                t1 = Math.Min(t1, Math.Max(u, v));
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    public sealed class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        public bool enableInstancing;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "material"; }
    }

    public sealed class Mesh : Object
    {
        public int vertexCount;
        public int triangleCount;
        public int subMeshCount = 1;
        public bool isReadable;
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        internal bool m_hasPropertyBlock;
        public bool HasPropertyBlock() => m_hasPropertyBlock;
        /// <summary>
        /// This is a fixed 2×2×2 box at the transform's position, while Unity derives the bounds
        /// from the mesh and the whole transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one * 2f);
        internal Mesh Mesh => this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode = ReflectionProbeMode.Realtime;
        public ReflectionProbeRefreshMode refreshMode = ReflectionProbeRefreshMode.EveryFrame;
        public ReflectionProbeTimeSlicingMode timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
        public int resolution = 128;
        public int cullingMask = -1;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows = LightShadows.None;
        public int shadowCustomResolution = -1;
        public float range = 10f;
        public float[] layerShadowCullDistances = new float[32];
    }

    public class Texture : Object
    {
        public int width, height;
        internal byte[] m_pixels;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        public TextureFormat format;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_pixels = new byte[width * height * 4];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null) { s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(s_white.m_pixels, (byte)255); }
                return s_white;
            }
        }

        /// <summary>Copies the active render texture's pixels from <paramref name="source"/> into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            // This throws when no render texture is active, while Unity then reads from the
            // screen.
            if (rt == null) throw new InvalidOperationException("ReadPixels sin RenderTexture activa");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= rt.width || sy >= rt.height || dx >= width || dy >= height) continue;
                    Array.Copy(rt.m_pixels, (sy * rt.width + sx) * 4, m_pixels, (dy * width + dx) * 4, 4);
                }
        }

        /// <summary>
        /// The body is empty because there is no GPU copy and the other members read the pixel
        /// buffer itself. In Unity this uploads changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
        public byte[] GetRawTextureData() => (byte[])m_pixels.Clone();
        public void LoadRawTextureData(byte[] data) => Array.Copy(data, m_pixels, Math.Min(data.Length, m_pixels.Length));

        public byte[] EncodeToPNG()
        {
            using var stream = new System.IO.MemoryStream();
            // Row 0 of the buffer becomes the PNG's top row. Unity treats row 0 as the bottom and
            // writes images upright, so PNGs here come out vertically flipped compared with
            // Unity's.
            new StbImageWriteSharp.ImageWriter().WritePng(m_pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture { width = width, height = height, m_pixels = new byte[width * height * 4] };

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static event CameraCallback onPreCull;
        public static event CameraCallback onPostRender;

        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public DepthTextureMode depthTextureMode;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public bool allowHDR = true, allowMSAA;
        public RenderTexture targetTexture;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();

        /// <summary>Culls, counts what is drawn (the engine's render counters) and, into a target texture, marks it.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            var planes = new Plane[6];
            GeometryUtility.CalculateFrustumPlanes(this, planes);
            Vector3 eye = transform.position;
            Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.enabled).ToArray();
            Light sun = lights.FirstOrDefault(l => l.type == LightType.Directional && l.shadows != LightShadows.None);
            byte[] image = Clear();
            var materials = new HashSet<Material>();
            var instanced = new HashSet<(Mesh, Material)>();
            // These are model counts, not Unity's. Per material, an on-screen renderer adds one
            // pass, one more for the first shadowed directional light within shadow and layer cull
            // distance, and one for each shadowed point light in range. An instanced material adds
            // batches only for its first mesh, and SetPass counts distinct materials.
            foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled) continue;
                Mesh mesh = r.Mesh;
                int passes = 1;
                if (r.shadowCastingMode != ShadowCastingMode.Off)
                {
                    float dist = Vector3.Distance(eye, r.transform.position), cull = sun != null ? sun.layerShadowCullDistances[r.gameObject.layer] : 0f;
                    if (sun != null && dist <= QualitySettings.shadowDistance && (cull <= 0f || dist <= cull)) { passes++; RenderStats.Current.ShadowCasters++; }
                    foreach (Light l in lights)
                        if (l.type == LightType.Point && l.shadows != LightShadows.None && Vector3.Distance(l.transform.position, r.transform.position) <= l.range)
                        { passes++; RenderStats.Current.ShadowCasters++; }
                }
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly || !GeometryUtility.TestPlanesAABB(planes, r.bounds)) passes--;
                foreach (Material m in r.sharedMaterials)
                {
                    RenderStats.Current.DrawCalls += passes;
                    if (m == null) continue;
                    materials.Add(m);
                    if (!m.enableInstancing || instanced.Add((mesh, m))) RenderStats.Current.Batches += passes;
                }
                RenderStats.Current.Triangles += passes * (mesh != null ? mesh.triangleCount : 0);
                RenderStats.Current.Vertices += passes * (mesh != null ? mesh.vertexCount : 0);
                Mark(image, r.transform.position, 1, 150, 150, 150);
            }
            RenderStats.Current.SetPass += materials.Count;
            foreach (Light l in lights)
                if (l.type == LightType.Point)
                    Mark(image, l.transform.position, l.shadows != LightShadows.None ? 3 : 1, 255, l.shadows != LightShadows.None ? (byte)220 : (byte)90, 60);
            onPostRender?.Invoke(this);
        }

        private byte[] Clear()
        {
            // Without a target texture nothing is drawn, while Unity would render to the screen.
            if (targetTexture == null) return null;
            byte[] px = targetTexture.m_pixels;
            for (int i = 0; i < px.Length; i += 4) { px[i] = 40; px[i + 1] = 60; px[i + 2] = 90; px[i + 3] = 255; }
            return px;
        }

        private void Mark(byte[] image, Vector3 world, int radius, byte r, byte g, byte b)
        {
            if (image == null) return;
            Vector3 v = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            if (v.z <= nearClipPlane) return;
            float tanV = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            int cx = (int)((v.x / (v.z * tanV * aspect) * 0.5f + 0.5f) * pixelWidth), cy = (int)((v.y / (v.z * tanV) * 0.5f + 0.5f) * pixelHeight);
            for (int y = cy - radius; y <= cy + radius; y++)
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    if (x < 0 || y < 0 || x >= pixelWidth || y >= pixelHeight) continue;
                    int i = (y * pixelWidth + x) * 4;
                    image[i] = r; image[i + 1] = g; image[i + 2] = b;
                }
        }
    }

    /// <summary>What the cameras drew in a frame; the profiler counters read the last finished frame.</summary>
    internal sealed class RenderStats
    {
        public long DrawCalls, Batches, SetPass, Triangles, Vertices, ShadowCasters, GcAllocated;
        public static RenderStats Current = new RenderStats(), Last = new RenderStats();
        private static long s_allocated = GC.GetAllocatedBytesForCurrentThread();

        public static void BeginFrame()
        {
            long now = GC.GetAllocatedBytesForCurrentThread();
            Current.GcAllocated = now - s_allocated;
            s_allocated = now;
            Last = Current;
            Current = new RenderStats();
        }
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }

    /// <summary>The stand-in has no GPU, so frame timing is not available.</summary>
    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// This returns the process working set, not the memory that Unity's allocators have
        /// reserved.
        /// </summary>
        public static long GetTotalReservedMemoryLong() => Environment.WorkingSet;
    }
}
