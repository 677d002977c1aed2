/*
 * Builds an A-B-B-A run order and summarises two sets of timings. Sequence gives false, true,
 * true, false for each round, with false standing for A. Compare takes the A and B samples
 * collected in that order and returns their means, the percent change of B against A, and a noise
 * figure as a percent of A's mean.
 */
using System;
using System.Collections.Generic;

namespace TALRONOR.Perf.Logic;

/// <summary>
/// El orden de las corridas: A-B-B-A por ronda, para cancelar la deriva, y la
/// comparación de las medias con su ruido. Cero de Unity.
/// </summary>
public static class AbSchedule
{
    public static bool[] Sequence(int rounds)
    {
        // Zero or negative rounds are raised to one, so the sequence always has at least four
        // entries.
        if (rounds < 1) rounds = 1;
        var seq = new bool[rounds * 4];
        for (var i = 0; i < rounds; i++)
        {
            seq[i * 4] = false;
            seq[i * 4 + 1] = true;
            seq[i * 4 + 2] = true;
            seq[i * 4 + 3] = false;
        }
        return seq;
    }

    public static AbResult Compare(IList<double> a, IList<double> b)
    {
        var r = default(AbResult);
        if (a == null || b == null || a.Count == 0 || b.Count == 0) return r;
        r.RunsA = a.Count;
        r.RunsB = b.Count;
        r.MeanA = Mean(a);
        r.MeanB = Mean(b);
        // When MeanA is zero or negative, DeltaPct and NoisePct stay at zero, so nothing is
        // divided by MeanA.
        if (r.MeanA > 0)
        {
            r.DeltaPct = (r.MeanB - r.MeanA) / r.MeanA * 100.0;
            // Noise is the standard error of the difference of the means, sqrt(varA/nA + varB/nB),
            // scaled by MeanA. For example, A = {10, 12} and B = {9, 9} give MeanA 11, DeltaPct
            // about -18.2 and NoisePct about 9.1.
            var sd = Math.Sqrt(Variance(a, r.MeanA) / a.Count + Variance(b, r.MeanB) / b.Count);
            r.NoisePct = sd / r.MeanA * 100.0;
        }
        return r;
    }

    private static double Mean(IList<double> v)
    {
        double s = 0;
        for (var i = 0; i < v.Count; i++) s += v[i];
        return s / v.Count;
    }

    private static double Variance(IList<double> v, double mean)
    {
        // A single sample counts as zero variance. Otherwise this is the sample variance, which
        // divides by n - 1.
        if (v.Count < 2) return 0;
        double s = 0;
        for (var i = 0; i < v.Count; i++)
        {
            var d = v[i] - mean;
            s += d * d;
        }
        return s / (v.Count - 1);
    }
}
