using System;
using System.Collections.Generic;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

namespace TALRONOR.Perf.Runtime
{
    // Lecturas de Unity: las llamadas de dibujo reales del frame (no un contador nuestro), el tiempo
    // que usa la CPU para mandarlas y el tiempo que usa la tarjeta para dibujarlas.
    //
    // ProfilerRecorder lee estos contadores:
    //   · se pide por NOMBRE Y CATEGORÍA (no por posición); si Unity no ofrece uno, Valid da falso y
    //     Describe lo dice, en vez de inventar — "no sé" antes que una columna plausible y muerta;
    //   · solo se leen mientras está activo (SetActive), así que quien no lo usa no paga nada.
    //
    // FrameTimingManager solo se lee si IsFeatureEnabled lo permite; si no, timingEnabled queda
    // falso y los tiempos se quedan en NaN.
    internal sealed class Counters : IDisposable
    {
        private readonly Rec[] _recs = new Rec[]
        {
            new Rec { Category = ProfilerCategory.Render, Name = "Draw Calls Count" },
            new Rec { Category = ProfilerCategory.Render, Name = "Batches Count" },      // "Batches" en el overlay
            new Rec { Category = ProfilerCategory.Render, Name = "SetPass Calls Count" },// "SetPass"
            new Rec { Category = ProfilerCategory.Render, Name = "Triangles Count" },
            new Rec { Category = ProfilerCategory.Render, Name = "Shadow Casters Count" },
            new Rec { Category = ProfilerCategory.Memory, Name = "GC Allocated In Frame" },
        };
        private readonly double[] _values;

        /// <summary>
        /// The values start as NaN so that reading before the first Sample shows "unknown" and not
        /// zero.
        /// </summary>
        public Counters() { _values = new double[_recs.Length]; Clear(); }

        private bool _timingEnabled;
        private bool _active;
        /// <summary>
        /// Buffer of one element reused on every frame, so GetLatestTimings does not allocate.
        /// </summary>
        private readonly FrameTiming[] _timings = new FrameTiming[1];

        public void SetActive(bool active)
        {
            // A repeated call with the same state does nothing; without this check, a second
            // activation would start new recorders over the old ones without disposing them.
            if (active == _active) { return; }
            _active = active;
            // Dispose resets every Recorder to default, so Describe after deactivation reports all
            // counters as n/d, and Clear puts the values back to NaN.
            if (!active) { Dispose(); Clear(); return; }   // liberar para que un recorder olvidado no cuente siempre
            for (int i = 0; i < _recs.Length; i++)
            {
                // Capacity 1 keeps only the latest sample; a counter this Unity build does not
                // offer either throws here or leaves the recorder invalid, and Sample turns both
                // cases into NaN.
                try { _recs[i].Recorder = ProfilerRecorder.StartNew(_recs[i].Category, _recs[i].Name, 1, ProfilerRecorderOptions.Default); }
                catch (Exception) { }
            }
            try { _timingEnabled = FrameTimingManager.IsFeatureEnabled(); }
            catch (Exception) { _timingEnabled = false; }
        }

        private void Clear()
        {
            for (int i = 0; i < _values.Length; i++) { _values[i] = double.NaN; }
            CpuMainMs = CpuRenderMs = GpuMs = double.NaN;
            _timingEnabled = false;
        }

        public double CpuMainMs { get; private set; }
        public double CpuRenderMs { get; private set; }
        public double GpuMs { get; private set; }

        /// <summary>
        /// No bounds check: the valid range is 0 to Length-1, in the order of _recs.
        /// </summary>
        public double this[int index] { get { return _values[index]; } }

        public int Length { get { return _values.Length; } }

        public void Sample()
        {
            if (!_active) { return; }
            for (int i = 0; i < _recs.Length; i++)
            {
                ProfilerRecorder r = _recs[i].Recorder;
                // "GC en frame" llega en bytes; llevamos KB.
                double v = r.Valid ? r.LastValue : double.NaN;
                // Index 5 is the GC Allocated In Frame entry, the last in _recs; inserting or
                // reordering entries there would shift this bytes-to-KB division onto another
                // counter. NaN is carried through unscaled.
                _values[i] = i == 5 && !double.IsNaN(v) ? v / 1024.0 : v;
            }
            if (_timingEnabled)
            {
                FrameTimingManager.CaptureFrameTimings();
                // If no timing is returned, the previous CPU and GPU values stay in place rather
                // than going back to NaN.
                if (FrameTimingManager.GetLatestTimings(1, _timings) > 0)
                {
                    CpuMainMs = _timings[0].cpuMainThreadFrameTime;
                    CpuRenderMs = _timings[0].cpuRenderThreadFrameTime;
                    GpuMs = _timings[0].gpuFrameTime;
                }
            }
        }

        /// <summary>
        /// The copy lets the caller keep a frame's values while Sample keeps overwriting _values.
        /// </summary>
        public double[] Snapshot() { return (double[])_values.Clone(); }

        // Una línea por contador. "n/d" es información, no un error.
        public List<string> Describe()
        {
            var lines = new List<string>();
            for (int i = 0; i < _recs.Length; i++)
            {
                lines.Add((_recs[i].Recorder.Valid ? "  OK   " : "  n/d  ")
                          + _recs[i].Category.Name + " / " + _recs[i].Name);
            }
            lines.Add("  FrameTimingManager: " + (_timingEnabled ? "habilitado" : "no habilitado en este build"));

            // Catálogo completo de lo que Unity ofrece en ESTE build.
            try
            {
                var all = new List<ProfilerRecorderHandle>();
                ProfilerRecorderHandle.GetAvailable(all);
                lines.Add("  Disponibles en total: " + all.Count);
                var shown = new List<string>();
                foreach (ProfilerRecorderHandle h in all)
                {
                    ProfilerRecorderDescription d = ProfilerRecorderHandle.GetDescription(h);
                    shown.Add(d.Category.Name + " / " + d.Name);
                }
                shown.Sort(StringComparer.Ordinal);
                foreach (string s in shown) { lines.Add("    " + s); }
            }
            catch (Exception ex) { lines.Add("  (no se pudo listar: " + ex.Message + ")"); }
            return lines;
        }

        private struct Rec
        {
            public ProfilerCategory Category;
            public string Name;
            public ProfilerRecorder Recorder;
        }

        public void Dispose()
        {
            for (int i = 0; i < _recs.Length; i++)
            {
                // Un Dispose que lanza no puede impedir liberar los que quedan por delante.
                try { _recs[i].Recorder.Dispose(); } catch (Exception) { }
                // Resetting to default leaves Valid false, so Describe and Sample see the slot as
                // empty and not as a freed recorder.
                _recs[i].Recorder = default(ProfilerRecorder);
            }
        }
    }
}
