/*
 * Holds the state of one sorted-creation call between Begin and End and feeds it to SpawnBudget.
 * Begin records the interval since the previous call, the minimum per frame and the loading state,
 * then starts the stopwatch. The first ShouldBlock or End reads the pending queue size and opens
 * the budget tick. OnCreated counts creations, and End closes the tick and leaves PendingNear.
 */
using System.Diagnostics;
using UnityEngine;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime;

/// <summary>
/// Reparto del trabajo de crear objetos entre los cuadros, con un presupuesto de tiempo por tick.
/// </summary>
internal static class SpawnControl
{
    public static int PendingNear { get; private set; }
    public static SpawnBudget Budget => s_budget;

    private static readonly SpawnBudget s_budget = new();
    private static bool s_inside;
    private static bool s_begun;
    private static long s_startTicks;
    private static int s_minPerTick;
    private static bool s_loading;
    private static int s_created;
    private static int s_pendingAtStart;
    /// <summary>
    /// Negative until the first Begin, so the first call reports no interval.
    /// </summary>
    private static float s_lastTickAt = -1f;
    internal static HorizonBridge Horizon;

    public static void Begin(ZNetScene scene, int maxCreatedPerFrame)
    {
        var now = Time.realtimeSinceStartup;
        if (s_lastTickAt >= 0f) s_budget.ObserveTickInterval(now - s_lastTickAt);
        s_lastTickAt = now;
        s_inside = true;
        s_begun = false;
        s_created = 0;
        s_minPerTick = maxCreatedPerFrame;
        s_loading = scene.InLoadingScreen();
        s_startTicks = Stopwatch.GetTimestamp();
    }

    public static bool ShouldBlock()
    {
        if (!s_inside) return false;
        // The budget tick opens lazily, once per call, on whichever of ShouldBlock or End comes
        // first.
        if (!s_begun) StartTick();
        // Stopwatch ticks since Begin, converted to milliseconds.
        var elapsed = (Stopwatch.GetTimestamp() - s_startTicks) * 1000.0 / Stopwatch.Frequency;
        return !s_budget.AllowMore(s_created, elapsed);
    }

    public static void OnCreated()
    {
        if (s_inside) s_created++;
    }

    public static void End()
    {
        if (!s_inside) return;
        if (!s_begun) StartTick();
        s_budget.EndTick(s_created);
        // Clamped at zero: with 10 pending and 12 created, PendingNear is 0, not -2.
        PendingNear = Mathf.Max(0, s_pendingAtStart - s_created);
        s_inside = false;
    }

    public static void Abort()
    {
        s_inside = false;
    }

    private static void StartTick()
    {
        s_begun = true;
        var scene = ZNetScene.instance;
        s_pendingAtStart = scene != null ? scene.m_tempCurrentObjects2.Count : 0;
        var extra = SpawnBudget.EffectiveMaxDelay(
            PerfPlugin.SpawnMaxExtraDelay.Value,
            Horizon != null ? Horizon.MinLoadedSeconds : 0);
        // When the plugin is off, the budget gets 0 ms; the horizon minimum is 0 when no bridge is
        // set.
        s_budget.BeginTick(s_pendingAtStart, s_minPerTick, s_loading,
            PerfPlugin.On ? PerfPlugin.SpawnBudgetMs.Value : 0f, extra);
    }
}
