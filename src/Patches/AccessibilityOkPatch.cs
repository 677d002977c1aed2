/*
 * Harmony prefix on the Accessibility tab's OK handler that hands the tab to SettingsRow.OnOk
 * before the original method runs. Any exception is caught and logged, so it does not escape from
 * the prefix.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Valheim.SettingsGui;
using TALRONOR.Perf.Runtime;

namespace TALRONOR.Perf.Patches;

/// <summary>Prefix de <c>OnOkAsync</c>: la opción se anota antes de que guarden las suyas.</summary>
[HarmonyPatch(typeof(AccessibilitySettings), nameof(AccessibilitySettings.OnOkAsync),
    new Type[] { typeof(OkActionCompletedHandler) })]
internal static class AccessibilityOkPatch
{
    [HarmonyPrefix]
    private static void Prefix(AccessibilitySettings __instance)
    {
        try
        {
            Run(__instance);
        }
        catch (Exception e)
        {
            PerfPlugin.Log.LogError("talronor.perf: no se pudo guardar la opción de Accesibilidad: " + e);
        }
    }

    // NoInlining keeps Run a separate method, so a failure while it is compiled or its types are
    // loaded surfaces at the call inside Prefix's try.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run(AccessibilitySettings tab)
    {
        SettingsRow.OnOk(tab);
    }
}
