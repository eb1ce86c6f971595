// Stand-in for UnityEngine.IMGUIModule (immediate-mode GUI): what OnGUI would draw is recorded as
// plain data (kind, rectangle, colour, text) in GUI.drawn, cleared at the start of each frame's OnGUI
// pass; Event.current.mousePosition is set by the host to play the pointer.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public override string ToString() => $"(x:{x:F0}, y:{y:F0}, width:{width:F0}, height:{height:F0})";
    }

    public class Event
    {
        public static Event current { get; } = new Event();
        public Vector2 mousePosition { get; set; } = new Vector2(-1f, -1f);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUI
    {
        public struct Element
        {
            public string kind;
            public Rect rect;
            public Color color;
            public string text;
            public override string ToString() => $"{kind} {rect} {color} {text}";
        }

        public static readonly List<Element> drawn = new List<Element>();
        public static Color color { get; set; } = Color.white;

        internal static void BeginFrame() { drawn.Clear(); color = Color.white; }

        static void Add(string kind, Rect r, string text) => drawn.Add(new Element { kind = kind, rect = r, color = color, text = text });
        public static void Label(Rect position, string text) => Add("Label", position, text);
        public static void Box(Rect position, string text) => Add("Box", position, text);
        public static void DrawTexture(Rect position, Texture image) => Add("Texture", position, image ? image.name : null);
    }
}

namespace UnityEngine
{
    // Stand-in for UnityEngine.InputLegacyModule's key codes (letters use their ASCII codes, as in Unity).
    public enum KeyCode
    {
        None = 0, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304, LeftControl = 306, Mouse0 = 323, Mouse1 = 324,
    }
}
