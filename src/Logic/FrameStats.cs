using System;
using System.Collections.Generic;

namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Resumen estadístico de una ventana de frames. Las medias esconden los
    /// tirones: un frame de 100 ms entre 300 a 60 sigue dando "16 ms" de
    /// media. Los percentiles y el peor 1% son los que se notan.
    /// </summary>
    public struct FrameSummary
    {
        public int Frames;
        public double Seconds;
        public double AvgFps;
        public double AvgMs;
        public double P50Ms;
        public double P95Ms;
        public double P99Ms;
        public double Low1Fps;   // FPS del 1% de frames más lentos
        public double Low01Fps;  // FPS del 0,1% de frames más lentos
        /// <summary>
        /// Over33 and Over50 count frames slower than 33 and 50 ms.
        /// </summary>
        public int Over33;       // frames que han tardado > 33 ms (<30 FPS)
        public int Over50;       // frames que han tardado > 50 ms (<20 FPS)
        public double WorstMs;
    }

    /// <summary>
    /// Estadística de frames sobre deltas en milisegundos. Sin dependencias
    /// de Unity para poder probarla fuera del motor.
    /// </summary>
    public static class FrameStats
    {
        public static FrameSummary Summarize(IList<float> frameMs)
        {
            var s = new FrameSummary();
            // A null or empty list gives an all-zero summary. Nothing is divided by zero.
            if (frameMs == null || frameMs.Count == 0) return s;

            var sorted = new float[frameMs.Count];
            double sum = 0.0;
            for (int i = 0; i < sorted.Length; i++)
            {
                float v = frameMs[i];
                sorted[i] = v;
                sum += v;
                // The limit is 33.34 and not 33.33, so a frame at exactly 30 FPS (33.333 ms) is
                // not counted as slow.
                if (v > 33.34f) s.Over33++;
                if (v > 50f) s.Over50++;
            }
            // The sort is ascending. Percentiles, the worst share and WorstMs all read from the
            // tail.
            Array.Sort(sorted);

            s.Frames = sorted.Length;
            s.Seconds = sum / 1000.0;
            s.AvgMs = sum / sorted.Length;
            s.AvgFps = s.AvgMs > 0.0 ? 1000.0 / s.AvgMs : 0.0;
            s.P50Ms = Percentile(sorted, 0.50);
            s.P95Ms = Percentile(sorted, 0.95);
            s.P99Ms = Percentile(sorted, 0.99);
            s.Low1Fps = WorstShareFps(sorted, 0.01);
            s.Low01Fps = WorstShareFps(sorted, 0.001);
            s.WorstMs = sorted[sorted.Length - 1];
            return s;
        }

        /// <summary>Percentil por el método del rango más cercano sobre un
        /// array ya ordenado (<paramref name="p"/> en 0..1).</summary>
        public static double Percentile(float[] sorted, double p)
        {
            if (sorted == null || sorted.Length == 0) return 0.0;
            // Nearest rank: with 200 frames and p = 0.95, ceil(190) - 1 = 189, the 190th smallest.
            // The clamp below covers p = 0 and p > 1.
            int idx = (int)Math.Ceiling(p * sorted.Length) - 1;
            idx = Math.Min(sorted.Length - 1, Math.Max(0, idx));
            return sorted[idx];
        }

        /// <summary>FPS de la peor fracción de frames. Se promedia el tiempo de
        /// <b>esos</b> frames (suma de ms) y no la media de sus FPS, que sobre
        /// tramos no uniformes no es la media del tiempo.</summary>
        public static double WorstShareFps(float[] sorted, double share)
        {
            if (sorted == null || sorted.Length == 0) return 0.0;
            // At least one frame is always used. With 50 frames and a share of 0.01, floor(0.5) =
            // 0 becomes 1, so the 1% low is the single worst frame.
            int n = Math.Max(1, (int)Math.Floor(sorted.Length * share));
            double sum = 0.0;
            // This sums the n slowest frames at the end of the sorted array. For example, worst
            // frames of 40 and 60 ms average 50 ms, which gives 20 FPS.
            for (int i = sorted.Length - n; i < sorted.Length; i++) sum += sorted[i];
            double avgMs = sum / n;
            return avgMs > 0.0 ? 1000.0 / avgMs : 0.0;
        }
    }

    /// <summary>
    /// Acumulador de frames con una ventana fija de segundos (ventana deslizante).
    /// </summary>
    public sealed class FrameWindow
    {
        private readonly Queue<float> _ms = new Queue<float>();
        private double _sumMs;
        private readonly double _windowMs;

        public FrameWindow(double windowSeconds)
        {
            // The window is never shorter than 0.1 s, which also covers zero or negative input.
            _windowMs = Math.Max(0.1, windowSeconds) * 1000.0;
        }

        public int Count { get { return _ms.Count; } }

        public void Add(float ms)
        {
            // This rejects zero, negative values, infinity and NaN (NaN fails the > 0 test).
            if (!(ms > 0f) || float.IsInfinity(ms)) return;
            _ms.Enqueue(ms);
            _sumMs += ms;
            // The oldest frame is dropped only if the rest still fills the window. At least one
            // frame is always kept. With a 1000 ms window, a sum of 1016 and an oldest frame of
            // 16, it drops to 1000.
            while (_sumMs - _ms.Peek() >= _windowMs && _ms.Count > 1)
                _sumMs -= _ms.Dequeue();
        }

        public FrameSummary Summarize()
        {
            // This summarizes a copy, so later Add calls do not change the result.
            return FrameStats.Summarize(_ms.ToArray());
        }

        public void Clear()
        {
            _ms.Clear();
            _sumMs = 0.0;
        }
    }
}
