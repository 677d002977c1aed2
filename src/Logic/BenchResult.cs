using System;

namespace TALRONOR.Perf.Logic;

/// <summary>
/// Lo que se quedó de una corrida: del medidor, de la medición y del spawn.
/// </summary>
public sealed class BenchResult
{
    public DateTime Utc;
    public string Point = string.Empty;
    public string Label = string.Empty;
    public FrameSummary Frames;
    public bool SettleTimedOut;
    /// <summary>
    /// One slot per report counter column, so the lengths always match.
    /// </summary>
    public double[] Counters = new double[BenchReport.CounterColumns.Length];
    public string Toggles = string.Empty;
    public string Graphics = string.Empty;
    public string Horizon = string.Empty;
    public string System = string.Empty;
}
