using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Perf.Infra
{
    /// <summary>
    /// Aplica los parches de Harmony de forma tolerante: si una actualización del juego
    /// deja un objetivo sin resolver (firma o nombre cambiados), el error se registra y el
    /// resto de parches siguen aplicándose — el mod entra en modo degradado en vez de
    /// fallar por completo.
    /// </summary>
    public static class SafePatch
    {
        /// <summary>
        /// Only ever appended to, so each failed class stays listed for the rest of the session,
        /// and a class patched twice can appear twice.
        /// </summary>
        private static readonly List<string> s_failed = new List<string>();
        public static IReadOnlyList<string> FailedTargets => s_failed;
        public static bool IsDegraded => s_failed.Count > 0;

        /// <summary>
        /// Walks every type in the assembly, so one bad patch class never stops the others from
        /// being applied.
        /// </summary>
        public static void PatchAll(ManualLogSource log, Harmony harmony, Assembly assembly)
        {
            foreach (Type t in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only classes carrying HarmonyPatch, inherited attributes included, are handed to
                // the class processor.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                    PatchClass(log, harmony, t);
            }
        }

        /// <summary>
        /// Returns false instead of throwing; the reason is kept in FailedTargets and logged when a
        /// log is given.
        /// </summary>
        public static bool PatchClass(ManualLogSource log, Harmony harmony, Type patchClass)
        {
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                string info = patchClass.FullName + " -> " + e.GetType().Name + ": " + e.Message;
                s_failed.Add(info);
                if (log != null)
                    log.LogError("[" + harmony.Id + "] No se pudo aplicar el parche (¿cambió el juego?): " + info +
                                 ". El mod sigue cargado en modo degradado.");
                return false;
            }
        }
    }
}
