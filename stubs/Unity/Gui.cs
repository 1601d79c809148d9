// Stand-in for Unity's UnityEngine (not the real engine): immediate-mode GUI that records what is drawn, Event and Screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor = new Color(0, 0, 0);
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool richText;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// Copies only four settings, unlike Unity's copy constructor, which copies the whole
        /// style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 12 };
    }

    public static class GUI
    {
        // Stand-in only: what GUI.Label drew in this frame's OnGUI pass (cleared when the pass starts); style is a copy as drawn.
        public static readonly List<(Rect rect, string text, GUIStyle style)> Drawn = new List<(Rect, string, GUIStyle)>();

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, new GUIStyle(style)));
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public class Event
    {
        public EventType type;
        public static Event current { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here with fixed defaults; in Unity, Screen width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
