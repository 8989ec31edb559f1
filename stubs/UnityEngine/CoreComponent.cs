// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour, and the sending of Unity messages by name (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject m_go;
    internal bool m_awake, m_enableSent, m_started, m_dying;

    public GameObject gameObject => m_go;
    public Transform transform => m_go?.transform;

    public T GetComponent<T>() => m_go.GetComponent<T>();
    public Component GetComponent(string type) => m_go.GetComponent(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_enabled = true;
    public bool enabled
    {
        get => m_enabled;
        set { if (m_enabled == value) return; m_enabled = value; Lifecycle.Sync(this); }
    }
}

public class MonoBehaviour : Behaviour
{
    internal List<Coroutine> m_routines;

    // runs the routine up to its first yield now; the frame loop resumes it while this behaviour is enabled and active
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) return null;
        if (m_go == null || !m_go.activeInHierarchy)
        {
            Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return null;
        }
        var c = new Coroutine(this, routine);
        (m_routines ??= new()).Add(c);
        Coroutine.s_all.Add(c);
        c.Step();
        return c;
    }
    public void StopAllCoroutines()
    {
        if (m_routines == null) return;
        foreach (var c in m_routines) c.m_done = true;
        m_routines.Clear();
    }
}

// Awake/OnEnable/OnDisable/OnDestroy bookkeeping and message sending (found by name, public or not, in the class or a base class)
internal static class Lifecycle
{
    private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

    internal static MethodInfo Find(Type type, string message)
    {
        if (s_messages.TryGetValue((type, message), out var m)) return m;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
            m = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
        return s_messages[(type, message)] = m;
    }

    internal static object Send(Component c, string message)
    {
        var m = Find(c.GetType(), message);
        if (m == null) return null;
        try { return m.Invoke(c, null); }
        catch (TargetInvocationException e) { Log(c, message, e.InnerException); }
        return null;
    }

    /// <summary>
    /// In Unity, exceptions from messages go to Unity's own log; this stub writes them, like the
    /// inactive-object warning in StartCoroutine, to the process's standard error.
    /// </summary>
    internal static void Log(Component c, string where, Exception e) =>
        Console.Error.WriteLine("[UnityEngine] " + e.GetType().Name + " in " + c?.GetType().Name + "." + where + ": " + e);

    // brings one component's messages in line with its object's state: Awake once when first active, then OnEnable/OnDisable
    internal static void Sync(Component c)
    {
        if (c.m_destroyed || c.m_go == null) return;
        bool active = !c.m_dying && c.m_go.activeInHierarchy;
        if (active && !c.m_awake)
        {
            c.m_awake = true;
            Send(c, "Awake");
            active = !c.m_dying && !c.m_destroyed && c.m_go.activeInHierarchy;
        }
        bool on = active && (c is not Behaviour b || b.m_enabled);
        if (on && !c.m_enableSent) { c.m_enableSent = true; Send(c, "OnEnable"); }
        else if (!on && c.m_enableSent) { c.m_enableSent = false; Send(c, "OnDisable"); }
        if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
    }

    internal static void SyncTree(GameObject go)
    {
        foreach (var c in go.m_components.ToArray()) Sync(c);
        foreach (var ch in go.transform.m_children.ToArray()) SyncTree(ch.m_go);
    }

    internal static void DestroyNow(Object o)
    {
        if (!Object.Alive(o)) return;
        if (o is GameObject go)
        {
            go.m_dying = true;
            SyncTree(go);   // OnDisable on the whole hierarchy first
            Kill(go);
            go.transform.m_parent?.m_children.Remove(go.transform);
        }
        else if (o is Component c)
        {
            if (c is Transform) { Console.Error.WriteLine("Can't destroy Transform component of '" + c.name + "'."); return; }
            c.m_dying = true;
            Sync(c);
            if (c.m_awake) Send(c, "OnDestroy");
            c.m_destroyed = true;
            c.m_go.m_components.Remove(c);
        }
        else o.m_destroyed = true;
    }

    private static void Kill(GameObject go)
    {
        foreach (var ch in go.transform.m_children.ToArray()) Kill(ch.m_go);
        foreach (var c in go.m_components.ToArray())
        {
            if (c.m_destroyed) continue;
            if (c.m_awake) Send(c, "OnDestroy");
            c.m_destroyed = true;
        }
        go.m_destroyed = true;
    }
}
