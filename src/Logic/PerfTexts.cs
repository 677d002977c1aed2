/*
 * Provides the Spanish fallback table for the HUD and panel texts, keyed by talronor_perf_* tokens
 * without a leading "$". Its shape fits the embeddedSpanish base layer of
 * PerfLocalization.Register. The values are composite format strings whose {n} placeholders are
 * filled by PerfLocalization.T.
 */
using System.Collections.Generic;

namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Frases del HUD y del panel. Tokens <c>talronor_perf_*</c> con valor en
    /// español.
    /// </summary>
    public static class PerfTexts
    {
        /// <summary>
        /// Shared key constants, so the panel and this table cannot drift apart on the token name.
        /// </summary>
        public const string Label = "talronor_perf_settings_label";
        public const string Tip = "talronor_perf_settings_tip";

        /// <summary>Tabla de respaldo para cuando no hay fichero de
        /// traducción.</summary>
        public static IDictionary<string, string> Spanish()
        {
            // A new dictionary is built on each call, so a caller may change it freely. Each
            // placeholder index must be covered by the arguments passed to T. The scene line uses
            // {0} to {6}, so it needs seven arguments, or the text is shown unformatted.
            return new Dictionary<string, string>
            {
                { Label, "TELDEBEX Performance (más FPS)" },
                { Tip,
                    "Experimental. Más FPS y menos tirones en bases grandes: aplaza la limpieza de memoria "
                    + "de cada hora a un momento tranquilo, limita cuántas antorchas proyectan sombra a la vez "
                    + "y reparte la aparición de objetos al llegar a una base. Solo cambia cómo se dibuja en "
                    + "tu PC: no afecta a los demás jugadores ni al servidor. Ctrl+F9 muestra el medidor." },
                { "talronor_perf_hud_fps", "FPS {0}  ({1} ms)   1% {2}   0,1% {3}   peor {4} ms" },
                { "talronor_perf_hud_cpu", "CPU {0}   render {1}   GPU {2}" },
                { "talronor_perf_hud_draw", "Draw {0}   lotes {1}   SetPass {2}   tris {3}   proyectan sombra {4}   basura {5}/frame" },
                { "talronor_perf_hud_scene", "Piezas {0}   objetos {1}   por crear {2}   luces {3}/{4}   con sombra {5} (quitadas {6})" },
                { "talronor_perf_hud_horizon", "Horizon: {0}" },
                { "talronor_perf_hud_toggles", "Mejoras: {0}" },
                { "talronor_perf_hud_prof", "Sistemas (ms/frame, máx):" },
                { "talronor_perf_hud_bench", "Benchmark «{0}»: {1} {2} s" },
                { "talronor_perf_na", "n/d" },
                { "talronor_perf_bench_done", "Benchmark «{0}»: {1} FPS (1% low {2})" },
                { "talronor_perf_bench_cancel", "Benchmark cancelado: {0}" },
                { "talronor_perf_enabled_msg", "TELDEBEX Performance encendido" },
                { "talronor_perf_disabled_msg", "TELDEBEX Performance apagado" },
            };
        }
    }
}
