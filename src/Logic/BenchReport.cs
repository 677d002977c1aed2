/*
 * Writes benchmark results as CSV text: one summary row per run and one trace row per frame. Each
 * header must list columns in the same order its row method writes them. Counter values are
 * matched to CounterColumns by position. Missing counters and NaN or infinite numbers become empty
 * fields, so every row keeps the header's column count. Numbers use the invariant culture, and
 * free text is quoted only when it needs it.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Serializador de resultados de benchmark a CSV. El esquema de columnas
    /// es parte de la interfaz con quien lee el fichero.
    /// </summary>
    public static class BenchReport
    {
        /// <summary>Columnas de contadores, en el orden en que se escriben.</summary>
        public static readonly string[] CounterColumns =
        {
            "draw_calls", "batches", "setpass", "triangulos",
            "shadow_casters", "gc_kb_frame",
        };

        /// <summary>
        /// Header for FrameRow: frame index, time and milliseconds, followed by the counters.
        /// </summary>
        public static readonly string FrameHeader =
            "frame,t,ms," + string.Join(",", CounterColumns);

        /// <summary>
        /// Rebuilt on every read. Any column added here needs a matching field in SummaryRow, in
        /// the same place.
        /// </summary>
        public static string SummaryHeader
        {
            get
            {
                var cols = new List<string>
                {
                    "utc", "punto", "etiqueta", "segundos", "frames",
                    "fps_medio", "ms_medio", "p50_ms", "p95_ms", "p99_ms",
                    "low1_fps", "low01_fps", "peor_ms", "frames_33ms", "frames_50ms",
                };
                // The counters sit between the frame statistics and the free-text fields, as they
                // do in SummaryRow.
                cols.AddRange(CounterColumns);
                cols.Add("toggles");
                cols.Add("graficos");
                cols.Add("horizon");
                cols.Add("sistema");
                cols.Add("sin_asentar");
                return string.Join(",", cols.ToArray());
            }
        }

        public static string SummaryRow(BenchResult r)
        {
            var f = new List<string>();
            // The format appends a literal Z and does not convert, so the stored value is written
            // unchanged.
            f.Add(Field(r.Utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
            f.Add(Field(r.Point));
            f.Add(Field(r.Label));
            f.Add(Number(r.Frames.Seconds));
            f.Add(Number(r.Frames.Frames));
            f.Add(Number(r.Frames.AvgFps));
            f.Add(Number(r.Frames.AvgMs));
            f.Add(Number(r.Frames.P50Ms));
            f.Add(Number(r.Frames.P95Ms));
            f.Add(Number(r.Frames.P99Ms));
            f.Add(Number(r.Frames.Low1Fps));
            f.Add(Number(r.Frames.Low01Fps));
            f.Add(Number(r.Frames.WorstMs));
            f.Add(Number(r.Frames.Over33));
            f.Add(Number(r.Frames.Over50));
            // A null or short Counters array yields empty fields, so the column count stays the
            // same.
            for (int i = 0; i < CounterColumns.Length; i++)
                f.Add(Number(r.Counters != null && i < r.Counters.Length ? r.Counters[i] : double.NaN));
            f.Add(Field(r.Toggles));
            f.Add(Field(r.Graphics));
            f.Add(Field(r.Horizon));
            f.Add(Field(r.System));
            // The flag is written as the literal text "si" or "no".
            f.Add(r.SettleTimedOut ? "si" : "no");
            return string.Join(",", f.ToArray());
        }

        /// <summary>Una fila de trazas por frame, con los números redondeados
        /// a 0.###.</summary>
        public static string FrameRow(int frame, float t, float ms, double[] counters)
        {
            var f = new List<string>();
            f.Add(Number(frame));
            f.Add(Number(t));
            f.Add(Number(ms));
            for (int i = 0; i < CounterColumns.Length; i++)
                f.Add(Number(counters != null && i < counters.Length ? counters[i] : double.NaN));
            return string.Join(",", f.ToArray());
        }

        /// <summary>Número redondeado a milésimas con punto decimal y sin
        /// separadores de miles.</summary>
        public static string Number(double v)
        {
            // Empty fields let a reader tell a missing value apart from zero.
            if (double.IsNaN(v) || double.IsInfinity(v)) return string.Empty;
            // 16.66666 becomes "16.667", 60 becomes "60" and 0.0004 becomes "0".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Entrecomilla un campo libre (etiqueta del usuario) si lo
        /// necesita.</summary>
        public static string Field(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Only commas, quotes, CR and LF force quoting. Embedded quotes are doubled, so ab"c
            // is written as "ab""c".
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
