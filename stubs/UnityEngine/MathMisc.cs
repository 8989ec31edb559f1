// Stand-in for UnityEngine's Mathf, Bounds, Rect, Color and Random (engine not available here).
using System;
using System.Globalization;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
    public const float NegativeInfinity = float.NegativeInfinity;
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Exp(float p) => MathF.Exp(p);
    public static float Round(float f) => MathF.Round(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        return d > 180f ? d - 360f : d;
    }

    // classic gradient (Perlin) noise on the integer lattice, mapped to about 0..1
    private static readonly int[] s_perm = MakePerm();
    private static int[] MakePerm()
    {
        var p = new int[512];
        var rng = new System.Random(1234);
        var b = new int[256];
        for (int i = 0; i < 256; i++) b[i] = i;
        for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (b[i], b[j]) = (b[j], b[i]); }
        for (int i = 0; i < 512; i++) p[i] = b[i & 255];
        return p;
    }
    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    private static float Grad(int h, float x, float y) { h &= 7; float u = h < 4 ? x : y, v = h < 4 ? y : x; return ((h & 1) != 0 ? -u : u) + ((h & 2) != 0 ? -2f * v : 2f * v); }
    /// <summary>
    /// The noise comes from this stub's own seeded permutation, so its values will not match
    /// Unity's for the same inputs. At whole-number coordinates every gradient term is zero, so the
    /// result here is exactly 0.5.
    /// </summary>
    public static float PerlinNoise(float x, float y)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int X = (int)fx & 255, Y = (int)fy & 255;
        x -= fx; y -= fy;
        float u = Fade(x), v = Fade(y);
        int a = s_perm[X] + Y, b = s_perm[X + 1] + Y;
        float n0 = Grad(s_perm[a], x, y) + u * (Grad(s_perm[b], x - 1f, y) - Grad(s_perm[a], x, y));
        float n1 = Grad(s_perm[a + 1], x, y - 1f) + u * (Grad(s_perm[b + 1], x - 1f, y - 1f) - Grad(s_perm[a + 1], x, y - 1f));
        return Clamp01(0.5f + 0.25f * (n0 + v * (n1 - n0)));
    }
}

public struct Bounds : IEquatable<Bounds>
{
    private Vector3 m_center, m_extents;
    public Bounds(Vector3 center, Vector3 size) { m_center = center; m_extents = size * 0.5f; }
    public Vector3 center { get => m_center; set => m_center = value; }
    public Vector3 size { get => m_extents * 2f; set => m_extents = value * 0.5f; }
    public Vector3 min { get => m_center - m_extents; set => SetMinMax(value, max); }
    public Vector3 max { get => m_center + m_extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 min, Vector3 max) { m_extents = (max - min) * 0.5f; m_center = min + m_extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public static bool operator ==(Bounds a, Bounds b) => a.m_center == b.m_center && a.m_extents == b.m_extents;
    public static bool operator !=(Bounds a, Bounds b) => !(a == b);
    public bool Equals(Bounds o) => m_center.Equals(o.m_center) && m_extents.Equals(o.m_extents);
    public override bool Equals(object o) => o is Bounds b && Equals(b);
    public override int GetHashCode() => HashCode.Combine(m_center, m_extents);
    public override string ToString() => "Center: " + m_center + ", Extents: " + m_extents;
}

public struct Rect : IEquatable<Rect>
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin { get => x; set { float xm = xMax; x = value; width = xm - x; } }
    public float yMin { get => y; set { float ym = yMax; y = value; height = ym - y; } }
    public float xMax { get => x + width; set => width = value - x; }
    public float yMax { get => y + height; set => height = value - y; }
    /// <summary>
    /// Negative widths or heights are handled here by ordering the edges, while Unity's
    /// Contains(Vector2) tests x &gt;= xMin and x &lt; xMax (and the same for y) as stored, so it
    /// gives false for an inverted rect.
    /// </summary>
    public bool Contains(Vector2 p) =>
        p.x >= MathF.Min(xMin, xMax) && p.x < MathF.Max(xMin, xMax) && p.y >= MathF.Min(yMin, yMax) && p.y < MathF.Max(yMin, yMax);
    public bool Equals(Rect o) => x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height);
    public override bool Equals(object o) => o is Rect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color operator *(Color x, float f) => new(x.r * f, x.g * f, x.b * f, x.a * f);
    public static bool operator ==(Color x, Color y) =>
        (x.r - y.r) * (x.r - y.r) + (x.g - y.g) * (x.g - y.g) + (x.b - y.b) * (x.b - y.b) + (x.a - y.a) * (x.a - y.a) < 9.99999944E-11f;
    public static bool operator !=(Color x, Color y) => !(x == y);
    public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
    public override bool Equals(object o) => o is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public static class Random
{
    private static System.Random s_rng = new();
    /// <summary>
    /// NextDouble never returns 1, so value stays below 1 and Range(float) never reaches max,
    /// whereas Unity's Random.value and float Range can return their upper bound.
    /// </summary>
    public static float value => (float)s_rng.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
    public static Vector2 insideUnitCircle
    {
        get { float r = MathF.Sqrt(value), t = value * 2f * MathF.PI; return new Vector2(r * MathF.Cos(t), r * MathF.Sin(t)); }
    }
}
