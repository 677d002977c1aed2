/*
 * Harmony postfix on the Accessibility tab's OnTabOpen that passes the tab to
 * SettingsRow.OnTabOpen once the original has run, to add the option's row. Exceptions are caught,
 * and only the first one is logged.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Valheim.SettingsGui;
using TALRONOR.Perf.Runtime;

namespace TALRONOR.Perf.Patches;

/// <summary>
/// Al abrir la pestaña de Accesibilidad se añade la fila de la opción.
/// </summary>
[HarmonyPatch(typeof(AccessibilitySettings), nameof(AccessibilitySettings.OnTabOpen),
    new Type[] { typeof(UnityEngine.UI.Button), typeof(UnityEngine.UI.Button) })]
internal static class AccessibilityTabOpenPatch
{
    // Set by the first logged error and never cleared, so every later failure in the process is
    // swallowed without a log line.
    private static bool s_loggedError;

    [HarmonyPostfix]
    private static void Postfix(AccessibilitySettings __instance)
    {
        try
        {
            Run(__instance);
        }
        catch (Exception e)
        {
            if (!s_loggedError)
            {
                s_loggedError = true;
                PerfPlugin.Log.LogError("talronor.perf: fila de Accesibilidad (la opción sigue en talronor.perf.cfg, F1 y talronor_perf on/off): " + e);
            }
        }
    }

    // Kept out of line so that a failure loading SettingsRow's types happens at the call inside
    // Postfix's try.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(AccessibilitySettings tab)
    {
        SettingsRow.OnTabOpen(tab);
    }
}
