using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// MEL Horizons, opcional: si está instalado, talronor.perf le cede el dibujo de los detalles del suelo y comparten los
    /// controles que se pisan (calidad, distancia). Todo por reflexión sobre la clase que protegió el build de Horizons:
    /// si el mod no está, o cambian sus nombres, queda inerte y el juego sigue igual (mismo criterio que MEL Decals).
    /// Más pasos: Docs/HORIZON_INTEGRATION.md.
    /// </summary>
    internal sealed class HorizonBridge
    {
        /// <summary>
        /// The optional add-on is looked up in the BepInEx plugin table under this GUID; everything
        /// below goes inert if it is absent.
        /// </summary>
        public const string Guid = "talronor.horizon";
        public const string ControllerType = "TALRONOR.Horizon.Runtime.HorizonController";

        /// <summary>
        /// _resolved stops the lookup from repeating, and _failed is latched by Fail and never
        /// cleared, so one failure disables the bridge for the rest of the process.
        /// </summary>
        bool _resolved, _failed;
        ConfigFile _config;
        ConfigEntryBase _enabled, _quality, _adaptive, _targetFps, _minLoaded;
        PropertyInfo _instanceProp, _scaleProp;
        FieldInfo _rendererField;
        PropertyInfo _drawnProp, _drawCallsProp;
        Type _controllerType;
        /// <summary>
        /// Holds the value each entry had before the first SetTemp touched it, so repeated calls
        /// keep the true original rather than a value this bridge set itself.
        /// </summary>
        readonly Dictionary<ConfigEntryBase, object> _saved = new Dictionary<ConfigEntryBase, object>();
        bool _savedSaveOnSet;

        // Se mira en cada uso.
        static bool Wanted => PerfPlugin.HorizonIntegration == null || PerfPlugin.HorizonIntegration.Value;

        /// <summary>
        /// Present runs Resolve on every read; with the integration setting off it reports false
        /// even when the add-on was found.
        /// </summary>
        public bool Present { get { Resolve(); return Wanted && !_failed && _config != null; } }
        public bool Enabled { get { return Present && _enabled != null && _enabled.BoxedValue is bool b && b; } }
        /// <summary>Segundos que tiene que llevar cargado el mundo (y un rato con el personaje en él) antes de mover el detalle: no se pinta bajo la barra de cargado ni a oscuras.</summary>
        public double MinLoadedSeconds
        {
            get
            {
                // Returns 0 when the bridge is off or the key is missing, and also when the boxed
                // value will not convert to a double.
                if (!Enabled || _minLoaded == null) return 0;
                try { return Convert.ToDouble(_minLoaded.BoxedValue, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
            }
        }
        public Type HorizonControllerType { get { Resolve(); return Present ? _controllerType : null; } }

        public string Describe()
        {
            if (!Present) return "no";
            if (!Enabled) return "apagado";
            string s = "encendido · " + Value(_quality);
            // A non-bool Adaptive entry is reported as fixed, since the pattern match then fails.
            s += _adaptive is ConfigEntry<bool> b && b.Value ? " · adaptativo " + Value(_targetFps) + " FPS" : " · fijo";
            try
            {
                // The controller instance and the renderer are read again on every call, so the
                // text shows the current scale and counts, not values cached at resolve time.
                object c = _instanceProp != null ? _instanceProp.GetValue(null, null) : null;
                if (c != null)
                {
                    if (_scaleProp != null) s += " · escala " + ((float)_scaleProp.GetValue(c, null)).ToString("0.00", CultureInfo.InvariantCulture);
                    object r = _rendererField != null ? _rendererField.GetValue(c) : null;
                    if (r != null && _drawnProp != null && _drawCallsProp != null)
                        s += " · " + _drawnProp.GetValue(r, null) + " inst · " + _drawCallsProp.GetValue(r, null) + " draws";
                }
            }
            catch (Exception ex) { Fail("leer su estado", ex); }
            return s;
        }

        /// <summary>Cambia el encendido/automático de Horizons en caliente, sin escribir su .cfg mientras dura (el dueño es talronor.perf).</summary>
        public bool SetTemp(string key, bool value)
        {
            if (!Present) return false;
            ConfigEntryBase e = key == "Enabled" ? _enabled : key == "Adaptive" ? _adaptive : null;
            if (e == null) return false;
            // SaveOnConfigSet is captured only on the first temporary change; later calls would
            // otherwise capture the false this method sets itself.
            if (_saved.Count == 0) _savedSaveOnSet = _config.SaveOnConfigSet;
            if (!_saved.ContainsKey(e)) _saved[e] = e.BoxedValue;
            // Saving is switched off before the change so the temporary value is never written to
            // the add-on's file.
            _config.SaveOnConfigSet = false;
            // If the setter throws, the entry is already recorded in _saved, so RestoreTemp still
            // puts it back.
            try { e.BoxedValue = value; }
            catch (Exception ex) { Fail("cambiar " + key, ex); return false; }
            return true;
        }

        public void RestoreTemp()
        {
            if (_saved.Count == 0 || _config == null) return;
            // If one restore throws, the remaining entries are skipped, but finally still clears
            // the saved set and restores the original save flag.
            try { foreach (var kv in _saved) kv.Key.BoxedValue = kv.Value; }
            catch (Exception ex) { Fail("restaurar su configuración", ex); }
            finally { _saved.Clear(); _config.SaveOnConfigSet = _savedSaveOnSet; }
        }

        void Resolve()
        {
            if (_resolved) return;
            // Before the world exists the add-on may still be loading, so a miss here leaves
            // _resolved false and the next use looks again.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info == null || info.Instance == null)
            {
                // Once ZNet.instance exists a miss is final and the lookup stops.
                if (ZNet.instance != null) _resolved = true; // en la partida no aparece después: se da por ausente
                return;
            }
            _resolved = true;
            try
            {
                _config = info.Instance.Config;
                // Entries are matched by key name only, regardless of section; a key that is
                // missing leaves its field null and the feature that uses it stays quiet.
                foreach (var def in _config.Keys)
                {
                    switch (def.Key)
                    {
                        case "Enabled": _enabled = _config[def]; break;
                        case "Quality": _quality = _config[def]; break;
                        case "Adaptive": _adaptive = _config[def]; break;
                        case "TargetFps": _targetFps = _config[def]; break;
                        case "MinLoadedSeconds": _minLoaded = _config[def]; break;
                    }
                }
                // A lookup with throwOnError false returns null when the type is renamed or
                // missing, leaving only the config-based features active.
                _controllerType = info.Instance.GetType().Assembly.GetType(ControllerType, false);
                if (_controllerType != null)
                {
                    _instanceProp = AccessTools.Property(_controllerType, "Instance");
                    _scaleProp = AccessTools.Property(_controllerType, "Scale");
                    _rendererField = AccessTools.Field(_controllerType, "_renderer");
                    if (_rendererField != null)
                    {
                        // These members are looked up on the declared type of the field, not on
                        // the runtime type of the object it holds.
                        _drawnProp = AccessTools.Property(_rendererField.FieldType, "DrawnInstances");
                        _drawCallsProp = AccessTools.Property(_rendererField.FieldType, "DrawCalls");
                    }
                }
                PerfPlugin.Log.LogInfo("talronor.perf: MEL Horizons " + info.Metadata.Version + " detectado; integración " + (Wanted ? "encendida" : "apagada por config") + ".");
            }
            catch (Exception ex) { Fail("detectarlo", ex); }
        }

        void Fail(string what, Exception ex)
        {
            if (_failed) return;
            _failed = true; // un aviso y se queda apagado: del juego no se descuelga nada
            PerfPlugin.Log.LogWarning("talronor.perf: integración con MEL Horizons apagada (no se pudo " + what + "): " + ex.Message);
        }

        /// <summary>
        /// Shows "?" for a missing entry or a null value, so Describe never throws on a partial
        /// resolve.
        /// </summary>
        static string Value(ConfigEntryBase e) => e != null && e.BoxedValue != null ? Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture) : "?";
    }
}
