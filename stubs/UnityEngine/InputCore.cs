// Stand-in for UnityEngine's Input, KeyCode, Cursor, Screen and Camera; input is set through PlayerLoop (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    internal static readonly HashSet<KeyCode> s_held = new(), s_down = new(), s_next = new();
    internal static bool s_mouse;
    internal static Vector2 s_mousePosition;

    public static Vector3 mousePosition => s_mousePosition;   // screen pixels, y up
    public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key) || (key == KeyCode.Mouse0 && s_mouse);
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    /// <summary>
    /// Only button 0 can be held here, so buttons 1 and 2 always read false, unlike Unity.
    /// </summary>
    public static bool GetMouseButton(int button) => button == 0 && s_mouse;

    internal static void BeginFrame() { s_down.Clear(); s_down.UnionWith(s_next); s_next.Clear(); }
    internal static void EndFrame() => s_down.Clear();
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
    Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
    UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
    RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
    Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    public static bool visible { get; set; } = true;
}

public static class Screen
{
    /// <summary>
    /// The size is fixed at 1920 by 1080, while Unity reports the real window or display size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;

    // the first enabled camera on an active object tagged "MainCamera"
    public static Camera main
    {
        get
        {
            foreach (var go in Object.LiveGameObjects())
                if (go.tag == "MainCamera" && go.activeInHierarchy)
                    foreach (var c in go.m_components) if (c is Camera cam && cam.enabled && !cam.m_destroyed) return cam;
            return null;
        }
    }

    // plain perspective: screen pixels with y up, z = distance in front of the camera
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float f = Screen.height * 0.5f / MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float z = MathF.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
        return new Vector3(Screen.width * 0.5f + l.x * f / z, Screen.height * 0.5f + l.y * f / z, l.z);
    }
}
