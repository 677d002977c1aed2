/*
 * Registers one console command, "talronor_perf", and routes its second word to a subcommand that
 * acts on the shared PerfController.Instance. The flow runs from the lambda in Register to Run,
 * which sends prof, bench and estado work to Prof, BenchCmd and Status. "on" and "off" are handled
 * before the check that refuses most subcommands while the mod is switched off. Errors from any
 * subcommand are caught in one place, so they reach both the console and the log. Status is a lazy
 * sequence, so its lines are built only as the caller reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// La interfaz de MEL Performance. Empieza por <c>talronor_perf</c> (igual que el resto de la familia «talronor_»: <c>talronor_perf help</c>).
    /// Sale en la consola del juego (tecla F5).
    /// </summary>
    internal static class PerfCommands
    {
        /// <summary>
        /// The controller is looked up each time the command runs rather than at registration, so a
        /// command typed before the controller exists gets a message instead of a null reference.
        /// </summary>
        public static void Register()
        {
            new Terminal.ConsoleCommand("talronor_perf", "MEL Performance: talronor_perf ayuda", args =>
            {
                PerfController ctl = PerfController.Instance;
                if (ctl == null) { args.Context.AddString("talronor.perf: no está activo en este proceso."); return; }
                // Args[0] is the command name itself, so the subcommand is Args[1], lowercased;
                // typing only "talronor_perf" gives an empty string, which the switch treats as
                // status.
                string sub = args.Length > 1 ? args.Args[1].ToLowerInvariant() : string.Empty;
                // The console shows only the exception message, while the log gets the full
                // exception with its stack trace.
                try { Run(ctl, sub, args); }
                catch (Exception ex) { args.Context.AddString("talronor.perf: error: " + ex.Message); PerfPlugin.Log.LogWarning("talronor.perf: error en el comando: " + ex); }
            });
        }

        static void Run(PerfController ctl, string sub, Terminal.ConsoleEventArgs args)
        {
            Terminal t = args.Context;
            // on/off antes del corte por «enciende el ajuste»: con el mod apagado, talronor_perf on lo enciende.
            if (sub == "on") { PerfPlugin.Enabled.Value = true; t.AddString("talronor.perf: encendido (queda guardado; también en Ajustes → Accesibilidad)."); return; }
            if (sub == "off") { PerfPlugin.Enabled.Value = false; t.AddString("talronor.perf: apagado: el juego queda como sin el mod."); return; }
            // With the mod off, only status and help pass this check (empty, estado, status,
            // ayuda, help); for example, "talronor_perf hud" prints the switch-on hint and stops.
            if (!PerfPlugin.On && sub != string.Empty && sub != "estado" && sub != "status" && sub != "ayuda" && sub != "help")
            { t.AddString("talronor.perf: MEL Performance está apagado. Enciéndelo en Ajustes → Accesibilidad → \"MEL Performance (más FPS)\" o con talronor_perf on."); return; }
            switch (sub)
            {
                case "estado":
                case "status":
                case "":
                    // Each status line goes to both the console and the BepInEx log, so the state
                    // can be read later from the log file.
                    foreach (string line in Status(ctl)) { t.AddString(line); PerfPlugin.Log.LogInfo(line); }
                    return;
                case "ayuda":
                case "help":
                    foreach (string h in Help) t.AddString(h);
                    t.AddString("mejoras para ab/diff:");
                    // The general help is followed by the improvement codes that ab and diff
                    // accept, taken from the controller's toggles.
                    foreach (string h in ctl.Toggles.Help()) t.AddString(h);
                    return;
                case "hud":
                    ctl.ToggleOverlay();
                    return;
                case "contadores":
                case "counters":
                {
                    var lines = ctl.Counters.Describe();
                    // The directory is created first so the write works on a first run; the file
                    // gets every counter, but the console shows only the first 8 lines.
                    Directory.CreateDirectory(PerfPlugin.DataDir);
                    string path = Path.Combine(PerfPlugin.DataDir, "contadores.txt");
                    File.WriteAllLines(path, lines.ToArray());
                    foreach (string l in lines.Take(8)) t.AddString(l);
                    t.AddString("lista completa en " + path);
                    return;
                }
                case "prof":
                    // With no third word, the profiler prints its report.
                    Prof(ctl, t, args.Length > 2 ? args.Args[2].ToLowerInvariant() : "reporte");
                    return;
                case "bench":
                    BenchCmd(ctl, t, args);
                    return;
                case "ab":
                    // ab needs four words (command, "ab", improvement, point); with fewer, it
                    // prints usage and the list of improvements.
                    if (args.Length < 4)
                    {
                        t.AddString("uso: talronor_perf ab <mejora> <punto> [segundos] [rondas]. Mejoras:");
                        foreach (string h in ctl.Toggles.Help()) t.AddString(h);
                        return;
                    }
                    if (!BenchRunner.TryGetPoint(args.Args[3], out BenchPoint abPoint))
                    { t.AddString("no hay un punto «" + args.Args[3] + "» (talronor_perf bench marcar " + args.Args[3] + ")."); return; }
                    // Seconds fall back to 20 when missing or unparseable.
                    float abSeconds = args.Length > 4 ? ParseFloat(args.Args[4], 20f) : 20f;
                    int rounds = args.Length > 5 ? (int)ParseFloat(args.Args[5], 1f) : 1;
                    t.AddString(ctl.StartAb(args.Args[2], abPoint, abSeconds, Math.Max(1, Math.Min(5, rounds))));
                    return;
                case "diff":
                    // A missing improvement name is passed on as an empty string, and StartDiff
                    // returns the message to show.
                    t.AddString(ctl.StartDiff(args.Length > 2 ? args.Args[2] : string.Empty));
                    return;
                case "dump":
                    t.AddString("talronor.perf: volcado en " + Dump.Write(ctl.Horizon));
                    return;
                default:
                    t.AddString("talronor.perf: subcomando desconocido. talronor_perf ayuda");
                    return;
            }
        }

        static void Prof(PerfController ctl, Terminal t, string op)
        {
            if (op == "off") { ctl.Profiler.Stop(); t.AddString("talronor.perf: instrumentador apagado."); return; }
            if (op == "reset") { ctl.Profiler.Reset(); t.AddString("talronor.perf: instrumentador a cero."); return; }
            if (op == "on")
            {
                string extra = PerfPlugin.ProfilerExtraTargets.Value ?? string.Empty;
                // A null config value becomes empty, and "".Split(',') yields one empty entry. The
                // Horizon controller type is null when MEL Horizons is absent or disabled.
                t.AddString("talronor.perf: " + ctl.Profiler.Start(extra.Split(','), ctl.Horizon.HorizonControllerType));
                t.AddString("  (tiempos inclusivos: un sistema incluye lo que llama; mira el medidor con Ctrl+F9)");
                return;
            }
            // Any word other than off, reset or on asks for the report. It is refused only when
            // the profiler is inactive and has no frames, so stopping it with "off" still leaves
            // the collected data reportable.
            if (!ctl.Profiler.Active && ctl.Profiler.WindowFrames == 0) { t.AddString("talronor.perf: el instrumentador está apagado (talronor_perf prof on)."); return; }
            foreach (SystemProfiler.Row row in ctl.Profiler.Top(15))
                t.AddString("  " + row.AvgMs.ToString("0.000", CultureInfo.InvariantCulture) + " ms/frame (máx " + row.MaxMs.ToString("0.0", CultureInfo.InvariantCulture) + ")  " + row.Key);
            // WriteReport writes the full report under DataDir and returns where it was written.
            t.AddString("reporte completo: " + ctl.Profiler.WriteReport(PerfPlugin.DataDir));
        }

        static void BenchCmd(PerfController ctl, Terminal t, Terminal.ConsoleEventArgs args)
        {
            // The original case is kept so it can be used as a point name; it is lowercased only
            // for keyword matching.
            string op = args.Length > 2 ? args.Args[2] : string.Empty;
            switch (op.ToLowerInvariant())
            {
                case "":
                    t.AddString("uso: talronor_perf bench marcar <punto> | puntos | parar | <punto> [segundos]");
                    return;
                case "marcar":
                case "mark":
                    // The point name is Args[3], or empty when it is missing; MarkPoint returns
                    // the message to print.
                    t.AddString("talronor.perf: " + BenchRunner.MarkPoint(args.Length > 3 ? args.Args[3] : string.Empty));
                    return;
                case "puntos":
                case "points":
                {
                    foreach (BenchPoint p in BenchRunner.LoadPoints())
                        t.AddString("  " + p.Name + "  " + p.Position.ToString("F1") + "  giro " + p.Yaw.ToString("0", CultureInfo.InvariantCulture));
                    return;
                }
                case "stop":
                case "parar":
                    ctl.Bench.Cancel("pedido con talronor_perf bench parar");
                    return;
            }
            // talronor_perf bench <punto> [segundos]
            if (!BenchRunner.TryGetPoint(op, out BenchPoint point)) { t.AddString("no hay un punto «" + op + "» (talronor_perf bench marcar " + op + ")."); return; }
            // The configured BenchSeconds is both the default and the fallback when the seconds
            // argument does not parse.
            float seconds = args.Length > 3 ? ParseFloat(args.Args[3], PerfPlugin.BenchSeconds.Value) : PerfPlugin.BenchSeconds.Value;
            // Start returns the message to print right away. The callbacks notify later, on
            // completion with the average and 1%-low FPS (plus a warning when settling timed out),
            // or on cancellation with its reason.
            t.AddString("talronor.perf: " + ctl.Bench.Start(
                point,
                seconds,
                string.Empty,
                r => PerfController.Notify(PerfLocalization.T("talronor_perf_bench_done", r.Point, r.Frames.AvgFps.ToString("0.0", CultureInfo.InvariantCulture), r.Frames.Low1Fps.ToString("0.0", CultureInfo.InvariantCulture)) + (r.SettleTimedOut ? " (ojo: quedaban objetos por crear)" : string.Empty)),
                reason => PerfController.Notify(PerfLocalization.T("talronor_perf_bench_cancel", reason))));
        }

        /// <summary>
        /// This is an iterator, so every counter and description is read at the moment its line is
        /// enumerated, not when Status is called.
        /// </summary>
        static IEnumerable<string> Status(PerfController ctl)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            yield return "MEL Performance 0.1.0 · " + (PerfPlugin.On ? "ENCENDIDO" : "APAGADO (talronor_perf on o Ajustes → Accesibilidad)") + " · Valheim " + Env.GameVersion + " · " + PerfController.SystemSummary();
            yield return "  fila en Accesibilidad: " + SettingsRow.LastResult;
            yield return "  mejoras: " + Toggles.Codes();
            yield return "  render: " + ctl.Tweaks.Describe() + " · luces " + ctl.Shadows.LightsOn + "/" + ctl.Shadows.LightsTotal + " · con sombra " + ctl.Shadows.GameShadowed + " (quitadas " + ctl.Shadows.Suppressed + ")";
            yield return "  carga de objetos: por crear " + SpawnControl.PendingNear + " · ticks recortados " + SpawnControl.Budget.ThrottledTicks + " · atraso " + SpawnControl.Budget.Deficit.ToString("0", inv) + " obj · " + SpawnControl.Budget.TickRate.ToString("0", inv) + " ticks/s";
            yield return "  limpieza de assets: " + (AssetUnload.Policy.Pending ? "aplazada (esperando un momento tranquilo)" : "nada pendiente");
            yield return "  horizon: " + ctl.Horizon.Describe();
            yield return "  hilos de render: " + PerfController.ThreadingMode() + " · " + PerfController.GraphicsSummary();
            // The degraded-mode line appears only when SafePatch reports failed patches, and it
            // lists their targets joined by "; ".
            if (SafePatch.IsDegraded) yield return "  MODO DEGRADADO, parches que fallaron: " + string.Join("; ", SafePatch.FailedTargets.ToArray());
            yield return "  datos en " + PerfPlugin.DataDir + " · talronor_perf ayuda";
        }

        /// <summary>
        /// Parsing uses the invariant culture and has no thousands separator, so "1.5" gives 1.5 on
        /// any locale, while "1,5" fails and returns the fallback.
        /// </summary>
        static float ParseFloat(string s, float fallback) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

        /// <summary>
        /// Each line is printed as-is by "ayuda"/"help"; the spellings shown here are the ones Run
        /// and BenchCmd match.
        /// </summary>
        static readonly string[] Help =
        {
            "talronor_perf                       estado (mejoras, horizon, picos, contadores)",
            "talronor_perf on|off                enciende o apaga el mod (= Ajustes → Accesibilidad)",
            "talronor_perf hud                   muestra/oculta el medidor (también Ctrl+F9)",
            "talronor_perf contadores            qué contadores del motor hay en este build (y los guarda en un .txt)",
            "talronor_perf prof on|off|reporte|reset   instrumentador: ms por sistema del juego",
            "talronor_perf bench marcar <punto>  guarda tu posición y hacia dónde miras",
            "talronor_perf bench puntos          lista los puntos guardados",
            "talronor_perf bench <punto> [s]     benchmark reproducible desde ese punto (quieto, sin tocar nada)",
            "talronor_perf bench parar           corta el benchmark o A/B en curso",
            "talronor_perf ab <mejora> <punto> [s] [rondas]   A/B con secuencia ABBA (sin guardar la config)",
            "talronor_perf diff <mejora>         captura A y B en el mismo frame y cuenta píxeles distintos",
            "talronor_perf dump                  volcado de cómo se dibujan las piezas y de la base alrededor"
        };
    }
}
