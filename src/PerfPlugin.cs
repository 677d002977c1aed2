/*
 * Client-side BepInEx plugin entry point that declares every setting of the performance mod and
 * starts it. Awake binds the configuration first, because On and the rest of the mod read the
 * static ConfigEntry fields. It then stops early on a dedicated server. Otherwise it sets the data
 * folder, registers the Spanish texts, applies every Harmony patch in the assembly, records
 * whether the accessibility settings save method carries this plugin's patch, and finally attaches
 * PerfController to the plugin's GameObject. An exception during startup is logged, and the steps
 * after it are not done.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;
using TALRONOR.Perf.Runtime;

namespace TALRONOR.Perf
{
    // TELDEBEX Performance, talronor.perf: medidor de FPS y ajustes para ganar FPS. Complementa a talronor.horizon (dependencia opcional).
    [BepInPlugin("talronor.perf", "TELDEBEX Performance", "0.1.0")]
    [BepInDependency("talronor.horizon", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class PerfPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that the static runtime classes can log through the plugin's BepInEx logger;
        /// it is set at the very start of Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;
        /// <summary>
        /// Folder under the BepInEx config path. It stays null on a dedicated server, or if startup
        /// fails before it is set; the benchmark file paths are combined against it.
        /// </summary>
        internal static string DataDir;

        /// <summary>
        /// Harmony instance whose id, talronor.perf, is the owner name that IsPatchedByUs looks
        /// for.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Master switch. The runtime code reads it through On rather than Enabled.Value, so a null
        /// entry counts as off.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyboardShortcut> OverlayKey;
        public static ConfigEntry<bool> OverlayOnStart;
        public static ConfigEntry<bool> DeferAssetUnload;
        public static ConfigEntry<int> PointShadowBudget;
        public static ConfigEntry<PointShadowQuality> PointShadowResolution;
        public static ConfigEntry<float> SunSmallShadowCull;
        public static ConfigEntry<float> SunShadowDistance;
        public static ConfigEntry<bool> DepthNormalsOff;
        public static ConfigEntry<float> SpawnBudgetMs;
        public static ConfigEntry<float> SpawnMaxExtraDelay;
        public static ConfigEntry<bool> HorizonIntegration;
        public static ConfigEntry<string> ProfilerExtraTargets;
        public static ConfigEntry<int> BenchSeconds;

        /// <summary>
        /// False before BindConfig runs and also when binding threw, because Enabled is still null
        /// in both cases.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        private void Awake()
        {
            Log = base.Logger;
            Cfg = base.Config;

            // Binding comes first, and a failure returns at once, so no patch, localization or
            // controller is installed with half-bound settings.
            try { BindConfig(); }
            catch (Exception e) { Log.LogError("talronor.perf: error preparando la configuración; el mod queda apagado: " + e); return; }
            // Logged before the headless check, so server logs also show the versions.
            Log.LogInfo("talronor.perf 0.1.0 | Valheim " + Env.GameVersion + " | Unity " + Application.unityVersion + " | headless=" + Env.IsHeadless);

            // Dedicated servers return here before any Harmony patch or component is added, so the
            // mod changes nothing on the server.
            if (Env.IsHeadless) { Log.LogInfo("talronor.perf: servidor dedicado: nada que hacer (mod de cliente)."); return; }

            try
            {
                // Set before the controller is created, so the code that builds file paths from it
                // has a folder to use.
                DataDir = Path.Combine(Paths.ConfigPath, "talronor.perf");
                PerfLocalization.Register(Log, Path.GetDirectoryName(Info.Location), PerfTexts.Spanish());
                _harmony = new Harmony("talronor.perf");
                // Patching must happen before the SavePatched check below, because that check
                // reads Harmony's patch records and would find nothing earlier.
                SafePatch.PatchAll(Log, _harmony, typeof(PerfPlugin).Assembly);

                // SavePatched is true only when Harmony reports a patch owned by "talronor.perf" on
                // that exact overload; if the game renames or changes the method, the lookup
                // yields null and the flag is false.
                SettingsRow.SavePatched = IsPatchedByUs(AccessTools.DeclaredMethod(typeof(Valheim.SettingsGui.AccessibilitySettings), "OnOkAsync",
                    new[] { typeof(Valheim.SettingsGui.OkActionCompletedHandler) }));

                // Added last. If any earlier step threw, the catch below runs instead and no
                // controller exists, so the per-frame logic never starts.
                gameObject.AddComponent<PerfController>();
                // Reports the current config value, so on a fresh install the message says
                // "apagado", since Enabled defaults to false.
                Log.LogInfo("talronor.perf: " + (Enabled.Value ? "encendido" : "apagado (se enciende en Ajustes → Accesibilidad → TELDEBEX Performance)") + ".");
            }
            catch (Exception e) { Log.LogError("talronor.perf: no se pudo iniciar; el mod queda apagado: " + e); }
        }

        /// <summary>
        /// Binds every entry into the plugin's config file. Each Order value fixes the entry's
        /// position relative to the others in a configuration manager listing. AcceptableValueRange
        /// makes BepInEx clamp out-of-range values read from the file; for example, a SpawnBudgetMs
        /// of 50 becomes 30.
        /// </summary>
        private void BindConfig()
        {
            // [1. General]
            Enabled = base.Config.Bind("1. General", "Enabled", defaultValue: false,
                new ConfigDescription(
                    "Interruptor general de TELDEBEX Performance (experimental). Viene apagado: se enciende en Ajustes → Accesibilidad → \"TELDEBEX Performance (más FPS)\", aquí o con talronor_perf on. Apagado, el juego queda exactamente como sin el mod.",
                    null, new ConfigurationManagerAttributes { Order = 101 }));
            // The default shortcut is F9, with Left Control held as the modifier.
            OverlayKey = base.Config.Bind("1. General", "OverlayKey", defaultValue: new KeyboardShortcut(KeyCode.F9, KeyCode.LeftControl),
                new ConfigDescription(
                    "Muestra u oculta el medidor (FPS, 1 % low, draw calls, sombras, piezas, horizon…). Comando: talronor_perf hud.",
                    null, new ConfigurationManagerAttributes { Order = 100 }));
            OverlayOnStart = base.Config.Bind("1. General", "OverlayOnStart", defaultValue: false,
                new ConfigDescription("Mostrar el medidor al entrar al juego.", null, new ConfigurationManagerAttributes { Order = 99 }));

            // [2. Picos]
            DeferAssetUnload = base.Config.Bind("2. Picos", "DeferAssetUnload", defaultValue: true,
                new ConfigDescription(
                    "Cada hora el juego descarga lo que no usa y recolecta basura (congelón de 0,1–0,5 s). Con esto, si te toca jugando se aplaza a un momento tranquilo (menú, inventario, durmiendo, carga o 30 s sin tocar nada), como mucho una hora más.",
                    null, new ConfigurationManagerAttributes { Order = 90 }));

            // [3. Sombras]
            PointShadowBudget = base.Config.Bind("3. Sombras", "PointShadowBudget", defaultValue: 4,
                new ConfigDescription(
                    "Máximo de luces puntuales (antorchas, fogatas…) con sombra a la vez. Se quedan con sombra las que más se ven (la que te ilumina, siempre); al resto se le quita solo mientras se dibuja el frame (el sigilo no cambia). Solo quita sombras que el juego haya dado: si en Ajustes tienes pocas, esto no cambia nada. -1 = como el juego.",
                    new AcceptableValueRange<int>(-1, 32), new ConfigurationManagerAttributes { Order = 80 }));
            // An enum entry, so the file accepts only PointShadowQuality names; the default,
            // Vanilla, is described as leaving the game's resolution as it is.
            PointShadowResolution = base.Config.Bind("3. Sombras", "PointShadowResolution", defaultValue: PointShadowQuality.Vanilla,
                new ConfigDescription(
                    "Resolución de las sombras de luces puntuales. Vanilla = como el juego; Balanced = igual de cerca, 512 a media distancia y 256 lejos; Low = 512 cerca y 256 el resto.",
                    null, new ConfigurationManagerAttributes { Order = 79 }));
            // The 0 to 150 range bounds any distance typed into the file; 0 is the default and is
            // described as the game's own behaviour.
            SunSmallShadowCull = base.Config.Bind("3. Sombras", "SunSmallShadowCull", defaultValue: 0f,
                new ConfigDescription(
                    "Distancia (m) hasta la que proyectan sombra del sol los objetos chicos (objetos tirados, decoración chica, antorchas y alfombras). 0 = como el juego. Probar 30–50.",
                    new AcceptableValueRange<float>(0f, 150f), new ConfigurationManagerAttributes { Order = 78 }));
            SunShadowDistance = base.Config.Bind("3. Sombras", "SunShadowDistance", defaultValue: 0f,
                new ConfigDescription(
                    "Distancia de las sombras del sol (m). 0 = la de tu calidad de sombras en Ajustes (80/120/150 m).",
                    new AcceptableValueRange<float>(0f, 300f), new ConfigurationManagerAttributes { Order = 77 }));

            // [4. Cámara]
            DepthNormalsOff = base.Config.Bind("4. Cámara", "DepthNormalsOff", defaultValue: false,
                new ConfigDescription(
                    "EXPERIMENTAL. El juego pide siempre a la cámara una textura de profundidad + normales (puede costar una pasada extra de toda la escena). Con esto pide solo profundidad. Si algún efecto se ve raro, apágalo (compáralo con: talronor_perf diff depthnormals).",
                    null, new ConfigurationManagerAttributes { Order = 70 }));

            // [5. Carga de objetos]
            SpawnBudgetMs = base.Config.Bind("5. Carga de objetos", "SpawnBudgetMs", defaultValue: 4f,
                new ConfigDescription(
                    "Al llegar a una base el juego crea muchos objetos de golpe (tirones). Tiempo máximo (ms) por tanda para crearlos; nunca menos que el mínimo del juego ni en pantallas de carga. 0 = como el juego.",
                    new AcceptableValueRange<float>(0f, 30f), new ConfigurationManagerAttributes { Order = 60 }));
            // The key in the file is SpawnMaxExtraDelaySeconds, although the field drops the
            // suffix. The lower bound of 0.2 s keeps the value above zero.
            SpawnMaxExtraDelay = base.Config.Bind("5. Carga de objetos", "SpawnMaxExtraDelaySeconds", defaultValue: 1.5f,
                new ConfigDescription(
                    "Como mucho cuántos segundos más que el juego puede tardar en aparecer todo. Con TELDEBEX Horizons cargado se limita además al 10 % de su MinLoadedSeconds (para que no guarde bases a medio llegar).",
                    new AcceptableValueRange<float>(0.2f, 10f), new ConfigurationManagerAttributes { Order = 59 }));

            // [6. Integración]
            HorizonIntegration = base.Config.Bind("6. Integración", "Horizon", defaultValue: true,
                new ConfigDescription(
                    "Si está TELDEBEX Horizons (talronor.horizon): mostrar su costo en el medidor y el benchmark, medirlo en el instrumentador, ajustar el plazo de carga de objetos y dejar fijo su modo adaptativo mientras corre un benchmark. No hace falta tenerlo.",
                    null, new ConfigurationManagerAttributes { Order = 50 }));

            // [9. Medición]
            ProfilerExtraTargets = base.Config.Bind("9. Medición", "ProfilerExtraTargets", defaultValue: string.Empty,
                new ConfigDescription(
                    "Métodos extra para el instrumentador (talronor_perf prof on), separados por coma: Tipo.Método (p. ej. Player.Update, ClutterSystem.LateUpdate).",
                    null, new ConfigurationManagerAttributes { Order = 10, IsAdvanced = true }));
            // Measurement length in seconds, bounded from 10 to 300; the settle and warm-up time
            // come on top of it.
            BenchSeconds = base.Config.Bind("9. Medición", "BenchSeconds", defaultValue: 30,
                new ConfigDescription("Duración por defecto de la medición de un benchmark (s), sin contar la espera y el calentamiento.",
                    new AcceptableValueRange<int>(10, 300), new ConfigurationManagerAttributes { Order = 9 }));
        }

        // ¿El método lleva un parche nuestro?
        private static bool IsPatchedByUs(MethodBase method)
        {
            // AccessTools.DeclaredMethod gives null when the game no longer has that overload, and
            // that case is reported as not patched.
            if (method == null) return false;
            // Harmony returns null for a method that has never been patched.
            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            // Owners holds the Harmony ids of the patch owners, so the check matches only the id
            // this plugin used when it created its Harmony instance.
            return info != null && info.Owners.Contains("talronor.perf");
        }
    }
}
