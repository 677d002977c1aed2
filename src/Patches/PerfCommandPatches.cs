using HarmonyLib;
using UnityEngine;
using TALRONOR.Perf.Runtime;

namespace TALRONOR.Perf.Patches;

/// <summary>Registra los comandos de consola una sola vez.</summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class TerminalInitPatch
{
    private static bool s_registered;

    [HarmonyPostfix]
    private static void Postfix()
    {
        // InitTerminal can run more than once; the commands are registered only the first time.
        if (s_registered) return;
        s_registered = true;
        PerfCommands.Register();
    }
}

/// <summary>Orienta la cámara mientras el bench hace su barrido.</summary>
[HarmonyPatch(typeof(GameCamera), "LateUpdate")]
internal static class GameCameraLateUpdatePatch
{
    [HarmonyPostfix]
    private static void Postfix(GameCamera __instance)
    {
        // Runs after the game's LateUpdate so the sweep rotation replaces the camera's own for
        // that frame.
        if (BenchRunner.SweepActive)
            __instance.transform.rotation = Quaternion.Euler(BenchRunner.SweepPitch, BenchRunner.SweepYaw, 0f);
    }
}
