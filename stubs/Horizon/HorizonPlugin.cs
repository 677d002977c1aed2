// Plain stand-in for the optional talronor.horizon plugin: what the bridge in talronor.perf reads
// (its config entries and its controller's Instance, Scale and renderer counts) and nothing more.
// Its figures come from its own state: the pieces it draws far away, and a scale that follows the
// frame rate when adaptive.
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TALRONOR.Horizon
{
    [BepInPlugin("talronor.horizon", "talronor.horizon", "0.3.0")]
    public sealed class HorizonPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> Enabled, Adaptive;
        public static ConfigEntry<string> Quality;
        public static ConfigEntry<int> TargetFps;
        public static ConfigEntry<float> MinLoadedSeconds;

        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true, new ConfigDescription("Dibuja los detalles lejanos."));
            Quality = Config.Bind("General", "Quality", "Media", new ConfigDescription("Baja, Media o Alta."));
            Adaptive = Config.Bind("General", "Adaptive", true, new ConfigDescription("Ajusta la escala para sostener TargetFps."));
            TargetFps = Config.Bind("General", "TargetFps", 60, new ConfigDescription("FPS que busca el modo adaptativo."));
            MinLoadedSeconds = Config.Bind("General", "MinLoadedSeconds", 10f, new ConfigDescription("Segundos de mundo cargado antes de mover el detalle."));
            gameObject.AddComponent<Runtime.HorizonController>();
        }
    }
}

namespace TALRONOR.Horizon.Runtime
{
    public sealed class HorizonRenderer
    {
        public int DrawnInstances { get; private set; }
        public int DrawCalls { get; private set; }

        /// <summary>Pieces farther than the near range and inside the scaled far range, 256 per draw.</summary>
        public void Draw(Vector3 eye, float range)
        {
            DrawnInstances = 0;
            foreach (WearNTear w in WearNTear.GetAllInstances())
            {
                float d = Vector3.Distance(eye, w.transform.position);
                if (d > 20f && d <= range) DrawnInstances++;
            }
            DrawCalls = (DrawnInstances + 255) / 256;
        }
    }

    public sealed class HorizonController : MonoBehaviour
    {
        public static HorizonController Instance { get; private set; }
        public float Scale { get; private set; } = 1f;
        private readonly HorizonRenderer _renderer = new HorizonRenderer();

        private void Awake() => Instance = this;

        private void Update()
        {
            if (!HorizonPlugin.Adaptive.Value || Time.unscaledDeltaTime <= 0f) return;
            float fps = 1f / Time.unscaledDeltaTime;
            Scale = Math.Max(0.25f, Math.Min(1f, Scale + (fps >= HorizonPlugin.TargetFps.Value ? 0.01f : -0.01f)));
        }

        private void LateUpdate()
        {
            float quality = HorizonPlugin.Quality.Value == "Alta" ? 400f : HorizonPlugin.Quality.Value == "Baja" ? 150f : 250f;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.m_camera : null;
            if (HorizonPlugin.Enabled.Value && cam != null) _renderer.Draw(cam.transform.position, quality * Scale);
            else _renderer.Draw(Vector3.zero, 0f);
        }
    }
}
