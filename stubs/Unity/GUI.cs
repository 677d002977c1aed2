// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent): nothing is drawn; the text
// of each label of the frame is kept so the host can show what OnGUI put on screen.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public int fontSize = 12;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }

        /// <summary>About half the font size per character and a line height of the font size plus a little.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? string.Empty).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.55f, lines.Length * (fontSize + 3f));
        }
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        private static readonly List<string> s_labels = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>The labels drawn in the last frame's OnGUI.</summary>
        public static IReadOnlyList<string> Labels => s_labels.ToList();

        internal static void BeginFrame() => s_labels.Clear();
        public static void Label(Rect position, string text, GUIStyle style) => s_labels.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
