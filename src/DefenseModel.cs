/*
 * Replaces a spawned defense troll's look with a mannequin read from a GLB file and posed on the
 * CPU. TryAttach measures the troll's rendered height, loads the walk and chop clips once into
 * static caches fitted to that height, builds a dynamic mesh from the walk clip's first frame and
 * gives it one shared material. It then adds a DefensePlayer that owns the mesh and its vertex
 * buffers, and has a UnionRepHider hide the troll's other renderers while keeping the new one.
 * DefensePlayer rewrites the mesh every frame from the chop clip while Chopping is set, from the
 * walk clip while it moves, and from the rest pose otherwise, then places an optional axe at the
 * left hand.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlueCollarTrolls
{
    /// <summary>
    /// The defense troll's GLB mannequin, skinned on the CPU like the rep.
    /// The vanilla troll model is hidden through the shared UnionRepHider
    /// only after the GLB has loaded.
    /// </summary>
    public static class DefenseModel
    {
        /// <summary>
        /// The clips live in statics, so the file is read and fitted only for the first troll and
        /// every later troll shares them, along with the height they were fitted to.
        /// </summary>
        private static UnionRepModel.Clip s_walk;
        private static UnionRepModel.Clip s_chop;
        /// <summary>
        /// Set on the first load exception or when no GLB is found; it limits the warning to one
        /// message and makes GetClip return null instead of reading the file again.
        /// </summary>
        private static bool s_failed;
        private static UnityEngine.Material s_material;
        private static float s_fitHeight;

        /// <summary>Adds the GLB model to a spawned defense troll. False keeps
        /// the vanilla troll untouched.</summary>
        public static bool TryAttach(GameObject troll)
        {
            if (troll == null) return false;
            // A troll that already carries a DefensePlayer, even on an inactive child, counts as
            // attached, so a second call does not stack models.
            if (troll.GetComponentInChildren<DefensePlayer>(true) != null) return true;
            UnionRepModel.Clip walk;
            UnionRepModel.Clip chop;
            try
            {
                // Measured before loading so the clips are fitted to this troll; once cached, the
                // clips keep the first troll's fit.
                float height = MeasureLocalHeight(troll);
                walk = GetClip(ref s_walk, "walk", height);
                chop = GetClip(ref s_chop, "chop", height);
                // The chop clip takes the walk clip's fit, so both come out of one fitting.
                if (chop != null && walk != null) chop.CopyFitFrom(walk);
            }
            catch (Exception exception)
            {
                // Any load error leaves the troll vanilla and is logged only once per session.
                if (!s_failed)
                {
                    s_failed = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] defense troll model failed to load: " + exception.Message);
                }
                return false;
            }
            if (walk == null)
            {
                if (!s_failed)
                {
                    s_failed = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] defense troll is using the vanilla troll. Drop defense_troll.glb next to the plugin to replace it.");
                }
                return false;
            }
            // The model sits on a child with an identity local transform, so it inherits the
            // troll's position, rotation and scale, and shares its layer.
            var go = new GameObject("DefenseModel");
            go.transform.SetParent(troll.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.layer = troll.layer;
            var mesh = new Mesh();
            mesh.name = "defense_troll";
            mesh.MarkDynamic();
            // Vertex counts past what 16-bit indices reach need 32-bit indices: a 70000-vertex
            // model gets UInt32, a 20000-vertex one UInt16.
            mesh.indexFormat = walk.VertCount > 65535
                ? IndexFormat.UInt32 : IndexFormat.UInt16;
            // These buffers are passed to DefensePlayer, which skins into them every frame instead
            // of allocating; skinning at time 0 fills the starting pose before the first Update.
            var verts = new Vector3[walk.VertCount];
            var norms = new Vector3[walk.VertCount];
            walk.Skin(0f, verts, norms, true);
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = walk.Uvs;
            mesh.triangles = FrontFaces(walk.Triangles);
            // All-white vertex colors, so a shader that reads vertex color finds white rather than
            // empty data.
            var colors = new Color[walk.VertCount];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            mesh.colors = colors;
            mesh.RecalculateTangents();
            // Loose bounds keep the skinned mesh from being culled while it animates.
            float boundsHeight = Mathf.Max(1f, s_fitHeight);
            // For a fit height of 6 the box is centred 3 up and measures 6 by 6.4 by 6; fit
            // heights under 1 are raised to 1.
            mesh.bounds = new Bounds(new Vector3(0f, boundsHeight * 0.5f, 0f),
                new Vector3(boundsHeight, boundsHeight + 0.4f, boundsHeight));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetMaterial(walk);
            renderer.shadowCastingMode = ShadowCastingMode.On;
            var player = go.AddComponent<DefensePlayer>();
            player.Init(walk, chop != null ? chop : walk, mesh, verts, norms);
            // An existing hider is reused; Keep names the renderer that HideVanilla must leave
            // visible.
            var hider = troll.GetComponent<UnionRepHider>();
            if (hider == null) hider = troll.AddComponent<UnionRepHider>();
            hider.Keep = renderer;
            hider.HideVanilla();
            Jotunn.Logger.LogInfo("[Blue Collar Trolls] defense troll is using " + System.IO.Path.GetFileName(FindGlb()) + " (fitted to " + s_fitHeight.ToString("0.00") + "m).");
            return true;
        }

        /// <summary>
        /// Built once and shared by every defense troll. The plot shader is used unless it is
        /// missing or resolves to Unity's error shader, then Custom/Creature, then Standard; the
        /// walk clip's diffuse texture, if any, becomes the main texture.
        /// </summary>
        private static UnityEngine.Material GetMaterial(UnionRepModel.Clip clip)
        {
            if (s_material != null) return s_material;
            var shader = FarmPlotModel.FindPlotShader();
            if (shader == null || shader.name == "Hidden/InternalErrorShader")
                shader = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            s_material = new UnityEngine.Material(shader);
            s_material.name = "defense_troll_Mat";
            s_material.color = Color.white;
            if (s_material.HasProperty("_Color")) s_material.SetColor("_Color", Color.white);
            if (clip.Diffuse != null) s_material.mainTexture = clip.Diffuse;
            // The remaining settings force an opaque, double-sided surface: no normal map keyword,
            // culling off, the Standard shader's opaque mode, no alpha test or blending, and the
            // geometry render queue.
            s_material.DisableKeyword("_NORMALMAP");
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
        /// Swaps the second and third index of every triangle, reversing its winding, so (0,1,2)
        /// becomes (0,2,1). It works on a copy, leaving the clip's own triangle array untouched.
        /// </summary>
        private static int[] FrontFaces(int[] triangles)
        {
            var output = (int[])triangles.Clone();
            for (int i = 0; i < output.Length; i += 3)
            {
                int swap = output[i + 1];
                output[i + 1] = output[i + 2];
                output[i + 2] = swap;
            }
            return output;
        }

        /// <summary>
        /// Returns the cached clip when there is one; otherwise it reads the whole GLB, looks up
        /// the animation whose name contains which, and stores the loaded clip through the ref so
        /// the caller's static is filled. It returns null without reading when a failure is already
        /// recorded or no file exists.
        /// </summary>
        private static UnionRepModel.Clip GetClip(
            ref UnionRepModel.Clip slot, string which, float height)
        {
            if (slot != null) return slot;
            if (s_failed) return null;
            string path = FindGlb();
            if (string.IsNullOrEmpty(path)) return null;
            byte[] file = System.IO.File.ReadAllBytes(path);
            int animation = FindAnim(file, which);
            // With no matching name, walk falls back to animation index 1 and any other clip to
            // index 0.
            if (animation < 0) animation = which == "walk" ? 1 : 0;
            s_fitHeight = height;
            Jotunn.Logger.LogInfo("[Blue Collar Trolls] loading defense troll " + which + " from " + path);
            slot = UnionRepModel.Clip.Load(file, animation, height, true);
            return slot;
        }

        /// <summary>
        /// Scans the chunks after the 12-byte GLB header, each a 4-byte length and a 4-byte type
        /// followed by its data, until it meets the chunk type it parses as JSON. It returns the
        /// index of the first animation whose name contains namePart, ignoring case: with
        /// animations Idle and Walk_Loop, walk gives 1. It returns -1 when there is no animations
        /// array, no match or no such chunk.
        /// </summary>
        private static int FindAnim(byte[] file, string namePart)
        {
            int offset = 12;
            while (offset + 8 <= file.Length)
            {
                int length = BitConverter.ToInt32(file, offset);
                int type = BitConverter.ToInt32(file, offset + 4);
                offset += 8;
                if (type == 0x4E4F534A)
                {
                    var doc = JObject.Parse(System.Text.Encoding.UTF8.GetString(file, offset, length));
                    var animations = (JArray)doc["animations"];
                    if (animations == null) return -1;
                    for (int i = 0; i < animations.Count; i++)
                    {
                        var name = (string)((JObject)animations[i])["name"];
                        if (name != null && name.IndexOf(namePart,
                            System.StringComparison.OrdinalIgnoreCase) >= 0) return i;
                    }
                    return -1;
                }
                offset += length;
            }
            return -1;
        }

        /// <summary>
        /// Directories are tried in the order FarmPlotModel gives them, and each is checked for
        /// every name before moving on, so any name in an earlier directory wins over a name in a
        /// later one. Returns null when nothing is found.
        /// </summary>
        private static string FindGlb()
        {
            string[] names = {
                "defense_troll.glb", "DefenseTroll.glb", "troll_defense.glb",
                "guard_troll.glb"
            };
            foreach (var directory in FarmPlotModel.GetSearchDirectories())
            {
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) continue;
                for (int n = 0; n < names.Length; n++)
                {
                    string path = System.IO.Path.Combine(directory, names[n]);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the tallest renderer's world height and divides out the troll's vertical scale to
        /// get a local height: a 9 m renderer on a troll scaled 1.5 gives 6. Heights of 40 or more
        /// are ignored, a near-zero scale counts as 1, and a result of 0.5 or less falls back to 6.
        /// </summary>
        private static float MeasureLocalHeight(GameObject troll)
        {
            float sy = Mathf.Abs(troll.transform.lossyScale.y);
            if (sy < 0.001f) sy = 1f;
            float height = 0f;
            foreach (var renderer in troll.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                float local = renderer.bounds.size.y / sy;
                if (local > height && local < 40f) height = local;
            }
            return height > 0.5f ? height : 6f;
        }
    }

    /// <summary>Plays the defense mannequin's walk and chop clips and places
    /// its axe in the left hand.</summary>
    public class DefensePlayer : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; m_chop is the walk clip when no chop clip loaded, and the buffers are the
        /// same arrays the mesh was built from.
        /// </summary>
        private UnionRepModel.Clip m_walk, m_chop;
        private Mesh m_mesh;
        private Vector3[] m_verts, m_norms;
        /// <summary>
        /// Seconds into the current clip; reset when Chopping flips and held still while idle.
        /// </summary>
        private float m_time;
        private bool m_wasChopping;
        /// <summary>
        /// Last frame's position, used to estimate speed; m_haveLast keeps the first frame from
        /// counting as movement.
        /// </summary>
        private Vector3 m_lastPos;
        private bool m_haveLast;
        private Transform m_axe;
        private MeshFilter m_axeFilter;
        private MeshRenderer m_axeRenderer;
        /// <summary>
        /// Computed by HandToolFit in SetAxe and applied by PlaceAxe every frame.
        /// </summary>
        private float m_axeScale = 1f;

        /// <summary>
        /// Set from outside; true plays the chop clip.
        /// </summary>
        public bool Chopping;

        internal void Init(UnionRepModel.Clip walk, UnionRepModel.Clip chop, Mesh mesh,
            Vector3[] verts, Vector3[] norms)
        {
            m_walk = walk; m_chop = chop; m_mesh = mesh;
            m_verts = verts; m_norms = norms;
        }

        /// <summary>
        /// A null mesh hides the axe. The child object is created on the first call and reused
        /// afterwards, and the current materials stay when none are passed. Its placement is done
        /// in Update through PlaceAxe, not here.
        /// </summary>
        public void SetAxe(Mesh mesh, UnityEngine.Material[] materials, float scale)
        {
            if (mesh == null) { ClearAxe(); return; }
            if (m_axe == null)
            {
                var axeGo = new GameObject("TrollAxe");
                axeGo.layer = gameObject.layer;
                axeGo.transform.SetParent(transform, false);
                m_axeFilter = axeGo.AddComponent<MeshFilter>();
                m_axeRenderer = axeGo.AddComponent<MeshRenderer>();
                m_axeRenderer.shadowCastingMode = ShadowCastingMode.On;
                m_axe = axeGo.transform;
            }
            m_axeFilter.sharedMesh = mesh;
            if (materials != null && materials.Length > 0)
                m_axeRenderer.sharedMaterials = materials;
            m_axeScale = HandToolFit.LocalScale(mesh, transform,
                transform.parent, scale);
            m_axe.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides rather than destroys, so a later SetAxe reuses the same object.
        /// </summary>
        public void ClearAxe()
        {
            if (m_axe != null) m_axe.gameObject.SetActive(false);
        }

        // A mesh made at runtime is not freed with its object.
        private void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }

        private void Update()
        {
            if (m_walk == null || m_mesh == null) return;
            bool moving = false;
            var pos = transform.position;
            // Moving means faster than 0.35 units per second: 0.01 moved in a 0.02 s frame is 0.5,
            // so the walk plays. Clamping deltaTime keeps a zero-length frame from dividing by
            // zero.
            if (m_haveLast)
                moving = Vector3.Distance(pos, m_lastPos) / Mathf.Max(0.0001f, Time.deltaTime) > 0.35f;
            m_lastPos = pos; m_haveLast = true;
            var clip = Chopping ? m_chop : m_walk;
            // Switching between chop and walk restarts the new clip from its first frame.
            if (Chopping != m_wasChopping)
            {
                m_time = 0f;
                m_wasChopping = Chopping;
            }
            // Standing still without chopping shows the clip's first frame; m_time is not
            // advanced, so walking resumes where it stopped.
            if (!Chopping && !moving)
            {
                clip.Skin(0f, m_verts, m_norms, true);
            }
            else
            {
                m_time += Time.deltaTime;
                clip.Skin(m_time, m_verts, m_norms, true);
            }
            // Assigning the buffers back pushes the new pose into the mesh, and tangents are
            // recomputed from it.
            m_mesh.vertices = m_verts;
            m_mesh.normals = m_norms;
            m_mesh.RecalculateTangents();
            PlaceAxe(clip);
        }

        /// <summary>
        /// Puts the axe at the clip's fitted LeftHand node and points its up axis along the
        /// forearm, from LeftForeArm to the hand, or straight up when that node is missing. Its
        /// facing is perpendicular to the forearm, built from two cross products. Without a
        /// LeftHand node the axe keeps its last placement.
        /// </summary>
        private void PlaceAxe(UnionRepModel.Clip clip)
        {
            if (m_axe == null || !m_axe.gameObject.activeSelf || clip == null) return;
            Vector3 grip, elbow;
            Quaternion rot;
            if (!clip.TryFittedNode("LeftHand", out grip, out rot)) return;
            var forearm = Vector3.up;
            if (clip.TryFittedNode("LeftForeArm", out elbow, out rot)) forearm = grip - elbow;
            if (forearm.sqrMagnitude < 0.0001f) forearm = Vector3.up;
            forearm.Normalize();
            var side = Vector3.Cross(forearm, Vector3.forward);
            // A forearm lying along forward gives a zero cross product, so right is used instead.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(forearm, Vector3.right);
            side.Normalize();
            var normal = Vector3.Cross(side, forearm);
            m_axe.localPosition = grip;
            m_axe.localRotation = Quaternion.LookRotation(normal.sqrMagnitude > 0.0001f
                ? normal.normalized : Vector3.forward, forearm);
            m_axe.localScale = Vector3.one * m_axeScale;
        }
    }
}
