/*
 * Adds an on/off row for the mod to the Accessibility settings tab by cloning one of the tab's own
 * toggle rows, stripping what tied the copy to its source, relabelling it and placing it without
 * covering other controls. OnTabOpen finds or builds the row on each opening, shows
 * PerfPlugin.Enabled in it and wires gamepad navigation through Link. OnOk copies the toggle back
 * into the config, and SyncFromConfig mirrors config changes made elsewhere. Create runs Configure
 * and then Place on the copy; any failure goes through Fail, which discards the copy and records
 * why in LastResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;
using TALRONOR.Perf.Infra;
using TALRONOR.Perf.Logic;
using Object = UnityEngine.Object;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// Añade un interruptor en <b>Ajustes → Accesibilidad</b> para encender o apagar el mod.
    ///
    /// <para><b>Se hereda de forma visual:</b> se clona un interruptor vanilla de la propia pestaña (su misma
    /// clase, anclajes y tamaño), se le apagan todos los eventos persistentes y se coloca en un hueco libre
    /// de la pestaña.</para>
    ///
    /// <para><b>Se acopla como un huésped, sin suplantar la pestaña:</b> no toca sus botones ni su diseño. Al
    /// elegir Aceptar se limita a guardar el valor del interruptor y el resto sigue su curso vanilla.</para>
    /// </summary>
    internal static class SettingsRow
    {
        /// <summary>
        /// FindRow matches on this name, so a row built on an earlier opening is reused instead of
        /// duplicated. Fail renames discarded copies so they stop matching.
        /// </summary>
        internal const string RowName = "talronor_perf_row";

        /// <summary>El parche del OK se instaló (sólo si tuvo éxito).</summary>
        internal static bool SavePatched;

        /// <summary>
        /// Last row found or built. OnOk and SyncFromConfig use it; a destroyed toggle compares
        /// equal to null through Unity's overloaded operator.
        /// </summary>
        private static Toggle s_toggle;
        /// <summary>
        /// Instance ID of the tab where Create last failed, so the same tab object is not rebuilt
        /// on every opening; a new tab instance gets a fresh attempt.
        /// </summary>
        private static int s_failedFor;
        /// <summary>
        /// Limits the Fail warning to once per session, whatever the number of failures.
        /// </summary>
        private static bool s_warned;
        /// <summary>
        /// Only the first exception is logged in full; later ones are recorded only in LastResult.
        /// </summary>
        private static bool s_loggedException;

        /// <summary>
        /// Human-readable status of the last attempt, overwritten by OnTabOpen, Create and Fail.
        /// </summary>
        internal static string LastResult = "la pestaña Accesibilidad aún no se abrió";

        /// <summary>Cada vez que se abre la pestaña: añade la fila (si aún no está) y refleja el valor.</summary>
        internal static void OnTabOpen(AccessibilitySettings tab)
        {
            if (tab == null) return;

            // The row stays a child of the tab between openings, so a search comes before any
            // creation.
            var toggle = FindRow(tab.transform);

            // If the OK patch did not install, nothing would save the value, so no row is built.
            if (toggle == null && !SavePatched)
            {
                LastResult = "no se muestra (no se pudo parchear el OK de la pestaña)";
            }
            else if (toggle == null && tab.GetInstanceID() != s_failedFor)
            {
                toggle = Create(tab);
                // Creation failed, so this tab instance is remembered and skipped on later
                // openings.
                if (toggle == null) s_failedFor = tab.GetInstanceID();
            }

            // Assigned even when null, so a reference from an earlier tab instance is dropped.
            s_toggle = toggle;
            if (toggle != null)
            {
                // Each opening discards an unconfirmed change from last time and shows the stored
                // value, without firing onValueChanged.
                toggle.SetIsOnWithoutNotify(PerfPlugin.Enabled.Value);
                // Re-linked on every opening so navigation follows the tab's current layout.
                Link(tab, toggle);
            }
        }

        /// <summary>
        /// Se ejecuta en el <b>prefijo</b> del OK de la pestaña, con la pestaña aún intacta: aplica el valor
        /// y luego Valheim persiste lo suyo como siempre.
        /// </summary>
        internal static void OnOk(AccessibilitySettings tab)
        {
            if (tab == null) return;

            var toggle = s_toggle;
            // The cached toggle may belong to another tab instance or be gone, so this tab is
            // searched again.
            if (toggle == null || !toggle.transform.IsChildOf(tab.transform))
                toggle = FindRow(tab.transform);
            if (toggle == null) return;

            bool value = toggle.isOn;
            // An unchanged value writes nothing and logs nothing.
            if (PerfPlugin.Enabled.Value == value) return;

            PerfPlugin.Enabled.Value = value;
            PerfPlugin.Log.LogInfo($"talronor.perf: Enabled = {value} (Ajustes → Accesibilidad).");
        }

        /// <summary>Refleja por dentro un cambio que no venga de esta fila (p. ej. el acceso rápido F1).</summary>
        internal static void SyncFromConfig()
        {
            var toggle = s_toggle;
            if (toggle != null && toggle.isOn != PerfPlugin.Enabled.Value)
                toggle.SetIsOnWithoutNotify(PerfPlugin.Enabled.Value);
        }

        // ---- fila: lo que ya existe ---------------------------------------------------------

        private static Toggle FindRow(Transform root)
        {
            // The search includes inactive objects. The first object with the row name that holds
            // a Toggle wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != RowName) continue;
                var toggle = t.GetComponentInChildren<Toggle>(true);
                if (toggle != null) return toggle;
            }
            return null;
        }

        private static Toggle PickTemplate(AccessibilitySettings tab)
        {
            // Candidates are the tab's own toggle fields. The first active one under this tab
            // wins; if none is active, the first inactive one is the fallback. Example:
            // reduce-flashing inactive and camera-shake active gives camera-shake.
            Toggle[] candidates =
            {
                tab.m_reduceFlashingLights, tab.m_cameraShake, tab.m_immersiveCamera,
                tab.m_toggleRun, tab.m_toggleBlockToggle, tab.m_depthOfFieldToggle,
                tab.m_motionblurToggle, tab.m_soundIndicatorsToggle, tab.m_closedCaptionsToggle,
            };

            Toggle off = null;
            foreach (var c in candidates)
            {
                // IsChildOf is also true for the tab itself, so a toggle sitting directly on the
                // tab still counts.
                if (c == null || !c.transform.IsChildOf(tab.transform)) continue;
                if (c.gameObject.activeSelf) return c;
                if (off == null) off = c;
            }
            return off;
        }

        /// <summary>Sube hasta la fila de la rejilla: el ancestro del interruptor que cabe sólo aquí.</summary>
        private static Transform RowRoot(Transform control, Transform page)
        {
            // Climbs while the parent is inside the page but is not the page, and holds exactly
            // one Selectable. Example: toggle → card → column with three toggles stops at the
            // card.
            var row = control;
            while (row.parent != null && row.parent != page
                   && row.parent.IsChildOf(page)
                   && row.parent.GetComponentsInChildren<Selectable>(true).Length == 1)
            {
                row = row.parent;
            }
            return row;
        }

        private static Toggle Create(AccessibilitySettings tab)
        {
            var template = PickTemplate(tab);
            if (template == null) return Fail("no hay ningún interruptor vanilla que copiar en la pestaña", null);

            var templateRow = RowRoot(template.transform, tab.transform);
            var parent = templateRow.parent;
            // A row with no parent cannot be cloned next to itself.
            if (parent == null) return Fail("la fila plantilla no tiene padre", null);

            // Cloned under the same parent with local values kept, so anchors and size match the
            // template.
            var go = Object.Instantiate(templateRow.gameObject, parent, false);

            // From here the copy exists, so every failure path passes it to Fail for removal.
            try
            {
                go.name = RowName;
                // The template may be the inactive fallback from PickTemplate, so the copy is
                // switched on.
                go.SetActive(true);

                var toggle = MainToggle(go.transform, templateRow, template.transform);
                if (toggle == null) return Fail("la copia no tiene el interruptor", go);

                var problem = Configure(tab, go, toggle);
                if (problem != null) return Fail(problem, go);

                // Place reports where the row went through where, used only in the status text and
                // log.
                problem = Place(tab, go, toggle, parent, out var where);
                if (problem != null) return Fail(problem, go);

                LastResult = $"creada: {where} (copia de {template.gameObject.name})";
                PerfPlugin.Log.LogInfo($"talronor.perf: fila añadida en Ajustes → Accesibilidad: {where} (copia de {template.gameObject.name}).");
                return toggle;
            }
            catch (Exception e)
            {
                if (!s_loggedException)
                {
                    s_loggedException = true;
                    PerfPlugin.Log.LogError("talronor.perf: error preparando la fila de Accesibilidad: " + e);
                }
                return Fail($"error al prepararla ({e.GetType().Name}: {e.Message})", go);
            }
        }

        /// <summary>
        /// El interruptor concreto dentro de la copia. Va por la ruta desde la fila del interruptor plantilla,
        /// así también funciona si el plantilla resultara ser algo dentro de la tarjeta y no la tarjeta entera.
        /// </summary>
        private static Toggle MainToggle(Transform copy, Transform rowRoot, Transform template)
        {
            // If the template is the row root itself, the toggle sits on the copy's root.
            if (template == rowRoot) return copy.GetComponent<Toggle>();

            var path = new List<int>();
            // Records sibling indices from the row root down to the template. Example: child 2 of
            // child 0 gives [0, 2], then the copy is walked along the same path.
            for (var t = template; t != null && t != rowRoot; t = t.parent) path.Insert(0, t.GetSiblingIndex());

            var target = copy;
            foreach (var i in path)
            {
                // If the path does not fit the copy, it falls back to the first Toggle anywhere in
                // it.
                if (i >= target.childCount) return copy.GetComponentInChildren<Toggle>(true);
                target = target.GetChild(i);
            }

            var toggle = target.GetComponent<Toggle>();
            return toggle != null ? toggle : copy.GetComponentInChildren<Toggle>(true);
        }

        /// <summary>
        /// Lo que hace de una copia <b>un interruptor cualquiera de la pestaña</b>: nada que mueva el resto,
        /// nada que lea un gamepad, nada traducido que no exista.
        /// </summary>
        private static string Configure(AccessibilitySettings tab, GameObject go, Toggle toggle)
        {
            // Turns off listeners serialized on the copied controls, so clicking the copy does not
            // change the template's setting. Listeners added by code are not affected.
            foreach (var t in go.GetComponentsInChildren<Toggle>(true)) DisablePersistent(t.onValueChanged);
            foreach (var b in go.GetComponentsInChildren<Button>(true)) DisablePersistent(b.onClick);

            // Without a group, switching the copy cannot switch off toggles in the template's
            // ToggleGroup.
            toggle.group = null;
            toggle.interactable = true;
            toggle.SetIsOnWithoutNotify(PerfPlugin.Enabled.Value);

            // 1) su etiqueta decía el nombre de lo que copió y las traducciones son estáticas.
            foreach (var loc in go.GetComponentsInChildren<Localize>(true)) Object.Destroy(loc);

            // 2) las pistas de mando de la copia y el UIGamePad que las muestra y oculta: la pista sólo se
            //    borra si es de la propia copia.
            foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                // The hint is destroyed only if it lives inside the copy. A hint elsewhere still
                // belongs to the template's row.
                if (pad.m_hint != null && pad.m_hint.transform.IsChildOf(go.transform)) Object.Destroy(pad.m_hint);
                Object.Destroy(pad);
            }

            // su texto era el que copió de otro control: una etiqueta corta que se ajusta a su hueco.
            var label = FindLabel(go, toggle);
            // Returning a string marks failure; Create passes it on to Fail.
            if (label == null) return "la copia no tiene etiqueta de texto";

            // A size of zero or less falls back to 14. Example: 20 lets auto-size shrink to 14; 10
            // gives a minimum of max(8, 7) = 8.
            float size = label.fontSize > 0 ? label.fontSize : 14f;
            label.text = PerfLocalization.T("talronor_perf_settings_label");
            label.enableAutoSizing = true;
            label.fontSizeMax = size;
            label.fontSizeMin = Mathf.Max(8f, size * 0.7f);
            // Single line with an ellipsis, so a long translation cannot grow the row.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;

            // 3) la ayuda, la misma caja de la pestaña con su propio texto.
            SetupTooltip(tab, go, toggle);
            // Null means the copy is ready.
            return null;
        }

        private static void DisablePersistent(UnityEventBase evt)
        {
            if (evt == null) return;
            // Every persistent listener is switched off by index; the listeners stay registered.
            for (int i = 0; i < evt.GetPersistentEventCount(); i++)
                evt.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        private static TMP_Text FindLabel(GameObject go, Toggle toggle)
        {
            // Text under the toggle's background or checkmark is skipped. Of the rest, the longest
            // text wins and ties keep the first. Example: "On" versus a full setting name picks
            // the name.
            Transform cell = toggle.targetGraphic != null ? toggle.targetGraphic.transform : null;
            Transform mark = toggle.graphic != null ? toggle.graphic.transform : null;

            TMP_Text best = null;
            foreach (var tmp in go.GetComponentsInChildren<TMP_Text>(true))
            {
                if (cell != null && tmp.transform.IsChildOf(cell)) continue;
                if (mark != null && tmp.transform.IsChildOf(mark)) continue;
                // A null text counts as empty.
                if (best == null || (tmp.text ?? string.Empty).Length > (best.text ?? string.Empty).Length)
                    best = tmp;
            }
            return best;
        }

        private static void SetupTooltip(AccessibilitySettings tab, GameObject go, Toggle toggle)
        {
            // These keys go to the tooltip as they are, while the label is translated here through
            // PerfLocalization.
            const string header = "$talronor_perf_settings_label";
            const string body = "$talronor_perf_settings_tip";

            var tooltips = go.GetComponentsInChildren<SettingsTooltip>(true);
            // If the copy has no SettingsTooltip, one is added to the toggle. It takes its tooltip
            // box, canvas, delay, spacing and alignment from the tab's first SettingsTooltip.
            if (tooltips.Length == 0)
            {
                var source = tab.GetComponentInChildren<SettingsTooltip>(true);
                if (source == null || source.m_tooltip == null)
                {
                    PerfPlugin.Log.LogWarning("talronor.perf: la pestaña no tiene cuadro de ayuda: la fila va sin ayuda.");
                }
                else
                {
                    var clone = toggle.gameObject.AddComponent<SettingsTooltip>();
                    clone.m_tooltip = source.m_tooltip;
                    clone.m_canvas = source.m_canvas;
                    clone.m_showDelay = source.m_showDelay;
                    clone.m_space = source.m_space;
                    clone.m_tooltipAlignment = source.m_tooltipAlignment;
                    tooltips = new[] { clone };
                }
            }

            // Platform-specific text IDs are cleared so nothing carried over from the template
            // remains.
            foreach (var tt in tooltips)
            {
                tt.SetTexts(header, body);
                tt.m_textIdSwitch = string.Empty;
                tt.m_textIdPlayStation = string.Empty;
                tt.m_textIdXbox = string.Empty;

                // Overrides pointing outside the copy point at the template's controls, so they
                // are dropped.
                if (tt.m_selectableOverride != null && !tt.m_selectableOverride.transform.IsChildOf(go.transform))
                    tt.m_selectableOverride = null;
                // A tooltip on an object without a Selectable is tied to the new toggle.
                if (tt.m_selectableOverride == null && tt.GetComponent<Selectable>() == null)
                    tt.m_selectableOverride = toggle;
                if (tt.m_positionOverride != null && !tt.m_positionOverride.IsChildOf(go.transform))
                    tt.m_positionOverride = null;
            }

            // UITooltip components in the copy get the same header and body.
            foreach (var uitip in go.GetComponentsInChildren<UITooltip>(true))
                uitip.Set(header, body, null, Vector2.zero);
        }

        private static string Place(AccessibilitySettings tab, GameObject go, Toggle toggle,
                                    Transform parent, out string where)
        {
            where = string.Empty;

            var pageRt = tab.transform as RectTransform;
            var copyRt = go.transform as RectTransform;
            var parentRt = parent as RectTransform;
            // World boxes below need RectTransforms on the page, the copy and the parent.
            if (pageRt == null || copyRt == null || parentRt == null)
                return "la pestaña no es interfaz (RectTransform)";

            var layout = parent.GetComponent<LayoutGroup>();

            if (layout != null && layout.enabled)
            {
                // Dentro de un LayoutGroup: en el sitio que elige RowLayout entre los hijos ocupados.
                var taken = new List<bool>();
                var children = new List<Transform>();
                for (int i = 0; i < parent.childCount; i++)
                {
                    var child = parent.GetChild(i);
                    if (child == go.transform) continue;
                    children.Add(child);
                    // A sibling counts as taken only if it is active and holds an active
                    // Selectable. Spacers and hidden rows count as free.
                    taken.Add(child.gameObject.activeSelf && child.GetComponentInChildren<Selectable>(false) != null);
                }

                int at = RowLayout.InsertIndex(taken);
                // The sibling just before the insert point, used only for the log text.
                var before = at > 0 && at - 1 < children.Count ? children[at - 1] : null;

                // The copy takes the sibling index of the child at the insert point, pushing it
                // down; past the end it goes last. Example: A, B, C with at = 1 puts the copy
                // before B.
                go.transform.SetSiblingIndex(at < children.Count ? children[at].GetSiblingIndex() : parent.childCount - 1);
                // Rebuilt at once so the world boxes checked below already show the new position.
                LayoutRebuilder.ForceRebuildLayoutImmediate(parentRt);
                where = $"{(layout is GridLayoutGroup ? "cuadrícula" : "lista")} de '{parent.gameObject.name}', " +
                        $"después de '{(before != null ? before.gameObject.name : "-")}'";
            }
            else
            {
                // Sin LayoutGroup: un hueco libre debajo de las columnas, nunca encima de nada.
                var self = WorldBox(copyRt);
                // The copy's own controls are left out of the obstacles.
                var others = OtherBoxes(tab, go);

                if (!RowLayout.TryPlaceBelow(self, others, WorldBox(pageRt), out var target))
                    return "sin LayoutGroup y sin hueco libre debajo de las columnas";

                // Shifted by the gap between the target's and the copy's minimum corners, keeping
                // z. Example: min y 50 to target −20 moves it down 70.
                var pos = go.transform.position;
                go.transform.position = new Vector3(
                    pos.x + (target.XMin - self.XMin),
                    pos.y + (target.YMin - self.YMin),
                    pos.z);
                where = $"posición fija {target}";
            }

            // Both placement paths end in the same checks: inside the page box and no overlap.
            var rowBox = WorldBox(copyRt);
            var page = WorldBox(pageRt);
            if (!rowBox.Inside(page, 0.5f))
                return $"la fila quedaría fuera de la pestaña ({rowBox} fuera de {page})";

            // The overlap test uses the toggle's own rectangle, not the whole row, with the row
            // box as a fallback.
            var checkArea = toggle.transform as RectTransform;
            var area = checkArea != null ? WorldBox(checkArea) : rowBox;
            if (RowLayout.OverlapsAny(area, OtherBoxes(tab, go)))
                return $"la fila taparía otro control ({area})";

            return null;
        }

        /// <summary>
        /// One corner buffer shared by every WorldBox call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>
        /// Object.Destroy takes effect later, so renaming and deactivating first stops FindRow from
        /// finding the copy in the meantime.
        /// </summary>
        private static Toggle Fail(string problem, GameObject copy)
        {
            if (copy != null)
            {
                copy.name = "talronor_perf_row_discarded";
                copy.SetActive(false);
                Object.Destroy(copy);
            }

            LastResult = $"no añadida: {problem}";
            if (!s_warned)
            {
                s_warned = true;
                PerfPlugin.Log.LogWarning($"talronor.perf: no se añadió la fila en Ajustes → Accesibilidad ({problem}). " +
                                          "Se enciende igual en talronor.perf.cfg (Enabled), en F1 o con talronor_perf on.");
            }
            // Always null, so callers can write return Fail(...).
            return null;
        }

        private static void Link(AccessibilitySettings tab, Toggle row)
        {
            // Only explicit navigation is rewired; other modes are left alone.
            if (row.navigation.mode != Navigation.Mode.Explicit) return;

            var nodes = new List<Selectable>();
            var boxes = new List<Box>();
            // Active selectables, minus the row, disabled components, non-UI transforms and
            // anything inside the row. nodes and boxes share indices.
            foreach (var s in tab.GetComponentsInChildren<Selectable>(false))
            {
                var rt = s.transform as RectTransform;
                if (s == row || !s.enabled || rt == null || s.transform.IsChildOf(row.transform)) continue;
                nodes.Add(s);
                boxes.Add(WorldBox(rt));
            }

            var rowRt = row.transform as RectTransform;
            if (rowRt == null) return;
            var rowBox = WorldBox(rowRt);

            // Each direction gets the nearest box's control, or null when Nearest finds none.
            NavLink.Insert(
                SelectableNav.Instance, row,
                Pick(nodes, RowLayout.Nearest(rowBox, boxes, Direction.Up)),
                Pick(nodes, RowLayout.Nearest(rowBox, boxes, Direction.Down)),
                Pick(nodes, RowLayout.Nearest(rowBox, boxes, Direction.Left)),
                Pick(nodes, RowLayout.Nearest(rowBox, boxes, Direction.Right)));
        }

        /// <summary>
        /// A negative index means no neighbour in that direction.
        /// </summary>
        private static Selectable Pick(List<Selectable> list, int index) =>
            index < 0 ? null : list[index];

        private static Box WorldBox(RectTransform rt)
        {
            // A box from the four world corners, so scaling and rotation still give one
            // axis-aligned rectangle.
            rt.GetWorldCorners(s_corners);
            float xMin = s_corners[0].x, xMax = s_corners[0].x;
            float yMin = s_corners[0].y, yMax = s_corners[0].y;
            for (int i = 1; i < 4; i++)
            {
                xMin = Math.Min(xMin, s_corners[i].x);
                xMax = Math.Max(xMax, s_corners[i].x);
                yMin = Math.Min(yMin, s_corners[i].y);
                yMax = Math.Max(yMax, s_corners[i].y);
            }
            return new Box(xMin, yMin, xMax, yMax);
        }

        private static List<Box> OtherBoxes(AccessibilitySettings tab, GameObject copy)
        {
            var list = new List<Box>();
            foreach (var s in tab.GetComponentsInChildren<Selectable>(false))
            {
                if (!(s.transform is RectTransform rt) || s.transform.IsChildOf(copy.transform)) continue;
                list.Add(WorldBox(rt));
            }
            return list;
        }

        /// <summary>
        /// Reads and writes a Selectable's explicit neighbours for NavLink.
        /// </summary>
        private sealed class SelectableNav : INavGraph<Selectable>
        {
            internal static readonly SelectableNav Instance = new SelectableNav();
            public Selectable Get(Selectable node, Direction direction)
            {
                var nav = node.navigation;
                Selectable result;
                switch (direction)
                {
                    case Direction.Up:    result = nav.selectOnUp;    break;
                    case Direction.Down:  result = nav.selectOnDown;  break;
                    case Direction.Left:  result = nav.selectOnLeft;  break;
                    default:              result = nav.selectOnRight; break;
                }
                // Unity's overloaded comparison turns a destroyed Selectable into a plain null.
                return result != null ? result : null;
            }
            public void Set(Selectable node, Direction direction, Selectable target)
            {
                var nav = node.navigation;
                switch (direction)
                {
                    case Direction.Up:    nav.selectOnUp = target;    break;
                    case Direction.Down:  nav.selectOnDown = target;  break;
                    case Direction.Left:  nav.selectOnLeft = target;  break;
                    default:              nav.selectOnRight = target; break;
                }
                // Navigation is a struct, so the changed copy has to be assigned back.
                node.navigation = nav;
            }
        }
    }
}
