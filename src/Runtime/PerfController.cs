/*
 * Measures and reports frame performance from one singleton component. Awake builds the helper
 * objects and hooks config events. Update feeds unscaled frame times into Window, samples
 * counters, ticks the benchmark, reapplies scene tweaks once a second and rebuilds the overlay
 * text every half second for OnGUI to draw. An end-of-frame coroutine tells the profiler that each
 * frame has ended. A/B runs chain benchmark runs through the nested AbRun, while the diff path
 * renders the main camera twice inside a toggle session and writes three PNGs. OnDestroy
 * unsubscribes and disposes the helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// Controlador del plugin: medición por frame, overlay, benchmark, A/B y diff visual.
    /// Engancha los ajustes de render y de escena y los suelta al destruirse.
    /// </summary>
    internal sealed class PerfController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only while it still points at this component,
        /// so a newer instance is not wiped out.
        /// </summary>
        public static PerfController Instance { get; private set; }

        public Counters Counters;
        public ShadowGovernor Shadows;
        public SceneTweaks Tweaks;
        public SystemProfiler Profiler;
        public HorizonBridge Horizon;
        public Toggles Toggles;
        public BenchRunner Bench;

        private RenderOverrides _overrides;
        /// <summary>
        /// Non-null while an A/B run owns the benchmark, which makes StartAb refuse to overlap. It
        /// is cleared through AbFinished, or by StartAb when the first run never started.
        /// </summary>
        private AbRun _ab;
        private bool _overlay;
        /// <summary>
        /// Kept in a field so that OnDestroy can remove the same delegate instance; writing a new
        /// anonymous delegate there would not match this subscription.
        /// </summary>
        private EventHandler _onShadowBudget;
        /// <summary>
        /// Zero means the current text has not been measured yet. Update resets it whenever the
        /// text changes, and OnGUI measures it again with the style.
        /// </summary>
        private Vector2 _overlaySize;
        private GUIStyle _style;
        /// <summary>
        /// Both deadlines are in unscaled seconds, compared against Time.unscaledTime.
        /// </summary>
        private float _nextOverlay;
        private float _nextSecond;
        private string _overlayText = string.Empty;

        /// <summary>Ventana de medición: promedio, mínimo y 1%/0.1% low del juego.</summary>
        public readonly FrameWindow Window = new FrameWindow(10.0);

        /// <summary>
        /// Construction order matters: Horizon goes into SpawnControl, Toggles and Bench, and
        /// Shadows goes into _overrides, so each must exist before the objects that take it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Horizon = new HorizonBridge();
            SpawnControl.Horizon = Horizon;
            Counters = new Counters();
            Shadows = new ShadowGovernor();
            _overrides = new RenderOverrides(Shadows);
            Tweaks = new SceneTweaks();
            Profiler = new SystemProfiler();
            Toggles = new Toggles(Horizon);
            Bench = new BenchRunner(Counters, Toggles, Horizon);
            // The overlay only opens at start when the plugin is on and the start option asks for
            // it.
            _overlay = PerfPlugin.On && PerfPlugin.OverlayOnStart.Value;
            Counters.SetActive(PerfPlugin.On);
            _onShadowBudget = delegate { Shadows.Invalidate(); };
            PerfPlugin.PointShadowBudget.SettingChanged += _onShadowBudget;
            PerfPlugin.Enabled.SettingChanged += OnEnabledChanged;
            // Runs for the component's lifetime; Unity stops it when the component is destroyed.
            StartCoroutine(EndOfFrameLoop());
        }

        /// <summary>
        /// El interruptor maestro. Al APAGAR se sueltan overlay, profiler, benchmark y la
        /// ventana de medición; las sombras y los ajustes de escena se vuelven a aplicar según
        /// el nuevo estado. Cada paso absorbe su error.
        /// </summary>
        private void OnEnabledChanged(object sender, EventArgs e)
        {
            // Read once, so the log line and the player message describe the state this handler
            // actually acted on.
            var on = PerfPlugin.On;
            try
            {
                Counters.SetActive(on);
                if(!on)
                {
                    _overlay = false;
                    Profiler.Stop();
                    Bench.Cancel("MEL Performance apagado");
                    Window.Clear();
                }
                // Runs in both directions. When turning off, SceneTweaks.Apply sees PerfPlugin.On
                // as false and puts back the captured game values.
                Shadows.Invalidate();
                Tweaks.Apply();
                SettingsRow.SyncFromConfig();
            }
            catch(Exception ex)
            {
                PerfPlugin.Log.LogWarning("talronor.perf: al " + (on ? "encender" : "apagar") + ": " + ex.Message);
            }
            PerfPlugin.Log.LogInfo("talronor.perf: " + (on ? "encendido." : "apagado."));
            // Confirmación en el juego del cambio de estado.
            var player = Player.m_localPlayer;
            // There is no local player outside the world, so the message is skipped there and only
            // the log line remains.
            if(player != null) player.Message(MessageHud.MessageType.TopLeft,
                PerfLocalization.T(on ? "talronor_perf_enabled_msg" : "talronor_perf_disabled_msg"));
        }

        // ---- Update: contador por frame, tecla, benchmark y periodico de 1 Hz ----
        private void Update()
        {
            // Unscaled time keeps the 1 Hz and overlay schedules running even when Time.timeScale
            // is changed.
            float now = Time.unscaledTime;
            // Runs first on every frame, even when the plugin is off, so shadow settings left
            // applied by a render that never reached onPostRender are put back.
            _overrides.SafetyRestore();
            if(!PerfPlugin.On)
            {
                // Apagado: ni overlay ni contador ni benchmark. Los ajustes de escena se siguen
                // re-aplicando para reponer los valores del juego.
                if(now >= _nextSecond)
                {
                    _nextSecond = now + 1f;
                    // Errors are dropped here; the off state only needs the restore to be
                    // attempted.
                    try { Tweaks.Apply(); AssetUnload.Tick(); } catch(Exception) { }
                }
                return;
            }
            float dtU = Time.unscaledDeltaTime;
            // The delta is in seconds and is stored as milliseconds; at 60 FPS, 0.0167 s becomes
            // about 16.7 ms.
            Window.Add(dtU * 1000f);
            try { Counters.Sample(); } catch(Exception) { }
            // The overlay key is ignored while the console, a text input or the chat has focus, so
            // typing does not flip the overlay.
            if(Env.Pressed(PerfPlugin.OverlayKey.Value) && !Typing()) _overlay = !_overlay;
            // Any benchmark exception is logged in full and the run is cancelled, so a broken run
            // cannot fail again on every frame.
            try { Bench.Tick(dtU); }
            catch(Exception ex)
            {
                PerfPlugin.Log.LogWarning("talronor.perf: error en el benchmark: " + ex);
                Bench.Cancel("error: " + ex.Message);
            }
            // Once a second: scene tweaks are reapplied and the asset unloader is ticked, with
            // errors logged as warnings.
            if(now >= _nextSecond)
            {
                _nextSecond = now + 1f;
                try
                {
                    Tweaks.Apply();
                    AssetUnload.Tick();
                }
                catch(Exception ex) { PerfPlugin.Log.LogWarning("talronor.perf: " + ex.Message); }
            }
            // The text is rebuilt at most every 0.5 s. ToggleOverlay zeroes _nextOverlay so a
            // newly opened overlay fills on the next Update.
            if(_overlay && now >= _nextOverlay)
            {
                _nextOverlay = now + 0.5f;
                _overlayText = BuildOverlay();
                // Forces OnGUI to measure the new text.
                _overlaySize = Vector2.zero;
            }
        }

        private IEnumerator EndOfFrameLoop()
        {
            // One WaitForEndOfFrame object is reused for the whole loop.
            var wait = new WaitForEndOfFrame();
            for(;;)
            {
                yield return wait;
                // Avisa al profiler del final de cada frame.
                Profiler.EndFrame();
            }
        }

        // ---- overlay (IMGUI) ----
        private void OnGUI()
        {
            if(!_overlay || string.IsNullOrEmpty(_overlayText)) return;
            // The style is built lazily inside OnGUI, because GUI.skin is only usable during GUI
            // calls.
            if(_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = false };
                _style.normal.textColor = Color.white;
            }
            if(_overlaySize == Vector2.zero) _overlaySize = _style.CalcSize(new GUIContent(_overlayText));
            // The box is 8 px of padding on each side and 6 px above and below; a 200×80 text
            // gives a 216×92 box whose label starts at (18, 16).
            var rect = new Rect(10f, 10f, _overlaySize.x + 16f, _overlaySize.y + 12f);
            var prev = GUI.color;
            // Tinting the white texture with 60 % black draws a translucent panel; the previous
            // GUI.color is restored before the label is drawn.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;
            GUI.Label(new Rect(rect.x + 8f, rect.y + 6f, _overlaySize.x, _overlaySize.y), _overlayText, _style);
        }

        // ---- lifetime ----
        private void OnDestroy()
        {
            // Setting events are removed first; the rest of the teardown shares one try, so the
            // first exception skips the steps after it.
            try
            {
                // Unsubscribing first keeps a late setting change from running a handler during
                // teardown.
                PerfPlugin.Enabled.SettingChanged -= OnEnabledChanged;
                PerfPlugin.PointShadowBudget.SettingChanged -= _onShadowBudget;
                Bench.Cancel("cerrando el juego");
                Profiler.Stop();
                _overrides.Dispose();
                Tweaks.Dispose();
                Counters.Dispose();
            }
            catch(Exception) { }
            if(Instance == this) Instance = null;
        }

        // ---- toggles / impresion a consola ----
        public void ToggleOverlay()
        {
            // With the plugin off the overlay is always forced closed.
            _overlay = PerfPlugin.On && !_overlay;
            _nextOverlay = 0f;
        }

        private static bool Typing()
        {
            var chat = Chat.instance;
            // True when the game console, a text input or a focused chat is open.
            return Console.IsVisible() || TextInput.IsVisible() || (chat != null && chat.HasFocus());
        }

        private string BuildOverlay()
        {
            // Invariant culture keeps decimal points stable regardless of the system locale.
            var ci = CultureInfo.InvariantCulture;
            var na = PerfLocalization.T("talronor_perf_na");
            var fs = Window.Summarize();
            var sb = new StringBuilder();
            sb.AppendLine("MEL Performance 0.1.0 · " + SystemInfo.graphicsDeviceType + " · " + ThreadingMode());
            sb.AppendLine(PerfLocalization.T("talronor_perf_hud_fps",
                fs.AvgFps.ToString("0", ci), fs.AvgMs.ToString("0.0", ci),
                fs.Low1Fps.ToString("0", ci), fs.Low01Fps.ToString("0", ci),
                fs.WorstMs.ToString("0", ci)));
            sb.AppendLine(PerfLocalization.T("talronor_perf_hud_cpu",
                Ms(Counters.CpuMainMs, na), Ms(Counters.CpuRenderMs, na), Ms(Counters.GpuMs, na)));
            // Counter entries 0 to 5 fill the draw line. Entry 3 goes through Big, entry 5 is
            // shown in KB, and NaN in any entry prints the "not available" text.
            sb.AppendLine(PerfLocalization.T("talronor_perf_hud_draw",
                Num(Counters[0], na), Num(Counters[1], na),
                Num(Counters[2], na), Big(Counters[3], na),
                Num(Counters[4], na),
                double.IsNaN(Counters[5])
                    ? na : Counters[5].ToString("0", ci) + " KB"));
            // ZNetScene is null outside a world, and the instance count then shows 0.
            var zn = ZNetScene.instance;
            // Shadowed lights are shown as the game's count minus the suppressed ones, followed by
            // the suppressed count.
            sb.AppendLine(PerfLocalization.T("talronor_perf_hud_scene",
                WearNTear.GetAllInstances().Count, zn != null ? zn.m_instances.Count : 0,
                SpawnControl.PendingNear, Shadows.LightsOn, Shadows.LightsTotal,
                Shadows.GameShadowed - Shadows.Suppressed, Shadows.Suppressed));
            if(Horizon.Present) sb.AppendLine(PerfLocalization.T("talronor_perf_hud_horizon", Horizon.Describe()));
            sb.AppendLine(PerfLocalization.T("talronor_perf_hud_toggles", Toggles.Codes()));
            if(Bench.Running) sb.AppendLine(Bench.Status);
            if(Profiler.Active)
            {
                sb.AppendLine(PerfLocalization.T("talronor_perf_hud_prof"));
                // The profiler rows show average ms, then the maximum in parentheses, then the
                // key, for up to eight entries.
                foreach(var row in Profiler.Top(8))
                    sb.AppendLine("  " + row.AvgMs.ToString("0.00", ci) + "  ("
                        + row.MaxMs.ToString("0.0", ci) + ")  " + row.Key);
            }
            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static string Ms(double v, string na)
        {
            // NaN, zero and negative values all print the "not available" text; 4.26 prints "4.3
            // ms".
            return double.IsNaN(v) || v <= 0.0 ? na : v.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
        }

        private static string Num(double v, string na)
        {
            return double.IsNaN(v) ? na : v.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string Big(double v, string na)
        {
            if(double.IsNaN(v)) return na;
            // Values from one million up become millions with one decimal (2,500,000 → "2.5M");
            // values below that become whole thousands (850,400 → "850k", 400 → "0k").
            return v >= 1000000.0 ? (v / 1000000.0).ToString("0.0", CultureInfo.InvariantCulture) + "M"
                : (v / 1000.0).ToString("0", CultureInfo.InvariantCulture) + "k";
        }

        /// <summary>Modo de hilos de render.</summary>
        public static string ThreadingMode()
        {
            // Any reflection or property failure yields "?" instead of breaking the overlay.
            try
            {
                // Si la propiedad no existe en esta versión de Unity, queda el bool.
                var prop = typeof(SystemInfo).GetProperty("renderingThreadingMode");
                // A static property is read with a null target. A missing property or a null value
                // falls back to the multithreaded flag.
                var mode = prop != null ? prop.GetValue(null, null) : null;
                return mode != null ? mode.ToString()
                    : (SystemInfo.graphicsMultiThreaded ? "multihilo" : "un hilo");
            }
            catch(Exception) { return "?"; }
        }

        /// <summary>Línea del archivo de corrida: los ajustes gráficos en este punto de medición.</summary>
        public static string GraphicsSummary()
        {
            var ci = CultureInfo.InvariantCulture;
            return Screen.width + "x" + Screen.height
                + " · sombras " + QualitySettings.shadowDistance.ToString("0", ci) + " m/" + QualitySettings.shadowCascades + " cascadas"
                + " · lodBias " + QualitySettings.lodBias.ToString("0.##", ci)
                + " · luces px " + QualitySettings.pixelLightCount
                + " · luces " + LightLod.m_lightLimit + " sombras puntuales " + LightLod.m_shadowLimit
                + " · vsync " + QualitySettings.vSyncCount
                + " · límite FPS " + Application.targetFrameRate;
        }

        /// <summary>Equipo en el encabezado de cada corrida.</summary>
        public static string SystemSummary()
        {
            return SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsMemorySize + " MB, " + SystemInfo.graphicsDeviceType
                + ") · " + SystemInfo.processorType + " (" + SystemInfo.processorCount + " hilos) · RAM " + SystemInfo.systemMemorySize + " MB";
        }

        /// <summary>Arranca un A/B de la mejora: corridas alternadas en el punto dado. La
        /// orquestación vive en <c>AbRun</c>. Devuelve el estado de la primera corrida.</summary>
        public string StartAb(string toggle, BenchPoint point, float seconds, int rounds)
        {
            // Only one benchmark or A/B run may hold the bench at a time.
            if(_ab != null || Bench.Running)
                return "ya hay un benchmark o A/B corriendo (talronor_perf bench parar).";
            if(!Toggles.Exists(toggle)) return "no existe la mejora «" + toggle + "».";
            // _ab is assigned before Start because a failure during Start reaches Abort, which
            // calls AbFinished and clears it.
            var run = new AbRun(this, toggle, point, seconds, rounds);
            _ab = run;
            var first = run.Start();
            // If the first run never started and nothing else cleared _ab, it is cleared here so a
            // new A/B can begin.
            if(!run.Started && _ab == run) _ab = null;
            return first;
        }

        /// <summary>
        /// Called by AbRun once it has finished or aborted, releasing the A/B slot.
        /// </summary>
        internal void AbFinished()
        {
            _ab = null;
        }

        /// <summary>A consola y a BepInEx; sin consola del juego se queda en el log.</summary>
        public static void Print(string msg)
        {
            PerfPlugin.Log.LogInfo(msg);
            // Console failures are swallowed; the BepInEx log line has already been written.
            try { if(Console.instance != null) Console.instance.AddString(msg); }
            catch(Exception) { }
        }

        /// <summary>Print + mensaje en el juego.</summary>
        public static void Notify(string msg)
        {
            Print(msg);
            var player = Player.m_localPlayer;
            if(player != null) player.Message(MessageHud.MessageType.TopLeft, msg);
        }

        /// <summary>
        /// Diff visual: un frame con la mejora apagada y otro con la mejora encendida, dentro de
        /// una sesión de toggles que se cierra en el finally. Salida: _A.png (off), _B.png (on)
        /// y _dif.png (diferencias) en la carpeta "diff" de los datos del plugin.
        /// </summary>
        public string StartDiff(string toggle)
        {
            // Horizon is refused, and so is any unknown toggle name.
            if(!Toggles.Exists(toggle) || string.Equals(toggle, "horizon",
                StringComparison.OrdinalIgnoreCase))
                return "uso: talronor_perf diff <mejora> (sombras, resolucion, "
                    + "depthnormals, solchicos, soldistancia).";
            // Without a main camera there is no world to capture, so nothing is scheduled.
            if(RenderOverrides.MainCamera == null) return "hay que estar en el mundo.";
            StartCoroutine(DiffRoutine(toggle));
            return "capturando A y B en el mismo frame…";
        }

        private IEnumerator DiffRoutine(string toggle)
        {
            // Waits for the end of the frame before rendering the captures; the camera is fetched
            // again afterwards, because it may have gone away.
            yield return new WaitForEndOfFrame();
            var cam = RenderOverrides.MainCamera;
            if(cam == null) yield break;
            Texture2D before = null, after = null;
            string error = null;
            // The session is closed in the finally block on every exit, including the yield break
            // taken when a Set fails.
            Toggles.BeginSession();
            try
            {
                if(!Toggles.Set(toggle, false, out error)) yield break;
                // Shadows are invalidated and tweaks reapplied, so the capture renders with the
                // toggle's new state.
                Shadows.Invalidate();
                Tweaks.Apply();
                before = Capture(cam);
                // A failure here is kept in error and printed from the finally block, and no
                // second capture is taken.
                if(!Toggles.Set(toggle, true, out error)) yield break;
                Shadows.Invalidate();
                Tweaks.Apply();
                after = Capture(cam);
            }
            finally
            {
                // Closing the session and reapplying puts the scene back to the configured state
                // before the comparison runs.
                Toggles.EndSession();
                Shadows.Invalidate();
                Tweaks.Apply();
                if(error != null) Print("talronor.perf diff: " + error);
            }
            // Nothing is written unless both captures exist.
            if(before == null || after == null) yield break;
            var a = before.GetRawTextureData();
            var b = after.GetRawTextureData();
            // The diff buffer has the same byte length as the captures; PixelDiff fills it and
            // returns how many pixels differ.
            var diff = new byte[a.Length];
            int different = PixelDiff.CountDifferent(a, b, 8, diff);
            // RGBA32 stores four bytes per pixel: a 1920×1080 capture is 8,294,400 bytes, which is
            // 2,073,600 pixels.
            int total = a.Length / 4;
            var mask = new Texture2D(before.width, before.height, TextureFormat.RGBA32, false);
            mask.LoadRawTextureData(diff);
            // Apply uploads the raw bytes before EncodeToPNG reads them.
            mask.Apply(false);
            var dir = Path.Combine(PerfPlugin.DataDir, "diff");
            Directory.CreateDirectory(dir);
            // The file stem is the toggle name plus a local timestamp down to the second, so
            // repeated diffs do not overwrite each other.
            var stem = Path.Combine(dir, toggle + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture));
            File.WriteAllBytes(stem + "_A.png", before.EncodeToPNG());
            File.WriteAllBytes(stem + "_B.png", after.EncodeToPNG());
            File.WriteAllBytes(stem + "_dif.png", mask.EncodeToPNG());
            // Textures are Unity objects, so they are destroyed explicitly once they are encoded.
            Destroy(before);
            Destroy(after);
            Destroy(mask);
            // For example, 20,736 differing pixels out of 2,073,600 gives "1.00 %"; an empty
            // capture reports 0.
            double pct = total > 0 ? different * 100.0 / total : 0.0;
            Notify("talronor.perf diff " + toggle + ": "
                + pct.ToString("0.00", CultureInfo.InvariantCulture) + " % de píxeles distintos ("
                + stem + "_*.png)");
        }

        /// <summary>
        /// La cámara renderiza sobre un RT temporal y el readback lo devuelve a CPU.
        /// La cámara real se repone; el RT y la referencia activa quedan como estaban.
        /// </summary>
        private static Texture2D Capture(Camera cam)
        {
            int w = cam.pixelWidth, h = cam.pixelHeight;
            // The temporary target uses a 24-bit depth buffer and the camera's pixel size, so the
            // shot matches the screen resolution.
            var temp = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            var prev = cam.targetTexture;
            var prevActive = RenderTexture.active;
            // The finally block puts the camera's own target back even if Render throws.
            try { cam.targetTexture = temp; cam.Render(); }
            finally { cam.targetTexture = prev; }
            // ReadPixels copies from the active render texture, so the temporary target is made
            // active just for the read.
            RenderTexture.active = temp;
            var shot = new Texture2D(w, h, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            shot.Apply(false);
            // The previous active texture is restored before the temporary one goes back to the
            // pool.
            RenderTexture.active = prevActive;
            RenderTexture.ReleaseTemporary(temp);
            return shot;
        }

        /// <summary>Corridas A/B alternadas de una mejora y su comparación final.</summary>
        private sealed class AbRun
        {
            private readonly PerfController _ctl;
            private readonly string _toggle;
            private readonly BenchPoint _point;
            private readonly float _seconds;
            /// <summary>
            /// One entry per run: false means the toggle is off (run A) and true means it is on
            /// (run B).
            /// </summary>
            private readonly bool[] _sequence;
            /// <summary>
            /// Index of the run in progress; OnDone uses it to choose which lists receive the
            /// result.
            /// </summary>
            private int _index;
            private readonly List<double> _fpsA = new List<double>();
            private readonly List<double> _fpsB = new List<double>();
            private readonly List<double> _lowA = new List<double>();
            private readonly List<double> _lowB = new List<double>();

            public AbRun(PerfController ctl, string toggle, BenchPoint point, float seconds, int rounds)
            {
                _ctl = ctl;
                _toggle = toggle;
                _point = point;
                _seconds = seconds;
                // The order of A and B runs comes from AbSchedule for the given number of rounds.
                _sequence = AbSchedule.Sequence(rounds);
            }

            public bool Started { get; private set; }

            public string Start()
            {
                _ctl.Toggles.BeginSession();
                var first = Next();
                // Started reflects whether the bench accepted the first run; if it did not, the
                // session is closed here.
                Started = _ctl.Bench.Running;
                if(!Started) _ctl.Toggles.EndSession();
                return first;
            }

            private string Next()
            {
                // Once every run in the sequence has produced a result, the comparison is
                // reported.
                if(_index >= _sequence.Length)
                {
                    Finish();
                    return string.Empty;
                }
                bool on = _sequence[_index];
                string error;
                // A failed Set aborts the whole A/B and returns the error as the status.
                if(!_ctl.Toggles.Set(_toggle, on, out error))
                {
                    Abort(error);
                    return "A/B: " + error;
                }
                _ctl.Shadows.Invalidate();
                _ctl.Tweaks.Apply();
                // The first run with the toggle off on "sombras" is labelled "A1-sombras".
                var label = (on ? "B" : "A") + (_index + 1).ToString(CultureInfo.InvariantCulture) + "-" + _toggle;
                var status = _ctl.Bench.Start(_point, _seconds, label, OnDone, OnCancel);
                // For later runs, a refused start aborts here. The first run is left to Start,
                // which checks Started instead.
                if(!_ctl.Bench.Running && _index > 0) Abort(status);
                return "A/B «" + _toggle + "» (" + _sequence.Length + " corridas): " + status;
            }

            private void OnDone(BenchResult r)
            {
                bool on = _sequence[_index];
                (on ? _fpsB : _fpsA).Add(r.Frames.AvgFps);
                (on ? _lowB : _lowA).Add(r.Frames.Low1Fps);
                Print("talronor.perf A/B: corrida " + (_index + 1) + "/" + _sequence.Length + " (" + (on ? "B" : "A") + "): "
                    + r.Frames.AvgFps.ToString("0.0", CultureInfo.InvariantCulture) + " FPS, 1% low "
                    + r.Frames.Low1Fps.ToString("0.0", CultureInfo.InvariantCulture));
                // Advancing and then calling Next chains the next run from inside the bench's
                // completion callback.
                _index++;
                Next();
            }

            private void OnCancel(string reason)
            {
                Abort(reason);
            }

            /// <summary>
            /// The cancel notice is shown, the toggle session is closed and the controller's A/B
            /// slot is released.
            /// </summary>
            private void Abort(string reason)
            {
                Notify(PerfLocalization.T("talronor_perf_bench_cancel", reason));
                _ctl.Toggles.EndSession();
                _ctl.AbFinished();
            }

            private void Finish()
            {
                // Average FPS and 1 % lows are compared separately, but only the FPS comparison
                // reports its noise band.
                var fps = AbSchedule.Compare(_fpsA, _fpsB);
                var low = AbSchedule.Compare(_lowA, _lowB);
                var ci = CultureInfo.InvariantCulture;
                Notify("talronor.perf A/B «" + _toggle + "»: A " + fps.MeanA.ToString("0.0", ci) + " → B "
                    + fps.MeanB.ToString("0.0", ci) + " FPS (" + (fps.DeltaPct >= 0.0 ? "+" : string.Empty)
                    + fps.DeltaPct.ToString("0.0", ci) + " % ± " + fps.NoisePct.ToString("0.0", ci) + ") · 1% low "
                    + (low.DeltaPct >= 0.0 ? "+" : string.Empty) + low.DeltaPct.ToString("0.0", ci) + " %");
                _ctl.Toggles.EndSession();
                _ctl.AbFinished();
            }
        }
    }
}
