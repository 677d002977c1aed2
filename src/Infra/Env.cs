using System;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace TALRONOR.Perf.Infra
{
    /// <summary>
    /// Acceso al entorno del juego con defensas ante cambios de API.
    /// </summary>
    public static class Env
    {
        private static bool? s_isHeadless;

        /// <summary>
        /// Sin renderizado: dispositivo gráfico nulo o modo por lotes.
        /// </summary>
        public static bool IsHeadless
        {
            get
            {
                // Cached on first read. Later changes to the device or batch mode are not seen.
                if (!s_isHeadless.HasValue)
                    s_isHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                                   || Application.isBatchMode;
                return s_isHeadless.Value;
            }
        }

        /// <summary>Versión del juego, o "?" si no se puede leer.</summary>
        public static string GameVersion
        {
            get
            {
                // Any exception while reading the version gives "?", so the info line never
                // throws.
                try { return Version.CurrentVersion.ToString(); }
                catch (Exception) { return "?"; }
            }
        }

        /// <summary>
        /// Atajo pulsado: la tecla principal acaba de bajar y todos sus
        /// modificadores están pulsados.
        /// </summary>
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            // True only on the frame the main key goes down. A shortcut without a main key never
            // fires.
            if (main == KeyCode.None || !ZInput.GetKeyDown(main, false)) return false;
            // Every modifier must be held. Keys outside the shortcut do not block it, and with no
            // modifiers All is true.
            return shortcut.Modifiers.All(m => ZInput.GetKey(m, false));
        }
    }
}
