// Stand-in for UnityEngine's GUILayout, GUILayoutOption and GUILayoutUtility: a one-pass flow layout
// (rows and columns, fixed sizes from Width/Height) feeding the GUI recorder (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GUILayoutOption
{
    internal readonly bool m_width;
    internal readonly float m_value;
    internal GUILayoutOption(bool width, float value) { m_width = width; m_value = value; }
}

public static class GUILayoutUtility
{
    /// <summary>
    /// The line height and gap are fixed, and a row's item width is estimated from the character
    /// count, while Unity measures each element with its style's font, padding and margins, so the
    /// rects here only approximate Unity's.
    /// </summary>
    private const float Gap = 4f, Line = 21f;
    private sealed class Group { public float x, y, w, fixedH = -1f, used, cross; public bool horizontal, area; }
    private static readonly Stack<Group> s_groups = new();

    internal static void Reset() => s_groups.Clear();
    private static Group Top
    {
        get { if (s_groups.Count == 0) s_groups.Push(new Group { w = Screen.width, area = true }); return s_groups.Peek(); }
    }
    private static void Apply(GUILayoutOption[] options, ref float w, ref float h)
    {
        if (options == null) return;
        foreach (var o in options) if (o.m_width) w = o.m_value; else h = o.m_value;
    }

    public static Rect GetRect(float width, float height) => Place(width, height, null, null);

    // the next rect in the current row/column; without a width a column gives the full width, a row the text's width
    internal static Rect Place(float w, float h, GUILayoutOption[] options, string text)
    {
        Apply(options, ref w, ref h);
        if (h < 0f) h = Line * Math.Max(1, (text ?? "").Split('\n').Length);
        var g = Top;
        Rect r;
        if (g.horizontal)
        {
            if (w < 0f) w = 12f + 7f * (text ?? "").Length;
            r = new Rect(g.x + g.used, g.y, w, h);
            g.used += w + Gap;
            g.cross = Math.Max(g.cross, h);
        }
        else
        {
            if (w < 0f) w = g.w;
            r = new Rect(g.x, g.y + g.used, w, h);
            g.used += h + Gap;
            g.cross = Math.Max(g.cross, w);
        }
        return r;
    }

    internal static void Begin(bool horizontal, GUILayoutOption[] options)
    {
        var p = Top;
        float w = p.horizontal ? -1f : p.w, h = -1f;
        Apply(options, ref w, ref h);
        s_groups.Push(new Group { x = p.horizontal ? p.x + p.used : p.x, y = p.horizontal ? p.y : p.y + p.used, w = w, fixedH = h, horizontal = horizontal });
    }
    internal static void BeginArea(Rect r) => s_groups.Push(new Group { x = r.x, y = r.y, w = r.width, area = true });
    internal static void End()
    {
        if (s_groups.Count == 0) return;
        var g = s_groups.Pop();
        if (g.area) return;
        float w = g.horizontal ? g.used : Math.Max(g.w, g.cross);
        float h = g.fixedH >= 0f ? g.fixedH : g.horizontal ? g.cross : g.used;
        Place(w, h, null, null);
    }
    internal static void Space(float pixels) => Top.used += pixels;
}

public static class GUILayout
{
    public static GUILayoutOption Width(float width) => new(true, width);
    public static GUILayoutOption Height(float height) => new(false, height);

    public static void Label(string text, params GUILayoutOption[] options)
    {
        GUI.Text(text);
        GUILayoutUtility.Place(-1f, -1f, options, text);
    }
    public static void Box(string text, params GUILayoutOption[] options)
    {
        GUI.Text(text);
        GUILayoutUtility.Place(-1f, -1f, options, text);
    }
    public static bool Button(string text, params GUILayoutOption[] options) =>
        GUI.Press(GUILayoutUtility.Place(-1f, -1f, options, text), text);
    /// <summary>
    /// The text comes back unchanged and maxLength is ignored, while Unity's field returns the
    /// edited text, limited to maxLength.
    /// </summary>
    public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
    {
        GUI.Text(text);
        GUILayoutUtility.Place(-1f, -1f, options, text);
        return text;
    }
    public static void Space(float pixels) => GUILayoutUtility.Space(pixels);
    /// <summary>
    /// This does nothing, while in Unity a flexible space takes up the spare room and pushes the
    /// elements that follow it to the far end of the group.
    /// </summary>
    public static void FlexibleSpace() { }
    public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Begin(true, options);
    public static void EndHorizontal() => GUILayoutUtility.End();
    /// <summary>
    /// The style is ignored, so no padding or background from it affects placement, unlike Unity.
    /// </summary>
    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(false, options);
    public static void EndVertical() => GUILayoutUtility.End();
    public static void BeginArea(Rect screenRect) => GUILayoutUtility.BeginArea(screenRect);
    public static void EndArea() => GUILayoutUtility.End();
    /// <summary>
    /// This opens a plain column and returns the position unchanged, while Unity clips the content
    /// to the view and returns the position as changed by the user's scrolling.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
    {
        GUILayoutUtility.Begin(false, options);
        return scrollPosition;
    }
    public static void EndScrollView() => GUILayoutUtility.End();
}
