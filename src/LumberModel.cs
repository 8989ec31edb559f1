/*
 * Swaps a troll's normal body for a skinned mesh read from a GLB file, animated each frame with a
 * walk or chop clip and able to hold an axe mesh at a hand bone. TryAttach measures the troll's
 * renderers, loads the two clips once into static slots, builds a dynamic mesh, and adds a
 * LumberPlayer to re-skin it. It then gives the new renderer to UnionRepHider as the one to keep.
 * KinematicVelocityAnchor records rigidbody and character instance ids in KinematicVelocityGuard,
 * and two Harmony prefixes use those sets to skip velocity writes and motion updates. LookMemory
 * keeps one text line per id under the config path, loaded lazily and rewritten whole on each
 * save.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace BlueCollarTrolls
{
    internal static class HandToolFit
    {
        private const float FittedLength = 1.035f;

        /// <summary>
        /// Picks a local scale so the mesh's longest bounds axis ends up FittedLength times the
        /// troll's lossy scale times the user scale, with the parent's lossy scale divided back
        /// out. Example: longest axis 2, troll scale 1, parent scale 0.5, user scale 1 gives 1.035
        /// * 1 * 1 / (0.5 * 2) = 1.035.
        /// </summary>
        public static float LocalScale(Mesh mesh, Transform parent, Transform troll, float configScale)
        {
            // A zero or negative config scale counts as 1.
            float userScale = configScale > 0f ? configScale : 1f;
            if (mesh == null) { return userScale; }
            Vector3 size = mesh.bounds.size;
            float ownLength = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Meshes shorter than 0.05 on every axis are not fitted; only the user scale is
            // applied.
            if (ownLength < 0.05f) { return userScale; }

            float trollScale = troll != null ? Mathf.Abs(troll.lossyScale.x) : 1f;
            // Near-zero scales fall back so the final division never divides by zero; a missing or
            // flat parent borrows the troll's scale.
            if (trollScale < 0.001f) { trollScale = 1f; }
            float parentScale = parent != null ? Mathf.Abs(parent.lossyScale.x) : trollScale;
            if (parentScale < 0.001f) { parentScale = trollScale; }

            return FittedLength * trollScale * userScale / (parentScale * ownLength);
        }
    }

    /// <summary>
    /// Holds instance ids in two sets, so holding an id twice is harmless, but a single Drop
    /// removes it however many times it was held. Id 0 is ignored because the anchor uses 0 to mean
    /// no id.
    /// </summary>
    internal static class KinematicVelocityGuard
    {
        private static readonly HashSet<int> Bodies = new HashSet<int>();
        private static readonly HashSet<int> Characters = new HashSet<int>();

        internal static void HoldBody(int id) { if (id != 0) { Bodies.Add(id); } }
        internal static void DropBody(int id) { if (id != 0) { Bodies.Remove(id); } }
        internal static void HoldCharacter(int id) { if (id != 0) { Characters.Add(id); } }
        internal static void DropCharacter(int id) { if (id != 0) { Characters.Remove(id); } }

        internal static bool HoldsBody(Rigidbody body)
        { return body != null && Bodies.Contains(body.GetInstanceID()); }
        internal static bool HoldsCharacter(Character character)
        { return character != null && Characters.Contains(character.GetInstanceID()); }
    }

    /// <summary>
    /// Ties a registration in KinematicVelocityGuard to a component on the body's object, so
    /// destroying the object or the component also unregisters it through OnDestroy.
    /// </summary>
    public sealed class KinematicVelocityAnchor : MonoBehaviour
    {
        private int m_bodyId;
        private int m_characterId;

        public static void Attach(Rigidbody body)
        {
            if (body == null) { return; }
            KinematicVelocityAnchor anchor = body.GetComponent<KinematicVelocityAnchor>();
            // An existing anchor is reused, so repeated Attach calls re-arm one component instead
            // of stacking them.
            if (anchor == null) { anchor = body.gameObject.AddComponent<KinematicVelocityAnchor>(); }
            anchor.Arm(body);
        }
        public static void Detach(Rigidbody body)
        {
            if (body == null) { return; }
            KinematicVelocityAnchor anchor = body.GetComponent<KinematicVelocityAnchor>();
            if (anchor == null) { return; }
            anchor.Release();
            UnityEngine.Object.Destroy(anchor);
        }
        private void Arm(Rigidbody body)
        {
            // Drops any ids held from an earlier Arm before recording new ones, so no stale id
            // stays in the guard.
            Release();
            m_bodyId = body.GetInstanceID();
            KinematicVelocityGuard.HoldBody(m_bodyId);
            // A Character is registered only when it sits on the same GameObject as the rigidbody.
            Character character = body.GetComponent<Character>();
            if (character != null)
            {
                m_characterId = character.GetInstanceID();
                KinematicVelocityGuard.HoldCharacter(m_characterId);
            }
        }
        private void Release()
        {
            KinematicVelocityGuard.DropBody(m_bodyId);
            KinematicVelocityGuard.DropCharacter(m_characterId);
            m_bodyId = 0;
            m_characterId = 0;
        }
        private void OnDestroy() { Release(); }
    }

    [HarmonyPatch(typeof(Rigidbody), "set_linearVelocity")]
    internal static class KinematicLinearVelocityPatch
    {
        /// <summary>
        /// Returning false skips the original setter, so linearVelocity assignments to a held body
        /// are discarded.
        /// </summary>
        private static bool Prefix(Rigidbody __instance)
        { return !KinematicVelocityGuard.HoldsBody(__instance); }
    }
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class KinematicMotionPatch
    {
        /// <summary>
        /// Returning false skips Character.UpdateMotion entirely for a held character.
        /// </summary>
        private static bool Prefix(Character __instance)
        { return !KinematicVelocityGuard.HoldsCharacter(__instance); }
    }

    /// <summary>
    /// Lines are keyed by the second space-separated field, so an id must not contain spaces. A
    /// collector line and a repair line share one key space, and saving either kind replaces
    /// whatever line that id had.
    /// </summary>
    internal static class LookMemory
    {
        // Survives a game restart. One line per troll:
        // "c <id> <face> <scale> <sit>" for the collectors and
        // "r <id> <x> <y> <z> <rot>" for the repair stations.
        private static Dictionary<string, string> s_lines;

        public static void SaveCollector(string id, float face, float scale, float sit)
        {
            if (string.IsNullOrEmpty(id)) { return; }
            // "0.###" with the invariant culture keeps at most three decimals, so 1.23456 is
            // stored as "1.235" and reads back as that.
            Put(id, "c " + id + " " + face.ToString("0.###", CultureInfo.InvariantCulture)
                + " " + scale.ToString("0.###", CultureInfo.InvariantCulture)
                + " " + sit.ToString("0.###", CultureInfo.InvariantCulture));
        }

        public static bool TryCollector(string id, out float face, out float scale, out float sit)
        {
            // Callers should use the outputs only on a true result; when a later parse fails,
            // earlier outputs may already hold parsed values.
            face = 0f; scale = 1f; sit = 0f;
            string[] p = Line(id, "c");
            // Requires the "c" kind and five fields: kind, id, face, scale, sit.
            return p != null && p.Length >= 5
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out face)
                && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
                && float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out sit);
        }

        public static void SaveRep(string id, float x, float y, float z, float rot)
        {
            if (string.IsNullOrEmpty(id)) { return; }
            Put(id, "r " + id + " " + x.ToString("0.###", CultureInfo.InvariantCulture)
                + " " + y.ToString("0.###", CultureInfo.InvariantCulture)
                + " " + z.ToString("0.###", CultureInfo.InvariantCulture)
                + " " + rot.ToString("0.###", CultureInfo.InvariantCulture));
        }

        public static bool TryRep(string id, out float x, out float y, out float z, out float rot)
        {
            x = 0f; y = 0f; z = 0f; rot = 0f;
            string[] p = Line(id, "r");
            // Requires the "r" kind and six fields: kind, id, x, y, z, rot.
            return p != null && p.Length >= 6
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                && float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out rot);
        }

        private static string[] Line(string id, string kind)
        {
            if (string.IsNullOrEmpty(id)) { return null; }
            Load();
            string line;
            if (!s_lines.TryGetValue(id, out line)) { return null; }
            string[] p = line.Split(' ');
            // A kind mismatch returns null, so TryRep on a collector id reports false.
            if (p.Length < 2 || p[0] != kind) { return null; }
            return p;
        }

        private static void Put(string id, string line)
        {
            Load();
            s_lines[id] = line;
            // Every save rewrites the whole file from the dictionary. A write error is only
            // logged, and the value stays in memory for the session.
            try { File.WriteAllLines(FilePath(), s_lines.Values); }
            catch (Exception e) { Logger.LogWarning("[Blue Collar Trolls] could not store the collector turn: " + e.Message); }
        }

        private static void Load()
        {
            // Loads once per process. If the read fails, the dictionary stays empty and later
            // saves write only the lines added afterwards.
            if (s_lines != null) { return; }
            s_lines = new Dictionary<string, string>();
            string path = FilePath();
            if (!File.Exists(path)) { return; }
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) { Logger.LogWarning("[Blue Collar Trolls] could not read the stored collector turn: " + e.Message); return; }
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped; a later line with the same
                // id overwrites an earlier one.
                if (line.Length == 0 || line[0] == '#') { continue; }
                string[] p = line.Split(' ');
                if (p.Length >= 2) { s_lines[p[1]] = line; }
            }
        }

        private const string FileName = "bluecollar_collectors.txt";

        private static string FilePath()
        { return Path.Combine(Paths.ConfigPath, FileName); }
    }

    public static class LumberModel
    {
        // TreeTroll.glb from the search directories, replacing the troll's own body. Every
        // failure path leaves the usual body in charge.

        private static UnionRepModel.Clip s_walk;
        /// <summary>
        /// Walk and chop clips are shared by every troll once loaded, so all later trolls reuse the
        /// fit made for the first troll measured.
        /// </summary>
        private static UnionRepModel.Clip s_chop;
        /// <summary>
        /// Set on the first load exception; after that, GetClip returns null at once and the
        /// warning is logged only once.
        /// </summary>
        private static bool s_failed;
        private static Material s_material;
        /// <summary>
        /// Height from the last clip load, used for the mesh bounds and the log line.
        /// </summary>
        private static float s_fitHeight;

        public static bool TryAttach(GameObject troll)
        {
            if (troll == null) { return false; }
            // A troll that already has a LumberPlayer counts as attached, so repeated calls add
            // nothing.
            if (troll.GetComponentInChildren<LumberPlayer>(true) != null) { return true; }

            float height;
            try
            {
                height = MeasureLocalHeight(troll);
                UnionRepModel.Clip walk = GetClip(ref s_walk, "walk", height);
                UnionRepModel.Clip chop = GetClip(ref s_chop, "chop", height);
                // Both clips take the walk clip's fit.
                if (chop != null && walk != null) { chop.CopyFitFrom(walk); }
            }
            catch (Exception e)
            {
                if (!s_failed) { s_failed = true; Logger.LogWarning("[Blue Collar Trolls] tree troll model failed to load: " + e.Message); }
                return false;
            }

            UnionRepModel.Clip clip = s_walk;
            // No walk clip means no model; a missing chop clip falls back to the walk clip when
            // the player is set up.
            if (clip == null) { return false; }

            GameObject root = new GameObject("LumberModel");
            root.transform.SetParent(troll.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            root.layer = troll.layer;

            Mesh mesh = new Mesh();
            mesh.name = "TreeTroll";
            mesh.MarkDynamic();
            // 16-bit indices address at most 65535 vertices, so larger clips switch to 32-bit.
            mesh.indexFormat = clip.VertCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            Vector3[] verts = new Vector3[clip.VertCount];
            Vector3[] norms = new Vector3[clip.VertCount];
            // Frame 0 gives the starting pose. The same vertex and normal arrays go to the player,
            // which refills them every frame.
            clip.Skin(0f, verts, norms, true);
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = clip.Uvs;
            mesh.triangles = FrontFaces(clip.Triangles);
            Color[] cols = new Color[clip.VertCount];
            // Every vertex gets a white vertex color.
            for (int i = 0; i < cols.Length; i++) { cols[i] = Color.white; }
            mesh.colors = cols;
            mesh.RecalculateTangents();

            float boundsSize = Mathf.Max(1f, s_fitHeight);
            // Fixed box: at least 1 unit wide, centered at half height, with 0.4 extra height. For
            // a fit height of 6, the center is (0, 3, 0) and the size is (6, 6.4, 6).
            mesh.bounds = new Bounds(new Vector3(0f, boundsSize * 0.5f, 0f), new Vector3(boundsSize, boundsSize + 0.4f, boundsSize));

            MeshFilter filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetMaterial(clip);
            renderer.shadowCastingMode = ShadowCastingMode.On;

            LumberPlayer player = root.AddComponent<LumberPlayer>();
            player.Init(clip, s_chop != null ? s_chop : clip, mesh, verts, norms);

            UnionRepHider hider = troll.GetComponent<UnionRepHider>();
            // A hider already on the troll is reused; Keep names the new renderer as the one
            // HideVanilla leaves visible.
            if (hider == null) { hider = troll.AddComponent<UnionRepHider>(); }
            hider.Keep = renderer;
            hider.HideVanilla();

            Logger.LogInfo("[Blue Collar Trolls] lumber troll is using TreeTroll.glb (fitted to " + s_fitHeight.ToString("0.00") + "m).");
            return true;
        }

        /// <summary>
        /// One material is built on first use and shared by every troll, taking its textures from
        /// the clip passed that first time.
        /// </summary>
        private static Material GetMaterial(UnionRepModel.Clip clip)
        {
            if (s_material != null) { return s_material; }
            Shader shader = FarmPlotModel.FindPlotShader();
            if (shader == null || shader.name == "Hidden/InternalErrorShader")
            { shader = Shader.Find("Custom/Creature") ?? Shader.Find("Standard"); }
            s_material = new Material(shader);
            s_material.name = "TreeTroll_Mat";
            s_material.color = Color.white;
            if (s_material.HasProperty("_Color")) { s_material.SetColor("_Color", Color.white); }
            if (clip.Diffuse != null) { s_material.mainTexture = clip.Diffuse; }
            if (clip.Normal != null && s_material.HasProperty("_BumpMap"))
            {
                s_material.SetTexture("_BumpMap", clip.Normal);
                s_material.EnableKeyword("_NORMALMAP");
            }
            // Culling is switched off; the lines below set opaque mode with cutoff 0, clear the
            // alpha keywords and use the geometry queue.
            if (s_material.HasProperty("_Cull")) { s_material.SetInt("_Cull", (int)CullMode.Off); }
            s_material.doubleSidedGI = true;
            if (s_material.HasProperty("_Mode")) { s_material.SetFloat("_Mode", 0f); }
            if (s_material.HasProperty("_Cutoff")) { s_material.SetFloat("_Cutoff", 0f); }
            s_material.DisableKeyword("_ALPHATEST_ON");
            s_material.DisableKeyword("_ALPHABLEND_ON");
            s_material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            s_material.renderQueue = (int)RenderQueue.Geometry;
            return s_material;
        }

        /// <summary>
        /// Works on a copy so the clip's own array is untouched. Swapping the second and third
        /// index of each triangle reverses its winding: (0, 1, 2) becomes (0, 2, 1). The length
        /// must be a multiple of three.
        /// </summary>
        private static int[] FrontFaces(int[] triangles)
        {
            int[] copy = (int[])triangles.Clone();
            for (int i = 0; i < copy.Length; i += 3)
            {
                int tmp = copy[i + 1]; copy[i + 1] = copy[i + 2]; copy[i + 2] = tmp;
            }
            return copy;
        }

        private static UnionRepModel.Clip GetClip(ref UnionRepModel.Clip slot, string which, float height)
        {
            // A cached clip is returned even if a later troll has another height.
            if (slot != null) { return slot; }
            if (s_failed) { return null; }

            string path = FindGlb();
            if (string.IsNullOrEmpty(path)) { return null; }

            // The whole GLB is read again for each clip that is loaded.
            byte[] file = File.ReadAllBytes(path);
            int index = FindAnim(file, which);
            // When no animation name contains the word, walk takes index 1 and chop index 0.
            if (index < 0) { index = which == "walk" ? 1 : 0; }

            // Each load overwrites the fit height, so it holds the height from the latest load.
            s_fitHeight = height;
            Logger.LogInfo("[Blue Collar Trolls] loading tree troll " + which + " from " + path);
            slot = UnionRepModel.Clip.Load(file, index, height, true);
            return slot;
        }

        /// <summary>
        /// Steps over GLB chunks after the 12-byte file header; each chunk starts with a 4-byte
        /// length and a 4-byte type. It returns the first animation in the JSON chunk whose name
        /// contains namePart, ignoring case, or -1.
        /// </summary>
        private static int FindAnim(byte[] file, string namePart)
        {
            int off = 12;
            while (off + 8 <= file.Length)
            {
                int len = BitConverter.ToInt32(file, off);
                int type = BitConverter.ToInt32(file, off + 4);
                off += 8;
                if (type == 0x4E4F534A) // JSON
                {
                    JObject json = JObject.Parse(Encoding.UTF8.GetString(file, off, len));
                    JArray anims = (JArray)json["animations"];
                    if (anims == null) { return -1; }
                    for (int i = 0; i < anims.Count; i++)
                    {
                        string name = ((JObject)anims[i])["name"] != null ? (string)((JObject)anims[i])["name"] : "";
                        if (name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) >= 0) { return i; }
                    }
                    return -1;
                }
                // Non-JSON chunks are skipped by their length.
                off += len;
            }
            return -1;
        }

        private static string FindGlb()
        {
            // Both spellings are tried in each directory, and the first directory in search order
            // that has either one wins.
            string[] names = { "TreeTroll.glb", "Treetroll.glb" };
            string[] dirs = FarmPlotModel.GetSearchDirectories();
            for (int d = 0; d < dirs.Length; d++)
            {
                string dir = dirs[d];
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { continue; }
                for (int n = 0; n < names.Length; n++)
                {
                    string candidate = Path.Combine(dir, names[n]);
                    if (File.Exists(candidate)) { return candidate; }
                }
            }
            return null;
        }

        // The tallest renderer, measured in the troll's local scale.
        private static float MeasureLocalHeight(GameObject troll)
        {
            // World-space bounds heights are divided by the troll's lossy Y scale. Example: scale
            // 1.5 and a bounds height of 9 give 6.
            float scaleY = Mathf.Abs(troll.transform.lossyScale.y);
            if (scaleY < 0.001f) { scaleY = 1f; }
            float height = 0f;
            Renderer[] renderers = troll.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) { continue; }
                float local = r.bounds.size.y / scaleY;
                // Renderers measuring 40 or more are ignored.
                if (local > height && local < 40f) { height = local; }
            }
            // Results of 0.5 or less fall back to 6.
            return height > 0.5f ? height : 6f;
        }
    }

    /// <summary>
    /// Re-skins the shared mesh every frame from the walk or chop clip and keeps an optional axe
    /// child at a hand bone. Chopping is set from outside and picks the clip.
    /// </summary>
    public class LumberPlayer : MonoBehaviour
    {
        private UnionRepModel.Clip m_walk;
        private UnionRepModel.Clip m_chop;
        private Mesh m_mesh;
        private Vector3[] m_verts;
        private Vector3[] m_norms;
        private float m_time;
        private bool m_wasChopping;
        private Vector3 m_lastPos;
        private bool m_haveLast;
        private Transform m_axe;
        private MeshFilter m_axeFilter;
        private MeshRenderer m_axeRenderer;
        private float m_axeScale = 1f;
        public bool Chopping;
        private bool m_loggedMiss;

        internal void Init(UnionRepModel.Clip walk, UnionRepModel.Clip chop, Mesh mesh, Vector3[] verts, Vector3[] norms)
        { m_walk = walk; m_chop = chop; m_mesh = mesh; m_verts = verts; m_norms = norms; }

        public bool HasAxe
        {
            // True only while an axe object exists, is active and has a mesh.
            get { return m_axe != null && m_axe.gameObject.activeSelf && m_axeFilter != null && m_axeFilter.sharedMesh != null; }
        }

        // The tool's own bounds choose the local multiplier, with the hand's lossy scale
        // played back out.
        public void SetAxe(Mesh mesh, Material[] materials, float scale)
        {
            // A null mesh hides the axe.
            if (mesh == null) { ClearAxe(); return; }
            // The axe object is created once and reused by later calls.
            if (m_axe == null)
            {
                GameObject ax = new GameObject("TrollAxe");
                ax.layer = gameObject.layer;
                ax.transform.SetParent(transform, false);
                m_axeFilter = ax.AddComponent<MeshFilter>();
                m_axeRenderer = ax.AddComponent<MeshRenderer>();
                m_axeRenderer.shadowCastingMode = ShadowCastingMode.On;
                m_axe = ax.transform;
            }
            m_axeFilter.sharedMesh = mesh;
            m_axeRenderer.sharedMaterials = GripMaterials(materials, mesh);
            m_axeRenderer.enabled = true;
            // This root is passed as the parent and the troll as the troll, so the troll's scale
            // sets the axe length.
            m_axeScale = HandToolFit.LocalScale(mesh, transform, transform.parent, scale);
            m_axe.gameObject.SetActive(true);
        }

        public void ClearAxe()
        { if (m_axe != null) { m_axe.gameObject.SetActive(false); } }

        // A mesh made at runtime is not freed with its object.
        private void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }

        private void Update()
        {
            if (m_walk == null || m_mesh == null) { return; }

            bool moving = false;
            Vector3 here = transform.position;
            // Speed is the distance moved divided by the frame time; above 0.35 units per second
            // counts as moving. Example: 0.01 moved in 0.02 s is 0.5, so moving. The first frame
            // never counts as moving.
            if (m_haveLast) { moving = Vector3.Distance(here, m_lastPos) / Mathf.Max(0.0001f, Time.deltaTime) > 0.35f; }
            m_lastPos = here; m_haveLast = true;

            UnionRepModel.Clip clip = Chopping ? m_chop : m_walk;
            // Switching between walk and chop restarts the clip time at 0.
            if (Chopping != m_wasChopping) { m_time = 0f; m_wasChopping = Chopping; }

            // Idle shows frame 0 and pauses the clock, so the clip resumes from the held time once
            // moving again.
            if (!Chopping && !moving) { clip.Skin(0f, m_verts, m_norms, true); }
            else { m_time += Time.deltaTime; clip.Skin(m_time, m_verts, m_norms, true); }

            m_mesh.vertices = m_verts;
            m_mesh.normals = m_norms;
            // Tangents are rebuilt because the normals change every frame.
            m_mesh.RecalculateTangents();
            PlaceAxe(clip);
        }

        private void PlaceAxe(UnionRepModel.Clip clip)
        {
            if (m_axe == null || !m_axe.gameObject.activeSelf) { return; }
            if (clip == null) { return; }
            if (m_axeRenderer != null) { m_axeRenderer.enabled = true; }

            Vector3 hand;
            // Bone positions are in this root's local space; the left hand is tried first, then
            // the right.
            bool fitted = clip.TryFittedNode("LeftHand", out hand, out Quaternion unusedRotation);
            if (!fitted) { fitted = clip.TryFittedNode("RightHand", out hand, out unusedRotation); }
            // The missing-bone warning is logged once per player.
            if (!fitted) { if (!m_loggedMiss) { m_loggedMiss = true; Logger.LogWarning("[Blue Collar Trolls] tree troll clip has no LeftHand bone, so the axe cannot be put in his hand."); } return; }

            Vector3 grip = Vector3.up;
            // The grip runs from elbow to hand; with no forearm bone, or when both points
            // coincide, it stays straight up.
            if (clip.TryFittedNode("LeftForeArm", out Vector3 elbow, out unusedRotation) || clip.TryFittedNode("RightForeArm", out elbow, out unusedRotation)) { grip = hand - elbow; }
            if (grip.sqrMagnitude < 0.0001f) { grip = Vector3.up; }
            grip.Normalize();

            Vector3 across = Vector3.Cross(grip, Vector3.forward);
            // If the grip is parallel to world forward, the cross product is near zero, so the
            // right axis is used instead.
            if (across.sqrMagnitude < 0.0001f) { across = Vector3.Cross(grip, Vector3.right); }
            across.Normalize();
            Vector3 forward = Vector3.Cross(across, grip);

            // The axe sits 0.15 units past the hand along the grip, with its up axis along the
            // grip.
            m_axe.localPosition = hand + grip * 0.15f;
            m_axe.localRotation = Quaternion.LookRotation(forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward, grip);
            m_axe.localScale = Vector3.one * m_axeScale;
        }

        private static Material[] GripMaterials(Material[] source, Mesh mesh)
        {
            // Tool materials with a missing or hidden shader are replaced by a plain one
            // that keeps the first material's texture.
            Material first = source != null && source.Length > 0 ? source[0] : null;
            Shader shader = first != null ? first.shader : null;
            bool shaderRenders = shader != null
                && shader.name != "Hidden/InternalErrorShader"
                && !shader.name.StartsWith("Hidden/");
            // A usable first shader returns the source materials unchanged; otherwise one plain
            // material replaces them all.
            if (shaderRenders && first != null) { return source; }

            Shader plainShader = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            // Sprites/Default is the last fallback when neither Custom/Creature nor Standard is
            // found.
            Material mat = new Material(plainShader != null ? plainShader : Shader.Find("Sprites/Default"));
            mat.name = "TrollAxe_Mat";
            mat.color = Color.white;
            if (first != null && first.mainTexture != null) { mat.mainTexture = first.mainTexture; }
            if (mat.HasProperty("_Cull")) { mat.SetInt("_Cull", (int)CullMode.Off); }
            return new[] { mat };
        }
    }
}
