/*
 * Runs a repeatable frame-time benchmark at a named spot saved in a text file. MarkPoint stores
 * points as lines and LoadPoints reads them back. Start checks that the player stands at the
 * point, creates a BenchPlan, begins a Toggles session, pins Horizon's adaptive mode off and opens
 * a CSV for the run. Tick must then be called once per frame: it advances the plan, logs each
 * measured frame, sums the counters and writes the camera sweep into the static fields. A run ends
 * either in Finish, which writes the summary and calls onDone, or in Cancel, which calls onCancel;
 * both go through Close, which resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime
{
    // Un benchmark en un punto marcado: espera a que todo cargue, calienta y mide, girando la cámara mientras mide.
    // Se cancela si el jugador sale del mundo o se aleja del punto.
    internal sealed class BenchRunner
    {
        /// <summary>
        /// Start rejects a player farther away than this. Tick cancels only beyond 3.5 m, which
        /// leaves a metre of slack for small drift.
        /// </summary>
        public const float MaxDistanceFromPoint = 2.5f; // si estás más lejos al empezar, no mide (aviso).
        /// <summary>
        /// True between a successful Start and the next Close; it is static, so code without a
        /// runner reference can see whether a sweep is active.
        /// </summary>
        public static bool SweepActive;
        /// <summary>
        /// Absolute camera yaw (the point's yaw plus the sweep offset) and pitch for the current
        /// measurement time, written by SetPose.
        /// </summary>
        public static float SweepYaw, SweepPitch;

        private readonly Counters _counters;
        private readonly Toggles _toggles;
        private readonly HorizonBridge _horizon;

        /// <summary>
        /// Running sums and sample counts for each counter column. They are kept separately so that
        /// NaN samples don't pull the average down.
        /// </summary>
        private double[] _counterSum;
        private int[] _counterN;

        /// <summary>
        /// Non-null exactly while a run is active; Running, Status and Tick all depend on it.
        /// </summary>
        private BenchPlan _plan;
        private BenchPoint _point;
        private string _label;
        private StreamWriter _csv;
        /// <summary>
        /// Finish and Cancel null both callbacks before invoking either one, so a run reports only
        /// once.
        /// </summary>
        private Action<BenchResult> _onDone;
        private Action<string> _onCancel;
        /// <summary>
        /// Milliseconds of each measured frame; the list is reused across runs and cleared in
        /// Start.
        /// </summary>
        private readonly List<float> _frames = new List<float>();

        public BenchRunner(Counters counters, Toggles toggles, HorizonBridge horizon)
        {
            _counters = counters;
            _toggles = toggles;
            _horizon = horizon;
        }

        public bool Running => _plan != null;
        public string Status
        {
            get
            {
                // An idle runner shows an empty status.
                if (_plan == null) return string.Empty;
                string phase = _plan.Phase == BenchPhase.Settle ? "esperando a que todo cargue"
                    : _plan.Phase == BenchPhase.Warmup ? "calentando" : "midiendo";
                return PerfLocalization.T("talronor_perf_hud_bench", _point.Name + (string.IsNullOrEmpty(_label) ? string.Empty : " " + _label), phase, _plan.PhaseTime.ToString("0", CultureInfo.InvariantCulture));
            }
        }

        #region Puntos de medición
        public static string PointsFile => Path.Combine(PerfPlugin.DataDir, "bench_puntos.txt");

        // Formato de línea: nombre;x;y;z;giro. Las líneas que empiezan por # se ignoran.
        public static List<BenchPoint> LoadPoints()
        {
            List<BenchPoint> points = new List<BenchPoint>();
            // A missing file gives an empty list rather than an error.
            if (!File.Exists(PointsFile)) return points;
            foreach (string line in File.ReadAllLines(PointsFile, Encoding.UTF8))
            {
                string[] f = line.Split(';');
                // The # test is needed even after the split, because the header line that
                // MarkPoint writes itself splits into five fields. Fields after the fifth are
                // ignored.
                if (f.Length < 5 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                // Only FormatException is caught, so a line with a non-numeric coordinate is
                // dropped while the other lines still load.
                try
                {
                    points.Add(new BenchPoint
                    {
                        Name = f[0],
                        Position = new Vector3(float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture)),
                        Yaw = float.Parse(f[4], CultureInfo.InvariantCulture),
                    });
                }
                catch (FormatException) { /* línea estropeada: se salta */ }
            }
            return points;
        }

        public static bool TryGetPoint(string name, out BenchPoint point)
        {
            // The file is read again on every lookup, and the first case-insensitive match wins.
            foreach (BenchPoint p in LoadPoints())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) { point = p; return true; }
            point = default;
            return false;
        }

        public static string MarkPoint(string name)
        {
            Player player = Player.m_localPlayer;
            Camera cam = RenderOverrides.MainCamera;
            if (player == null || cam == null) return "hay que estar en el mundo para marcar un punto.";
            // A semicolon in the name would split it into extra fields when the file is read back.
            if (string.IsNullOrEmpty(name) || name.IndexOf(';') >= 0) return "nombre de punto inválido.";
            List<BenchPoint> points = LoadPoints();
            // Marking an existing name replaces it regardless of case, so each name maps to one
            // spot.
            points.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            Vector3 pos = player.transform.position;
            // The yaw comes from the camera, not the player, so the sweep starts out facing the
            // way the view faced when the point was marked.
            points.Add(new BenchPoint { Name = name, Position = pos, Yaw = cam.transform.eulerAngles.y });
            Directory.CreateDirectory(PerfPlugin.DataDir);
            List<string> lines = new List<string> { "# nombre;x;y;z;giro  (talronor_perf bench marcar <nombre>)" };
            foreach (BenchPoint p in points)
                lines.Add(p.Name + ";" + p.Position.x.ToString("0.###", CultureInfo.InvariantCulture) + ";" + p.Position.y.ToString("0.###", CultureInfo.InvariantCulture) + ";"
                    + p.Position.z.ToString("0.###", CultureInfo.InvariantCulture) + ";" + p.Yaw.ToString("0.#", CultureInfo.InvariantCulture));
            // The whole file is rewritten, with coordinates to three decimals and yaw to one
            // decimal.
            File.WriteAllLines(PointsFile, lines.ToArray(), Encoding.UTF8);
            return "punto «" + name + "» guardado en " + pos.ToString("F1") + ".";
        }
        #endregion

        // Arranca una medición en `point`; el jugador tiene que estar a menos de MaxDistanceFromPoint.
        public string Start(BenchPoint point, float seconds, string label, Action<BenchResult> onDone, Action<string> onCancel)
        {
            if (Running) return "ya hay un benchmark corriendo (talronor_perf bench parar).";
            Player player = Player.m_localPlayer;
            if (player == null) return "hay que estar en el mundo.";
            float dist = Vector3.Distance(player.transform.position, point.Position);
            // For example, standing 3.0 m from the point returns the distance message, and nothing
            // is set up.
            if (dist > MaxDistanceFromPoint)
                return "acércate al punto «" + point.Name + "» (estás a " + dist.ToString("0.0", CultureInfo.InvariantCulture) + " m; máximo " + MaxDistanceFromPoint + " m).";
            _point = point; _label = label ?? string.Empty; _onDone = onDone; _onCancel = onCancel;
            _plan = new BenchPlan(seconds);
            _frames.Clear();
            // One slot per CounterColumns entry, created fresh for each run.
            _counterSum = new double[BenchReport.CounterColumns.Length];
            _counterN = new int[BenchReport.CounterColumns.Length];
            // The session begins before the file is opened, so the failure path calls Close to end
            // it again.
            _toggles.BeginSession();
            // Dejar fijo el modo adaptativo de Horizon durante la medición, para que no cambie la calidad a media corrida.
            _horizon.SetTemp("Adaptive", false);
            string dir = Path.Combine(PerfPlugin.DataDir, "bench");
            // Safe turns point "Base 1" with label "low" into Base_1_low_, followed by the
            // timestamp.
            string file = Safe(point.Name) + (string.IsNullOrEmpty(_label) ? string.Empty : "_" + Safe(_label))
                + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv";
            // The timestamp in the name keeps repeated runs from overwriting each other; the false
            // argument overwrites only a same-second clash.
            // A folder or file that cannot be opened ends the session it just began.
            try { Directory.CreateDirectory(dir); _csv = new StreamWriter(Path.Combine(dir, file), false, new UTF8Encoding(false)); }
            catch (Exception e) { Close(); return "no se pudo abrir el archivo del benchmark: " + e.Message; }
            _csv.WriteLine(BenchReport.FrameHeader);
            // The pose for time zero is set before SweepActive becomes true, so the first swept
            // frame never uses old angles.
            SetPose(0f);
            SweepActive = true;
            return "benchmark «" + point.Name + "» " + _label + ": quieto y sin tocar nada; espera + 5 s de calentamiento + "
                + _plan.MeasureSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.";
        }

        // Un frame del benchmark: avanza el plan y, mientras mide, registra el frame y los contadores.
        public void Tick(float dt)
        {
            if (_plan == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) { Cancel("saliste del mundo"); return; }
            if (Vector3.Distance(player.transform.position, _point.Position) > 3.5f) { Cancel("te moviste del punto"); return; }
            // Captured before Step, so the frame that finishes the measurement is still recorded.
            // Its time column then uses MeasureSeconds, because PhaseTime already belongs to the
            // next phase.
            BenchPhase before = _plan.Phase;
            BenchPhase step = _plan.Step(dt, SpawnControl.PendingNear);
            if (before == BenchPhase.Measure)
            {
                float ms = dt * 1000f;
                _frames.Add(ms);
                double[] c = _counters.Snapshot();
                // The loop stops at the shorter array. A NaN sample is skipped per column; for
                // example, samples of 10, NaN and 14 give a sum of 24 over 2 samples and an
                // average of 12.
                for (int i = 0; i < c.Length && i < _counterSum.Length; i++)
                    if (!double.IsNaN(c[i])) { _counterSum[i] += c[i]; _counterN[i]++; }
                _csv.WriteLine(BenchReport.FrameRow(_frames.Count, _plan.Phase == BenchPhase.Measure ? _plan.PhaseTime : _plan.MeasureSeconds, ms, c));
            }
            // The pose updates only while measuring continues; when Step returns Done, Finish runs
            // instead.
            if (step == BenchPhase.Measure) { SetPose(_plan.PhaseTime); return; }
            if (step == BenchPhase.Done) Finish();
        }

        // Corta la medición y avisa con el motivo.
        public void Cancel(string reason)
        {
            if (_plan == null) return;
            // Close runs before the callback, so a callback that calls Start again finds the
            // runner idle.
            Close();
            Action<string> fail = _onCancel;
            _onCancel = null; _onDone = null;
            if (fail != null) fail(reason);
        }

        // Resume la medición, la añade al resumen y avisa con el resultado.
        private void Finish()
        {
            BenchResult result = new BenchResult
            {
                Utc = DateTime.UtcNow,
                Point = _point.Name,
                Label = _label,
                Frames = FrameStats.Summarize(_frames),
                Toggles = Toggles.Codes(),
                Graphics = PerfController.GraphicsSummary(),
                Horizon = _horizon.Describe(),
                System = PerfController.SystemSummary(),
                SettleTimedOut = _plan.SettleTimedOut,
            };
            for (int i = 0; i < result.Counters.Length; i++)
                result.Counters[i] = _counterN[i] > 0 ? _counterSum[i] / _counterN[i] : double.NaN;
            // The summary is appended before Close and the callback. A write failure is only
            // logged, so onDone still fires.
            AppendSummaryLine(result);
            Close();
            Action<BenchResult> done = _onDone;
            _onDone = null; _onCancel = null;
            if (done != null) done(result);
        }

        private void AppendSummaryLine(BenchResult r)
        {
            try
            {
                string file = Path.Combine(PerfPlugin.DataDir, "bench_resumen.csv");
                // The header is written only when this call creates the file; later runs append
                // rows under it.
                bool fresh = !File.Exists(file);
                using (StreamWriter sw = new StreamWriter(file, true, new UTF8Encoding(false)))
                {
                    if (fresh) sw.WriteLine(BenchReport.SummaryHeader);
                    sw.WriteLine(BenchReport.SummaryRow(r));
                }
            }
            catch (Exception e) { PerfPlugin.Log.LogWarning("talronor.perf: no se pudo escribir bench_resumen.csv: " + e.Message); }
        }

        private void Close()
        {
            // Clears the static sweep flag first, then _plan so that Running turns false, then
            // disposes the CSV while ignoring errors, and finally ends the toggles session. It can
            // be called when no file is open.
            SweepActive = false;
            _plan = null;
            try { if (_csv != null) _csv.Dispose(); } catch (Exception) { }
            _csv = null;
            _toggles.EndSession();
        }

        // Pose de la cámara a los t segundos de medición.
        private void SetPose(float t)
        {
            float yawOffset, pitch;
            // BenchPlan.Sweep maps t within MeasureSeconds to a yaw offset and a pitch; the offset
            // is then added to the point's saved yaw.
            BenchPlan.Sweep(t, _plan.MeasureSeconds, out yawOffset, out pitch);
            SweepYaw = _point.Yaw + yawOffset;
            SweepPitch = pitch;
        }

        private static string Safe(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Any character other than a letter, digit, hyphen or underscore becomes an
            // underscore, which keeps spaces and path separators out of the file name.
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }
    }
}
