using System.Collections.Generic;
using System.IO;
using System.Linq;
using TALRONOR.Perf.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALRONOR.Perf.Tests
{
    /// <summary>One world and one started plugin per process (Harmony patches and the plugin's statics are process-wide).</summary>
    internal static class Started
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "talronor-perf-tests-" + System.Guid.NewGuid().ToString("N"));
        public static string Data => Path.Combine(Folder, "BepInEx", "config", "talronor.perf");
        public static string Cfg => Path.Combine(Folder, "BepInEx", "config", "talronor.perf.cfg");
        private static bool s_started;

        public static void Ensure(bool on = true)
        {
            if (!s_started)
            {
                s_started = true;
                Host.Start(Folder, horizon: true);
                Host.Frames(5);
            }
            if (PerfPlugin.Enabled.Value != on) PerfPlugin.Enabled.Value = on;
        }

        /// <summary>Types a line as the example does and gives what the console printed.</summary>
        public static List<string> Type(string line)
        {
            var buffer = global::Console.instance.m_chatBuffer;
            int from = buffer.Count;
            Host.Do(line);
            return buffer.Skip(from).ToList();
        }

        public static string Text(string line) => string.Join("\n", Type(line));
    }
}
