// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, Rect): styles are data, drawing is only recorded.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax { get { return x + width; } }

        public float yMax { get { return y + height; } }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8
    }

    /// <summary>The GUI event being handled; OnGUI is called once per frame here, as a repaint.</summary>
    public sealed partial class Event
    {
        static readonly Event repaint = new Event { type = EventType.Repaint };

        public static Event current { get { return repaint; } }

        public EventType type { get; private set; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>A copy of another style, its state included.</summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }

        public FontStyle fontStyle { get; set; }

        public int fontSize { get; set; }

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.black };
    }

    public sealed partial class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    /// <summary>Immediate-mode drawing: the state is kept; nothing is drawn, but each call goes to the frame's record.</summary>
    public static partial class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin { name = "GameSkin" };

        public static void DrawTexture(Rect position, Texture image)
        {
            Engine.Textures.Add((position, color));
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Engine.Labels.Add((text, position, style.normal.textColor));
        }
    }

    public static partial class Engine
    {
        /// <summary>What the last frame's OnGUI pass drew: each label's text, rect and colour (its style's normal textColor).</summary>
        public static readonly List<(string text, Rect rect, Color color)> Labels = new List<(string, Rect, Color)>();

        /// <summary>What the last frame's OnGUI pass drew: each texture's rect and colour (GUI.color).</summary>
        public static readonly List<(Rect rect, Color color)> Textures = new List<(Rect, Color)>();

        /// <summary>The GUI pass of a frame: the record is cleared, then every running script's OnGUI, as a repaint.</summary>
        static void OnGUI()
        {
            Labels.Clear();
            Textures.Clear();
            SendToRunning("OnGUI");
        }
    }
}
