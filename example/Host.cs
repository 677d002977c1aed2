// The host's part: builds a small world the way the game would, starts the plugin the way BepInEx
// does, and gives the player's console and hands. The tests start the plugin through this too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace TALRONOR.Perf.Example
{
    /// <summary>
    /// Static fields carry state between calls, so Start, then BuildSettings, then Do must run in
    /// that order in one process. Do reads the Tab and buttons from the latest BuildSettings call,
    /// and its console default case reads the Console that Start creates last.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Each BuildSettings call replaces this. The settings, click and ok lines and Rows all act
        /// on the latest tab, so a build must have run before them.
        /// </summary>
        public static AccessibilitySettings Tab;
        /// <summary>
        /// Created by BuildSettings and only handed to OnTabOpen; a later build overwrites them
        /// along with Tab.
        /// </summary>
        private static Button s_ok, s_back;
        /// <summary>
        /// Shared by every renderer that Part builds. Start assigns them before the first prefab is
        /// made, because Part reads them while the prefab is built.
        /// </summary>
        private static Material s_wood, s_torch;

        /// <summary>The world in <paramref name="folder"/>, then the plugins as BepInEx loads them, then the console.</summary>
        public static void Start(string folder, bool horizon)
        {
            Directory.CreateDirectory(folder);
            // This must be set before the plugin components are added below, because each plugin's
            // base constructor builds its .cfg path from Paths.ConfigPath. For example, folder
            // "run" gives run/BepInEx/config/<GUID>.cfg.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Application.targetFrameRate = 60;
            // These are plain objects, not components, so they are set by hand before anything
            // that reads Localization.instance or ZInput.instance is created.
            Localization.instance = new Localization();
            ZInput.instance = new ZInput();

            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<MonoUpdaters>();
            // Game.Update collects once 20 seconds of Time.time have passed since the last
            // collection, instead of the class default of 3600.
            main.AddComponent<Game>().m_collectResourcesInterval = 20f;
            ZNetScene scene = main.AddComponent<ZNetScene>();

            var sunGo = new GameObject("Sun");
            sunGo.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            sunGo.AddComponent<Light>().type = LightType.Directional;
            sunGo.GetComponent<Light>().shadows = LightShadows.Soft;
            sunGo.AddComponent<EnvMan>();

            // Player's Awake makes it m_localPlayer. It stays at the origin, so distance sorting
            // and zone loading are measured from (0, 0, 0).
            new GameObject("Player").AddComponent<Player>();
            var camGo = new GameObject("Main Camera");
            camGo.AddComponent<Camera>().depthTextureMode = DepthTextureMode.DepthNormals;
            camGo.AddComponent<GameCamera>();
            new GameObject("ReflectionProbe").AddComponent<ReflectionProbe>();

            s_wood = new Material(new Shader("Custom/Piece")) { name = "wood", enableInstancing = true };
            s_torch = new Material(new Shader("Custom/Lit")) { name = "torch_flame", renderQueue = 3000 };
            // Objects are created by matching a ZDO's m_prefab against these prefab names, so the
            // strings passed to Place and the queued kinds must equal them.
            scene.m_prefabs.Add(Piece("wood_wall", 1.5f));
            scene.m_prefabs.Add(Piece("wood_floor", 0.25f));
            scene.m_prefabs.Add(Torch());
            scene.m_prefabs.Add(Item("Wood"));

            // A hut ahead of the player, and torches at different distances.
            for (int i = 0; i < 6; i++) Place(scene, "wood_wall", new Vector3(-6f + i * 2f, 0f, 14f));
            // Walls run from x = -6 to 4 at z = 14, and floors from x = -4 to 2 at z = 10; Place
            // creates each one at once.
            for (int i = 0; i < 4; i++) Place(scene, "wood_floor", new Vector3(-4f + i * 2f, 0f, 10f));
            // Torches at z = 10 or less sit at x = -1 and the rest at x = 3. For example, z = 6
            // gives (-1, 1.5, 6) and z = 25 gives (3, 1.5, 25); z = 40 lands in zone row floor((40
            // + 32) / 64) = 1.
            foreach (float z in new[] { 2f, 6f, 12f, 18f, 25f, 40f }) Place(scene, "torch", new Vector3(z > 10f ? 3f : -1f, 1.5f, z));
            // What the game still has to create around the player.
            var rnd = new System.Random(7);
            string[] kinds = { "wood_wall", "wood_floor", "Wood" };
            // rnd.Next(-60, 60) yields -60 to 59, so x and z fall in zones -1 to 1. For example,
            // -60 gives floor(-28 / 64) = -1 and 59 gives floor(91 / 64) = 1, which is the 3 by 3
            // block loaded around the origin with an active area of 1. Kinds cycle wall, floor,
            // Wood by i % 3, and the first creation call takes max(3000 / 100, 10) = 30 of them.
            for (int i = 0; i < 3000; i++)
                scene.m_tempCurrentObjects2.Add(new ZDO { m_prefab = kinds[i % 3], m_position = new Vector3(rnd.Next(-60, 60), 0f, rnd.Next(-60, 60)) });

            // The grid variant is built before any plugin exists. BuildSettings can be called
            // again later to replace it with the hand-placed one.
            BuildSettings(true);

            var manager = new GameObject("BepInEx_Manager");
            // Adding a plugin component runs its base constructor, which registers it in the
            // Chainloader table and opens its config. With horizon set, that plugin is registered
            // before PerfPlugin.
            if (horizon) manager.AddComponent<TALRONOR.Horizon.HorizonPlugin>();
            manager.AddComponent<PerfPlugin>();
            // Console and Chat are created after the plugins, so their Awake, which runs
            // InitTerminal and registers help, happens once the plugins are in place.
            new GameObject("Console").AddComponent<Console>();
            new GameObject("Chat").AddComponent<Chat>();
        }

        /// <summary>
        /// Makes a child holding one mesh and one shared material. The triangle count is half the
        /// vertex count, so 48 vertices give 24 triangles.
        /// </summary>
        private static Renderer Part(GameObject parent, string name, Material mat, int vertices, string layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, vertexCount = vertices, triangleCount = vertices / 2 };
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = new[] { mat };
            return r;
        }

        private static GameObject Prefab(string name, string layer)
        {
            var go = new GameObject(name);
            // The template is kept inactive so that its components' Awake, which Unity defers for
            // inactive objects, runs only on the copies that CreateObject activates. Otherwise the
            // template itself would join WearNTear's and LightLod's lists.
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer(layer);
            return go;
        }

        /// <summary>
        /// Builds a wall or floor with new, worn and broken parts for WearNTear. Only the new part
        /// starts active, so a clone at full health shows the 48-vertex part.
        /// </summary>
        private static GameObject Piece(string name, float height)
        {
            GameObject go = Prefab(name, "piece");
            go.AddComponent<Piece>();
            WearNTear wnt = go.AddComponent<WearNTear>();
            Renderer full = Part(go, "new", s_wood, 48, "piece"), lod1 = Part(go, "new_lod1", s_wood, 12, "piece");
            // The low-detail part is moved under the full one, so when WearNTear hides m_new at 75
            // % health or below, the LOD 1 mesh is hidden with it.
            lod1.transform.SetParent(full.transform, false);
            wnt.m_new = full.gameObject;
            wnt.m_worn = Part(go, "worn", s_wood, 48, "piece").gameObject;
            wnt.m_broken = Part(go, "broken", s_wood, 36, "piece").gameObject;
            wnt.m_worn.SetActive(false);
            wnt.m_broken.SetActive(false);
            // Under Unity LOD rules, the full part shows while the object covers more than 40 % of
            // the screen height, and the 12-vertex part shows down to 5 %. Below that, neither
            // part is drawn.
            go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.4f, new[] { full }), new LOD(0.05f, new[] { lod1 }) });
            // The collider is two units wide, the given height tall and 0.3 deep; walls pass 1.5
            // and floors 0.25.
            go.AddComponent<BoxCollider>().size = new Vector3(2f, height, 0.3f);
            return go;
        }

        private static GameObject Torch()
        {
            GameObject go = Prefab("torch", "piece_nonsolid");
            go.AddComponent<Piece>();
            // The flame mesh casts no shadow; the 8-unit light casts hard shadows instead.
            Part(go, "flame", s_torch, 8, "piece_nonsolid").shadowCastingMode = ShadowCastingMode.Off;
            Light light = go.AddComponent<Light>();
            light.range = 8f;
            light.shadows = LightShadows.Hard;
            // LightLod's Awake adds the torch to LightLod.m_lights, but only on an activated
            // clone, not on this inactive template.
            go.AddComponent<LightLod>();
            return go;
        }

        /// <summary>
        /// A loose item: just a 24-vertex model on the item layer, with no Piece, WearNTear or
        /// light.
        /// </summary>
        private static GameObject Item(string name)
        {
            GameObject go = Prefab(name, "item");
            Part(go, "model", s_wood, 24, "item");
            return go;
        }

        /// <summary>
        /// Queues one object and marks its zone loaded, so the readiness check passes before the
        /// zone system has run. It then creates the object with a per-call minimum of 1. Earlier
        /// placed objects have already left the list, so the quota is max(1 / 100, 1) = 1 and
        /// exactly this object is created and removed.
        /// </summary>
        private static void Place(ZNetScene scene, string prefab, Vector3 at)
        {
            var zdo = new ZDO { m_prefab = prefab, m_position = at };
            scene.m_tempCurrentObjects2.Add(zdo);
            ZoneSystem.instance.m_loadedZones.Add(zdo.GetSector());
            int created = 0;
            scene.CreateObjectsSorted(scene.m_tempCurrentObjects2, 1, ref created);
        }

        /// <summary>
        /// Settings → Accessibility as the game builds it: vanilla toggle rows, each with a label, a
        /// checkbox and a tooltip, in a grid (<paramref name="grid"/>) or placed by hand in two columns.
        /// </summary>
        public static AccessibilitySettings BuildSettings(bool grid)
        {
            var window = Ui("Settings", null, 900f, 700f, new Vector3(450f, 350f, 0f));
            s_ok = Ui("OK", window, 120f, 40f, new Vector3(-80f, -320f, 0f)).AddComponent<Button>();
            s_back = Ui("Back", window, 120f, 40f, new Vector3(80f, -320f, 0f)).AddComponent<Button>();
            GameObject tabGo = Ui("Accessibility", window, 800f, 500f, new Vector3(0f, 50f, 0f));
            GameObject tooltip = Ui("Tooltip", tabGo, 300f, 120f, new Vector3(250f, -200f, 0f));
            // One hidden tooltip panel is shared by every row through its SettingsTooltip.
            tooltip.SetActive(false);
            GameObject list = Ui("Toggles", tabGo, 800f, 400f, new Vector3(0f, 40f, 0f));
            // In grid mode a GridLayoutGroup places the rows in 380 by 40 cells, replacing the
            // hand positions computed below once the layout is rebuilt at the end.
            if (grid)
            {
                var layout = list.AddComponent<GridLayoutGroup>();
                layout.cellSize = new Vector2(380f, 40f);
                layout.spacing = new Vector2(20f, 10f);
                layout.constraintCount = 2;
            }
            AccessibilitySettings tab = tabGo.AddComponent<AccessibilitySettings>();
            // Each name must be a public Toggle field of AccessibilitySettings, because the row is
            // stored into it by reflection below; otherwise GetField returns null. Labels pair
            // with names by index, so both arrays need the same length.
            string[] names = { "m_reduceFlashingLights", "m_cameraShake", "m_immersiveCamera", "m_toggleRun", "m_toggleBlockToggle", "m_depthOfFieldToggle", "m_motionblurToggle" };
            string[] labels = { "Reducir destellos", "Sacudida de cámara", "Cámara inmersiva", "Correr con un toque", "Bloqueo con un toque", "Profundidad de campo", "Desenfoque de movimiento" };
            var toggles = new List<Toggle>();
            for (int i = 0; i < names.Length; i++)
            {
                // Rows are laid out in two columns: even indices at x = -210 and odd at 210, with
                // rows 50 apart from y = 180 by integer i / 2. For example, i = 5 gives (210, 80).
                Vector3 at = new Vector3(i % 2 == 0 ? -210f : 210f, 180f - i / 2 * 50f, 0f);
                // Substring(2) drops the first two characters, so m_cameraShake's row is named
                // cameraShake; settings and click print this name.
                Toggle t = Ui(names[i].Substring(2), list, 380f, 40f, at).AddComponent<Toggle>();
                var label = Ui("Label", t.gameObject, 300f, 30f, new Vector3(-30f, 0f, 0f)).AddComponent<TextMeshProUGUI>();
                label.text = labels[i];
                label.gameObject.AddComponent<Localize>();
                t.targetGraphic = Ui("Background", t.gameObject, 30f, 30f, new Vector3(160f, 0f, 0f)).AddComponent<Image>();
                t.graphic = Ui("Checkmark", t.targetGraphic.gameObject, 20f, 20f, Vector3.zero).AddComponent<Image>();
                SettingsTooltip tip = t.gameObject.AddComponent<SettingsTooltip>();
                tip.m_tooltip = tooltip;
                // The tooltip text is the field name as a $ token. With no word added,
                // Localization.Localize would turn $m_cameraShake into [m_cameraShake].
                tip.SetTexts(labels[i], "$" + names[i]);
                // This is copied per iteration so each listener prints its own setting. A lambda
                // capturing names[i] would read i after the loop, when it equals names.Length.
                string setting = names[i];
                t.onValueChanged.AddPersistentListener((UnityAction<bool>)(v => System.Console.WriteLine("[juego] vista previa: " + setting + " = " + v)));
                typeof(AccessibilitySettings).GetField(names[i]).SetValue(tab, t);
                toggles.Add(t);
            }
            UIGamePad pad = toggles[0].gameObject.AddComponent<UIGamePad>();
            pad.m_hint = Ui("GamepadHint", toggles[0].gameObject, 30f, 30f, new Vector3(-200f, 0f, 0f));
            // Navigation is explicit over the two columns: up and down move by 2, left works only
            // from the right column, and right only from the left column when a neighbour exists.
            // With 7 rows, row 6 has up = 4 and no down or right, and row 1 has left = 0 and down
            // = 3.
            for (int i = 0; i < toggles.Count; i++)
            {
                Navigation nav = toggles[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = i >= 2 ? toggles[i - 2] : null;
                nav.selectOnDown = i + 2 < toggles.Count ? toggles[i + 2] : null;
                nav.selectOnLeft = i % 2 == 1 ? toggles[i - 1] : null;
                nav.selectOnRight = i % 2 == 0 && i + 1 < toggles.Count ? toggles[i + 1] : null;
                toggles[i].navigation = nav;
            }
            // The layout is forced now so the rows take their grid positions before anything reads
            // them.
            if (grid) LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)list.transform);
            tabGo.SetActive(false);
            // A previous build's whole settings window is hidden, and Tab then points at the new
            // tab, which is also returned.
            if (Tab != null) Tab.transform.parent.gameObject.SetActive(false);
            return Tab = tab;
        }

        /// <summary>
        /// Every UI object gets a RectTransform so the cast below holds. Size and position are
        /// local to the parent, or world values when parent is null.
        /// </summary>
        private static GameObject Ui(string name, GameObject parent, float w, float h, Vector3 at)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(w, h);
            if (parent != null) rt.SetParent(parent.transform, false);
            rt.localPosition = at;
            return go;
        }

        /// <summary>
        /// Runs count frames, passing each one's step to EngineLoop.RunFrame; with the default
        /// step, Frames(60) runs 60 steps of 1/60.
        /// </summary>
        public static void Frames(int count, float dt = 1f / 60f)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(dt);
        }

        /// <summary>A line read: the player's hands, or else typed into the game's console.</summary>
        public static void Do(string line)
        {
            // Blank lines do nothing, and repeated spaces are dropped, so "click   2" reads as
            // click 2.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            // Every non-empty line, console commands included, counts as player input for
            // GetLastInputTimer.
            ZInput.instance.m_lastInput = DateTime.Now;
            switch (w[0])
            {
                case "key":
                    // "key W+LeftShift" presses both keys, with names matched regardless of case.
                    // Keys are down only during the next frame, so Frames must run before the
                    // press has any effect. A missing or unknown key name throws.
                    ZInput.instance.Press(w[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray());
                    return;
                case "settings":
                    // The tab is activated before OnTabOpen so Rows, which lists only active
                    // toggles, finds the rows. OnTabOpen then loads the saved values without
                    // raising the preview listeners.
                    Tab.gameObject.SetActive(true);
                    Tab.OnTabOpen(s_ok, s_back);
                    // The indices printed here are the ones a click line takes.
                    List<Toggle> rows = Rows();
                    for (int i = 0; i < rows.Count; i++)
                        Print(i + ". [" + (rows[i].isOn ? "x" : " ") + "] " + rows[i].GetComponentInChildren<TMP_Text>(true).text + "  (" + rows[i].name + ")");
                    return;
                case "click":
                    Toggle row = Rows()[int.Parse(w[1])];
                    // Flipping isOn raises onValueChanged, so the preview listener prints as well;
                    // an index outside the list throws.
                    row.isOn = !row.isOn;
                    Print(row.name + ": " + (row.isOn ? "marcada" : "desmarcada"));
                    return;
                case "ok":
                    // The tab is hidden only after OnOkAsync returns, so during the save its
                    // toggles are still active for Rows. Afterwards Rows is empty until the next
                    // settings line.
                    Tab.OnOkAsync(() => Print("ajustes guardados"));
                    Tab.gameObject.SetActive(false);
                    return;
                case "screen":
                    foreach (string label in GUI.Labels) Print(label);
                    if (GUI.Labels.Count == 0) Print("(nada dibujado)");
                    return;
                default:
                    // Any other line goes to the console as typed: for example, help lists the
                    // registered commands, and an unknown word prints "comando desconocido".
                    Console.instance.TryRunCommand(line.Trim());
                    return;
            }
        }

        /// <summary>
        /// Returns only active toggles in hierarchy order, so hidden rows are skipped and the
        /// remaining indices shift.
        /// </summary>
        public static List<Toggle> Rows() => Tab.GetComponentsInChildren<Toggle>(false).ToList();

        private static void Print(string text) => System.Console.WriteLine(text);
    }
}
