// Stand-in for UnityEngine's IMGUI (GUI, Event, GUIStyle, GUISkin, GUIContent, GUIUtility): nothing is drawn;
// the text of each pass is recorded (PlayerLoop.Drawn) and buttons answer PlayerLoop.Click (engine not available here).
using System.Collections.Generic;

namespace UnityEngine;

public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
public enum FocusType { Native = 0, Keyboard = 1, Passive = 2 }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum TextClipping { Overflow = 0, Clip = 1 }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

public class Event
{
    public static Event current { get; set; }
    public EventType type { get; set; }
    public int button { get; set; }
    public Vector2 mousePosition { get; set; }   // GUI space: y down
    public void Use() => type = EventType.Used;
}

public class GUIContent
{
    /// <summary>
    /// This returns a new empty GUIContent on every call, while Unity's GUIContent.none is one
    /// shared static instance, so reference comparisons against it behave differently.
    /// </summary>
    public static GUIContent none => new("");
    public string text { get; set; } = "";
    public GUIContent() { }
    public GUIContent(string text) => this.text = text;
}

public class GUIStyleState
{
    public Color textColor { get; set; } = Color.white;
}

public class GUIStyle
{
    public static GUIStyle none { get; } = new();
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public TextAnchor alignment { get; set; }
    public TextClipping clipping { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public bool wordWrap { get; set; }

    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        normal = new GUIStyleState { textColor = other.normal.textColor };
        hover = new GUIStyleState { textColor = other.hover.textColor };
        active = new GUIStyleState { textColor = other.active.textColor };
        alignment = other.alignment;
        clipping = other.clipping;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        wordWrap = other.wordWrap;
    }
}

public class GUISkin
{
    public GUIStyle box { get; set; } = new() { alignment = TextAnchor.UpperCenter, wordWrap = true };
    public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleCenter };
    public GUIStyle label { get; set; } = new() { wordWrap = true };
}

public static class GUIUtility
{
    internal static int s_ids;
    public static int hotControl { get; set; }
    public static int GetControlID(FocusType focus) => ++s_ids;   // the same call order gives the same ids each pass
}

public static class GUI
{
    internal static List<string> s_drawn = new();
    private static readonly List<(Rect rect, string text)> s_labels = new();
    private static bool s_mouseSeen;

    public static GUISkin skin { get; set; } = new();
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;

    // one OnGUI pass per frame; its event is the mouse button's change since the last pass, else Repaint
    internal static void BeginPass()
    {
        s_drawn = new List<string>();
        s_labels.Clear();
        color = backgroundColor = Color.white;
        GUIUtility.s_ids = 0;
        GUILayoutUtility.Reset();
        bool held = Input.s_mouse;
        var type = held ? (s_mouseSeen ? EventType.MouseDrag : EventType.MouseDown) : (s_mouseSeen ? EventType.MouseUp : EventType.Repaint);
        s_mouseSeen = held;
        Event.current = new Event { type = type, mousePosition = new Vector2(Input.s_mousePosition.x, Screen.height - Input.s_mousePosition.y) };
    }
    internal static void EndPass() => Event.current = null;

    internal static void Text(string text) { if (!string.IsNullOrEmpty(text)) s_drawn.Add(text); }

    // true when a pending click names this button's text; a button without text takes the text of a label drawn on its rect
    internal static bool Press(Rect r, string text)
    {
        if (!string.IsNullOrEmpty(text)) s_drawn.Add(text);
        else
            for (int i = s_labels.Count - 1; i >= 0; i--)
            {
                var l = s_labels[i].rect;
                if (l.x == r.x && l.y == r.y && l.width == r.width && l.height == r.height) { text = s_labels[i].text; break; }
            }
        return !string.IsNullOrEmpty(text) && PlayerLoop.s_clicks.Remove(text);
    }

    public static void Label(Rect position, string text) => Label(position, text, skin.label);
    public static void Label(Rect position, string text, GUIStyle style) { Text(text); s_labels.Add((position, text)); }
    public static void Box(Rect position, string text) => Text(text);
    public static bool Button(Rect position, string text) => Press(position, text);
    public static bool Button(Rect position, string text, GUIStyle style) => Press(position, text);
    public static bool Button(Rect position, GUIContent content, GUIStyle style) => Press(position, content?.text);
    public static void DrawTexture(Rect position, Texture image) { }   // nothing is drawn here
    /// <summary>
    /// The scroll position is returned unchanged and nothing is clipped, while Unity returns the
    /// position as changed by the user's scrolling.
    /// </summary>
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
    public static void EndScrollView() { }
}
