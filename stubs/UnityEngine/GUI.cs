// Stand-in of the engine's immediate-mode GUI (UnityEngine): nothing is drawn; each control
// returns what the caller gives it. A caller clicks a button by putting its text in Clicks,
// picks a grid cell through Selections, and types into text fields through TextInputs
// (consumed in order).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUILayoutOption
    {
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }

        public bool richText { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
    }

    public static class GUILayout
    {
        public static readonly HashSet<string> Clicks = new();
        public static readonly Queue<int> Selections = new();
        public static readonly Queue<string> TextInputs = new();

        public static GUILayoutOption Width(float width) => new();

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }

        public static bool Button(string text, params GUILayoutOption[] options) => Clicks.Remove(text);

        public static string TextField(string text, params GUILayoutOption[] options) =>
            TextInputs.Count > 0 ? TextInputs.Dequeue() : text;

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) =>
            Selections.Count > 0 ? Selections.Dequeue() : selected;

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(string style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}
