// Stand-in for the game engine (vectors, rotations, bounds, maths, random numbers), written from this plug-in's callers.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 left => new Vector2(-1, 0);
        public static Vector2 right => new Vector2(1, 0);

        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

        /// <summary>
        /// Only subtraction and scaling by a float are defined here, while Unity's Vector2 also has
        /// addition, division and equality operators, so code using those will not compile against
        /// this stub.
        /// </summary>
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var d = target - current; var m = d.magnitude;
            return m <= maxDistanceDelta || m == 0 ? target : current + d / m * maxDistanceDelta;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        /// <summary>
        /// Unity's Vector3 also defines == and != with an approximate comparison. This stub has
        /// neither operator, and Equals compares each component exactly.
        /// </summary>
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>Rotation data only: nothing in the stand-in rotates.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        /// <summary>Angles in degrees, applied z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = MathF.PI / 360f, cx = MathF.Cos(x * r), sx = MathF.Sin(x * r), cy = MathF.Cos(y * r), sy = MathF.Sin(y * r), cz = MathF.Cos(z * r), sz = MathF.Sin(z * r);
            return new Quaternion(sx * cy * cz + cx * sy * sz, cx * sy * cz - sx * cy * sz, cx * cy * sz - sx * sy * cz, cx * cy * cz + sx * sy * sz);
        }
    }

    /// <summary>Axis-aligned box.</summary>
    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Math.Clamp(p.x, lo.x, hi.x), Math.Clamp(p.y, lo.y, hi.y), Math.Clamp(p.z, lo.z, hi.z));
        }
        public bool Intersects(Bounds o) =>
            min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
    }

    public static class Mathf
    {
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    }

    /// <summary>Seedable pseudo-random numbers (xorshift128); `state` saves and restores the sequence.</summary>
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        static State s = Seeded(Environment.TickCount);

        static State Seeded(int seed)
        {
            uint v = (uint)seed; var st = new State();
            uint Next() { v = v * 1812433253u + 1u; return v; }
            st.s0 = Next(); st.s1 = Next(); st.s2 = Next(); st.s3 = Next() | 1u;
            return st;
        }

        public static State state { get => s; set => s = value; }
        public static void InitState(int seed) => s = Seeded(seed);

        static uint NextUInt()
        {
            uint t = s.s0 ^ (s.s0 << 11);
            s.s0 = s.s1; s.s1 = s.s2; s.s2 = s.s3;
            s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
            return s.s3;
        }

        /// <summary>Uniform in [0, 1].</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;
        /// <summary>Uniform in [min, max].</summary>
        public static float Range(float min, float max) => min + (max - min) * value;
    }
}
