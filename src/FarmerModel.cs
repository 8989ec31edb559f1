/*
 * Replaces a farming troll's look with a skinned model read from a glb file found in the plot
 * model search directories. TryAttach measures the troll's height, loads and caches a walk clip
 * and a plant clip fitted to that height, builds one dynamic mesh posed at the walk clip's first
 * frame, and hands the mesh to a FarmerPlayer that re-skins it every frame. The clips, the fitted
 * height and the material are static and shared by every troll, and a load failure is remembered
 * so that later calls give up at once.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlueCollarTrolls
{
    public static class FarmerModel
    {
        private static UnionRepModel.Clip s_walk;
        private static UnionRepModel.Clip s_plant;
        private static bool s_failed;
        private static Material s_material;
        private static float s_fitHeight;

        public static bool TryAttach(GameObject troll)
        {
            if (troll == null) return false;
            // Returns true without changes when a FarmerPlayer already exists under the troll, so
            // repeated calls attach only once.
            if (troll.GetComponentInChildren<FarmerPlayer>(true)) return true;

            UnionRepModel.Clip walk, plant;
            try
            {
                // Clips are cached after their first load, so the height measured here only
                // affects the troll that triggers that load.
                float height = MeasureLocalHeight(troll);
                walk = GetClip(ref s_walk, "walk", height);
                plant = GetClip(ref s_plant, "plant", height);
                if (plant != null && walk != null) plant.CopyFitFrom(walk);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; s_failed also makes GetClip return null from
                // then on, so later trolls keep their stock look.
                if (!s_failed)
                {
                    s_failed = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] farmer model failed to load: " + ex.Message);
                }
                return false;
            }
            // A missing glb gives a null walk clip and no attachment; a missing plant clip is
            // replaced by walk further down.
            if (walk == null) return false;

            var go = new GameObject("FarmerModel");
            go.transform.SetParent(troll.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.layer = troll.layer;

            var mesh = new Mesh();
            mesh.name = "troll_farmer";
            mesh.MarkDynamic();
            // 32-bit indices are needed once the vertex count exceeds 65535, the largest 16-bit
            // index.
            mesh.indexFormat = walk.VertCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            var verts = new Vector3[walk.VertCount];
            var norms = new Vector3[walk.VertCount];
            // Poses the mesh at time 0 into the arrays that FarmerPlayer keeps and rewrites every
            // frame.
            walk.Skin(0f, verts, norms, true);
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = walk.Uvs;
            mesh.triangles = FrontFaces(walk.Triangles);
            var colours = new Color[walk.VertCount];
            for (int i = 0; i < colours.Length; i++) colours[i] = Color.white;
            mesh.colors = colours;
            mesh.RecalculateTangents();

            // Heights under 1 m use 1; for example, a 6 m fit gives a box centred 3 m up that
            // measures 6 x 6.4 x 6 m.
            float tall = Mathf.Max(1f, s_fitHeight);
            mesh.bounds = new Bounds(new Vector3(0f, tall * 0.5f, 0f),
                new Vector3(tall, tall + 0.4f, tall));

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetMaterial(walk);
            renderer.shadowCastingMode = ShadowCastingMode.On;

            var player = go.AddComponent<FarmerPlayer>();
            player.Init(walk, plant != null ? plant : walk, mesh, verts, norms);

            // Reuses any UnionRepHider already on the troll and gives it this renderer as Keep
            // before HideVanilla runs.
            var hider = troll.GetComponent<UnionRepHider>();
            if (hider == null) hider = troll.AddComponent<UnionRepHider>();
            hider.Keep = renderer;
            hider.HideVanilla();

            Jotunn.Logger.LogInfo("[Blue Collar Trolls] farming troll is using troll_farmer.glb (fitted to "
                + s_fitHeight.ToString("0.00") + "m).");
            return true;
        }

        private static Material GetMaterial(UnionRepModel.Clip clip)
        {
            // Built once and shared by every farmer, so its textures come from the first clip
            // passed in.
            if (s_material != null) return s_material;
            var shader = FarmPlotModel.FindPlotShader();
            // Falls back to Custom/Creature, then Standard, when the plot shader is missing or is
            // the internal error shader.
            if (shader == null || shader.name == "Hidden/InternalErrorShader")
                shader = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            s_material = new Material(shader);
            s_material.name = "troll_farmer_Mat";
            s_material.color = Color.white;
            if (s_material.HasProperty("_Color")) s_material.SetColor("_Color", Color.white);
            if (clip.Diffuse != null) s_material.mainTexture = clip.Diffuse;
            if (clip.Normal != null && s_material.HasProperty("_BumpMap"))
            {
                s_material.SetTexture("_BumpMap", clip.Normal);
                s_material.EnableKeyword("_NORMALMAP");
            }
            // Culling off, opaque mode, a zero cutoff and cleared alpha keywords make the model
            // draw double-sided and fully opaque in the geometry queue.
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

        // Flip the winding once at load so every triangle reads as front from outside.
        private static int[] FrontFaces(int[] triangles)
        {
            // Works on a copy so the clip's own array is untouched; swapping the last two indices
            // of each triangle reverses its winding, so (0,1,2) becomes (0,2,1).
            var flipped = (int[])triangles.Clone();
            for (int i = 0; i < flipped.Length; i += 3)
            {
                int t = flipped[i + 1];
                flipped[i + 1] = flipped[i + 2];
                flipped[i + 2] = t;
            }
            return flipped;
        }

        private static UnionRepModel.Clip GetClip(ref UnionRepModel.Clip slot, string which, float height)
        {
            // Returns the cached clip at once, and null once any load has failed.
            if (slot != null) return slot;
            if (s_failed) return null;
            string path = FindGlb();
            if (path == null) return null;
            // The whole file is read for each clip, so the first attach reads it twice.
            byte[] file = File.ReadAllBytes(path);
            int anim = which == "walk" ? FindAnim(file, "walk") : FindAnim(file, "plant");
            // With no name match, walk falls back to animation 0 and plant to animation 1.
            if (anim < 0) anim = which == "walk" ? 0 : 1;
            // Overwritten on every load, so it holds the height used for the most recent clip.
            s_fitHeight = height;
            Jotunn.Logger.LogInfo("[Blue Collar Trolls] loading farmer " + which + " from " + path);
            slot = UnionRepModel.Clip.Load(file, anim, height, true);
            return slot;
        }

        // Finds an animation in the glb's JSON chunk by name keyword,
        // falling back to 'bend' (crouch) for the planting clip.
        private static int FindAnim(byte[] file, string part)
        {
            // Skips the 12-byte glb header, then walks chunks made of a 4-byte length and a 4-byte
            // type followed by the data, stopping at the JSON chunk.
            int pos = 12;
            while (pos + 8 <= file.Length)
            {
                int len = BitConverter.ToInt32(file, pos);
                int type = BitConverter.ToInt32(file, pos + 4);
                pos += 8;
                if (type == 0x4E4F534A)
                {
                    var json = JObject.Parse(Encoding.UTF8.GetString(file, pos, len));
                    var anims = (JArray)json["animations"];
                    if (anims == null) return -1;
                    int bendFallback = -1;
                    for (int a = 0; a < anims.Count; a++)
                    {
                        string name = anims[a]["name"] != null ? (string)anims[a]["name"] : "";
                        // The first name containing the keyword wins; for plant, each later "bend"
                        // match replaces the fallback, so names walk, bend_a, bend_b give 2.
                        if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return a;
                        if (part == "plant" && name.IndexOf("bend", StringComparison.OrdinalIgnoreCase) >= 0)
                            bendFallback = a;
                    }
                    return bendFallback;
                }
                pos += len;
            }
            return -1;
        }

        private static string FindGlb()
        {
            string[] names = { "troll_farmer.glb", "TrollFarmer.glb" };
            // Tries directories in the order given and both file names in each; the first file
            // that exists wins.
            foreach (string dir in FarmPlotModel.GetSearchDirectories())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                for (int i = 0; i < names.Length; i++)
                {
                    string candidate = Path.Combine(dir, names[i]);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        // Height of the tallest renderer in local units, 6m when nothing usable is found.
        private static float MeasureLocalHeight(GameObject troll)
        {
            // Renderer bounds are in world space, so dividing by the troll's Y scale gives local
            // units: a 12 m bound at scale 2 gives 6. Values of 40 or more are ignored, and a
            // result of 0.5 or less falls back to 6.
            float scale = Mathf.Abs(troll.transform.lossyScale.y);
            if (scale < 0.001f) scale = 1f;
            float tall = 0f;
            foreach (var r in troll.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                float v = r.bounds.size.y / scale;
                if (v > tall && v < 40f) tall = v;
            }
            return tall > 0.5f ? tall : 6f;
        }
    }

    // Plays the walk clip while the troll moves and the plant clip while Planting is set.
    public class FarmerPlayer : MonoBehaviour
    {
        /// <summary>
        /// Set from outside to switch to the plant clip; a change in either direction restarts clip
        /// time at 0.
        /// </summary>
        public bool Planting;

        private UnionRepModel.Clip m_walk, m_plant;
        private Mesh m_mesh;
        private Vector3[] m_verts, m_norms;
        /// <summary>
        /// Clip time advances only while moving or planting; idle frames show the pose at time 0.
        /// </summary>
        private float m_time;
        private bool m_wasPlanting;
        private Vector3 m_lastPos;
        private bool m_haveLast;

        internal void Init(UnionRepModel.Clip walk, UnionRepModel.Clip plant, Mesh mesh, Vector3[] verts, Vector3[] norms)
        {
            // Must run before Update does anything; until then m_walk and m_mesh are null and
            // Update returns early.
            m_walk = walk; m_plant = plant; m_mesh = mesh; m_verts = verts; m_norms = norms;
        }

        // A mesh made at runtime is not freed with its object.
        private void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }

        private void Update()
        {
            if (m_walk == null || m_mesh == null) return;
            // Speed is measured over the last frame, and the first frame never counts as moving;
            // for example, 0.01 m in 0.02 s is 0.5 m/s, above the 0.35 threshold.
            bool moving = false;
            Vector3 p = transform.position;
            if (m_haveLast)
                moving = Vector3.Distance(p, m_lastPos) / Mathf.Max(0.0001f, Time.deltaTime) > 0.35f;
            m_lastPos = p;
            m_haveLast = true;

            UnionRepModel.Clip clip = Planting ? m_plant : m_walk;
            if (Planting != m_wasPlanting) { m_time = 0f; m_wasPlanting = Planting; }
            if (!Planting && !moving) clip.Skin(0f, m_verts, m_norms, true);
            else
            {
                m_time += Time.deltaTime;
                clip.Skin(m_time, m_verts, m_norms, true);
            }
            // Pushes the re-skinned shared arrays back into the mesh each frame and rebuilds its
            // tangents.
            m_mesh.vertices = m_verts;
            m_mesh.normals = m_norms;
            m_mesh.RecalculateTangents();
        }
    }
}
