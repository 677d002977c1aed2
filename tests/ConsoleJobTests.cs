/*
 * Checks the console side of the plugin once it has started: the saved configuration, the status
 * report, help, the on/off switch, the on-screen overlay, the counter list and the layering of
 * translations. Each test begins with Started.Ensure, sometimes forcing the switch on or off. It
 * then types commands and inspects the returned text, GUI.Labels, the player's last message, the
 * config file or files in Started.Data.
 */
using System.IO;
using System.Linq;
using TALRONOR.Perf.Example;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;
using TALRONOR.Perf.Runtime;
using UnityEngine;
using Xunit;

namespace TALRONOR.Perf.Tests
{
    /// <summary>Jobs 1–6 and 19: start, status, help, switch, overlay, counters, localization.</summary>
    public class ConsoleJobTests
    {
        [Fact]
        public void StartBindsAndSavesConfigPatchesAndRunsTheController()
        {
            Started.Ensure();
            string[] cfg = File.ReadAllLines(Started.Cfg);
            // Counts the key = value lines outside comments; start-up must have bound and written
            // fourteen settings.
            Assert.Equal(14, cfg.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            // The failed patch targets are joined into the failure text, so a degraded start shows
            // which targets did not patch.
            Assert.False(SafePatch.IsDegraded, string.Join("; ", SafePatch.FailedTargets));
            Assert.NotNull(PerfController.Instance);
            Assert.True(SettingsRow.SavePatched);
        }

        [Fact]
        public void StatusListsEachPartOfTheRunningPlugin()
        {
            Started.Ensure();
            // The bare command and both status aliases must give the same kind of report, each
            // containing every listed part and no degraded-mode warning.
            foreach (string sub in new[] { "talronor_perf", "talronor_perf estado", "talronor_perf status" })
            {
                string text = Started.Text(sub);
                Assert.StartsWith("MEL Performance 0.1.0 · ENCENDIDO · Valheim 0.220.5", text);
                foreach (string part in new[] { "fila en Accesibilidad:", "mejoras: aplazar:", "render: ", "carga de objetos: por crear", "limpieza de assets:", "horizon: encendido", "hilos de render:", "datos en " + Started.Data })
                    Assert.Contains(part, text);
                Assert.DoesNotContain("MODO DEGRADADO", text);
            }
        }

        [Fact]
        public void HelpListsCommandsThenToggles()
        {
            // Help is checked with the plugin switched off, so it answers in either state.
            Started.Ensure(on: false);
            string text = Started.Text("talronor_perf ayuda");
            Assert.Contains("talronor_perf bench marcar <punto>", text);
            // The list of improvements for ab/diff must come before the shadow entry, after the
            // command list.
            Assert.True(text.IndexOf("mejoras para ab/diff:") < text.IndexOf("  sombras: tope de sombras"));
            Assert.Equal(text, Started.Text("talronor_perf help"));
        }

        [Fact]
        public void SwitchIsSavedAndOffRefusesOtherSubcommands()
        {
            Started.Ensure(on: true);
            // off is written to the config file immediately and announced to the player.
            Started.Type("talronor_perf off");
            Assert.Contains("Enabled = false", File.ReadAllText(Started.Cfg));
            Assert.Equal("TELDEBEX Performance apagado", Player.m_localPlayer.m_lastMessage);
            // While the plugin is off, other subcommands such as bench puntos are refused, but
            // status still answers and shows the off state.
            Assert.Contains("está apagado", Started.Text("talronor_perf bench puntos"));
            Assert.Contains("APAGADO", Started.Text("talronor_perf"));
            Started.Type("talronor_perf on");
            Assert.Contains("Enabled = true", File.ReadAllText(Started.Cfg));
            Assert.Equal("TELDEBEX Performance encendido", Player.m_localPlayer.m_lastMessage);
            // After switching back on, an unknown word gets the unknown-subcommand reply.
            Assert.Contains("subcomando desconocido", Started.Text("talronor_perf xyz"));
        }

        [Fact]
        public void OverlayShowsWithHudAndShortcutButNotWhileTyping()
        {
            Started.Ensure();
            // Lets 30 frames pass so frame timing has samples before the overlay is shown.
            Host.Frames(30);
            Started.Type("talronor_perf hud");
            Host.Frames(2);
            string screen = string.Join("\n", GUI.Labels);
            Assert.Contains("MEL Performance 0.1.0", screen);
            // 60 FPS at a fixed 60-frame step gives 1000 / 60 = 16.7 ms per frame.
            Assert.Matches(@"FPS 60  \(16\.7 ms\)", screen);
            // CPU, render and GPU read n/d here; the counters file below likewise reports
            // FrameTimingManager as not enabled.
            Assert.Contains("CPU n/d   render n/d   GPU n/d", screen);
            Assert.Matches(@"Draw \d+   lotes \d+   SetPass \d+   tris \d+k   proyectan sombra \d+   basura \d+ KB/frame", screen);
            Assert.Matches(@"Piezas \d+   objetos \d+   por crear \d+   luces 6/6", screen);
            // With the console open, Ctrl+F9 is ignored and the overlay stays up. With the console
            // closed, the same shortcut hides it.
            global::Console.instance.m_visible = true;
            Host.Do("key LeftControl+F9");
            Host.Frames(2);
            Assert.NotEmpty(GUI.Labels);
            global::Console.instance.m_visible = false;
            Host.Do("key LeftControl+F9");
            Host.Frames(2);
            Assert.Empty(GUI.Labels);
        }

        [Fact]
        public void CountersAreListedAndSaved()
        {
            Started.Ensure();
            Host.Frames(2);
            var lines = Started.Type("talronor_perf contadores");
            // After two frames the first listed counter, draw calls, reads as available.
            Assert.Equal("  OK   Render / Draw Calls Count", lines[0]);
            string file = File.ReadAllText(Path.Combine(Started.Data, "contadores.txt"));
            Assert.Contains("FrameTimingManager: no habilitado", file);
            Assert.Contains("    Memory / GC Allocated In Frame", file);
            Assert.True(PerfController.Instance.Counters[0] > 0);
        }

        [Fact]
        public void TranslationsLayerOverTheEmbeddedTable()
        {
            Started.Ensure();
            // With no translation files registered, the label comes from the embedded Spanish
            // table.
            Assert.Equal("TELDEBEX Performance (más FPS)", PerfLocalization.T(PerfTexts.Label));
            string dir = Path.Combine(Started.Folder, "plugin");
            Directory.CreateDirectory(Path.Combine(dir, "Translations"));
            // Override files for two languages, using keys both with and without a leading $.
            File.WriteAllText(Path.Combine(dir, "Translations", "Spanish.json"), "{\"talronor_perf_na\": \"nd\", \"$talronor_perf_bench_cancel\": \"Cortado: {0}\"}");
            File.WriteAllText(Path.Combine(dir, "Translations", "English.json"), "{\"talronor_perf_na\": \"n/a\", \"talronor_perf_hud_horizon\": \"Horizon {3}\"}");
            // The finally block re-registers with no folder, so later tests see only the embedded
            // table again.
            try
            {
                PerfLocalization.Register(null, dir, PerfTexts.Spanish());
                // For the same key the English file's value wins over the Spanish one.
                Assert.Equal("n/a", PerfLocalization.T("talronor_perf_na"));
                Assert.Equal("Cortado: x", PerfLocalization.T("$talronor_perf_bench_cancel", "x"));
                // A template whose placeholder index has no matching argument is returned
                // unformatted and does not throw.
                Assert.Equal("Horizon {3}", PerfLocalization.T("talronor_perf_hud_horizon", "a"));
                // An unknown token is returned unchanged.
                Assert.Equal("no_such_token", PerfLocalization.T("no_such_token"));
            }
            finally { PerfLocalization.Register(null, null, PerfTexts.Spanish()); }
        }
    }
}
