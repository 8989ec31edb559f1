// Stand-in for UnityEngine.Object and Resources: identity, destroyed-equals-null, Instantiate/Destroy, the registry of live objects (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
    private static int s_nextId;
    private static int s_pruneAt = 1024;
    internal static readonly List<GameObject> s_gameObjects = new();
    /// <summary>
    /// Assets are held by weak references, so an asset that no code still references can drop out
    /// of Resources.FindObjectsOfTypeAll once it is garbage-collected, whereas Unity keeps it until
    /// it is destroyed or unloaded.
    /// </summary>
    private static readonly List<WeakReference<Object>> s_assets = new();
    private static readonly List<(Object obj, double at)> s_pendingDestroy = new();
    private int m_id;
    internal string m_name = "";
    internal bool m_destroyed;

    public Object()
    {
        m_id = ++s_nextId;
        if (this is not GameObject && this is not Component) AddAsset(this);
    }

    private static void AddAsset(Object o)
    {
        if (s_assets.Count >= s_pruneAt)
        {
            s_assets.RemoveAll(w => !w.TryGetTarget(out var a) || a.m_destroyed);
            s_pruneAt = Math.Max(1024, s_assets.Count * 2);
        }
        s_assets.Add(new WeakReference<Object>(o));
    }

    public string name
    {
        get => this is Component c ? c.m_go?.m_name : m_name;
        set { if (this is Component c) { if (c.m_go is not null) c.m_go.m_name = value; } else m_name = value; }
    }

    public int GetInstanceID() => m_id;
    public override int GetHashCode() => m_id;
    public override bool Equals(object other) => (other == null || other is Object) && this == (Object)other;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    internal static bool Alive(Object o) => o is not null && !o.m_destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) =>
        a is null || b is null ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    // a copy of an asset (mesh, material ...) with its own identity
    internal Object CopyAsset()
    {
        var o = (Object)MemberwiseClone();
        o.m_id = ++s_nextId;
        AddAsset(o);
        return o;
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Cloner.Clone(original, null, false, position, rotation);

    // takes effect at the end of the frame (or once t more seconds of game time have passed)
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (Alive(obj)) s_pendingDestroy.Add((obj, Time.s_time + t)); }
    public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target) { }   // no scene is ever unloaded here

    internal static void RunPendingDestroys()
    {
        for (int i = 0; i < s_pendingDestroy.Count;)
        {
            var (obj, at) = s_pendingDestroy[i];
            if (at > Time.s_time + 1e-6) { i++; continue; }
            s_pendingDestroy.RemoveAt(i);
            Lifecycle.DestroyNow(obj);
        }
    }

    // snapshot of the live GameObjects, in creation order
    internal static GameObject[] LiveGameObjects()
    {
        s_gameObjects.RemoveAll(g => g.m_destroyed);
        return s_gameObjects.ToArray();
    }

    internal static List<T> Collect<T>(bool includeInactive, bool includeAssets)
    {
        var list = new List<T>();
        foreach (var go in LiveGameObjects())
        {
            if (!includeInactive && !go.activeInHierarchy) continue;
            if (go is T g) list.Add(g);
            foreach (var c in go.m_components) if (c is T t && !c.m_destroyed) list.Add(t);
        }
        if (includeAssets)
            foreach (var w in s_assets.ToArray())
                if (w.TryGetTarget(out var a) && !a.m_destroyed && a is T t) list.Add(t);
        return list;
    }

    public static T[] FindObjectsOfType<T>() where T : Object => Collect<T>(false, false).ToArray();
}

public static class Resources
{
    // every object, active or not, scene objects and assets alike
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Collect<T>(true, true).ToArray();
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public enum Space { World = 0, Self = 1 }
