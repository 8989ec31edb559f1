// Stand-in for Valheim's ZNet, ZNetView, ZNetScene, Utils and StringExtensionMethods (game not available here): one machine, RPCs run locally.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs (string.GetHashCode is not): two djb-style accumulators over alternate chars.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = 5381;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 < str.Length) b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    // "Troll(Clone)" and "Troll (1)" both name the prefab "Troll".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    // Stand-in: how far above its origin an object's hover text sits (the top of its colliders).
    internal static float HoverTop(GameObject go)
    {
        float top = 0f;
        foreach (Collider c in go.GetComponentsInChildren<Collider>()) top = Mathf.Max(top, c.bounds.max.y - go.transform.position.y);
        return top;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private bool m_isServer = true;   // the stand-in host is always the server

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;   // set while building prefabs: no ZDO for them
    public bool m_persistent;
    private ZDO m_zdo;
    private bool m_woke;
    private readonly Dictionary<int, Delegate> m_functions = new();

    private void Awake()
    {
        if (m_woke || m_forceDisableInit || ZDOMan.instance == null) return;
        m_woke = true;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    // A sibling component may wake before this one; it then gets the ZDO at once.
    public ZDO GetZDO()
    {
        if (!m_woke && this != null && gameObject.activeInHierarchy) Awake();
        return m_zdo;
    }

    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // Every peer is this machine: the handler runs at once with this machine as the sender.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        if (targetID != Everybody && targetID != ZDOMan.GetSessionID()) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // Stand-in: registers a prefab in the list and the by-name table, as the game's Awake does for its own.
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == nview) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    // The object goes at the end of the frame; its ZDO at once.
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }
}
