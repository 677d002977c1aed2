/*
 * Checks the runtime rules the jobs depend on, against one shared started host and plugin. Each
 * test calls Started.Ensure before anything else. The tests change process-wide statics: save
 * flags, the Horizon integration switch and SettingsRow.SavePatched. Those that need a changed
 * value set it back in a finally block so later tests see the usual state. Timed supplies the call
 * targets that the profiler test resolves by name.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TALRONOR.Horizon;
using TALRONOR.Perf.Example;
using TALRONOR.Perf.Runtime;
using Xunit;

namespace TALRONOR.Perf.Tests
{
    /// <summary>
    /// NoInlining keeps each method as a real call. The two Work overloads are expected to share
    /// the key "Timed.Work".
    /// </summary>
    public static class Timed
    {
        /// <summary>
        /// The sleep gives the profiler a measurable time of at least the given milliseconds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Work(int ms) => Thread.Sleep(ms);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Work(string s) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Light() { }
    }

    /// <summary>The runtime rules the jobs rest on: temporary toggles, the profiler's bookkeeping, the horizon bridge, the row's guard.</summary>
    public class RuntimeRuleTests
    {
        [Fact]
        public void TogglesNestSessionsAndRestoreValuesAndSaving()
        {
            Started.Ensure();
            Toggles t = PerfController.Instance.Toggles;
            // Set fails until BeginSession has been called.
            Assert.False(t.Set("sombras", true, out string error));
            Assert.Equal("falta abrir la sesión temporal", error);
            byte[] cfg = File.ReadAllBytes(Started.Cfg);
            t.BeginSession();
            // Sessions nest, so the first EndSession below still leaves the temporary values in
            // place.
            t.BeginSession();
            Assert.False(PerfPlugin.Cfg.SaveOnConfigSet);
            Assert.True(t.Set("sombras", false, out _));
            Assert.Equal(-1, PerfPlugin.PointShadowBudget.Value);
            // The mixed-case name is still accepted.
            t.Set("Sombras", true, out _);
            t.Set("soldistancia", true, out _);
            Assert.Equal((4, 60f), (PerfPlugin.PointShadowBudget.Value, PerfPlugin.SunShadowDistance.Value));
            Assert.False(t.Set("nada", true, out error));
            Assert.Equal("no existe la mejora «nada»", error);
            t.EndSession();
            Assert.Equal(60f, PerfPlugin.SunShadowDistance.Value);
            t.EndSession();
            // An extra EndSession beyond the open count is expected to be harmless.
            t.EndSession();
            Assert.Equal((4, 0f), (PerfPlugin.PointShadowBudget.Value, PerfPlugin.SunShadowDistance.Value));
            Assert.True(PerfPlugin.Cfg.SaveOnConfigSet);
            // The identical bytes show that nothing was written to the config file during the
            // session.
            Assert.Equal(cfg, File.ReadAllBytes(Started.Cfg));
        }

        [Fact]
        public void ProfilerKeysOverloadsTogetherRanksAndKeepsTheWorstFrame()
        {
            Started.Ensure();
            // Stops the shared controller's profiler so only this instance is measuring.
            PerfController.Instance.Profiler.Stop();
            var p = new SystemProfiler();
            string said = p.Start(new[] { "TALRONOR.Perf.Tests.Timed.Work", "TALRONOR.Perf.Tests.Timed.Light", "Nope.Method", "Timed", "Timed." }, null);
            try
            {
                // The unresolved names "Nope.Method", "Timed" and "Timed." are listed at the end
                // of the returned text.
                Assert.EndsWith(", Nope.Method, Timed, Timed..", said);
                Timed.Work(3);
                Timed.Work("x");
                // Frame 1 has two Work calls taking at least 3 ms. Frame 2 has one Light call.
                // Work therefore averages 2 calls / 2 frames = 1.0 and at least 3 ms / 2 = 1.5 ms,
                // and the worst frame is at least 3 ms.
                p.EndFrame();
                Timed.Light();
                p.EndFrame();
                var top = p.Top(0).Where(r => r.Key.StartsWith("Timed.")).ToList();
                Assert.Equal(new[] { "Timed.Work", "Timed.Light" }, top.Select(r => r.Key));
                Assert.Equal(1.0, top[0].CallsPerFrame);
                Assert.True(top[0].MaxMs >= 3 && top[0].AvgMs >= 1.5 && top[0].AvgMs < top[0].MaxMs);
                // Top(n) caps the number of rows at n.
                Assert.Single(p.Top(1));
            }
            finally { p.Stop(); }
            Timed.Work(1);
            p.EndFrame();
            // After Stop, the extra call and frame leave Work at 1.0 calls per frame.
            Assert.Equal(1.0, p.Top(0).Single(r => r.Key == "Timed.Work").CallsPerFrame);
        }

        [Fact]
        public void HorizonBridgeSetsTemporarilyAndRestoresTheFirstValueAndSaveFlag()
        {
            Started.Ensure();
            var bridge = new HorizonBridge();
            var config = HorizonPlugin.Enabled.ConfigFile;
            // Starting with false lets the test check that the bridge restores false rather than
            // forcing true.
            config.SaveOnConfigSet = false;
            try
            {
                Assert.True(bridge.SetTemp("Enabled", false));
                Assert.True(bridge.SetTemp("Enabled", true));
                // The bridge rejects the "Quality" key.
                Assert.False(bridge.SetTemp("Quality", true));
                bridge.SetTemp("Enabled", false);
                Assert.Equal("apagado", bridge.Describe());
                Assert.Equal(0, bridge.MinLoadedSeconds);
                // Repeated SetTemp calls keep the first saved value, so RestoreTemp returns
                // Enabled to true.
                bridge.RestoreTemp();
                Assert.True(HorizonPlugin.Enabled.Value);
                Assert.False(config.SaveOnConfigSet);
                // With the integration switched off, the bridge reports no Horizon. SetTemp then
                // fails and the controller type is null.
                PerfPlugin.HorizonIntegration.Value = false;
                Assert.False(bridge.Present);
                Assert.False(bridge.SetTemp("Enabled", false));
                Assert.Equal("no", bridge.Describe());
                Assert.Null(bridge.HorizonControllerType);
            }
            finally { config.SaveOnConfigSet = true; PerfPlugin.HorizonIntegration.Value = true; }
        }

        [Fact]
        public void RowIsNotBuiltWithoutTheOkPatch()
        {
            Started.Ensure();
            // Simulates a failed OK-button patch, in which case the settings row must not be
            // built.
            SettingsRow.SavePatched = false;
            try
            {
                Host.BuildSettings(grid: true);
                Host.Do("settings");
                Assert.Equal("no se muestra (no se pudo parchear el OK de la pestaña)", SettingsRow.LastResult);
                Assert.DoesNotContain(Host.Rows(), t => t.name == SettingsRow.RowName);
            }
            finally { SettingsRow.SavePatched = true; }
        }
    }
}
