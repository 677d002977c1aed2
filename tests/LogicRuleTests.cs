/*
 * Unit tests for the pure logic behind the in-game jobs. Each one uses a small hand-made input
 * whose expected numbers can be traced by hand. They cover frame statistics and the frame window,
 * the flat JSON reader, the bench plan and sweep, the ABBA schedule, CSV formatting, the pixel
 * diff, the deferral policy, shadow selection and resolution caps, the spawn budget, and the
 * layout and navigation helpers for the settings row. None of these tests call Started or Host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;
using Xunit;

namespace TALRONOR.Perf.Tests
{
    /// <summary>The rules of src/Logic that the jobs rest on.</summary>
    public class LogicRuleTests
    {
        [Fact]
        public void FrameStatsReadPercentilesWorstShareAndSlowFrames()
        {
            // Ninety-eight 10 ms frames plus 40 and 60. The median and 95th percentile stay at 10,
            // the 99th is 40 and the worst is 60. The 1% low uses the single worst frame of 100,
            // giving 1000 / 60 FPS. Over33 counts 40 and 60, and Over50 counts only 60.
            var ms = Enumerable.Repeat(10f, 98).Concat(new[] { 40f, 60f }).ToList();
            FrameSummary s = FrameStats.Summarize(ms);
            Assert.Equal((100, 10.0, 10.0, 60.0), (s.Frames, s.P50Ms, s.P95Ms, s.WorstMs));
            Assert.Equal(40.0, s.P99Ms);
            Assert.Equal(1000.0 / 60.0, s.Low1Fps, 6);
            Assert.Equal((2, 1), (s.Over33, s.Over50));
            // Neither 33.34 nor 33.333 counts as slow, so the threshold sits above 33.34 ms.
            Assert.Equal(0, FrameStats.Summarize(new[] { 33.34f, 33.333f }).Over33);
            // A share of 0.7 of three frames keeps the two worst, 40 and 60. Their mean of 50 ms
            // gives 1000 / 50 = 20 FPS.
            Assert.Equal(20.0, FrameStats.WorstShareFps(new[] { 10f, 40f, 60f }, 0.7), 6);
            Assert.Equal(0, FrameStats.Summarize(new float[0]).Frames);
        }

        [Fact]
        public void FrameWindowTrimsToItsSecondsAndRejectsBadFrames()
        {
            // Zero, negative, NaN and infinite frame times are all dropped. Ten 20 ms frames in a
            // 0.1 s window keep only five (100 ms). A single 500 ms frame overflows the window on
            // its own but remains as the one sample.
            var w = new FrameWindow(0.1);
            foreach (float f in new[] { 0f, -5f, float.NaN, float.PositiveInfinity }) w.Add(f);
            Assert.Equal(0, w.Count);
            for (int i = 0; i < 10; i++) w.Add(20f);
            Assert.Equal(5, w.Count);
            w.Add(500f);
            Assert.Equal(1, w.Count);
        }

        [Fact]
        public void FlatJsonParserTakesStringsOnly()
        {
            // Stray commas, a number value, a bare word, a key with no colon and a nested object
            // are all present. Only string values are kept, escapes are decoded, and a key
            // followed straight by a string is still read.
            var d = PerfLocalization.ParseFlatJson("{ , \"a\": \"x\\n\\\"y\\\" \\u00e9\",, \"n\": 5, bad \"b\" \"sin dos puntos\", \"a2\": \"\" , \"o\": {\"z\": 1}}");
            Assert.Equal("x\n\"y\" é", d["a"]);
            Assert.Equal("sin dos puntos", d["b"]);
            Assert.Equal("", d["a2"]);
            Assert.False(d.ContainsKey("n") || d.ContainsKey("o"));
            // A top-level array and a null input both give an empty dictionary.
            Assert.Empty(PerfLocalization.ParseFlatJson("[\"a\", \"b\"]"));
            Assert.Empty(PerfLocalization.ParseFlatJson(null));
        }

        [Fact]
        public void BenchPlanSettlesOnQuietOrCapThenWarmsAndMeasures()
        {
            // Step takes elapsed seconds and a pending count. The quiet 4 s are lost when 3 items
            // are pending, and a fresh 4.9 + 0.2 = 5.1 s of quiet ends settling. Warm-up then
            // lasts 5 s whatever is pending, and measuring ends after 4.9 + 0.2 s.
            var p = new BenchPlan(2f);
            Assert.Equal(5f, p.MeasureSeconds);
            p.Step(4f, 0);
            p.Step(1f, 3);
            Assert.Equal(BenchPhase.Settle, p.Phase);
            p.Step(4.9f, 0);
            Assert.Equal(BenchPhase.Warmup, p.Step(0.2f, 0));
            Assert.False(p.SettleTimedOut);
            Assert.Equal(BenchPhase.Measure, p.Step(5f, 9));
            p.Step(4.9f, 9);
            Assert.Equal(BenchPhase.Done, p.Step(0.2f, 9));
            // Sixty 1 s steps that always have one item pending end settling by timeout, and the
            // plan moves on to warm-up.
            var busy = new BenchPlan(10f);
            for (int i = 0; i < 60; i++) busy.Step(1f, 1);
            Assert.True(busy.SettleTimedOut);
            Assert.Equal(BenchPhase.Warmup, busy.Phase);
        }

        [Fact]
        public void SweepTurnsOnceAndComesBack()
        {
            // Over a 10 s measurement, the quarter mark faces 180° with the pitch down and the
            // three-quarter mark faces 180° with the pitch up. Past the end the yaw is back at 0.
            // A zero duration yields yaw 0 with the pitch down.
            BenchPlan.Sweep(2.5f, 10f, out float yaw, out float pitch);
            Assert.Equal((180f, -BenchPlan.SweepPitch), (yaw, pitch));
            BenchPlan.Sweep(7.5f, 10f, out yaw, out pitch);
            Assert.Equal((180f, BenchPlan.SweepPitch), (yaw, pitch));
            BenchPlan.Sweep(20f, 10f, out yaw, out _);
            Assert.Equal(0f, yaw);
            BenchPlan.Sweep(1f, 0f, out yaw, out pitch);
            Assert.Equal((0f, -BenchPlan.SweepPitch), (yaw, pitch));
        }

        [Fact]
        public void AbScheduleAlternatesAbbaAndComparesMeans()
        {
            // false stands for A, so two rounds read ABBA ABBA. A count of 0 still yields one
            // round of four.
            Assert.Equal(new[] { false, true, true, false, false, true, true, false }, AbSchedule.Sequence(2));
            Assert.Equal(4, AbSchedule.Sequence(0).Length);
            // The means are 100 and 110, so the delta is 10%. Each side's deviations are ±2,
            // giving a sample variance of 16 / 3. The noise is sqrt(16/3/4 + 16/3/4) against a
            // mean A of 100, about 1.63%.
            AbResult r = AbSchedule.Compare(new[] { 98.0, 102.0, 98.0, 102.0 }, new[] { 108.0, 112.0, 108.0, 112.0 });
            Assert.Equal((100.0, 110.0), (r.MeanA, r.MeanB));
            Assert.Equal(10.0, r.DeltaPct, 9);
            Assert.Equal(Math.Sqrt(2 * 16.0 / 3 / 4), r.NoisePct, 9);
            // An empty side gives the default result, and a mean A of zero gives a delta and noise
            // of 0 rather than a division by zero.
            Assert.Equal(default(AbResult), AbSchedule.Compare(new double[0], new[] { 1.0 }));
            AbResult zero = AbSchedule.Compare(new[] { 0.0 }, new[] { 5.0 });
            Assert.Equal((5.0, 0.0, 0.0), (zero.MeanB, zero.DeltaPct, zero.NoisePct));
        }

        [Fact]
        public void BenchReportQuotesFieldsAndKeepsItsWidths()
        {
            // A field holding a comma or quote is wrapped in quotes, with each inner quote
            // doubled. A plain field is left as it is.
            Assert.Equal("\"a,\"\"b\"\"\"", BenchReport.Field("a,\"b\""));
            Assert.Equal("plain", BenchReport.Field("plain"));
            // Numbers get at most three decimals with trailing zeros dropped, and NaN becomes an
            // empty field.
            Assert.Equal(("16.667", "1234.5", ""), (BenchReport.Number(16.66666), BenchReport.Number(1234.5), BenchReport.Number(double.NaN)));
            var r = new BenchResult { Point = "p", Counters = new[] { 1.0 }, SettleTimedOut = true, Toggles = "x,y" };
            string row = BenchReport.SummaryRow(r);
            // The quoted toggles «x,y» split into two on a naive comma split, hence one extra
            // piece. The row ends with the quoted toggles, three empty fields and «si» for the
            // settle timeout.
            Assert.Equal(BenchReport.SummaryHeader.Split(',').Length, row.Split(',').Length - 1);
            Assert.EndsWith(",\"x,y\",,,,si", row);
            // Index, time and milliseconds come before the counters. A NaN counter is left empty,
            // and the row is padded to nine columns, matching the frame file in BenchJobTests.
            Assert.Equal("3,0.5,16,1,,,,,", BenchReport.FrameRow(3, 0.5f, 16f, new[] { 1.0, double.NaN }));
        }

        [Fact]
        public void PixelDiffCountsOverTheThresholdAndMarksTheMask()
        {
            // Two RGBA pixels differ in colour, by 8 on red and by 9 on green, and a third differs
            // only in alpha. With a threshold of 8, only the 9 counts, so a difference must exceed
            // the threshold. Alpha is never compared.
            byte[] a = { 10, 10, 10, 0, 10, 10, 10, 0, 10, 10, 10, 0 };
            byte[] b = { 18, 10, 10, 255, 10, 19, 10, 0, 10, 10, 10, 9 };
            var mask = new byte[12];
            Assert.Equal(1, PixelDiff.CountDifferent(a, b, 8, mask));
            // The mask paints differing pixels white and the rest black, all with alpha 255.
            Assert.Equal(new byte[] { 0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 255 }, mask);
            // With a threshold of 0, both colour differences count but the alpha-only pixel does
            // not.
            Assert.Equal(2, PixelDiff.CountDifferent(a, b, 0, null));
            // Buffers of different lengths, or of a length that is not a multiple of four, throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => PixelDiff.CountDifferent(a, new byte[8], 8, null));
            Assert.Throws<ArgumentException>(() => PixelDiff.CountDifferent(new byte[3], new byte[3], 8, null));
        }

        [Fact]
        public void DeferPolicyKeepsTheFirstPostponementAndItsLimits()
        {
            var p = new DeferPolicy();
            // A second postponement at 200 keeps PendingSince at the first, 100. The deferred work
            // is forced at 3700, 3600 s after it, and not a second sooner.
            Assert.False(p.OnPeriodic(true, false, 100));
            Assert.False(p.OnPeriodic(true, false, 200));
            Assert.Equal(100, p.PendingSince);
            Assert.False(p.Poll(true, false, false, 3699));
            Assert.True(p.Poll(true, false, false, 3700));
            Assert.False(p.Pending);
            // A true third argument to Poll lets pending work run at once. The other calls show
            // OnPeriodic returning true to run immediately when its first flag is false or its
            // second is true, and Poll with nothing pending returning false.
            p.OnPeriodic(true, false, 0);
            Assert.True(p.Poll(true, false, true, 1));
            Assert.True(p.OnPeriodic(false, false, 0));
            Assert.True(p.OnPeriodic(true, true, 0));
            Assert.False(p.Poll(true, true, true, 0));
            // Thirty seconds is the boundary for a safe moment (29.9 is not, 30 is). The second
            // flag alone makes the moment safe with 0 s.
            Assert.False(DeferPolicy.IsSafeMoment(false, false, false, false, 29.9));
            Assert.True(DeferPolicy.IsSafeMoment(false, false, false, false, 30));
            Assert.True(DeferPolicy.IsSafeMoment(false, true, false, false, 0));
        }

        /// <summary>
        /// Builds a candidate with range 10 that by default is in view and in line of sight and
        /// does not contain the viewer.
        /// </summary>
        private static ShadowCandidate Light(int id, float dist, bool viewer = false, bool inView = true, bool sight = true)
            => new ShadowCandidate { Id = id, Distance = dist, Range = 10f, ContainsViewer = viewer, InView = inView, LineOfSight = sight };

        [Fact]
        public void ShadowSelectorGrantsTheBudgetWithHysteresis()
        {
            // With budget 2, only lights 2 and 3 qualify: 1 is outside its range, 4 is out of view
            // and 5 has no line of sight. A budget of 0 keeps both at 0.1 s but drops 2 by 1 s,
            // while light 3, which contains the viewer, stays. A budget of -1 grants every light
            // in view, whatever its range or line of sight.
            var s = new ShadowSelector();
            var lights = new List<ShadowCandidate> { Light(1, 20f), Light(2, 5f), Light(3, 1f, viewer: true), Light(4, 2f, inView: false), Light(5, 4f, sight: false) };
            s.Select(lights, 2, 0f);
            Assert.Equal(new[] { 2, 3 }, s.On.OrderBy(i => i));
            s.Select(lights, 0, 0.1f);
            Assert.Equal(new[] { 2, 3 }, s.On.OrderBy(i => i));
            s.Select(lights, 0, 1f);
            Assert.Equal(new[] { 3 }, s.On);
            s.Select(lights, -1, 2f);
            Assert.Equal(new[] { 1, 2, 3, 5 }, s.On.OrderBy(i => i));
            // The light already granted keeps the slot while it stays listed, even when a nearer
            // one appears. Once it leaves, the newcomer takes the slot and keeps it after the
            // first light returns.
            var k = new ShadowSelector();
            k.Select(new[] { Light(1, 10f) }, 1, 0f);
            k.Select(new[] { Light(1, 10f), Light(2, 9f) }, 1, 5f);
            Assert.Equal(new[] { 1 }, k.On);
            k.Select(new[] { Light(2, 9f) }, 1, 10f);
            k.Select(new[] { Light(1, 10f), Light(2, 9f) }, 1, 10.1f);
            Assert.Equal(new[] { 2 }, k.On);
        }

        [Fact]
        public void ResolutionCapFollowsQualityAndDistance()
        {
            // Balanced gives 0 at 8 m, 512 at 10 m and 256 at 16 m. Low gives 512 at 8 m and 256
            // at 9 m. Vanilla gives 0.
            Assert.Equal((0, 512, 256), (ShadowSelector.ResolutionFor(PointShadowQuality.Balanced, 8f), ShadowSelector.ResolutionFor(PointShadowQuality.Balanced, 10f), ShadowSelector.ResolutionFor(PointShadowQuality.Balanced, 16f)));
            Assert.Equal((512, 256, 0), (ShadowSelector.ResolutionFor(PointShadowQuality.Low, 8f), ShadowSelector.ResolutionFor(PointShadowQuality.Low, 9f), ShadowSelector.ResolutionFor(PointShadowQuality.Vanilla, 30f)));
        }

        [Fact]
        public void SpawnBudgetThrottlesKeepsTheMinimumAndLetsGoAtItsCap()
        {
            var b = new SpawnBudget();
            // A backlog of 2500 under a 4 ms budget throttles. Nine created still allow more and
            // ten do not, and ending with 10 leaves a deficit of 15.
            b.BeginTick(2500, 10, false, 4, 0.1);
            Assert.True(b.Throttling);
            Assert.True(b.AllowMore(9, 100));
            Assert.False(b.AllowMore(10, 5));
            b.EndTick(10);
            Assert.Equal(15, b.Deficit);
            b.BeginTick(2500, 10, false, 4, 0.1);
            b.EndTick(10);
            // After two throttled ticks the third lets go at its cap, and clearing the whole
            // backlog resets the deficit to 0.
            b.BeginTick(2500, 10, false, 4, 0.1);
            Assert.False(b.Throttling);
            b.EndTick(2500);
            Assert.Equal(0, b.Deficit);
            // Loading, a budget of 0 ms and a backlog of only 10 each leave throttling off.
            foreach (var (loading, ms, pending) in new[] { (true, 4.0, 2500), (false, 0.0, 2500), (false, 4.0, 10) })
            {
                b.BeginTick(pending, 10, loading, ms, 2);
                Assert.False(b.Throttling);
            }
            // A 0.05 s interval moves the tick rate to 29, and an interval of 0 is ignored.
            b.ObserveTickInterval(0.05);
            Assert.Equal(29, b.TickRate, 9);
            b.ObserveTickInterval(0);
            Assert.Equal(29, b.TickRate, 9);
            // Recorded cap values: 5 with 20 gives 2, 1.5 with 0 gives 1.5 and -1 gives 0.
            Assert.Equal((2.0, 1.5, 0.0), (SpawnBudget.EffectiveMaxDelay(5, 20), SpawnBudget.EffectiveMaxDelay(1.5, 0), SpawnBudget.EffectiveMaxDelay(-1, 20)));
        }

        [Fact]
        public void RowLayoutInsertsAfterTheLastActiveAndFindsNeighbours()
        {
            // The row goes right after the last active entry, at index 3. With no active entry it
            // goes at the end, and an empty list gives 0.
            Assert.Equal(3, RowLayout.InsertIndex(new[] { true, false, true, false }));
            Assert.Equal(2, RowLayout.InsertIndex(new[] { false, false }));
            Assert.Equal(0, RowLayout.InsertIndex(new bool[0]));
            var self = new Box(0, 0, 100, 20);
            var others = new List<Box> { new Box(0, 40, 100, 60), new Box(200, 0, 300, 20), new Box(50, 100, 150, 120), new Box(0, 0.3f, 100, 20.3f), new Box(-10, 30, 90, 50) };
            // Upward, box 4 (30–50) is nearer than box 0 (40–60), and box 3 on almost the same row
            // is not counted. To the right the answer is box 1, and there is nothing below.
            Assert.Equal(4, RowLayout.Nearest(self, others, Direction.Up));
            Assert.Equal(1, RowLayout.Nearest(self, others, Direction.Right));
            Assert.Equal(-1, RowLayout.Nearest(self, others, Direction.Down));
            // When two boxes are equally near, the one aligned with self (0–100) wins over the
            // offset one.
            Assert.Equal(1, RowLayout.Nearest(self, new List<Box> { new Box(60, 30, 160, 50), new Box(0, 30, 100, 50) }, Direction.Up));
            // The constructor orders its corners, so swapped arguments still give proper minimum
            // and maximum edges.
            Box b = new Box(10, 20, 0, 5);
            Assert.Equal((0f, 5f, 10f, 20f), (b.XMin, b.YMin, b.XMax, b.YMax));
        }

        [Fact]
        public void TryPlaceBelowTakesTheFirstColumnWithRoom()
        {
            var page = new Box(0, 0, 400, 200);
            var left = new List<Box> { new Box(0, 150, 180, 180), new Box(0, 110, 180, 140), new Box(200, 150, 380, 180) };
            // Below the left column's lowest row (110–140) there is room, so the row goes to
            // 70–100 in that same column.
            Assert.True(RowLayout.TryPlaceBelow(new Box(0, 150, 180, 180), left, page, out Box placed));
            Assert.Equal(new Box(0, 70, 180, 100), placed);
            var full = new List<Box> { new Box(0, 150, 180, 180), new Box(0, 0, 180, 140), new Box(200, 150, 380, 180) };
            // When the left column is full down to 0, the row goes to the next column, at 90–120
            // below its row.
            Assert.True(RowLayout.TryPlaceBelow(new Box(0, 150, 180, 180), full, page, out placed));
            Assert.Equal(new Box(200, 90, 380, 120), placed);
            var row = new Box(0, 10, 180, 40);
            // With no room anywhere it returns false and hands back the row unchanged.
            Assert.False(RowLayout.TryPlaceBelow(row, new List<Box> { row, new Box(200, 10, 380, 40) }, page, out placed));
            Assert.Equal(row, placed);
        }

        /// <summary>
        /// A dictionary-backed navigation graph in which a missing link reads as null.
        /// </summary>
        private sealed class Graph : INavGraph<string>
        {
            public readonly Dictionary<(string, Direction), string> Links = new Dictionary<(string, Direction), string>();
            public string Get(string node, Direction d) => Links.TryGetValue((node, d), out string t) ? t : null;
            public void Set(string node, Direction d, string target) => Links[(node, d)] = target;
        }

        [Fact]
        public void NavLinkKeepsTheChainAndLeavesForeignLinks()
        {
            var g = new Graph();
            g.Set("a", Direction.Down, "c");
            g.Set("c", Direction.Up, "a");
            g.Set("l", Direction.Right, "elsewhere");
            // Inserting n below a re-links the chain a → n → c in both directions and leaves the
            // foreign link from l untouched.
            NavLink.Insert(g, "n", "a", null, "l", null);
            Assert.Equal(("n", "c", "n", "a"), (g.Get("a", Direction.Down), g.Get("n", Direction.Down), g.Get("c", Direction.Up), g.Get("n", Direction.Up)));
            Assert.Equal("elsewhere", g.Get("l", Direction.Right));
            // Inserting the same node again leaves the chain as it was.
            NavLink.Insert(g, "n", "a", null, "l", null);
            Assert.Equal(("n", "c"), (g.Get("a", Direction.Down), g.Get("n", Direction.Down)));
        }
    }
}
