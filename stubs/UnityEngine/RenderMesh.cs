// Stand-in for UnityEngine's Mesh: a data holder, bounds/normals/tangents computed from its data (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Mesh : Object
{
    private Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
    private Vector4[] m_tangents = Array.Empty<Vector4>();
    private Color[] m_colors = Array.Empty<Color>();
    private readonly Vector2[][] m_uvs = new Vector2[8][];
    private readonly List<int[]> m_subMeshes = new() { Array.Empty<int>() };

    public Mesh() { name = ""; }

    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    public Bounds bounds { get; set; }
    public void MarkDynamic() { }   // a hint for the renderer; nothing to do here

    public int vertexCount => m_vertices.Length;
    public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = Copy(value); }
    public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = Copy(value); }
    public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = Copy(value); }
    public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = Copy(value); }
    public Vector2[] uv { get => Copy(m_uvs[0]); set => m_uvs[0] = Copy(value); }
    private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

    // assigning triangles recalculates the bounds, as in the engine
    public int[] triangles
    {
        get => m_subMeshes.SelectMany(s => s).ToArray();
        set { m_subMeshes.Clear(); m_subMeshes.Add(Checked(value)); RecalculateBounds(); }
    }

    public void SetVertices(List<Vector3> v) => m_vertices = v.ToArray();
    public void SetNormals(List<Vector3> n) => m_normals = n.ToArray();
    public void SetUVs(int channel, List<Vector2> uvs) => m_uvs[channel] = uvs.ToArray();
    /// <summary>
    /// A submesh index past the end adds empty submeshes here, while Unity logs an error for an
    /// index at or above subMeshCount and sets nothing.
    /// </summary>
    public void SetTriangles(List<int> tris, int submesh)
    {
        while (m_subMeshes.Count <= submesh) m_subMeshes.Add(Array.Empty<int>());
        m_subMeshes[submesh] = Checked(tris.ToArray());
        RecalculateBounds();
    }

    private int[] Checked(int[] t)
    {
        t = Copy(t);
        // Bad input throws ArgumentException in this stub, while Unity logs an error and leaves
        // the triangles unchanged, so code relying on the exception does not behave the same in
        // the engine.
        if (t.Length % 3 != 0) throw new ArgumentException("Mesh.triangles: the number of indices must be a multiple of 3");
        foreach (int i in t)
            if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Mesh.triangles: index " + i + " is out of bounds (" + m_vertices.Length + " vertices)");
        if (indexFormat == IndexFormat.UInt16 && m_vertices.Length > 65535)
            throw new ArgumentException("Mesh with more than 65535 vertices needs IndexFormat.UInt32");
        return t;
    }

    public void RecalculateBounds()
    {
        if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
        var b = new Bounds(m_vertices[0], Vector3.zero);
        foreach (var v in m_vertices) b.Encapsulate(v);
        bounds = b;
    }

    // per-triangle normals (clockwise winding faces the viewer), area-weighted and averaged per vertex
    public void RecalculateNormals()
    {
        var n = new Vector3[m_vertices.Length];
        var t = triangles;
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            Vector3 a = m_vertices[t[i]];
            Vector3 f = Vector3.Cross(m_vertices[t[i + 1]] - a, m_vertices[t[i + 2]] - a);
            n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        m_normals = n;
    }

    // tangents from the first UV set, made orthogonal to the normal; w holds the bitangent's sign
    public void RecalculateTangents()
    {
        int count = m_vertices.Length;
        var tan = new Vector3[count];
        var bit = new Vector3[count];
        Vector2[] uv = m_uvs[0];
        var t = triangles;
        if (uv != null && uv.Length == count)
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                Vector3 e1 = m_vertices[i1] - m_vertices[i0], e2 = m_vertices[i2] - m_vertices[i0];
                Vector2 d1 = uv[i1] - uv[i0], d2 = uv[i2] - uv[i0];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (MathF.Abs(det) < 1e-12f) continue;
                Vector3 s = (e1 * d2.y - e2 * d1.y) / det, b = (e2 * d1.x - e1 * d2.x) / det;
                tan[i0] += s; tan[i1] += s; tan[i2] += s;
                bit[i0] += b; bit[i1] += b; bit[i2] += b;
            }
        var result = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 n = i < m_normals.Length ? m_normals[i] : Vector3.up;
            Vector3 tg = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
            if (tg.sqrMagnitude < 0.5f) tg = Vector3.Cross(MathF.Abs(n.y) < 0.99f ? Vector3.up : Vector3.forward, n).normalized;
            float w = Vector3.Dot(Vector3.Cross(n, tg), bit[i]) < 0f ? -1f : 1f;
            result[i] = new Vector4(tg.x, tg.y, tg.z, w);
        }
        m_tangents = result;
    }
}
