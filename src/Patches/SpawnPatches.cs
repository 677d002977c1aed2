/*
 * Hooks sorted object creation so SpawnControl can meter it. The prefix opens a tick with the
 * frame's minimum count, each non-null CreateObject result is counted, and the zone readiness
 * check answers false while the budget says stop. The postfix closes the tick, while the finalizer
 * only drops it when the original threw.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Perf.Runtime;

namespace TALRONOR.Perf.Patches;

/// <summary>
/// The third argument is matched by ref, and the prefix reads only the second, maxCreatedPerFrame.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted",
    new[] { typeof(List<ZDO>), typeof(int), typeof(int) },
    new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
internal static class CreateObjectsSortedPatch
{
    [HarmonyPrefix]
    private static void Prefix(ZNetScene __instance, int maxCreatedPerFrame)
    {
        SpawnControl.Begin(__instance, maxCreatedPerFrame);
    }

    [HarmonyPostfix]
    private static void Postfix()
    {
        SpawnControl.End();
    }

    [HarmonyFinalizer]
    private static void Finalizer(System.Exception __exception)
    {
        // Abort clears the in-tick flag without closing the budget tick, so a thrown call leaves
        // no counting active.
        if (__exception != null) SpawnControl.Abort();
    }
}

[HarmonyPatch(typeof(ZNetScene), "CreateObject", typeof(ZDO))]
internal static class CreateObjectPatch
{
    [HarmonyPostfix]
    private static void Postfix(GameObject __result)
    {
        if (__result != null) SpawnControl.OnCreated();
    }
}

[HarmonyPatch(typeof(ZoneSystem), "IsZoneReadyForType", typeof(Vector2s), typeof(ZDO.ObjectType))]
internal static class IsZoneReadyForTypePatch
{
    [HarmonyPrefix]
    private static bool Prefix(ref bool __result)
    {
        // Outside a tick, ShouldBlock is false and the original check runs. Inside one, returning
        // false skips it and reports the zone as not ready.
        if (!SpawnControl.ShouldBlock()) return true;
        __result = false;
        return false;
    }
}
