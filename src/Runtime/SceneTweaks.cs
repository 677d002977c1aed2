using System;
using UnityEngine;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// Ajustes de escena, cada uno ligado a su toggle; el valor del juego se captura la primera
    /// vez que se aplica y se repone al apagar:
    /// <list type="bullet">
    /// <item><b>solchicos</b> — distancia de corte de sombras del sol para los layers de
    /// objetos chicos (<c>layerShadowCullDistances</c>).</item>
    /// <item><b>soldistancia</b> — <c>QualitySettings.shadowDistance</c>.</item>
    /// <item><b>depthnormals</b> — quita DepthNormals del depthTextureMode de la cámara
    /// principal, dejando Depth.</item>
    /// </list>
    /// </summary>
    internal sealed class SceneTweaks : IDisposable
    {
        // Layers de objetos chicos a los que se les limita la distancia de sombra del sol.
        private static readonly string[] SmallLayers = { "item", "Default_small", "piece_nonsolid" };

        private Light _sunApplied;
        private float[] _sunOriginal;

        private bool _shadowDistanceOverridden;
        private float _vanillaShadowDistance;

        private Camera _depthCam;
        private bool _depthChanged;
        private bool _depthHadDepth;

        public SceneTweaks()
        {
            GraphicsSettingsManager.GraphicsSettingsChanged += OnGraphicsSettingsChanged;
            PerfPlugin.Enabled.SettingChanged += OnConfigChanged;
            PerfPlugin.SunSmallShadowCull.SettingChanged += OnConfigChanged;
            PerfPlugin.SunShadowDistance.SettingChanged += OnConfigChanged;
            PerfPlugin.DepthNormalsOff.SettingChanged += OnConfigChanged;
        }

        /// <summary>Re-aplicación idempotente (segundo tick o cambio de estado): sol, distancia de sombras, depth/normals.</summary>
        public void Apply()
        {
            ApplySun();
            ApplyShadowDistance();
            ApplyDepth();
        }

        private void OnGraphicsSettingsChanged()
        {
            // El juego restauró su propia distancia: la base se vuelve a capturar.
            _shadowDistanceOverridden = false;
            Apply();
        }

        private void OnConfigChanged(object sender, EventArgs e)
        {
            Apply();
        }

        private void ApplySun()
        {
            var env = EnvMan.instance;
            var sun = env != null ? env.m_dirLight : null;
            float dist = PerfPlugin.On ? PerfPlugin.SunSmallShadowCull.Value : 0f;
            // The old sun is restored when the light changed or the tweak is off; with no captured
            // original, an all-zero array is written.
            if(_sunApplied != null && (_sunApplied != sun || dist <= 0f))
            {
                _sunApplied.layerShadowCullDistances = _sunOriginal ?? new float[32];
                _sunApplied = null;
                _sunOriginal = null;
            }
            if(sun == null || dist <= 0f) return;
            if(_sunApplied == null)
            {
                var cur = sun.layerShadowCullDistances;
                // The original is kept only when it has the expected 32 entries.
                _sunOriginal = cur != null && cur.Length == 32 ? (float[])cur.Clone() : null;
                _sunApplied = sun;
            }
            var target = _sunOriginal != null ? (float[])_sunOriginal.Clone() : new float[32];
            foreach(var name in SmallLayers)
            {
                int layer = LayerMask.NameToLayer(name);
                if(layer < 0 || layer >= 32) continue;
                // Más restrictivo entre el tope del juego y el de acá, jamás más permisivo.
                target[layer] = target[layer] > 0f ? Mathf.Min(target[layer], dist) : dist;
            }
            sun.layerShadowCullDistances = target;
        }

        private void ApplyShadowDistance()
        {
            float target = PerfPlugin.On ? PerfPlugin.SunShadowDistance.Value : 0f;
            if(target <= 0f)
            {
                if(_shadowDistanceOverridden)
                {
                    QualitySettings.shadowDistance = _vanillaShadowDistance;
                    _shadowDistanceOverridden = false;
                }
                return;
            }
            if(!_shadowDistanceOverridden)
            {
                // The game value is captured only once and kept until the tweak is turned off or
                // the game changes its graphics settings.
                _vanillaShadowDistance = QualitySettings.shadowDistance;
                _shadowDistanceOverridden = true;
            }
            // The value is written only when it differs, so the once-per-second re-apply does not
            // set it again every time.
            if(!Mathf.Approximately(QualitySettings.shadowDistance, target))
                QualitySettings.shadowDistance = target;
        }

        private void ApplyDepth()
        {
            var cam = RenderOverrides.MainCamera;
            bool want = PerfPlugin.On && PerfPlugin.DepthNormalsOff.Value;
            if(_depthChanged)
            {
                // When the main camera changes, the old one gets its mode back here and the new
                // one is handled below.
                if(_depthCam != cam || !want)
                {
                    if(_depthCam != null)
                    {
                        // DepthNormals is added back, and Depth is removed again if it was not
                        // there before.
                        var mode = _depthCam.depthTextureMode | DepthTextureMode.DepthNormals;
                        _depthCam.depthTextureMode = _depthHadDepth ? mode : mode & ~DepthTextureMode.Depth;
                    }
                    _depthChanged = false;
                    _depthCam = null;
                }
            }
            if(!want || cam == null) return;
            // Se cambia DepthNormals por Depth, recordando si Depth ya estaba.
            if((cam.depthTextureMode & DepthTextureMode.DepthNormals) != 0)
            {
                _depthHadDepth = (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
                cam.depthTextureMode = (cam.depthTextureMode & ~DepthTextureMode.DepthNormals) | DepthTextureMode.Depth;
                _depthCam = cam;
                _depthChanged = true;
            }
        }

        public string Describe()
        {
            return "sol objetos chicos " + (PerfPlugin.SunSmallShadowCull.Value > 0f
                    ? PerfPlugin.SunSmallShadowCull.Value.ToString("0") + " m" : "como el juego")
                + " · distancia sombras " + QualitySettings.shadowDistance.ToString("0") + " m"
                + " · profundidad " + (_depthChanged ? "sin normales" : "con normales (juego)");
        }

        public void Dispose()
        {
            GraphicsSettingsManager.GraphicsSettingsChanged -= OnGraphicsSettingsChanged;
            PerfPlugin.Enabled.SettingChanged -= OnConfigChanged;
            PerfPlugin.SunSmallShadowCull.SettingChanged -= OnConfigChanged;
            PerfPlugin.SunShadowDistance.SettingChanged -= OnConfigChanged;
            PerfPlugin.DepthNormalsOff.SettingChanged -= OnConfigChanged;
        }
    }
}
