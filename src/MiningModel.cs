/*
 * Builds a replacement troll model from a glb file, attaches it to a troll object and animates it
 * every frame. TryAttach measures the troll's height, loads the walk and chop clips once into
 * static caches shared by every troll, and builds a dynamic mesh in its rest pose with a shared
 * material. It then adds MiningPlayer and has UnionRepHider hide the vanilla visuals, keeping only
 * the new renderer. MiningPlayer re-skins that mesh each Update from whichever clip is active and
 * places an optional axe at the left hand. After a load exception, clips not already cached are
 * never loaded again.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Mining custom troll model.
    /// </summary>
    public static class MiningModel
    {
        /// <summary>
        /// Loaded once per process and reused for every troll, so the first troll's measured height
        /// fixes the fit for all later ones.
        /// </summary>
        private static UnionRepModel.Clip s_walk, s_chop;
        private static bool s_failed;
        private static Material s_material;
        /// <summary>
        /// Holds the height passed to the most recent clip load; it sizes the render bounds and
        /// appears in the log message.
        /// </summary>
        private static float s_fitHeight;

        /// <summary>True when the Mining troll has been given its model (at spawn or on demand).</summary>
        public static bool TryAttach(GameObject troll)
        {
            if (troll == null) return false;
            // A troll that already has a MiningPlayer counts as attached, so repeated calls never
            // stack extra models.
            if (troll.GetComponentInChildren<MiningPlayer>(true) != null) return true;

            UnionRepModel.Clip walk, chop;
            try
            {
                float h = MeasureLocalHeight(troll);
                walk = GetClip(ref s_walk, "walk", h);
                chop = GetClip(ref s_chop, "chop", h);
                if (chop != null && walk != null) chop.CopyFitFrom(walk);
            }
            catch (Exception ex)
            {
                // The warning is logged only on the first failure; s_failed then makes GetClip
                // return null for any uncached clip.
                if (!s_failed) { s_failed = true; Jotunn.Logger.LogWarning($"[Blue Collar Trolls] mining troll model failed to load: {ex.Message}"); }
                return false;
            }
            // Without a walk clip there is nothing to render. A missing chop clip is tolerated and
            // replaced by walk at Init.
            if (walk == null) return false;

            var go = new GameObject("MiningModel");
            go.transform.SetParent(troll.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale    = Vector3.one;
            go.layer = troll.layer;

            var mesh = new Mesh { name = "mining_troll" };
            mesh.MarkDynamic();
            // 16-bit indices can address only 65536 vertices, so a 70000-vertex clip switches to
            // UInt32.
            mesh.indexFormat = walk.VertCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            var verts = new Vector3[walk.VertCount];
            var norms = new Vector3[walk.VertCount];
            // Skinning at time zero gives the rest pose. The same verts and norms arrays go to the
            // player and are overwritten in place every frame.
            walk.Skin(0f, verts, norms, true);
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = walk.Uvs;
            mesh.triangles = FrontFaces(walk.Triangles);
            // All-white vertex colours keep any shader that multiplies by vertex colour from
            // tinting the texture.
            var vc = new Color[walk.VertCount];
            for (int i = 0; i < vc.Length; i++) vc[i] = Color.white;
            mesh.colors = vc;
            mesh.RecalculateTangents();

            // Keep rest bounds. Skeletal animation changes vertices afterward; using
            // those transient extents causes the original troll to pop in/out by view.
            float fit = Mathf.Max(1f, s_fitHeight);
            // With a fit of 6 the box is centred at (0,3,0) with size (6,6.4,6). Max(1, ...) keeps
            // it at least 1 unit tall.
            mesh.bounds = new Bounds(new Vector3(0f, fit * 0.5f, 0f), new Vector3(fit, fit + 0.4f, fit));

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial(walk);
            mr.shadowCastingMode = ShadowCastingMode.On;

            var player = go.AddComponent<MiningPlayer>();
            player.Init(walk, chop ?? walk, mesh, verts, norms);

            // An existing hider is reused rather than adding a second one.
            var hider = troll.GetComponent<UnionRepHider>();
            if (hider == null) hider = troll.AddComponent<UnionRepHider>();
            hider.Keep = mr;
            hider.HideVanilla();

            Jotunn.Logger.LogInfo($"[Blue Collar Trolls] mining troll is using mining_troll.glb (fitted to {s_fitHeight:0.00}m).");
            return true;
        }
        /// <summary>
        /// The material is created once and shared by all trolls, so only the first clip passed
        /// here supplies its textures.
        /// </summary>
        private static Material GetMaterial(UnionRepModel.Clip clip)
        {
            if (s_material != null) return s_material;
            Shader sh = FarmPlotModel.FindPlotShader();
            // If the plot shader is missing or resolved to the error shader, it falls back to
            // Custom/Creature and then Standard.
            if (sh == null || sh.name == "Hidden/InternalErrorShader") sh = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            s_material = new Material(sh) { name = "mining_troll_Mat" };
            s_material.color = Color.white;
            if (s_material.HasProperty("_Color")) s_material.SetColor("_Color", Color.white);
            if (clip.Diffuse != null) s_material.mainTexture = clip.Diffuse;
            if (clip.Normal != null && s_material.HasProperty("_BumpMap"))
            {
                s_material.SetTexture("_BumpMap", clip.Normal);
                s_material.EnableKeyword("_NORMALMAP");
            }
            // Culling is turned off so faces render from both sides whatever their winding.
            if (s_material.HasProperty("_Cull")) s_material.SetInt("_Cull", (int)CullMode.Off);
            s_material.doubleSidedGI = true;
            // These settings force opaque rendering: mode 0, no cutoff, alpha keywords off and the
            // geometry queue.
            if (s_material.HasProperty("_Mode")) s_material.SetFloat("_Mode", 0f);
            if (s_material.HasProperty("_Cutoff")) s_material.SetFloat("_Cutoff", 0f);
            s_material.DisableKeyword("_ALPHATEST_ON");
            s_material.DisableKeyword("_ALPHABLEND_ON");
            s_material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            s_material.renderQueue = (int)RenderQueue.Geometry;
            return s_material;
        }

        /// <summary>
        /// Swaps the second and third index of each triangle to reverse its winding, so (0,1,2)
        /// becomes (0,2,1). It works on a copy, leaving the clip's array unchanged.
        /// </summary>
        private static int[] FrontFaces(int[] triangles)
        {
            var f = (int[])triangles.Clone();
            for (int i = 0; i < f.Length; i += 3) { var t = f[i + 1]; f[i + 1] = f[i + 2]; f[i + 2] = t; }
            return f;
        }

        /// <summary>
        /// Returns the cached clip when present. Otherwise it re-reads the whole file for each
        /// clip. If no animation name matches, it uses index 1 for walk and 0 for anything else.
        /// </summary>
        private static UnionRepModel.Clip GetClip(ref UnionRepModel.Clip slot, string which, float height)
        {
            if (slot != null) return slot;
            if (s_failed) return null;
            string path = FindGlb();
            if (string.IsNullOrEmpty(path)) return null;
            var file = File.ReadAllBytes(path);
            int idx = FindAnim(file, which);
            if (idx < 0) idx = which == "walk" ? 1 : 0;
            s_fitHeight = height;
            Jotunn.Logger.LogInfo($"[Blue Collar Trolls] loading mining troll {which} from {path}");
            slot = UnionRepModel.Clip.Load(file, idx, height, true);
            return slot;
        }

        /// <summary>
        /// Skips the 12-byte glb header and walks the chunks, each an 8-byte length and type
        /// followed by its data. The first chunk of that type is parsed as UTF-8 JSON. It returns
        /// the index of the first animation whose name contains namePart, ignoring case, or -1.
        /// </summary>
        private static int FindAnim(byte[] file, string namePart)
        {
            int p = 12;
            while (p + 8 <= file.Length)
            {
                int len = BitConverter.ToInt32(file, p), type = BitConverter.ToInt32(file, p + 4);
                p += 8;
                if (type == 0x4E4F534A)
                {
                    var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(file, p, len));
                    var anims = (JArray)json["animations"];
                    if (anims == null) return -1;
                    for (int i = 0; i < anims.Count; i++)
                    {
                        var nameToken = ((JObject)anims[i])["name"];
                        string name = nameToken != null ? nameToken.Value<string>() : "";
                        if (name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0)
                            return i;
                    }
                    return -1;
                }
                p += len;
            }
            return -1;
        }

        /// <summary>
        /// Searches the directories in order and tries each file name in order within a directory,
        /// returning the first file that exists.
        /// </summary>
        private static string FindGlb()
        {
            string[] names = { "mining_troll.glb", "MiningTroll.glb" };
            foreach (var dir in FarmPlotModel.GetSearchDirectories())
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    for (int i = 0; i < names.Length; i++)
                    {
                        string c = Path.Combine(dir, names[i]);
                        if (File.Exists(c)) return c;
                    }
            return null;
        }

        /// <summary>
        /// Takes the tallest renderer's world bounds height divided by the troll's vertical scale.
        /// A 9-unit bounds at scale 2 gives 4.5. Sizes of 40 or more are ignored, and results of
        /// 0.5 or less (or NaN) become 6.
        /// </summary>
        private static float MeasureLocalHeight(GameObject troll)
        {
            float scaleY = Mathf.Abs(troll.transform.lossyScale.y);
            if (scaleY < 0.001f) scaleY = 1f;
            float best = 0f;
            foreach (var r in troll.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                float local = r.bounds.size.y / scaleY;
                if (local > best && local < 40f) best = local;
            }
            if (!(best > 0.5f)) best = 6f;
            return best;
        }
    }

    /// <summary>Mining troll model anim state; follows its transform each frame.</summary>
    public class MiningPlayer : MonoBehaviour
    {
        private UnionRepModel.Clip m_walk, m_chop;
        private Mesh m_mesh;
        private Vector3[] m_verts, m_norms;
        private float m_time;
        private bool m_wasChopping;
        /// <summary>
        /// Set from outside. Switching it restarts the animation time so each clip begins at its
        /// first frame.
        /// </summary>
        public bool Chopping;
        private Vector3 m_lastPos;
        private bool m_haveLast;
        private Transform m_axe;
        private MeshFilter m_axeFilter;
        private MeshRenderer m_axeRenderer;
        private float m_axeScale = 1f;

        internal void Init(UnionRepModel.Clip walk, UnionRepModel.Clip chop, Mesh mesh, Vector3[] verts, Vector3[] norms)
        {
            m_walk = walk; m_chop = chop;
            m_mesh = mesh; m_verts = verts; m_norms = norms;
        }

        public void SetAxe(Mesh mesh, Material[] materials, float scale)
        {
            // A null mesh hides the axe instead of removing it.
            if (mesh == null) { ClearAxe(); return; }

            // The axe object is created on first use and reused afterwards.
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
            if (materials != null && materials.Length != 0) m_axeRenderer.sharedMaterials = materials;
            m_axeScale = HandToolFit.LocalScale(mesh, transform, transform.parent, scale);
            m_axe.gameObject.SetActive(true);
        }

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
            Vector3 p = transform.position;
            // Counts as moving above 0.35 units per second; 0.01 units in a 0.02 s frame is 0.5.
            // The first frame has no previous position, so it is always treated as idle.
            if (m_haveLast) moving = Vector3.Distance(p, m_lastPos) / Mathf.Max(0.0001f, Time.deltaTime) > 0.35f;
            m_lastPos = p; m_haveLast = true;

            var clip = Chopping ? m_chop : m_walk;
            if (Chopping != m_wasChopping) { m_time = 0f; m_wasChopping = Chopping; }
            // When idle and not chopping, the rest pose is shown and the clock is not advanced, so
            // walking resumes from where it stopped.
            if (!Chopping && !moving)
                clip.Skin(0f, m_verts, m_norms, true);
            else
            {
                m_time += Time.deltaTime;
                clip.Skin(m_time, m_verts, m_norms, true);
            }
            // The arrays are written back to the mesh because skinning only changed the managed
            // copies.
            m_mesh.vertices = m_verts; m_mesh.normals = m_norms;
            m_mesh.RecalculateTangents();
            PlaceAxe(clip);
        }

        /// <summary>
        /// Places the axe at the fitted LeftHand node, with its up axis along the direction from
        /// forearm to hand. It builds a perpendicular frame from that axis, falling back to world
        /// right when the up axis lies along forward.
        /// </summary>
        private void PlaceAxe(UnionRepModel.Clip clip)
        {
            if (m_axe == null || !m_axe.gameObject.activeSelf || clip == null) return;

            Quaternion rot;
            if (!clip.TryFittedNode("LeftHand", out Vector3 hand, out rot)) return;

            Vector3 up = Vector3.up;
            if (clip.TryFittedNode("LeftForeArm", out Vector3 foreArm, out rot)) up = hand - foreArm;
            if (up.sqrMagnitude < 0.0001f) up = Vector3.up;
            up.Normalize();

            Vector3 side = Vector3.Cross(up, Vector3.forward);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(up, Vector3.right);
            side.Normalize();
            Vector3 fwd = Vector3.Cross(side, up);

            m_axe.localPosition = hand;
            m_axe.localRotation = Quaternion.LookRotation(fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward, up);
            m_axe.localScale = Vector3.one * m_axeScale;
        }
    }
}
