/*
 * Decides whether the game's periodic asset cleanup runs now or waits. OnPeriodic asks the shared
 * DeferPolicy and may hold the cleanup back. Tick then polls the policy with the current calm
 * state and memory pressure, and replays the cleanup through the game with s_bypass set, so that
 * the replay is not held back a second time if it passes through OnPeriodic.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime
{
    // Aplaza la limpieza periódica de assets del juego hasta un momento tranquilo.
    internal static class AssetUnload
    {
        /// <summary>
        /// True only inside Tick's replay; the finally block clears it even when the game call
        /// throws.
        /// </summary>
        private static bool s_bypass;

        public static DeferPolicy Policy => s_policy;

        // Devuelve si la limpieza periódica del juego sigue adelante ahora.
        public static bool OnPeriodic()
        {
            if (s_bypass) return true;
            bool wantDefer = PerfPlugin.On && PerfPlugin.DeferAssetUnload.Value;
            bool run = s_policy.OnPeriodic(wantDefer, IsSafeMoment(), Time.realtimeSinceStartup);
            if (!run)
                PerfPlugin.Log.LogInfo("talronor.perf: limpieza de assets de cada hora aplazada hasta un momento tranquilo.");
            return run;
        }

        // Ejecuta la limpieza aplazada cuando la política lo permite.
        public static void Tick()
        {
            if (!s_policy.Pending) return;
            Game game = Game.instance;
            if (game == null) return;
            // The policy receives the live setting on each poll, so switching the option off while
            // a cleanup waits reaches it at once.
            if (!s_policy.Poll(PerfPlugin.On && PerfPlugin.DeferAssetUnload.Value, IsSafeMoment(), MemoryHigh(), Time.realtimeSinceStartup)) return;
            PerfPlugin.Log.LogInfo("talronor.perf: ejecutando la limpieza de assets aplazada.");
            s_bypass = true;
            try { game.CollectResourcesCheckPeriodic(); }
            catch (System.Exception e) { PerfPlugin.Log.LogWarning("talronor.perf: la limpieza aplazada falló: " + e.Message); }
            finally { s_bypass = false; }
        }

        public static bool IsSafeMoment()
        {
            Player player = Player.m_localPlayer;
            bool loading = player == null || player.IsTeleporting();
            bool sleeping = player != null && player.IsSleeping();
            // A failed input lookup counts as zero idle seconds, which means not idle.
            double idle = 0;
            try { if (ZInput.instance != null) idle = (DateTime.Now - ZInput.instance.GetLastInputTimer()).TotalSeconds; }
            catch (System.Exception) { idle = 0; }
            return DeferPolicy.IsSafeMoment(Menu.IsVisible(), InventoryGui.IsVisible(), sleeping, loading, idle);
        }

        // Memoria reservada por encima del 80 % de la memoria física del sistema.
        private static bool MemoryHigh()
        {
            // systemMemorySize is in megabytes. For example, 16384 MB gives 17179869184 bytes and
            // a threshold of 13743895347 reserved bytes. A reported size of zero yields false.
            long physical = SystemInfo.systemMemorySize * 1024L * 1024L;
            return physical > 0 && Profiler.GetTotalReservedMemoryLong() > physical * 8 / 10;
        }

        private static readonly DeferPolicy s_policy = new DeferPolicy();
    }
}
