// Stand-in for UnityEngine's Transform: a hierarchy composing position, rotation and scale (engine not available here).
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Unlike Unity's Transform, this one does not implement IEnumerable, so a foreach over a transform
/// to visit its children will not compile here; use childCount and GetChild instead.
/// </summary>
public class Transform : Component
{
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new();
    private Vector3 m_pos, m_scale = Vector3.one;
    private Quaternion m_rot = Quaternion.identity;

    internal Transform() { }

    public Vector3 localPosition { get => m_pos; set => m_pos = value; }
    public Quaternion localRotation { get => m_rot; set => m_rot = value; }
    public Vector3 localScale { get => m_scale; set => m_scale = value; }

    public Vector3 position
    {
        get => m_parent is null ? m_pos : m_parent.TransformPoint(m_pos);
        set => m_pos = m_parent is null ? value : m_parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_parent is null ? m_rot : m_parent.rotation * m_rot;
        set => m_rot = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent is null ? m_scale : Vector3.Scale(m_parent.lossyScale, m_scale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Matrix4x4 localToWorldMatrix
    {
        get { var m = Matrix4x4.TRS(m_pos, m_rot, m_scale); return m_parent is null ? m : m_parent.localToWorldMatrix * m; }
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        var w = m_pos + m_rot * Vector3.Scale(m_scale, p);
        return m_parent is null ? w : m_parent.TransformPoint(w);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_parent is not null) p = m_parent.InverseTransformPoint(p);
        var v = Quaternion.Inverse(m_rot) * (p - m_pos);
        return new Vector3(Div(v.x, m_scale.x), Div(v.y, m_scale.y), Div(v.z, m_scale.z));
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    private static float Div(float a, float b) => b == 0f ? 0f : a / b;

    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
    {
        var q = Quaternion.AngleAxis(angle, axis);
        if (relativeTo == Space.Self) m_rot = m_rot * q;
        else rotation = q * rotation;
    }

    public Transform parent { get => m_parent; set => SetParent(value); }
    public Transform root => m_parent is null ? this : m_parent.root;
    public int childCount => m_children.Count;
    /// <summary>
    /// An out-of-range index throws the list's ArgumentOutOfRangeException here, whereas Unity
    /// throws a UnityException for a child index out of bounds.
    /// </summary>
    public Transform GetChild(int index) => m_children[index];
    public bool IsChildOf(Transform p)
    {
        for (var t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    // "a/b/c": each step is a direct child with that name
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in t.m_children) if (c.m_go.m_name == part && !c.m_destroyed) { next = c; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        Reparent(p, worldPositionStays);
        Lifecycle.SyncTree(m_go);
    }

    // re-links without sending messages (the caller syncs)
    internal void Reparent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, m_parent) || (p is not null && p.IsChildOf(this))) return;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
        if (!worldPositionStays) return;
        position = wp;
        rotation = wr;
        if (p is not null) { var ps = p.lossyScale; m_scale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
        else m_scale = ws;
    }
}
