/*
 * Exercises the plugin's hooks into the running game: the method profiler, the dump files, the row
 * on the settings screen, deferred resource cleanup, budgeting of point-light shadows, sun and
 * depth tweaks, the object spawn budget and the horizon integration during a bench. The tests
 * change shared plugin settings and game fields. Most of them put those back in finally blocks or
 * at their end, because every test reuses the same started session. Several expected numbers come
 * from the scene Host builds, such as six lights, three piece prefabs and a 60 FPS step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TALRONOR.Horizon;
using TALRONOR.Perf.Example;
using TALRONOR.Perf.Runtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TALRONOR.Perf.Tests
{
    /// <summary>Jobs 7, 12–18: profiler, dump, the settings row, the frame-time tweaks and the horizon integration.</summary>
    public class GameJobTests
    {
        [Fact]
        public void ProfilerTimesTheGameSystemsAndLeavesOnlyItsOwnPatches()
        {
            Started.Ensure();
            // Starts the profiler from a known state: switched off with its figures reset.
            Started.Type("talronor_perf prof off");
            Started.Type("talronor_perf prof reset");
            Assert.Contains("el instrumentador está apagado", Started.Text("talronor_perf prof"));
            string on = Started.Text("talronor_perf prof on");
            // The reply counts the instrumented methods and names the single target that could not
            // be found.
            Assert.Matches(@"instrumentador encendido: \d+ métodos\. No encontrados: WearNTearUpdater\.UpdateWearNTear", on);
            Host.Frames(20);
            string report = Started.Text("talronor_perf prof reporte");
            Assert.Contains("MonoUpdaters.Update.CustomUpdate", report);
            Assert.Contains("  HorizonController.LateUpdate", report);
            // The report ends with the path of the full CSV after «reporte completo: », which is
            // split off here and read.
            string csv = File.ReadAllText(report.Split("reporte completo: ")[1]);
            Assert.StartsWith("sistema,ms_por_frame,max_ms,llamadas_por_frame,frames", csv);
            Started.Type("talronor_perf prof off");
            // Once the profiler is off, status still lists ZNetScene.CreateObjectsSorted, and
            // object creation still works: queuing one ZDO yields exactly one new instance within
            // a frame.
            Assert.Contains("ZNetScene.CreateObjectsSorted", Started.Text("talronor_perf prof"));
            ZNetScene.instance.m_tempCurrentObjects2.Add(new ZDO { m_prefab = "Wood", m_position = Vector3.one });
            int pieces = ZNetScene.instance.m_instances.Count;
            Host.Frames(1);
            Assert.Equal(pieces + 1, ZNetScene.instance.m_instances.Count);
            Assert.Contains("talronor_perf", global::Terminal.commands.Keys);
            // No Harmony patch owned by the profiler's id is left behind, while the talronor_perf
            // console command stays registered.
            Assert.Equal(0, HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("talronor.perf.prof")));
        }

        [Fact]
        public void DumpWritesPieceRenderersAndTheBase()
        {
            Started.Ensure();
            string said = Started.Text("talronor_perf dump");
            // The dump folder name carries an eight-digit date and a six-digit time, and the reply
            // counts three piece prefabs.
            Assert.Matches(@"volcado en .*dump_\d{8}_\d{6} \(3 prefabs de piezas\)", said);
            // Cuts the folder path out of the reply, between «volcado en » and « (».
            string dir = said.Split("volcado en ")[1].Split(" (")[0];
            string[] csv = File.ReadAllLines(Path.Combine(dir, "piece_render.csv"));
            // wood_wall has one row per renderer state, so its new and worn renderers each get
            // their own line.
            Assert.Contains("wood_wall,1,new/new_lod1,nuevo,1,0.05,si,piece,On,si,wood,Custom/Piece,2000,si,no,12,1", csv);
            Assert.Contains("wood_wall,1,worn,gastado,-1,,no,piece,On,si,wood,Custom/Piece,2000,si,no,48,1", csv);
            Assert.Contains(csv, l => l.StartsWith("torch,0,flame,sin_desgaste,-1,,si,piece_nonsolid,Off"));
            // The Wood prefab, queued as an object in other tests, has no row, so only piece
            // prefabs are dumped.
            Assert.DoesNotContain(csv, l => l.StartsWith("Wood,"));
            string text = File.ReadAllText(Path.Combine(dir, "perf_base.txt"));
            // The base report must cover the camera, its DepthNormals depth mode, the light total
            // of 6, the piece cells and the horizon plugin's line.
            foreach (string part in new[] { "== Cámara principal", "depthTextureMode DepthNormals", "componente GameCamera", "== Luces (LightLod)\ntotal 6", "celdas con piezas:", "  talronor.horizon 0.3.0" })
                Assert.Contains(part, text);
        }

        [Fact]
        public void SettingsRowIsAddedOnceAndItsOkSavesTheSwitch()
        {
            Started.Ensure(on: false);
            // With a grid layout the row is created inside the grid of toggles.
            Host.BuildSettings(grid: true);
            Host.Do("settings");
            Assert.StartsWith("creada: cuadrícula de 'Toggles'", SettingsRow.LastResult);
            List<Toggle> rows = Host.Rows();
            Toggle row = rows.Last();
            Assert.Equal("talronor_perf_row", row.name);
            Assert.Equal("TELDEBEX Performance (más FPS)", row.GetComponentInChildren<TMPro.TMP_Text>(true).text);
            // Navigation is linked both ways: the row goes up to toggle 5 and left to toggle 6,
            // and those toggles go down and right back to the row.
            Assert.Equal((rows[5], rows[6]), (row.navigation.selectOnUp, row.navigation.selectOnLeft));
            Assert.Equal((row, row), (rows[5].navigation.selectOnDown, rows[6].navigation.selectOnRight));
            // The copied row carries no Localize or UIGamePad component, while the original toggle
            // still has its gamepad hint.
            Assert.Empty(row.GetComponentsInChildren<Localize>(true));
            Assert.Empty(row.GetComponentsInChildren<UIGamePad>(true));
            Assert.NotNull(rows[0].GetComponent<UIGamePad>().m_hint);
            Assert.Equal("$talronor_perf_settings_tip", row.GetComponent<SettingsTooltip>().m_text);
            // Clicking toggle 7, the new row, and pressing OK turns Enabled on and saves it to the
            // config, while the accessibility flag saved alongside stays false.
            Host.Do("click 7");
            Host.Do("ok");
            Assert.True(PerfPlugin.Enabled.Value);
            Assert.Contains("Enabled = true", File.ReadAllText(Started.Cfg));
            Assert.False(Valheim.SettingsGui.AccessibilitySettings.s_saved["m_reduceFlashingLights"]);
            Host.Do("settings");
            // Opening settings a second time does not add a second row.
            Assert.Single(Host.Rows(), t => t.name == "talronor_perf_row");
            Started.Type("talronor_perf off");
            // Switching off from the console unchecks the row, and status reports the row as
            // created.
            Assert.False(row.isOn);
            Assert.StartsWith("  fila en Accesibilidad: creada", Started.Type("talronor_perf")[1]);

            // Without a grid, the row falls back to a fixed position.
            Host.BuildSettings(grid: false);
            Host.Do("settings");
            Assert.StartsWith("creada: posición fija", SettingsRow.LastResult);
        }

        [Fact]
        public void DeferredCleanUpWaitsForAQuietMoment()
        {
            Started.Ensure();
            Game game = Game.instance;
            int done = game.m_collections;
            // A 1 s collection interval makes a periodic cleanup fall due within the 70 frames
            // below.
            game.m_collectResourcesInterval = 1f;
            try
            {
                // Input just now means a busy moment: the cleanup is held as pending, the
                // collection count does not move and status reports it as postponed.
                ZInput.instance.m_lastInput = DateTime.Now;
                Host.Frames(70);
                Assert.True(AssetUnload.Policy.Pending);
                Assert.Equal(done, game.m_collections);
                Assert.Contains("aplazada", Started.Text("talronor_perf"));
                // Input 40 s ago is past the 30 s that DeferPolicy.IsSafeMoment accepts in
                // LogicRuleTests, so the pending cleanup now runs.
                ZInput.instance.m_lastInput = DateTime.Now.AddSeconds(-40);
                Host.Frames(70);
                Assert.False(AssetUnload.Policy.Pending);
                Assert.True(game.m_collections > done);
            }
            finally { game.m_collectResourcesInterval = 3600f; }
        }

        [Fact]
        public void PointShadowsFollowTheBudgetOnlyWhileTheCameraRenders()
        {
            Started.Ensure();
            var seen = new List<(LightShadows, int)>();
            // Records each light's shadow mode and resolution just before the camera culls, which
            // is when the budget is in force.
            Camera.CameraCallback probe = c => { seen.Clear(); seen.AddRange(LightLod.m_lights.Select(l => (l.m_light.shadows, l.m_light.shadowCustomResolution))); };
            Camera.onPreCull += probe;
            try
            {
                // With budget 1 and Low quality, four of the six lights lose their shadow during
                // rendering, and a Hard shadow at 512 is among those kept.
                PerfPlugin.PointShadowBudget.Value = 1;
                PerfPlugin.PointShadowResolution.Value = Logic.PointShadowQuality.Low;
                Host.Frames(2);
                Assert.Equal(4, seen.Count(s => s.Item1 == LightShadows.None));
                Assert.Contains((LightShadows.Hard, 512), seen);
                Assert.Contains("luces 6/6 · con sombra 6 (quitadas 4)", Started.Text("talronor_perf"));
                // Outside rendering, every light is back at Hard with the default resolution of
                // -1.
                Assert.All(LightLod.m_lights, l => Assert.Equal((LightShadows.Hard, -1), (l.m_light.shadows, l.m_light.shadowCustomResolution)));
                // A budget of -1 with Vanilla quality leaves every light untouched even while the
                // camera renders.
                PerfPlugin.PointShadowBudget.Value = -1;
                PerfPlugin.PointShadowResolution.Value = Logic.PointShadowQuality.Vanilla;
                Host.Frames(1);
                Assert.All(seen, s => Assert.Equal((LightShadows.Hard, -1), s));
            }
            finally
            {
                Camera.onPreCull -= probe;
                PerfPlugin.PointShadowBudget.Value = 4;
            }
        }

        [Fact]
        public void SceneTweaksApplyAndGiveTheGameItsValuesBack()
        {
            Started.Ensure();
            Light sun = EnvMan.instance.m_dirLight;
            Camera cam = GameCamera.instance.m_camera;
            // The three settings take effect as soon as they are set: a 60 m shadow distance, a 30
            // m cull for the item layer with the piece layer left at 0, and depth without normals.
            PerfPlugin.SunShadowDistance.Value = 60f;
            PerfPlugin.SunSmallShadowCull.Value = 30f;
            PerfPlugin.DepthNormalsOff.Value = true;
            Assert.Equal(60f, QualitySettings.shadowDistance);
            Assert.Equal(30f, sun.layerShadowCullDistances[LayerMask.NameToLayer("item")]);
            Assert.Equal(0f, sun.layerShadowCullDistances[LayerMask.NameToLayer("piece")]);
            Assert.Equal(DepthTextureMode.Depth, cam.depthTextureMode);
            Assert.Contains("render: sol objetos chicos 30 m · distancia sombras 60 m · profundidad sin normales", Started.Text("talronor_perf"));
            // The game's own shadow-quality call does not override the 60 m distance while the
            // plugin is on.
            GraphicsSettingsManager.ApplyShadowQuality(1);
            Assert.Equal(60f, QualitySettings.shadowDistance);
            // Turning the plugin off returns the game's values: 120 m at quality 1, no item cull
            // and DepthNormals again.
            PerfPlugin.Enabled.Value = false;
            Assert.Equal(120f, QualitySettings.shadowDistance);
            Assert.Equal(0f, sun.layerShadowCullDistances[LayerMask.NameToLayer("item")]);
            Assert.Equal(DepthTextureMode.DepthNormals, cam.depthTextureMode);
            // Clears the three settings and reapplies quality 2 so later tests start from the
            // game's values.
            PerfPlugin.SunShadowDistance.Value = 0f;
            PerfPlugin.SunSmallShadowCull.Value = 0f;
            PerfPlugin.DepthNormalsOff.Value = false;
            GraphicsSettingsManager.ApplyShadowQuality(2);
        }

        [Fact]
        public void SpawnBudgetHoldsCreationToItsTimeAndLetsGoAtItsCap()
        {
            BenchJobTests.AtPoint("spawn");
            var scene = ZNetScene.instance;
            // Queues 1500 Wood objects laid out on a grid 40 columns wide.
            for (int i = 0; i < 1500; i++) scene.m_tempCurrentObjects2.Add(new ZDO { m_prefab = "Wood", m_position = new Vector3(i % 40, 0f, i / 40) });
            int throttled = SpawnControl.Budget.ThrottledTicks;
            // A budget of almost zero milliseconds forces the next tick to throttle.
            PerfPlugin.SpawnBudgetMs.Value = 0.0001f;
            try
            {
                Host.Frames(1);
                // One frame creates 10 objects (1500 → 1490), counts one more throttled tick and
                // leaves a deficit of 5.
                Assert.Equal(1490, scene.m_tempCurrentObjects2.Count);
                Assert.Equal(throttled + 1, SpawnControl.Budget.ThrottledTicks);
                Assert.Equal(5, SpawnControl.Budget.Deficit);
                Assert.Contains("carga de objetos: por crear 1490 · ticks recortados", Started.Text("talronor_perf"));
                // Within 200 more frames the whole queue is gone, so throttling still lets the
                // backlog drain.
                Host.Frames(200);
                Assert.Empty(scene.m_tempCurrentObjects2);
                // With a budget of 0 there is no throttling, and one frame takes 15 objects (1500
                // → 1485).
                PerfPlugin.SpawnBudgetMs.Value = 0f;
                for (int i = 0; i < 1500; i++) scene.m_tempCurrentObjects2.Add(new ZDO { m_prefab = "Wood", m_position = Vector3.one });
                Host.Frames(1);
                Assert.Equal(1485, scene.m_tempCurrentObjects2.Count);
            }
            finally
            {
                PerfPlugin.SpawnBudgetMs.Value = 4f;
                // Removes the Wood instances created here so later instance counts are not
                // affected.
                foreach (var kv in scene.m_instances.Where(kv => kv.Key.m_prefab == "Wood").ToList()) { UnityEngine.Object.Destroy(kv.Value); scene.m_instances.Remove(kv.Key); }
            }
        }

        [Fact]
        public void HorizonIsDescribedTimedAndPinnedDuringABench()
        {
            BenchJobTests.AtPoint("hz");
            // Before the bench, status shows horizon on and adaptive at a 60 FPS target.
            Assert.Matches(@"  horizon: encendido · Media · adaptativo 60 FPS · escala \d\.\d\d · \d+ inst · \d+ draws", Started.Text("talronor_perf"));
            string horizonCfg = Path.Combine(Started.Folder, "BepInEx", "config", "talronor.horizon.cfg");
            byte[] cfg = File.ReadAllBytes(horizonCfg);
            Started.Type("talronor_perf bench hz 5");
            // One second into the bench, horizon's adaptive setting is off. About fifteen seconds
            // later the bench is over and it is on again, with horizon's config file byte-for-byte
            // unchanged.
            Host.Frames(60);
            Assert.False(HorizonPlugin.Adaptive.Value);
            Host.Frames(60 * 15);
            Assert.True(HorizonPlugin.Adaptive.Value);
            Assert.Equal(cfg, File.ReadAllBytes(horizonCfg));
            // The summary row records horizon as fixed, because that was its state during the
            // measurement.
            Assert.Contains(",encendido · Media · fijo · escala", File.ReadAllLines(Path.Combine(Started.Data, "bench_resumen.csv")).Last());
            Assert.Equal(10.0, SpawnControl.Horizon.MinLoadedSeconds);
            // With the integration setting off, status reports horizon as absent and an A/B run on
            // horizon is cancelled with a message saying why.
            PerfPlugin.HorizonIntegration.Value = false;
            try
            {
                Assert.Contains("  horizon: no", Started.Type("talronor_perf"));
                Started.Type("talronor_perf ab horizon hz 5");
                Assert.Equal("Benchmark cancelado: MEL Horizons no está cargado (o la integración está apagada)", Player.m_localPlayer.m_lastMessage);
            }
            finally { PerfPlugin.HorizonIntegration.Value = true; }
        }
    }
}
