// Stand-in for the game engine (colours, textures, sprites, renderers, 2D colliders, animators; data only, nothing is drawn), written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color blue => new Color(0, 0, 1);
        public static Color white => new Color(1, 1, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
        public static Color cyan => new Color(0, 1, 1);
        public static Color magenta => new Color(1, 0, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color clear => new Color(0, 0, 0, 0);

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum FilterMode { Point, Bilinear }

    /// <summary>Holds pixels; nothing is uploaded or drawn.</summary>
    public class Texture2D : Object
    {
        Color[] pixels;
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        /// <summary>width × height colours, row by row from y = 0.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("SetPixels needs width*height colours");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class SpriteRenderer : Component
    {
        public bool enabled { get; set; } = true;
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        /// <summary>World-space box: the transform position plus the scaled offset, sized by the shape times the scale.</summary>
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale; var o = offset; var shape = Shape;
                // Ignores rotation and scales a circle's radius per axis. Unity's 2D bounds follow
                // the rotated shape and scale a circle by its largest scale component.
                return new Bounds(transform.position + new Vector3(o.x * s.x, o.y * s.y, 0), new Vector3(Math.Abs(shape.x * s.x), Math.Abs(shape.y * s.y), 0));
            }
        }
        internal virtual Vector2 Shape => Vector2.zero;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Vector2 Shape => size;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override Vector2 Shape => new Vector2(radius * 2, radius * 2);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these built-in layers are known here, while Unity also resolves layers named in the
        /// project's layer settings.
        /// </summary>
        static readonly Dictionary<string, int> layers = new Dictionary<string, int> { ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5 };
        /// <summary>The layer's index, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName) => layerName != null && layers.TryGetValue(layerName, out var i) ? i : -1;
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}
