/*
 * Times chosen game methods through its own Harmony instance. Start patches MonoUpdatersExtra's
 * scope methods, a default list of Class.Method targets, any extras and optionally a controller's
 * Update and LateUpdate. Each patch pairs a prefix that stores a timestamp with a postfix that
 * adds the elapsed ticks under a key. EndFrame must run once per frame to fold the frame bucket
 * into window totals and peaks. Top and WriteReport report averages per frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime;

/// <summary>
/// Instrumentador de sistemas (<c>talronor_perf prof</c>).
/// Mide cada llamada a los sistemas encendidos y los reparte por cuadro.
/// Al apagarse quita sus parches.
/// </summary>
internal sealed class SystemProfiler
{
    /// <summary>
    /// Its own Harmony id, so UnpatchAll(Id) in Stop removes only the timing patches and not the
    /// plugin's other patches.
    /// </summary>
    private readonly Harmony _harmony = new Harmony("talronor.perf.prof");

    /// <summary>
    /// Per-key accumulator. FrameTicks is the current frame's sum and is emptied into WindowTicks
    /// by EndFrame; Calls counts every timed call since the entry was created.
    /// </summary>
    private sealed class Entry
    {
        public long FrameTicks;
        public long WindowTicks;
        public double MaxFrameMs;
        public long Calls;
    }

    public struct Row
    {
        public string Key;
        public double AvgMs;
        public double MaxMs;
        public double CallsPerFrame;
    }

    /// <summary>
    /// Static because the Harmony prefix and postfix are static. Keys are ordinal, and overloads of
    /// one method share a key.
    /// </summary>
    private static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// Caches each patched method's key so the postfix builds the string only once; Reset does not
    /// clear it.
    /// </summary>
    private static readonly Dictionary<MethodBase, string> s_keys = new Dictionary<MethodBase, string>();
    private static readonly double s_tickToMs = 1000.0 / Stopwatch.Frequency;
    private int _windowFrames;

    public bool Active { get; private set; }

    public int PatchedCount { get; private set; }

    private static readonly string[] DefaultTargets =
    {
        "WearNTearUpdater.UpdateWearNTear",
        "ZNetScene.CreateDestroyObjects", "ZNetScene.CreateObjectsSorted", "ZNetScene.CreateObject", "ZNetScene.RemoveObjects",
        "MaterialMan.Update", "LightLod.UpdateLights", "AudioMan.Update", "AudioMan.UpdateLoopingConcurrency",
        "ReflectionUpdate.UpdateReflection", "DepthCamera.RenderDepth", "Game.CollectResources",
        "ZNet.Update", "ZDOMan.Update", "ZoneSystem.Update", "Minimap.Update", "Hud.Update", "EnvMan.Update",
        "ClutterSystem.LateUpdate", "SmokeRenderer.LateUpdate",
        "Player.Update", "Player.LateUpdate"
    };

    /// <summary>Los cuatro montones de MonoUpdatersExtra: UpdateAI y los tres Custom*.</summary>
    private static readonly string[] ScopeTargets =
    {
        "UpdateAI", "CustomFixedUpdate", "CustomUpdate", "CustomLateUpdate"
    };

    /// <summary>
    /// Enciende el instrumentador. <paramref name="extraTargets"/> son «Clase.Metodo» adicionales;
    /// <paramref name="horizonController"/> mide Update/LateUpdate del mod Horizons (null = saltarlo).
    /// </summary>
    public string Start(IEnumerable<string> extraTargets, Type horizonController)
    {
        // A second Start while active patches nothing and only returns a message.
        if (Active) return "el instrumentador ya está encendido (" + PatchedCount + " métodos).";
        // The window starts empty before any patch can add time.
        Reset();

        var patched = 0;
        var missing = new List<string>();
        var timePre = new HarmonyMethod(typeof(SystemProfiler), nameof(TimePrefix));
        var timePost = new HarmonyMethod(typeof(SystemProfiler), nameof(TimePostfix));
        var scopePost = new HarmonyMethod(typeof(SystemProfiler), nameof(ScopePostfix));

        foreach (var t in ScopeTargets)
        {
            var m = AccessTools.DeclaredMethod(typeof(MonoUpdatersExtra), t);
            // Scope methods get ScopePostfix, which files time under the profileScope argument. A
            // missing method and a failed patch are both listed as not found.
            if (m != null && TryPatch(m, timePre, scopePost)) patched++;
            else missing.Add("MonoUpdatersExtra." + t);
        }

        var all = new List<string>(DefaultTargets);
        // Null or empty extras are dropped; the rest are trimmed before they are resolved.
        if (extraTargets != null) all.AddRange(extraTargets.Where(t => !string.IsNullOrEmpty(t)));
        foreach (var target in all)
        {
            var methods = Resolve(target.Trim(), null);
            // A target that resolves to no method is listed as missing, while one that fails to
            // patch is only logged by TryPatch.
            if (methods.Count == 0) missing.Add(target);
            foreach (var m in methods) if (TryPatch(m, timePre, timePost)) patched++;
        }

        if (horizonController != null)
        {
            foreach (var name in new[] { "Update", "LateUpdate" })
            {
                // With an explicit type, Resolve uses the name as given and skips the Class.Method
                // split.
                foreach (var m in Resolve(name, horizonController))
                    if (TryPatch(m, timePre, timePost)) patched++;
            }
        }

        Active = true;
        PatchedCount = patched;
        var msg = "instrumentador encendido: " + patched + " métodos.";
        if (missing.Count > 0) msg += " No encontrados: " + string.Join(", ", missing.ToArray()) + ".";
        return msg;
    }

    public void Stop()
    {
        if (!Active) return;
        try
        {
            _harmony.UnpatchAll(_harmony.Id);
        }
        catch (Exception e)
        {
            PerfPlugin.Log.LogWarning("talronor.perf: no se pudo quitar el instrumentador: " + e.Message);
        }
        // Even if unpatching threw, the profiler counts as stopped and the error is only logged.
        Active = false;
        PatchedCount = 0;
    }

    public void EndFrame()
    {
        if (!Active) return;
        // Every key's peak and window total move on each frame. For example, 3 ms this frame
        // against a 2 ms peak raises the peak to 3, adds 3 ms to the window and zeroes the bucket.
        _windowFrames++;
        foreach (var kv in s_entries)
        {
            var e = kv.Value;
            var ms = e.FrameTicks * s_tickToMs;
            if (ms > e.MaxFrameMs) e.MaxFrameMs = ms;
            e.WindowTicks += e.FrameTicks;
            e.FrameTicks = 0;
        }
    }

    /// <summary>Los <paramref name="n"/> más gordos de la ventana, por milisegundos por cuadro.</summary>
    public List<Row> Top(int n)
    {
        var rows = new List<Row>();
        // With no frames yet, the list is empty instead of dividing by zero.
        if (_windowFrames == 0) return rows;
        foreach (var kv in s_entries)
        {
            // Averages divide by all window frames, so a system that ran 5 ms in 2 of 10 frames
            // shows 1 ms per frame.
            rows.Add(new Row
            {
                Key = kv.Key,
                AvgMs = kv.Value.WindowTicks * s_tickToMs / _windowFrames,
                MaxMs = kv.Value.MaxFrameMs,
                CallsPerFrame = (double)kv.Value.Calls / _windowFrames
            });
        }
        rows.Sort((a, b) => b.AvgMs.CompareTo(a.AvgMs));
        // An n of zero or less keeps every row, which WriteReport relies on.
        if (n > 0 && rows.Count > n) rows.RemoveRange(n, rows.Count - n);
        return rows;
    }

    public int WindowFrames => _windowFrames;

    public void Reset()
    {
        // Patches and the key cache stay; an active profiler keeps filling new entries.
        s_entries.Clear();
        _windowFrames = 0;
    }

    /// <summary>Reporte CSV del instrumentador en disco.</summary>
    public string WriteReport(string dir)
    {
        Directory.CreateDirectory(dir);
        // The file name carries local date and time to the second, in invariant culture.
        var path = Path.Combine(dir, "prof_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
        using (var w = new StreamWriter(path))
        {
            w.WriteLine("sistema,ms_por_frame,max_ms,llamadas_por_frame,frames");
            // Top(0) gives every key, sorted by average with the heaviest first.
            foreach (var r in Top(0))
                w.WriteLine(string.Join(",", BenchReport.Field(r.Key),
                    BenchReport.Number(r.AvgMs), BenchReport.Number(r.MaxMs), BenchReport.Number(r.CallsPerFrame),
                    _windowFrames.ToString(CultureInfo.InvariantCulture)));
        }
        return path;
    }

    /// <summary>
    /// A method Harmony cannot patch is logged and left out, and Start carries on with the rest.
    /// </summary>
    private bool TryPatch(MethodInfo m, HarmonyMethod prefix, HarmonyMethod postfix)
    {
        try
        {
            _harmony.Patch(m, prefix: prefix, postfix: postfix);
            return true;
        }
        catch (Exception e)
        {
            PerfPlugin.Log.LogWarning("talronor.perf: no se pudo medir " + m.DeclaringType + "." + m.Name + ": " + e.Message);
            return false;
        }
    }

    private static List<MethodInfo> Resolve(string target, Type type)
    {
        var result = new List<MethodInfo>();
        var name = target;
        if (type == null)
        {
            // Splits at the last dot: "ZNetScene.CreateObject" gives type ZNetScene and name
            // CreateObject. A target with no dot, or with a leading or trailing dot, gives no
            // methods.
            var dot = target.LastIndexOf('.');
            if (dot <= 0 || dot == target.Length - 1) return result;
            type = AccessTools.TypeByName(target.Substring(0, dot));
            name = target.Substring(dot + 1);
        }
        if (type == null) return result;
        foreach (var m in AccessTools.GetDeclaredMethods(type))
        {
            if (m.Name != name) continue;
            // Every declared overload with the name is taken, except abstract and open generic
            // ones.
            if (m.IsAbstract || m.IsGenericMethodDefinition) continue;
            result.Add(m);
        }
        return result;
    }

    private static void TimePrefix(out long __state)
    {
        // Harmony hands __state from the prefix to the postfix of the same call, which pairs the
        // two timestamps.
        __state = Stopwatch.GetTimestamp();
    }

    private static void TimePostfix(long __state, MethodBase __originalMethod)
    {
        var elapsed = Stopwatch.GetTimestamp() - __state;
        if (!s_keys.TryGetValue(__originalMethod, out var key))
        {
            key = __originalMethod.DeclaringType.Name + "." + __originalMethod.Name;
            s_keys[__originalMethod] = key;
        }
        Add(key, elapsed);
    }

    /// <summary>El postfix de las etiquetas: el tiempo entre abrir y cerrar el monton.</summary>
    private static void ScopePostfix(long __state, string profileScope)
    {
        // Scope calls with a null or empty label are grouped under MonoUpdaters.
        Add(string.IsNullOrEmpty(profileScope) ? "MonoUpdaters" : profileScope, Stopwatch.GetTimestamp() - __state);
    }

    private static void Add(string key, long ticks)
    {
        // The entry is created on first use of a key. Each call then adds to the current frame and
        // the call count.
        if (!s_entries.TryGetValue(key, out var e))
        {
            e = new Entry();
            s_entries[key] = e;
        }
        e.FrameTicks += ticks;
        e.Calls++;
    }
}
