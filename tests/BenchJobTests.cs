/*
 * Drives the benchmark console commands end to end: marking and listing named points, a timed
 * bench with its settle, warm-up, camera sweep and output files, cancellation, an A/B run and a
 * visual diff. Each test starts the plugin with Started.Ensure, directly or through AtPoint, types
 * commands, advances time with Host.Frames and then reads the returned console text, the player's
 * last message or files under Started.Data. AtPoint is also used by GameJobTests. Later distance
 * checks are measured from the origin position it leaves behind.
 */
using System.IO;
using System.Linq;
using TALRONOR.Perf.Example;
using TALRONOR.Perf.Logic;
using TALRONOR.Perf.Runtime;
using UnityEngine;
using Xunit;

namespace TALRONOR.Perf.Tests
{
    /// <summary>Jobs 8–11: bench points, bench, A/B and visual diff.</summary>
    public class BenchJobTests
    {
        /// <summary>
        /// Prepares a bench point at the origin. It drains queued object creation ten frames at a
        /// time so the point is marked in a quiet scene, then moves the player to the origin and
        /// marks the point under the given name. Tests that move the player put it back at the
        /// origin before benching there again.
        /// </summary>
        internal static void AtPoint(string name)
        {
            Started.Ensure();
            while (ZNetScene.instance.m_tempCurrentObjects2.Count > 0) Host.Frames(10);
            Player.m_localPlayer.transform.position = Vector3.zero;
            Started.Type("talronor_perf bench marcar " + name);
        }

        [Fact]
        public void PointsAreMarkedReplacedAndListed()
        {
            // Marks «sala» and then re-marks it as «Sala» at (1, 0, 2). The file check below shows
            // that the second mark replaces the first despite the different case, and that the
            // file keeps the newer spelling.
            AtPoint("sala");
            Player.m_localPlayer.transform.position = new Vector3(1f, 0f, 2f);
            Assert.Contains("punto «Sala» guardado en (1.0, 0.0, 2.0)", Started.Text("talronor_perf bench marcar Sala"));
            // A semicolon is refused in a point name; the points file stores each point as
            // semicolon-separated fields (name;x;y;z;...).
            Assert.Contains("nombre de punto inválido", Started.Text("talronor_perf bench marcar a;b"));
            string[] file = File.ReadAllLines(Path.Combine(Started.Data, "bench_puntos.txt"));
            Assert.Single(file, l => l.StartsWith("Sala;1;0;2;"));
            Assert.DoesNotContain(file, l => l.StartsWith("sala;"));
            Assert.Contains("  Sala  (1.0, 0.0, 2.0)  giro 0", Started.Type("talronor_perf bench puntos"));
            // Puts the player back at the origin so later tests that share this session start from
            // it.
            Player.m_localPlayer.transform.position = Vector3.zero;
        }

        [Fact]
        public void BenchSettlesWarmsUpMeasuresWhileSweepingAndWritesItsFiles()
        {
            AtPoint("patio");
            // The reply confirms the 5 s warm-up plus the 5 s measurement. A second start while
            // the first is running is refused.
            Assert.Contains("5 s de calentamiento + 5 s", Started.Text("talronor_perf bench patio 5"));
            Assert.Contains("ya hay un benchmark corriendo", Started.Text("talronor_perf bench patio 5"));
            // At 60 frames per simulated second, 12 s in, the run is measuring with the camera
            // sweep active and the yaw turned off zero. After 4 s more the sweep is over.
            Host.Frames(60 * 12);
            Assert.True(BenchRunner.SweepActive);
            Assert.NotEqual(0f, GameCamera.instance.transform.eulerAngles.y);
            Host.Frames(60 * 4);
            Assert.False(BenchRunner.SweepActive);
            // The FPS must read in the sixties because Host.Frames steps 60 frames per second.
            Assert.Matches(@"^Benchmark «patio»: 6\d\.\d FPS \(1% low \d+\.\d\)$", Player.m_localPlayer.m_lastMessage);
            string[] frames = File.ReadAllLines(Directory.GetFiles(Path.Combine(Started.Data, "bench"), "patio_*.csv").Single());
            Assert.Equal(BenchReport.FrameHeader, frames[0]);
            // One header plus about 300 rows, which is 5 s of measurement at 60 frames per second,
            // with a small margin either way.
            Assert.InRange(frames.Length, 290, 310);
            Assert.Equal(9, frames[1].Split(',').Length);
            string[] summary = File.ReadAllLines(Path.Combine(Started.Data, "bench_resumen.csv"));
            // The summary header appears exactly once even after earlier runs have appended rows,
            // and the newest row names the point in its second column.
            Assert.Single(summary, l => l == BenchReport.SummaryHeader);
            Assert.StartsWith("patio", summary.Last().Split(',')[1]);
        }

        [Fact]
        public void BenchIsCancelledWhenThePlayerMovesAwayOrAsks()
        {
            AtPoint("puerta");
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 3f);
            // Starting 3 m away from the marked point is refused and the distance is reported. An
            // unknown point is refused by name.
            Assert.Contains("estás a 3.0 m", Started.Text("talronor_perf bench puerta"));
            Assert.Contains("no hay un punto «nada»", Started.Text("talronor_perf bench nada"));
            Player.m_localPlayer.transform.position = Vector3.zero;
            Started.Type("talronor_perf bench puerta");
            Host.Frames(10);
            // A running bench is cancelled within one frame once the player stands 4 m from the
            // point.
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 4f);
            Host.Frames(1);
            Assert.Equal("Benchmark cancelado: te moviste del punto", Player.m_localPlayer.m_lastMessage);
            Player.m_localPlayer.transform.position = Vector3.zero;
            Started.Type("talronor_perf bench puerta");
            // The stop subcommand cancels at once, with no frame stepped, and leaves Bench.Running
            // false.
            Started.Type("talronor_perf bench parar");
            Assert.Equal("Benchmark cancelado: pedido con talronor_perf bench parar", Player.m_localPlayer.m_lastMessage);
            Assert.False(PerfController.Instance.Bench.Running);
        }

        [Fact]
        public void AbRunsAbbaAndLeavesTheConfigAsItWas()
        {
            AtPoint("ab");
            Assert.Contains("uso: talronor_perf ab", Started.Text("talronor_perf ab sombras"));
            Assert.Contains("no existe la mejora «nada»", Started.Text("talronor_perf ab nada ab"));
            // Captures the config bytes so the A/B run can be shown to leave the file exactly as
            // it was.
            byte[] cfg = File.ReadAllBytes(Started.Cfg);
            Started.Type("talronor_perf ab sombras ab 5 1");
            // Allows 16 s for each of four runs, the length of one ABBA round, plus one extra
            // second.
            Host.Frames(60 * 16 * 4 + 60);
            Assert.Matches(@"^talronor\.perf A/B «sombras»: A \d+\.\d → B \d+\.\d FPS \([+-]\d+\.\d % ± \d+\.\d\) · 1% low [+-]?\d+\.\d %$", Player.m_localPlayer.m_lastMessage);
            Assert.Equal(cfg, File.ReadAllBytes(Started.Cfg));
            // After the run the shadow budget is back at 4 and SaveOnConfigSet is on again.
            Assert.Equal(4, PerfPlugin.PointShadowBudget.Value);
            Assert.True(PerfPlugin.Cfg.SaveOnConfigSet);
        }

        [Fact]
        public void DiffWritesThreePngsAndTheShareOfDifferingPixels()
        {
            Started.Ensure();
            // diff needs one of the ab/diff improvements, so «horizon» only gets the usage text.
            Assert.Contains("uso: talronor_perf diff", Started.Text("talronor_perf diff horizon"));
            Started.Type("talronor_perf diff sombras");
            Host.Frames(1);
            var share = System.Text.RegularExpressions.Regex.Match(Player.m_localPlayer.m_lastMessage, @"^talronor\.perf diff sombras: (\d+\.\d\d) % de píxeles distintos");
            // The share is parsed with the invariant culture to match the dot decimal in the
            // message. It must be above zero, so toggling shadows changes at least some pixels.
            Assert.True(share.Success && double.Parse(share.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0);
            foreach (string end in new[] { "_A.png", "_B.png", "_dif.png" })
            {
                // Takes the newest file of each kind, because earlier runs may have left older
                // ones, and checks the four-byte PNG signature.
                byte[] png = File.ReadAllBytes(Directory.GetFiles(Path.Combine(Started.Data, "diff"), "sombras_*" + end).Last());
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            }
        }
    }
}
