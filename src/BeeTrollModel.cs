/*
 * Builds a replacement body for the apiary troll from a GLB file and animates it every frame.
 * TryAttach measures the troll's renderers, loads the walk and collect clips once into static
 * caches and builds a dynamic mesh posed at time zero with a shared material. It then adds a
 * BeeTrollPlayer and hands UnionRepHider the new renderer as Keep before calling HideVanilla.
 * BeeTrollPlayer re-skins the same vertex and normal arrays each frame, using collect while its
 * Collecting flag is set and walk otherwise. A load exception is logged once, and s_failed then
 * blocks any further load attempts.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlueCollarTrolls
{
    /// <summary>
    /// The apiary's beekeeper replaces the vanilla troll with beetroll.glb. The vanilla renderers
    /// are hidden once the model is attached. Walks while moving, collects while harvesting.
    /// </summary>
    public static class BeeTrollModel
    {
        /// <summary>
        /// Clips are cached per process, so every troll after the first reuses them without
        /// rereading the file.
        /// </summary>
        private static UnionRepModel.Clip s_walk;
        private static UnionRepModel.Clip s_collect;
        /// <summary>
        /// Set only in the catch of TryAttach; GetClip then returns null, so later trolls fail fast
        /// and the warning appears once.
        /// </summary>
        private static bool s_failed;
        private static Material s_material;
        /// <summary>
        /// Holds the height passed to the most recent clip load, so the first troll measured
        /// decides the fit; later trolls' measured heights are ignored once both clips are cached.
        /// </summary>
        private static float s_fitHeight;

        /// <summary>
        /// Returns true if the model is attached now or already was; false if the file is missing,
        /// loading threw, or no walk clip exists.
        /// </summary>
        public static bool TryAttach(GameObject troll)
        {
            if (troll == null) return false;
            // The search includes inactive children, so calling this again on the same troll does
            // not add a second model.
            if (troll.GetComponentInChildren<BeeTrollPlayer>(true) != null) return true;

            UnionRepModel.Clip walk, collect;
            try
            {
                float height = MeasureLocalHeight(troll);
                walk = GetClip(ref s_walk, "walk", height);
                collect = GetClip(ref s_collect, "collect", height);
                // Runs only when both clips loaded, so collect is never left without the walk
                // clip's fit data.
                if (collect != null && walk != null) collect.CopyFitFrom(walk);
            }
            catch (Exception ex)
            {
                if (!s_failed)
                {
                    s_failed = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] bee troll model failed to load: " + ex.Message);
                }
                return false;
            }

            // A null collect is tolerated (walk stands in for it below), but without walk there is
            // nothing to build.
            if (walk == null) return false;

            GameObject holder = new GameObject("BeeTrollModel");
            holder.transform.SetParent(troll.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;
            holder.layer = troll.layer;

            Mesh mesh = new Mesh();
            mesh.name = "beetroll";
            mesh.MarkDynamic();
            // Meshes over 65535 vertices cannot be indexed with 16-bit indices, so the wider
            // format is picked only when needed.
            mesh.indexFormat = walk.VertCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            Vector3[] verts = new Vector3[walk.VertCount];
            Vector3[] norms = new Vector3[walk.VertCount];
            // Poses the mesh at time zero; verts and norms are later handed to the player, which
            // overwrites them in place each frame instead of allocating new arrays.
            walk.Skin(0f, verts, norms, true);
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = walk.Uvs;
            // Triangles are rewound before use; see FrontFaces.
            mesh.triangles = FrontFaces(walk.Triangles);
            Color[] white = new Color[walk.VertCount];
            for (int i = 0; i < white.Length; i++) white[i] = Color.white;
            mesh.colors = white;
            mesh.RecalculateTangents();
            // Bounds side is at least 1; for example, a fit height of 4 gives a centre at (0, 2,
            // 0) and a size of (4, 4.4, 4).
            float boundsSize = Mathf.Max(1f, s_fitHeight);
            mesh.bounds = new Bounds(new Vector3(0f, boundsSize * 0.5f, 0f), new Vector3(boundsSize, boundsSize + 0.4f, boundsSize));

            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = holder.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial(walk);
            mr.shadowCastingMode = ShadowCastingMode.On;

            var player = holder.AddComponent<BeeTrollPlayer>();
            player.Init(walk, collect != null ? collect : walk, mesh, verts, norms);

            // Reuses an existing hider so a troll never carries two; Keep is set before
            // HideVanilla so the new renderer is spared.
            UnionRepHider hider = troll.GetComponent<UnionRepHider>();
            if (hider == null) hider = troll.AddComponent<UnionRepHider>();
            hider.Keep = mr;
            hider.HideVanilla();

            Jotunn.Logger.LogInfo($"[Blue Collar Trolls] apiary troll is using beetroll.glb (fitted to {s_fitHeight:0.00}m).");
            return true;
        }

        /// <summary>
        /// Created once and shared by every attached troll, so the textures come from whichever
        /// clip first reached this method.
        /// </summary>
        private static Material GetMaterial(UnionRepModel.Clip clip)
        {
            if (s_material != null) return s_material;
            Shader sh = FarmPlotModel.FindPlotShader();
            // Falls back through Custom/Creature to Standard when the plot shader is missing or
            // resolved to the error shader.
            if (sh == null || sh.name == "Hidden/InternalErrorShader") sh = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            s_material = new Material(sh);
            s_material.name = "beetroll_Mat";
            s_material.color = Color.white;
            if (s_material.HasProperty("_Color")) s_material.SetColor("_Color", Color.white);
            if (clip.Diffuse != null) s_material.mainTexture = clip.Diffuse;
            if (clip.Normal != null && s_material.HasProperty("_BumpMap"))
            {
                s_material.SetTexture("_BumpMap", clip.Normal);
                s_material.EnableKeyword("_NORMALMAP");
            }
            // Property checks keep these settings harmless on shaders lacking them; culling off
            // plus the disabled alpha keywords and the Geometry queue make the model render opaque
            // and double-sided.
            if (s_material.HasProperty("_Cull")) s_material.SetInt("_Cull", (int)CullMode.Off);
            s_material.doubleSidedGI = true;
            if (s_material.HasProperty("_Mode")) s_material.SetFloat("_Mode", 0f);
            if (s_material.HasProperty("_Cutoff")) s_material.SetFloat("_Cutoff", 0f);
            s_material.DisableKeyword("_ALPHATEST_ON");
            s_material.DisableKeyword("_ALPHABLEND_ON");
            s_material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            s_material.renderQueue = (int)RenderQueue.Geometry;
            return s_material;
        }

        /// <summary>
        /// Swaps the second and third index of every triangle to reverse its winding, e.g. (0, 1,
        /// 2) becomes (0, 2, 1); the input array is cloned, not changed.
        /// </summary>
        private static int[] FrontFaces(int[] triangles)
        {
            int[] f = (int[])triangles.Clone();
            for (int i = 0; i < f.Length; i += 3)
            {
                int t = f[i + 1]; f[i + 1] = f[i + 2]; f[i + 2] = t;
            }
            return f;
        }

        /// <summary>
        /// Loads a clip into the given static slot on first use and returns the cached one
        /// afterwards; the file is read again for each clip loaded.
        /// </summary>
        private static UnionRepModel.Clip GetClip(ref UnionRepModel.Clip slot, string which, float height)
        {
            if (slot != null) return slot;
            if (s_failed) return null;
            string glb = FindGlb();
            if (string.IsNullOrEmpty(glb)) return null;

            byte[] file = File.ReadAllBytes(glb);
            int anim = which == "walk" ? FindAnim(file, "walk") : FindAnim(file, "collect");
            // fall back to clip order: walk (0), collect (1)
            if (anim < 0) anim = which == "walk" ? 0 : 1;
            // Written before Clip.Load, so the logged fit height reflects the last clip loaded
            // even if loading then throws.
            s_fitHeight = height;
            Jotunn.Logger.LogInfo($"[Blue Collar Trolls] loading beekeeper {which} from {glb}");
            slot = UnionRepModel.Clip.Load(file, anim, height, true);
            return slot;
        }

        /// <summary>
        /// Returns the index of the first animation whose name contains namePart, ignoring case;
        /// for collect, if none matches it returns the last animation naming harvest, work, attack
        /// or plant, else -1.
        /// </summary>
        private static int FindAnim(byte[] file, string namePart)
        {
            // Chunks start after the first 12 bytes; each begins with a 4-byte length and a 4-byte
            // type read in the machine's byte order.
            int offset = 12;
            while (offset + 8 <= file.Length)
            {
                int length = BitConverter.ToInt32(file, offset);
                int type = BitConverter.ToInt32(file, offset + 4);
                offset += 8;
                // Only the chunk with this type is parsed as JSON; other chunks are skipped by
                // their length.
                if (type == 0x4E4F534A)
                {
                    JObject gltf = JObject.Parse(System.Text.Encoding.UTF8.GetString(file, offset, length));
                    JArray anims = (JArray)gltf["animations"];
                    if (anims == null) return -1;
                    int fuzzy = -1;
                    for (int i = 0; i < anims.Count; i++)
                    {
                        // A missing name counts as empty, so it can only match an empty namePart.
                        string n = ((JObject)anims[i])["name"]?.Value<string>() ?? "";
                        if (n.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0) return i;
                        if (namePart == "collect" && (n.IndexOf("harvest", StringComparison.OrdinalIgnoreCase) >= 0
                              || n.IndexOf("work", StringComparison.OrdinalIgnoreCase) >= 0
                              || n.IndexOf("attack", StringComparison.OrdinalIgnoreCase) >= 0
                              || n.IndexOf("plant", StringComparison.OrdinalIgnoreCase) >= 0)) fuzzy = i;
                    }
                    return fuzzy;
                }
                offset += length;
            }
            return -1;
        }

        /// <summary>
        /// Directories are tried in the order FarmPlotModel gives them, and within each the names
        /// in array order; the first existing file wins.
        /// </summary>
        private static string FindGlb()
        {
            string[] names = { "beetroll.glb", "BeeTroll.glb", "bee_troll.glb", "troll_beekeeper.glb" };
            foreach (string dir in FarmPlotModel.GetSearchDirectories())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                for (int i = 0; i < names.Length; i++)
                {
                    string path = Path.Combine(dir, names[i]);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the tallest renderer height in the troll's local units, for example bounds 3 m
        /// tall under a lossy Y scale of 0.5 give 6.
        /// </summary>
        private static float MeasureLocalHeight(GameObject troll)
        {
            float ls = Mathf.Abs(troll.transform.lossyScale.y);
            if (ls < 0.001f) ls = 1f;
            float best = 0f;
            Renderer[] rs = troll.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null) continue;
                // Dividing by the lossy scale undoes parent scaling; a near-zero scale is treated
                // as 1 to avoid dividing by it.
                float h = rs[i].bounds.size.y / ls;
                if (h > best && h < 40f) best = h;
            }
            // Heights of 40 or more are skipped above, and a result of 0.5 or less falls back to
            // 6.
            return best > 0.5f ? best : 6f;
        }
    }

    /// <summary>Plays walk while moving, and collect while Collecting is set.</summary>
    public class BeeTrollPlayer : MonoBehaviour
    {
        private UnionRepModel.Clip m_walk, m_collect;
        private Mesh m_mesh;
        private Vector3[] m_verts, m_norms;
        private float m_time;
        private bool m_wasCollecting;
        private Vector3 m_lastPos;
        private bool m_haveLast;
        /// <summary>
        /// Set by other code; switching it restarts the animation clock.
        /// </summary>
        public bool Collecting;

        internal void Init(UnionRepModel.Clip walk, UnionRepModel.Clip collect, Mesh mesh, Vector3[] verts, Vector3[] norms)
        {
            m_walk = walk; m_collect = collect; m_mesh = mesh; m_verts = verts; m_norms = norms;
        }

        // A mesh made at runtime is not freed with its object.
        private void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }

        /// <summary>
        /// Re-skins the shared arrays every frame and pushes them back into the mesh, also
        /// recomputing tangents.
        /// </summary>
        private void Update()
        {
            if (m_walk == null || m_mesh == null) return;

            bool moving = false;
            Vector3 pos = transform.position;
            // Speed is distance over frame time, e.g. 0.01 moved in 0.02 s gives 0.5, above the
            // 0.35 threshold; the first frame never counts as moving.
            if (m_haveLast)
                moving = Vector3.Distance(pos, m_lastPos) / Mathf.Max(0.0001f, Time.deltaTime) > 0.35f;
            m_lastPos = pos;
            m_haveLast = true;

            UnionRepModel.Clip clip = Collecting ? m_collect : m_walk;
            if (Collecting != m_wasCollecting) { m_time = 0f; m_wasCollecting = Collecting; }

            // When idle and not collecting, the clock is left as is and the pose held at time
            // zero; otherwise the clock advances and the clip plays from it.
            if (!Collecting && !moving) clip.Skin(0f, m_verts, m_norms, true);
            else { m_time += Time.deltaTime; clip.Skin(m_time, m_verts, m_norms, true); }

            m_mesh.vertices = m_verts;
            m_mesh.normals = m_norms;
            m_mesh.RecalculateTangents();
        }
    }
}
