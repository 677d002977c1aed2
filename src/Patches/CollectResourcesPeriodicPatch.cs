using HarmonyLib;
using TALRONOR.Perf.Runtime;

namespace TALRONOR.Perf.Patches;

/// <summary>AssetUnload decide si el chequeo periódico de recursos corre este cuadro.</summary>
[HarmonyPatch(typeof(Game), "CollectResourcesCheckPeriodic")]
internal static class CollectResourcesPeriodicPatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // Returning false skips the game's periodic check for this frame.
        return AssetUnload.OnPeriodic();
    }
}
