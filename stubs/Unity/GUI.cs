// Stand-in for Unity's immediate-mode GUI (not available here): nothing is drawn; a control answers the click or value the host gives it by label.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText;
            normal.textColor = other.normal.textColor; normal.background = other.normal.background;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();

        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    public static class GUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIHost.Row = null;
        public static void EndHorizontal() => GUIHost.Row = null;
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) => GUIHost.Row = text;
        public static bool Button(string text, params GUILayoutOption[] options) => GUIHost.Clicked(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUIHost.Clicked(text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Clicked(text) ? !value : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUIHost.Moved(out float to) ? Mathf.Clamp(to, leftValue, rightValue) : value;
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
    }

    /// <summary>
    /// What the host's player does in the next OnGUI phase, by label (not part of Unity's API): a click goes to the first enabled
    /// button or toggle whose text, or whose row's label (the last GUILayout.Label in its horizontal group), starts with the
    /// label; a value goes to the first slider in a row so labelled. What no control takes by the end of the phase is dropped.
    /// </summary>
    public static class GUIHost
    {
        private static readonly List<string> Clicks = new List<string>();
        private static readonly List<(string label, float value)> Values = new List<(string, float)>();
        internal static string Row;

        public static void Click(string label) => Clicks.Add(label);
        public static void SetValue(string label, float value) => Values.Add((label, value));

        private static bool Answers(string text, string label) =>
            GUI.enabled && (text != null && text.Trim().StartsWith(label) || Row != null && Row.Trim().StartsWith(label));

        internal static bool Clicked(string text)
        {
            int i = Clicks.FindIndex(label => Answers(text, label));
            if (i >= 0) Clicks.RemoveAt(i);
            return i >= 0;
        }

        internal static bool Moved(out float value)
        {
            int i = Values.FindIndex(v => Answers(null, v.label));
            value = i >= 0 ? Values[i].value : 0f;
            if (i >= 0) Values.RemoveAt(i);
            return i >= 0;
        }

        internal static void EndPhase()
        {
            Clicks.Clear();
            Values.Clear();
            Row = null;
        }
    }
}
