// Stand-in for Unity's UI (RectTransform, UnityEngine.UI, UnityEngine.Events) and TextMeshPro
// (TMPro): the members the plugin and the game stand-in call. Layout groups lay out their active
// children when the rebuilder is asked to.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>Simplified: no anchors; localPosition places the pivot in the parent's space.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 30f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Only the world position, pivot and sizeDelta are used, while Unity also applies rotation
        /// and scale.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Vector3 p = position;
            float x0 = p.x - pivot.x * sizeDelta.x, y0 = p.y - pivot.y * sizeDelta.y;
            fourCornersArray[0] = new Vector3(x0, y0, p.z);
            fourCornersArray[1] = new Vector3(x0, y0 + sizeDelta.y, p.z);
            fourCornersArray[2] = new Vector3(x0 + sizeDelta.x, y0 + sizeDelta.y, p.z);
            fourCornersArray[3] = new Vector3(x0 + sizeDelta.x, y0, p.z);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        protected List<Delegate> m_persistent = new List<Delegate>();
        protected List<UnityEventCallState> m_states = new List<UnityEventCallState>();

        public int GetPersistentEventCount() => m_persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_states[index] = state;

        /// <summary>What the editor wires into the serialized event.</summary>
        public void AddPersistentListener(Delegate call) { m_persistent.Add(call); m_states.Add(UnityEventCallState.RuntimeOnly); }

        protected IEnumerable<Delegate> Calls() =>
            m_persistent.Where((d, i) => m_states[i] != UnityEventCallState.Off).ToList();

        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.m_persistent = new List<Delegate>(m_persistent);
            copy.m_states = new List<UnityEventCallState>(m_states);
            return copy;
        }
    }

    /// <summary>
    /// This class has no Invoke in this stub, so a Button's onClick cannot be raised, unlike in
    /// Unity.
    /// </summary>
    public class UnityEvent : UnityEventBase { }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Calls()) a(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }
    public class Image : Graphic { }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation;
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public sealed class ToggleGroup : MonoBehaviour { }

    public class Toggle : Selectable
    {
        public sealed class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public ToggleGroup group;
        public Graphic graphic;
        private bool _isOn;

        public bool isOn
        {
            get => _isOn;
            // The group is never consulted, so other toggles in a ToggleGroup stay on, while Unity
            // switches them off.
            set { if (_isOn == value) return; SetIsOnWithoutNotify(value); onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            _isOn = value;
            // The graphic is enabled or disabled here, while Unity fades its alpha and leaves it
            // enabled.
            if (graphic != null) graphic.enabled = value;
        }
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        internal abstract void Layout(RectTransform rt, List<RectTransform> children);
    }

    /// <summary>Stacks the active children from the top, at their own height, spacing apart.</summary>
    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing;

        internal override void Layout(RectTransform rt, List<RectTransform> children)
        {
            float y = rt.sizeDelta.y * (1f - rt.pivot.y);
            foreach (RectTransform c in children)
            {
                c.localPosition = new Vector3(-rt.sizeDelta.x * rt.pivot.x + c.sizeDelta.x * c.pivot.x, y - c.sizeDelta.y * (1f - c.pivot.y), 0f);
                y -= c.sizeDelta.y + spacing;
            }
        }
    }

    /// <summary>Fills cells row by row, constraintCount columns wide, from the top left.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize = new Vector2(100f, 30f);
        public Vector2 spacing;
        public int constraintCount = 1;

        internal override void Layout(RectTransform rt, List<RectTransform> children)
        {
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform c = children[i];
                c.sizeDelta = cellSize;
                // The column count is always constraintCount, while Unity's default Flexible
                // constraint fits columns to the width.
                int col = i % constraintCount, row = i / constraintCount;
                c.localPosition = new Vector3(
                    -rt.sizeDelta.x * rt.pivot.x + col * (cellSize.x + spacing.x) + cellSize.x * c.pivot.x,
                    rt.sizeDelta.y * (1f - rt.pivot.y) - row * (cellSize.y + spacing.y) - cellSize.y * (1f - c.pivot.y), 0f);
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // Only the root's own group is laid out and nested groups are not rebuilt, unlike in
            // Unity.
            LayoutGroup group = layoutRoot.GetComponent<LayoutGroup>();
            if (group == null || !group.enabled) return;
            group.Layout(layoutRoot, layoutRoot.m_children.Where(c => c.gameObject.activeSelf).OfType<RectTransform>().ToList());
        }
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = string.Empty;
        public float fontSize = 18f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
