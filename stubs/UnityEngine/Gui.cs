// Stand-in for the game engine (time, input, log, screen, immediate-mode GUI records, attributes), written from this plug-in's callers.
using System;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>The delta passed to Engine.Step for the current frame.</summary>
        public static float deltaTime { get; internal set; }
        /// <summary>Sum of the deltas of all frames so far.</summary>
        public static float time { get; internal set; }
        /// <summary>Number of frames started so far.</summary>
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        PageUp, PageDown, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        /// <summary>True during the one frame after the host called Engine.PressKey(key).</summary>
        public static bool GetKeyDown(KeyCode key) => Engine.frameKeys.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public Font font { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor;
        }

        /// <summary>Line count (explicit lines, wrapped at about 0.55 em per character when wordWrap) times 1.25 × font size.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13, perLine = Math.Max(1, width / (size * 0.55f));
            int lines = 0;
            foreach (var line in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length / perLine)) : 1;
            return lines * size * 1.25f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, normal = { textColor = Color.white } };
        public GUIStyle button { get; } = new GUIStyle { fontSize = 13, normal = { textColor = Color.white } };
    }

    /// <summary>Draws nothing: each call is recorded for the frame (Engine.LastGui, Engine.LastLabels).</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) => Engine.drawing.Add(new Engine.GuiItem("Label", position, text, style.normal.textColor));
        public static void Box(Rect position, string text) => Engine.drawing.Add(new Engine.GuiItem("Box", position, text));
        /// <summary>True during the one frame after the host called Engine.ClickButton(text).</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Engine.drawing.Add(new Engine.GuiItem("Button", position, text));
            return text != null && Engine.frameClicks.Contains(text);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
