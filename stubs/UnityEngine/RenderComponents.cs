// Stand-in for UnityEngine's Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Light and LODGroup: data holders, nothing is drawn (engine not available here).
using System;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] m_materials = Array.Empty<Material>();
    private bool m_ownsInstances;

    public bool enabled { get; set; } = true;
    public bool receiveShadows { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    // arrays are handed out and taken in as copies, so clones never share one
    public Material[] sharedMaterials
    {
        get => (Material[])m_materials.Clone();
        set { m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); m_ownsInstances = false; }
    }
    public Material sharedMaterial
    {
        get => m_materials.Length > 0 ? m_materials[0] : null;
        set
        {
            var m = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1];
            m[0] = value;
            sharedMaterials = m;
        }
    }
    // the first read makes this renderer its own copies ("name (Instance)"), as the engine does
    public Material[] materials
    {
        get
        {
            if (!m_ownsInstances)
            {
                var copies = new Material[m_materials.Length];
                for (int i = 0; i < copies.Length; i++)
                    if (m_materials[i] != null) copies[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                m_materials = copies;
                m_ownsInstances = true;
            }
            return (Material[])m_materials.Clone();
        }
        set => sharedMaterials = value;
    }
    public Material material
    {
        get { var m = materials; return m.Length > 0 ? m[0] : null; }
        set => sharedMaterial = value;
    }

    protected virtual Mesh RenderedMesh() { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }

    // world-space box around the mesh bounds' eight corners (a point at the object when there is no mesh)
    public Bounds bounds
    {
        get
        {
            Mesh mesh = RenderedMesh();
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
            var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return b;
        }
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    protected override Mesh RenderedMesh() => sharedMesh;
}

public class MeshFilter : Component
{
    private bool m_ownsMesh;
    private Mesh m_mesh;
    public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_ownsMesh = false; } }
    // the first read gives this filter its own copy of the shared mesh, as the engine does
    public Mesh mesh
    {
        get
        {
            if (m_mesh != null && !m_ownsMesh)
            {
                Mesh s = m_mesh;
                m_mesh = new Mesh { name = s.name + " Instance", indexFormat = s.indexFormat, vertices = s.vertices, normals = s.normals, tangents = s.tangents, colors = s.colors, uv = s.uv, uv2 = s.uv2 };
                for (int i = 0; i < s.subMeshCount; i++) m_mesh.SetTriangles(new System.Collections.Generic.List<int>(s.GetTriangles(i)), i);
                m_mesh.bounds = s.bounds;
                m_ownsMesh = true;
            }
            return m_mesh;
        }
        set => sharedMesh = value;
    }
}

public class Light : Behaviour
{
    public float intensity { get; set; } = 1f;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
}

public class LODGroup : Behaviour { }
