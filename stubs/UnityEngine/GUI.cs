// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, Rect): styles are data, drawing does nothing.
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

    /// <summary>The GUI event being handled; OnGUI is never called here, so it is always a repaint.</summary>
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

    /// <summary>Immediate-mode drawing: the state is kept, nothing is drawn.</summary>
    public static partial class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin { name = "GameSkin" };

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }
}
