using UnityEngine;

namespace BlueCollarTrolls
{
    // Loops the rep's idle clip on its CPU-skinned mesh.
    public class UnionRepPlayer : MonoBehaviour
    {
        private UnionRepModel.Clip m_clip;
        private Mesh m_mesh;
        private Vector3[] m_verts, m_norms;
        private float m_time;

        internal void Init(UnionRepModel.Clip clip, Mesh mesh, Vector3[] verts, Vector3[] norms)
        {
            m_clip = clip; m_mesh = mesh; m_verts = verts; m_norms = norms;
        }

        // A mesh made at runtime is not freed with its object.
        private void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }

        private void Update()
        {
            if (m_clip == null || m_mesh == null) return;
            // Wraps the time so the clip loops: with a 2 s clip, 1.9 s plus a 0.3 s frame gives
            // 0.2 s.
            m_time = (m_time + Time.deltaTime) % m_clip.Duration;
            m_clip.Skin(m_time, m_verts, m_norms, true);
            // The mesh keeps its own copy, so the skinned arrays have to be assigned again every
            // frame.
            m_mesh.vertices = m_verts;
            m_mesh.normals = m_norms;
            m_mesh.RecalculateTangents();
        }
    }
}
