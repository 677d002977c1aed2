/*
 * Holds the named switches for A/B runs, each tying a config entry to two functions that compute
 * the A and B values from the user's value. The horizon switch goes through HorizonBridge instead.
 * Set works only inside a session. BeginSession turns off saving on set, Set remembers each
 * entry's first value, and the outermost EndSession writes those back, restores the save flag and
 * undoes the bridge's change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime;

/// <summary>
/// Los interruptores con los que <c>talronor_perf ab</c> compara: cada idea, apagada (A) y encendida (B).
/// Los cambios son temporales: durante la sesión no se guardan en el cfg y al cerrarla
/// vuelven los valores de antes.
/// </summary>
internal sealed class Toggles
{
    /// <summary>
    /// For the horizon spec, Entry, ValueA and ValueB stay null and only Horizon is set.
    /// </summary>
    private sealed class Spec
    {
        public string Name;
        public string Help;
        public ConfigEntryBase Entry;
        public Func<object, object> ValueA;
        public Func<object, object> ValueB;
        public bool Horizon;
    }
    private readonly HorizonBridge _horizon;
    private int _depth;
    private bool _savedSaveOnSet;
    /// <summary>
    /// Switch names match without regard to case.
    /// </summary>
    private readonly Dictionary<string, Spec> _specs = new Dictionary<string, Spec>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Value each entry had before its first change in the session. The A and B functions always
    /// read this instead of the current value.
    /// </summary>
    private readonly Dictionary<ConfigEntryBase, object> _saved = new Dictionary<ConfigEntryBase, object>();

    public Toggles(HorizonBridge horizon)
    {
        _horizon = horizon;

        // With PointShadowBudget at 2, A sets -1 and B keeps 2; at -1, B sets 4.
        Add("sombras", "tope de sombras de luces puntuales (A = -1, B = tu valor o 4)", PerfPlugin.PointShadowBudget,
            v => -1, v => (int)v >= 0 ? v : 4);
        Add("resolucion", "resolución de sombras puntuales (A = Vanilla, B = tu valor o Balanced)", PerfPlugin.PointShadowResolution,
            v => PointShadowQuality.Vanilla, v => (PointShadowQuality)v != PointShadowQuality.Vanilla ? v : PointShadowQuality.Balanced);
        Add("depthnormals", "cámara sin textura de normales (A = como el juego, B = solo profundidad)", PerfPlugin.DepthNormalsOff,
            v => false, v => true);
        Add("solchicos", "sombra del sol de objetos chicos (A = 0, B = tu valor o 40 m)", PerfPlugin.SunSmallShadowCull,
            v => 0f, v => (float)v > 0f ? v : 40f);
        Add("soldistancia", "distancia de sombras del sol (A = la del juego, B = tu valor o 60 m)", PerfPlugin.SunShadowDistance,
            v => 0f, v => (float)v > 0f ? v : 60f);
        Add("spawn", "creación de objetos por presupuesto (A = 0, B = tu valor o 4 ms)", PerfPlugin.SpawnBudgetMs,
            v => 0f, v => (float)v > 0f ? v : 4f);

        // Added directly because it has no config entry; Set routes it to the bridge.
        _specs["horizon"] = new Spec { Name = "horizon", Help = "MEL Horizons (A = encendido, B = apagado: lo que cuesta)", Horizon = true };
    }

    public IEnumerable<string> Help()
    {
        foreach (var v in _specs.Values) yield return "  " + v.Name + ": " + v.Help;
    }

    public bool Exists(string name)
    {
        return _specs.ContainsKey(name ?? string.Empty);
    }

    public void BeginSession()
    {
        // Only the outermost BeginSession saves and clears SaveOnConfigSet, so nested sessions
        // keep the first saved flag.
        if (_depth++ == 0)
        {
            _savedSaveOnSet = PerfPlugin.Cfg.SaveOnConfigSet;
            PerfPlugin.Cfg.SaveOnConfigSet = false;
        }
    }

    public void EndSession()
    {
        // At depth zero this does nothing, and inner calls only lower the depth.
        if (_depth == 0 || --_depth > 0) return;
        foreach (var kv in _saved)
        {
            // A value that fails to write back is skipped, so the remaining entries are still
            // restored.
            try { kv.Key.BoxedValue = kv.Value; } catch (Exception) { }
        }
        _saved.Clear();
        PerfPlugin.Cfg.SaveOnConfigSet = _savedSaveOnSet;
        _horizon.RestoreTemp();
    }

    public bool Set(string name, bool b, out string error)
    {
        error = null;
        if (!_specs.TryGetValue(name ?? string.Empty, out var s))
        {
            error = "no existe la mejora «" + name + "»";
            return false;
        }
        if (_depth == 0)
        {
            error = "falta abrir la sesión temporal";
            return false;
        }
        if (s.Horizon)
        {
            if (!_horizon.Present)
            {
                error = "MEL Horizons no está cargado (o la integración está apagada)";
                return false;
            }
            // The switch is inverted: B turns the mod's Enabled off and A turns it on. The
            // bridge's answer is returned as it is.
            return _horizon.SetTemp("Enabled", !b);
        }
        // Only the first Set of an entry in a session stores its value. For example, SpawnBudgetMs
        // 6 still gives B 6 after A has set 0.
        if (!_saved.ContainsKey(s.Entry)) _saved[s.Entry] = s.Entry.BoxedValue;
        var cur = _saved[s.Entry];
        s.Entry.BoxedValue = b ? s.ValueB(cur) : s.ValueA(cur);
        return true;
    }

    /// <summary>El pie de cada reporte: los valores en vivo de cada opción, por código.</summary>
    public static string Codes()
    {
        // Reads live values, so during a session it shows the switched values, not the saved ones.
        return "aplazar:" + (PerfPlugin.DeferAssetUnload.Value ? "si" : "no")
            + " sombras:" + PerfPlugin.PointShadowBudget.Value.ToString(CultureInfo.InvariantCulture)
            + " res:" + PerfPlugin.PointShadowResolution.Value
            + " solchicos:" + PerfPlugin.SunSmallShadowCull.Value.ToString("0", CultureInfo.InvariantCulture)
            + " soldist:" + PerfPlugin.SunShadowDistance.Value.ToString("0", CultureInfo.InvariantCulture)
            + " dn:" + (PerfPlugin.DepthNormalsOff.Value ? "off" : "juego")
            + " spawn:" + PerfPlugin.SpawnBudgetMs.Value.ToString("0.#", CultureInfo.InvariantCulture) + "ms";
    }

    private void Add<T>(string name, string help, ConfigEntry<T> entry, Func<object, object> a, Func<object, object> b)
    {
        // Entries are kept as ConfigEntryBase and set through BoxedValue, so the A and B functions
        // receive and return boxed values of the entry's type.
        _specs[name] = new Spec { Name = name, Help = help, Entry = entry, ValueA = a, ValueB = b };
    }
}
