// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIStyle, GUIUtility, TextEditor, Rect): no drawing;
// GUI.Label shows a label by printing its text when the text changes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public enum FontStyle { Bold }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }

        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        private static string _lastLabel;

        public static GUISkin skin { get; set; } = new GUISkin();

        // Prints the label's text when it differs from the last label drawn.
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (text == _lastLabel) return;
            _lastLabel = text;
            Console.WriteLine("[GUI] " + text);
        }
    }

    public class TextEditor
    {
    }

    public static class GUIUtility
    {
        // The id of the IMGUI control that has the keyboard; 0 for none.
        public static int keyboardControl { get; set; }

        // The state object of type t held for a control id. No control holds one here, so every id throws
        // KeyNotFoundException, as an id without one does.
        public static object QueryStateObject(Type t, int controlID) => throw new KeyNotFoundException();
    }
}
