// Stand-in for UnityEngine's Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Light and LODGroup: data holders, nothing is drawn (engine not available here).
using System;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] m_materials = Array.Empty<Material>();

    public bool enabled { get; set; } = true;
    public bool receiveShadows { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    // arrays are handed out and taken in as copies, so clones never share one
    public Material[] sharedMaterials
    {
        get => (Material[])m_materials.Clone();
        set { m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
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
    private Mesh m_mesh;
    public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
}

public class Light : Behaviour
{
    public float intensity { get; set; } = 1f;
}

public class LODGroup : Behaviour { }
