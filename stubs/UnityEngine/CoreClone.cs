// Stand-in for what UnityEngine's Object.Instantiate does: a deep copy of a hierarchy with its serialized fields, references inside it remapped (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

internal static class Cloner
{
    private static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
    private static readonly Assembly s_engine = typeof(Object).Assembly;

    internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot) where T : Object
    {
        if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject src = original as GameObject ?? (original as Component)?.m_go;
        if (src is null)
        {
            var copy = original.CopyAsset();
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        var pairs = new List<(Component, Component)>();
        GameObject root = CloneObject(src, map, pairs);
        root.m_name = src.m_name + "(Clone)";
        foreach (var (s, d) in pairs) CopyFields(s, d, map);

        Transform st = src.transform, rt = root.transform;
        rt.localPosition = st.position;
        rt.localRotation = st.rotation;
        if (parent is not null)
        {
            rt.Reparent(parent, worldStays);
            if (!worldStays && pos == null) { rt.localPosition = st.localPosition; rt.localRotation = st.localRotation; }
        }
        if (pos != null) { rt.position = pos.Value; rt.rotation = rot; }
        Lifecycle.SyncTree(root);   // Awake/OnEnable once the whole copy is built
        return (T)map[original];
    }

    private static GameObject CloneObject(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var d = new GameObject(s.m_name) { layer = s.layer, tag = s.tag, m_activeSelf = s.m_activeSelf };
        map[s] = d;
        map[s.transform] = d.transform;
        d.transform.localPosition = s.transform.localPosition;
        d.transform.localRotation = s.transform.localRotation;
        d.transform.localScale = s.transform.localScale;
        foreach (var c in s.m_components)
        {
            if (c is Transform || c.m_destroyed) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.m_go = d;
            if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
            d.m_components.Add(n);
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (var ch in s.transform.m_children)
        {
            if (ch.m_destroyed) continue;
            var cd = CloneObject(ch.m_go, map, pairs);
            cd.transform.m_parent = d.transform;
            d.transform.m_children.Add(cd.transform);
        }
        return d;
    }

    // the fields the engine would serialize: public or [SerializeField], not static/readonly/[NonSerialized]/delegates;
    // all such fields, readonly too, for the engine's own types (collider shapes, renderer materials ...). Base classes up to MonoBehaviour/Component.
    private static FieldInfo[] Fields(Type type)
    {
        if (s_fields.TryGetValue(type, out var cached)) return cached;
        var list = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
             && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            bool engine = t.Assembly == s_engine;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if ((f.IsInitOnly && !engine) || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                if (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
            }
        }
        return s_fields[type] = list.ToArray();
    }

    private static void CopyFields(object s, object d, Dictionary<object, object> map)
    {
        foreach (var f in Fields(s.GetType())) f.SetValue(d, Copy(f.GetValue(s), map));
    }

    private static object Copy(object v, Dictionary<object, object> map)
    {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;   // inside the copied hierarchy -> its copy
        Type t = v.GetType();
        if (t.IsValueType || v is string) return v;
        if (map.TryGetValue(v, out var done)) return done;
        if (v is Array a && a.Rank == 1)
        {
            var n = Array.CreateInstance(t.GetElementType(), a.Length);
            map[v] = n;
            for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map), i);
            return n;
        }
        bool hasCtor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var n = (IList)Activator.CreateInstance(t);
            map[v] = n;
            foreach (var e in list) n.Add(Copy(e, map));
            return n;
        }
        // Dictionaries are copied entry by entry here, while Unity does not serialize dictionary
        // fields, so its clones do not get the source's entries.
        if (v is IDictionary dict && hasCtor)
        {
            var n = (IDictionary)Activator.CreateInstance(t, true);
            map[v] = n;
            foreach (DictionaryEntry e in dict) n[Copy(e.Key, map)] = Copy(e.Value, map);
            return n;
        }
        if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
        {
            var n = hasCtor ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
        // Such a value, for example an instance of a class without [Serializable], is shared by
        // source and clone here, while Unity does not serialize such fields, so its clone never
        // shares them.
        return v;   // anything else is shared, as a reference
    }
}
