// Stand-in for the Unity player's frame loop (PlayerLoop is the stand-in's own entry), Time and coroutines (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    internal static double s_time;
    public static float time => (float)s_time;
    public static float deltaTime { get; internal set; } = 1f / 60f;
    public static float fixedDeltaTime { get; set; } = 1f / 60f;
    public static int frameCount { get; internal set; }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_seconds;
    public WaitForSeconds(float seconds) => m_seconds = seconds;
}

public sealed class Coroutine : YieldInstruction
{
    internal static readonly List<Coroutine> s_all = new();
    private readonly MonoBehaviour m_owner;
    private readonly Stack<IEnumerator> m_stack = new();
    private object m_wait;
    private double m_until;
    private int m_frame = -1;
    internal bool m_done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

    // runs until the next yield; a yielded IEnumerator runs nested, at once
    internal void Step()
    {
        m_frame = Time.frameCount;
        while (m_stack.Count > 0 && !m_done)
        {
            var e = m_stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception ex) { Lifecycle.Log(m_owner, "coroutine", ex); m_done = true; return; }
            if (!more) { m_stack.Pop(); continue; }
            if (e.Current is IEnumerator nested) { m_stack.Push(nested); continue; }
            m_wait = e.Current;
            if (m_wait is WaitForSeconds w) m_until = Time.s_time + w.m_seconds;
            return;
        }
        m_done = true;
    }

    private bool Ready => m_wait switch
    {
        WaitForSeconds => Time.s_time >= m_until - 1e-6,
        Coroutine c => c.m_done,
        AsyncOperation op => op.isDone,
        _ => true,   // null or anything else: the next frame
    };

    internal static void Tick()
    {
        foreach (var c in s_all.ToArray())
        {
            if (c.m_done) continue;
            if (!Object.Alive(c.m_owner)) { c.m_done = true; continue; }
            if (c.m_owner.m_enableSent && c.m_frame != Time.frameCount && c.Ready) c.Step();
        }
        s_all.RemoveAll(c => { if (c.m_done) c.m_owner.m_routines?.Remove(c); return c.m_done; });
    }
}

public static class PlayerLoop
{
    internal static readonly List<string> s_clicks = new();

    public static IReadOnlyList<string> Drawn => GUI.s_drawn;

    // one frame: Start, FixedUpdate, rigidbodies, Update, coroutines, LateUpdate, OnGUI, end-of-frame destroys
    public static void Frame(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.fixedDeltaTime = deltaTime;
        Time.s_time += deltaTime;
        Time.frameCount++;
        Input.BeginFrame();

        var comps = new List<Component>();
        foreach (var go in Object.LiveGameObjects())
            if (go.activeInHierarchy) comps.AddRange(go.m_components);

        foreach (var c in comps)
        {
            if (!On(c) || c.m_started) continue;
            c.m_started = true;
            if (Lifecycle.Send(c, "Start") is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
        }
        // FixedUpdate runs exactly once per frame here, with fixedDeltaTime set to that frame's
        // deltaTime, while Unity runs it zero or more times per frame on its own fixed step.
        Call(comps, "FixedUpdate");
        foreach (var c in comps) if (c is Rigidbody rb && On(rb)) rb.Integrate(deltaTime);
        Call(comps, "Update");
        Coroutine.Tick();
        Call(comps, "LateUpdate");
        GUI.BeginPass();
        try { Call(comps, "OnGUI"); }
        finally { GUI.EndPass(); }
        Object.RunPendingDestroys();
        Input.EndFrame();
        s_clicks.Clear();
    }

    private static bool On(Component c) => !c.m_destroyed && c.m_enableSent;
    private static void Call(List<Component> comps, string message)
    {
        foreach (var c in comps)
            if (On(c) && c.m_started && Lifecycle.Find(c.GetType(), message) != null) Lifecycle.Send(c, message);
    }

    // frames of deltaTime until that much game time has passed
    public static void Run(float seconds, float deltaTime = 0.1f)
    {
        int frames = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
        for (int i = 0; i < frames; i++) Frame(deltaTime);
    }

    public static void Press(KeyCode key) => Input.s_next.Add(key);
    public static void Hold(KeyCode key, bool held)
    {
        if (!held) Input.s_held.Remove(key);
        else if (Input.s_held.Add(key)) Input.s_next.Add(key);
    }
    public static void Mouse(Vector2 position, bool leftHeld)
    {
        Input.s_mousePosition = position;
        Input.s_mouse = leftHeld;
    }
    public static void Click(string text) => s_clicks.Add(text);
}
