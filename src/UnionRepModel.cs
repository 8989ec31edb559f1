/*
 * Loads one skinned, animated glTF binary model from disk, poses it on the CPU and attaches the
 * result as a plain mesh under each '_rep' object. TryAttach asks GetClip for a Clip, which
 * Clip.Load parses once and caches in s_clip, along with a yaw chosen from the file name. Every
 * rep gets its own Mesh and its own vertex and normal buffers, but all reps share that Clip and
 * the one Material from GetMaterial. Clip.Skin samples the animation curves at a time, builds node
 * world matrices and blends up to four joints per vertex. It can also recenter, mirror and scale
 * the result so the model stands on y = 0 and is TargetHeight tall. The static helpers at the end
 * read accessors, buffer views and images out of the binary chunk.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlueCollarTrolls
{
    // Gives every union '_rep' an animated model loaded from a .glb at run time. The skinning is done on
    // the CPU and written into a plain mesh.
    public static class UnionRepModel
    {
        /// <summary>
        /// Height in world units that Clip.Load scales the time-0 pose to; a 2-unit-tall source
        /// gets a fit scale of 4 / 2 = 2.
        /// </summary>
        private const float TargetHeight = 4f;

        /// <summary>
        /// Loaded once and shared by every rep, so the scratch arrays that Skin fills inside it are
        /// shared too.
        /// </summary>
        private static Clip s_clip;
        /// <summary>
        /// Set only by TryAttach's catch; after that GetClip returns null, so a broken file is
        /// neither reloaded nor logged again.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// Created on first use with that clip's diffuse texture and then reused for every rep.
        /// </summary>
        private static Material s_material;
        /// <summary>
        /// Yaw in degrees for each model's local rotation: 180 for files named crazye*, otherwise
        /// 0, set when the clip loads.
        /// </summary>
        private static float s_faceYaw;

        // Adds the union rep model to a '_rep' prefab.
        public static bool TryAttach(GameObject rep)
        {
            if (rep == null) return false;

            // Any exception from parsing, such as a cast hitting a missing glTF field, is caught
            // here, logged once and turned into false.
            Clip clip;
            try { clip = GetClip(); }
            catch (Exception ex)
            {
                if (!s_failed)
                {
                    s_failed = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] union rep model failed to load: " + ex.Message);
                }
                return false;
            }
            // GetClip returns null without throwing when no file is found or after an earlier
            // failure.
            if (clip == null) return false;

            GameObject mdl = new GameObject("UnionRepModel");
            mdl.transform.SetParent(rep.transform, false);
            mdl.transform.localPosition = Vector3.zero;
            // The yaw turns the whole model, since the fit itself only mirrors X and never
            // rotates.
            mdl.transform.localRotation = Quaternion.Euler(0f, s_faceYaw, 0f);
            mdl.transform.localScale = Vector3.one;
            mdl.layer = rep.layer;

            Mesh mesh = new Mesh();
            mesh.name = "union_rep";
            mesh.MarkDynamic();
            // 16-bit indices reach at most 65535, so a model with 70000 vertices gets UInt32.
            mesh.indexFormat = clip.VertCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            Vector3[] verts = new Vector3[clip.VertCount];
            Vector3[] norms = new Vector3[clip.VertCount];
            // Skinning at time 0 with the fit applied gives the first pose; verts and norms are
            // the same arrays later handed to the player.
            clip.Skin(0f, verts, norms, true);
            mesh.vertices = verts;
            mesh.normals = norms;
            // RecalculateTangents below needs vertices, normals and UVs already in place, so all
            // of them are set before it.
            mesh.uv = clip.Uvs;
            mesh.triangles = clip.Triangles;
            // Every vertex gets opaque white as its color.
            Color[] white = new Color[clip.VertCount];
            for (int i = 0; i < white.Length; i++) white[i] = Color.white;
            mesh.colors = white;
            mesh.RecalculateTangents();
            // Bounds are set by hand instead of recalculated. Center y 2 with height 4.2 spans y
            // -0.1 to 4.1, which covers a fitted model from its feet at 0 up to TargetHeight 4,
            // with 1.4 units either side in X and Z.
            mesh.bounds = new Bounds(new Vector3(0f, 2.0f, 0f), new Vector3(2.8f, 4.2f, 2.8f));

            MeshFilter mf = mdl.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = mdl.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial(clip);
            mr.shadowCastingMode = ShadowCastingMode.On;

            // The player receives the same mesh and buffers that were filled above.
            UnionRepPlayer player = mdl.AddComponent<UnionRepPlayer>();
            player.Init(clip, mesh, verts, norms);

            // An existing hider on the rep is reused rather than duplicated, and Keep is assigned
            // before HideVanilla runs.
            UnionRepHider hider = rep.GetComponent<UnionRepHider>();
            if (hider == null) hider = rep.AddComponent<UnionRepHider>();
            hider.Keep = mr;
            hider.HideVanilla();
            return true;
        }

        private static Material GetMaterial(Clip clip)
        {
            // The first call fixes the material, so a later clip's texture would never be applied.
            if (s_material != null) return s_material;
            // The farm plot shader; Custom/Creature or Standard as a fallback.
            Shader s = FarmPlotModel.FindPlotShader();
            if (s == null || s.name == "Hidden/InternalErrorShader") s = Shader.Find("Custom/Creature") ?? Shader.Find("Standard");
            s_material = new Material(s);
            s_material.name = "union_rep_Mat";
            s_material.color = Color.white;
            if (s_material.HasProperty("_Color")) s_material.SetColor("_Color", Color.white);
            if (clip.Diffuse != null) s_material.mainTexture = clip.Diffuse;
            // Only the diffuse texture is bound and the normal-map keyword is turned off; when the
            // shader exposes _Cull, both faces are drawn.
            s_material.DisableKeyword("_NORMALMAP");
            if (s_material.HasProperty("_Cull"))
                s_material.SetInt("_Cull", (int)CullMode.Off);
            return s_material;
        }

        private static Clip GetClip()
        {
            // A cached clip is returned at once; after a recorded failure the result is null, so
            // TryAttach gives up quietly.
            if (s_clip != null) return s_clip;
            if (s_failed) return null;

            string path = FindGlb();
            // Finding no file leaves s_failed unset, so the directories are searched again on the
            // next call.
            if (string.IsNullOrEmpty(path)) return null;

            byte[] file = File.ReadAllBytes(path);
            // Prefer an 'idle' or 'wait' clip; otherwise animations[0].
            int anim = PreferAnim(file, "idle", "wait");
            // Models named crazye* are turned around by 180 degrees.
            s_faceYaw = Path.GetFileName(path).StartsWith("crazye", StringComparison.OrdinalIgnoreCase) ? 180f : 0f;
            Jotunn.Logger.LogInfo("[Blue Collar Trolls] loading union rep model: " + path + " yaw " + s_faceYaw.ToString("0"));
            // lockHipsXZ is false here, so the hips keep their animated horizontal motion.
            s_clip = Clip.Load(file, anim, TargetHeight, false);
            Jotunn.Logger.LogInfo(string.Format(
                "[Blue Collar Trolls] union rep ready ({0} verts, {1:0.00}s idle) from {2}.",
                s_clip.VertCount, s_clip.Duration, Path.GetFileName(path)));
            return s_clip;
        }

        // The index of the first animation whose name is one of `preferred` (case-insensitive), or 0.
        private static int PreferAnim(byte[] file, params string[] preferred)
        {
            if (file == null || preferred == null) return 0;
            // Skips the 12-byte glb header; each chunk is a 4-byte length, a 4-byte type, then its
            // data.
            int pos = 12;
            while (pos + 8 <= file.Length)
            {
                int chunkLen = BitConverter.ToInt32(file, pos);
                int chunkType = BitConverter.ToInt32(file, pos + 4);
                pos += 8;
                // Only the chunk that is treated as JSON is parsed; every other chunk is skipped
                // by its length.
                if (chunkType == 0x4E4F534A)
                {
                    JArray anims = (JArray)JObject.Parse(Encoding.UTF8.GetString(file, pos, chunkLen))["animations"];
                    // With no animations array the index falls back to 0, and Clip.Load then
                    // rejects the file.
                    if (anims == null) return 0;
                    // Preference order beats array order. With animations Wait then Idle and
                    // preferred idle, wait, the outer loop tries idle first and returns 1.
                    for (int p = 0; p < preferred.Length; p++)
                        for (int i = 0; i < anims.Count; i++)
                        {
                            JToken name = ((JObject)anims[i])["name"];
                            if (name != null && string.Equals(name.Value<string>(), preferred[p],
                                StringComparison.OrdinalIgnoreCase)) return i;
                        }
                    return 0;
                }
                pos += chunkLen;
            }
            return 0;
        }

        // The first crazye.glb or union_rep.glb (in either spelling) found in the search directories.
        private static string FindGlb()
        {
            // Each directory is checked for all four names before moving on, so the first
            // directory holding any of them wins.
            string[] names = new string[] { "crazye.glb", "CrazyE.glb", "union_rep.glb", "UnionRep.glb" };
            foreach (string dir in FarmPlotModel.GetSearchDirectories())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                for (int i = 0; i < names.Length; i++)
                {
                    string p = Path.Combine(dir, names[i]);
                    if (File.Exists(p)) return p;
                }
            }
            return null;
        }

        // ------------------------------------------------------------ clip

        private sealed class Curve
        {
            /// <summary>
            /// Index into the glTF node array whose transform this curve drives.
            /// </summary>
            public int Node;
            public int Path;            // 0 translation  1 rotation  2 scale
            /// <summary>
            /// True when the sampler's interpolation is STEP; sampling then holds each key until
            /// the next key.
            /// </summary>
            public bool Step;
            public float[] Times;
            /// <summary>
            /// Keys packed flat with Comp floats each, so key k starts at float k * Comp.
            /// </summary>
            public float[] Values;
            public int Comp;            // 3 or 4 floats per key
        }

        // One pose-clip of the decoded glb: its rest skeleton, its inverse-bind matrices, and its keys.
        internal sealed class Clip
        {
            /// <summary>
            /// POSITION float count / 3; every per-vertex array, and the output buffers passed to
            /// Skin, use this length.
            /// </summary>
            public int VertCount;
            /// <summary>
            /// Largest final key time over all channels, at least 0.01 seconds; Skin wraps time
            /// into [0, Duration).
            /// </summary>
            public float Duration;
            public Vector2[] Uvs;
            public int[] Triangles;
            public Texture2D Diffuse;
            /// <summary>
            /// Decoded as linear data from an image whose name contains 'normal'.
            /// </summary>
            public Texture2D Normal;

            /// <summary>
            /// Shortcut that loads the first animation at TargetHeight, without hip lock.
            /// </summary>
            public static Clip Load(byte[] file)
            {
                return Load(file, 0, TargetHeight, false);
            }

            // animIndex picks a clip; lockHipsXZ drops horizontal pelvis translation for root-locked clips.
            internal static Clip Load(byte[] file, int animIndex, float targetHeight, bool lockHipsXZ)
            {
                // Needs at least 20 bytes (the 12-byte header plus one chunk header) and the glTF
                // magic; otherwise it throws.
                if (file.Length < 20 || file[0] != (byte)'g' || file[1] != (byte)'l' || file[2] != (byte)'T' || file[3] != (byte)'F')
                    throw new InvalidDataException("not a glb");
                int pos = 12;
                string json = null;
                byte[] bin = null;
                // Walks every chunk; a later chunk of the same type replaces an earlier one.
                while (pos + 8 <= file.Length)
                {
                    int chunkLen = BitConverter.ToInt32(file, pos);
                    int chunkType = BitConverter.ToInt32(file, pos + 4);
                    pos += 8;
                    if (chunkType == 0x4E4F534A) { json = Encoding.UTF8.GetString(file, pos, chunkLen); }
                    else if (chunkType == 0x004E4942) { bin = new byte[chunkLen]; Buffer.BlockCopy(file, pos, bin, 0, chunkLen); }
                    pos += chunkLen;
                }
                if (json == null || bin == null) throw new InvalidDataException("glb is missing JSON or BIN");

                JObject root = JObject.Parse(json);
                JArray nodes = (JArray)root["nodes"];
                JArray accessors = (JArray)root["accessors"];
                JArray views = (JArray)root["bufferViews"];
                // Only the first mesh's first primitive and the first skin are read.
                JObject prim = (JObject)((JArray)((JObject)((JArray)root["meshes"])[0])["primitives"])[0];
                JObject attrs = (JObject)prim["attributes"];
                JObject skin = (JObject)((JArray)root["skins"])[0];
                JArray anims = (JArray)root["animations"];
                if (anims == null || anims.Count == 0) throw new InvalidDataException("glb has no animation");
                // An out-of-range index falls back to the first animation.
                if (animIndex < 0 || animIndex >= anims.Count) animIndex = 0;
                JObject anim = (JObject)anims[animIndex];

                Clip c = new Clip();
                c.m_nodeCount = nodes.Count;
                c.m_parent = new int[c.m_nodeCount];
                // Parents start at -1 (root) and are filled from each node's children list, so a
                // node that no node lists stays a root.
                for (int i = 0; i < c.m_parent.Length; i++) c.m_parent[i] = -1;
                c.m_baseT = new Vector3[c.m_nodeCount];
                c.m_baseR = new Quaternion[c.m_nodeCount];
                c.m_baseS = new Vector3[c.m_nodeCount];
                c.m_nodeNames = new string[c.m_nodeCount];
                for (int i = 0; i < c.m_nodeCount; i++)
                {
                    JObject nd = (JObject)nodes[i];
                    // Keeps the last node that has a mesh; it stays 0 if no node has one.
                    if (nd["mesh"] != null) c.m_meshNode = i;
                    JArray kids = nd["children"] as JArray;
                    if (kids != null) for (int k = 0; k < kids.Count; k++) c.m_parent[kids[k].Value<int>()] = i;
                    c.m_nodeNames[i] = nd["name"] != null ? nd["name"].Value<string>() : "";
                    c.m_baseT[i] = ReadVec3(nd["translation"], Vector3.zero);
                    c.m_baseR[i] = ReadQuat(nd["rotation"], Quaternion.identity);
                    c.m_baseS[i] = ReadVec3(nd["scale"], Vector3.one);
                    if (lockHipsXZ)
                    {
                        string nm = nd["name"] != null ? nd["name"].Value<string>() : "";
                        // Hips names are matched exactly, and only when lockHipsXZ is set;
                        // otherwise m_lockXZ stays -1.
                        if (nm == "Hips" || nm == "mixamorig:Hips") c.m_lockXZ = i;
                    }
                }

                float[] pos3 = ReadFloats(bin, accessors, views, attrs["POSITION"].Value<int>());
                float[] nrm = ReadFloats(bin, accessors, views, attrs["NORMAL"].Value<int>());
                float[] uv = ReadFloats(bin, accessors, views, attrs["TEXCOORD_0"].Value<int>());
                float[] wts = ReadFloats(bin, accessors, views, attrs["WEIGHTS_0"].Value<int>());
                byte[] jnt = ReadBytes(bin, accessors, views, attrs["JOINTS_0"].Value<int>());
                int[] tris = ReadIndices(bin, accessors, views, prim["indices"].Value<int>());
                float[] ibms = ReadFloats(bin, accessors, views, skin["inverseBindMatrices"].Value<int>());
                JArray jointTokens = (JArray)skin["joints"];

                // The vertex count comes from POSITION; NORMAL and TEXCOORD_0 are read at the same
                // indices, so they must have at least as many entries.
                c.VertCount = pos3.Length / 3;
                c.m_bindPos = new Vector3[c.VertCount];
                c.m_bindNrm = new Vector3[c.VertCount];
                c.Uvs = new Vector2[c.VertCount];
                for (int i = 0; i < c.VertCount; i++)
                {
                    c.m_bindPos[i] = new Vector3(pos3[i * 3], pos3[i * 3 + 1], pos3[i * 3 + 2]);
                    c.m_bindNrm[i] = new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
                    // V is flipped because glTF puts the UV origin at the top left and Unity at
                    // the bottom left, so v 0.25 becomes 0.75.
                    c.Uvs[i] = new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]);
                }
                // Joints and weights stay flat, four per vertex, because Skin indexes them with v
                // * 4.
                c.m_joints = jnt;
                c.m_weights = wts;
                c.Triangles = tris;

                c.m_jointNodes = new int[jointTokens.Count];
                c.m_ibm = new Matrix4x4[jointTokens.Count];
                for (int j = 0; j < jointTokens.Count; j++)
                {
                    c.m_jointNodes[j] = jointTokens[j].Value<int>();
                    // Each inverse-bind matrix takes 16 floats, so joint j starts at float j * 16.
                    c.m_ibm[j] = ReadMat(ibms, j * 16);
                }

                // Channels.
                JArray channels = (JArray)anim["channels"];
                JArray samplers = (JArray)anim["samplers"];
                c.m_curves = new Curve[channels.Count];
                float duration = 0f;
                for (int ci = 0; ci < channels.Count; ci++)
                {
                    JObject ch = (JObject)channels[ci];
                    JObject sm = (JObject)samplers[ch["sampler"].Value<int>()];
                    JObject tg = (JObject)ch["target"];
                    float[] times = ReadFloats(bin, accessors, views, sm["input"].Value<int>());
                    float[] vals = ReadFloats(bin, accessors, views, sm["output"].Value<int>());
                    string path = tg["path"].Value<string>();
                    // Path codes: rotation is 1 with 4 floats per key, scale is 2, and any other
                    // path is 0 (translation); both of the latter use 3 floats per key.
                    int p = path == "rotation" ? 1 : (path == "scale" ? 2 : 0);
                    int comp = p == 1 ? 4 : 3;
                    // Duration is the largest final key time of any channel.
                    if (times.Length > 0 && times[times.Length - 1] > duration) duration = times[times.Length - 1];
                    c.m_curves[ci] = new Curve { Node = tg["node"].Value<int>(), Path = p,
                        Step = sm["interpolation"] != null && sm["interpolation"].Value<string>() == "STEP",
                        Times = times, Values = vals, Comp = comp };
                }
                // The 0.01 floor keeps the modulo in Skin from dividing by zero when every key
                // sits at time 0.
                c.Duration = Mathf.Max(0.01f, duration);

                JArray images = (JArray)root["images"];
                // Textures are matched by a substring of the image name; the diffuse is loaded as
                // sRGB and the normal map as linear.
                c.Diffuse = LoadImage(bin, views, images, "basecolor", false);
                c.Normal = LoadImage(bin, views, images, "normal", true);

                // Scratch arrays are sized once here and overwritten by every Skin call.
                c.m_local = new Matrix4x4[c.m_nodeCount];
                c.m_world = new Matrix4x4[c.m_nodeCount];
                c.m_worldReady = new bool[c.m_nodeCount];
                c.m_skin = new Matrix4x4[c.m_jointNodes.Length];
                c.m_curT = new Vector3[c.m_nodeCount];
                c.m_curR = new Quaternion[c.m_nodeCount];
                c.m_curS = new Vector3[c.m_nodeCount];

                // Fit from the unfitted pose at time 0.
                Vector3[] fitPos = new Vector3[c.VertCount];
                Vector3[] fitNrm = new Vector3[c.VertCount];
                // applyFit is false, so the bounding box is measured on the raw pose before any
                // fit exists.
                c.Skin(0f, fitPos, fitNrm, false);
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                for (int i = 0; i < fitPos.Length; i++)
                {
                    Vector3 v = fitPos[i];
                    if (v.x < minX) minX = v.x;
                    if (v.x > maxX) maxX = v.x;
                    if (v.y < minY) minY = v.y;
                    if (v.y > maxY) maxY = v.y;
                    if (v.z < minZ) minZ = v.z;
                    if (v.z > maxZ) maxZ = v.z;
                }
                // Worked fit: raw Y from -1 to 1 gives height 2 and scale 4 / 2 = 2, so a vertex
                // at raw y 0 lands at (0 - -1) * 2 = 2. X and Z are centered on the box middle,
                // and the 0.001 floor avoids dividing by zero for a flat mesh.
                float height = Mathf.Max(0.001f, maxY - minY);
                c.m_fitScale = Mathf.Max(0.01f, targetHeight) / height;
                c.m_fitMinY = minY;
                c.m_fitCx = (minX + maxX) * 0.5f;
                c.m_fitCz = (minZ + maxZ) * 0.5f;
                // From here on, Skin applies the fit when its caller asks for it.
                c.m_fitted = true;
                return c;
            }

            // node 'Head' etc. World pos / rot (LookRotation from facing + up).
            internal bool TryFittedNode(string shortName, out Vector3 pos, out Quaternion rot)
            {
                // Reads m_world as left by the most recent Skin call, so Skin must run first; the
                // result is in fitted model space once a fit exists.
                pos = Vector3.zero;
                rot = Quaternion.identity;
                int idx = -1;
                if (m_nodeNames != null)
                {
                    for (int i = 0; i < m_nodeNames.Length; i++)
                    {
                        string nm = m_nodeNames[i] ?? "";
                        // Compares only the part after the last colon, so 'mixamorig:Head' matches
                        // 'Head'; the first matching node wins.
                        int cut = nm.LastIndexOf(':');
                        string nodeShortName = cut >= 0 ? nm.Substring(cut + 1) : nm;
                        if (nodeShortName == shortName) { idx = i; break; }
                    }
                }
                if (idx < 0) return false;
                Matrix4x4 world = m_world[idx];
                Vector3 p = world.MultiplyPoint3x4(Vector3.zero);
                Vector3 fwd = world.MultiplyVector(Vector3.forward);
                Vector3 up = world.MultiplyVector(Vector3.up);
                if (m_fitted)
                {
                    // The same recenter, mirror and scale that Skin applies to vertices; direction
                    // vectors are only mirrored in X and never scaled.
                    p = new Vector3(-(p.x - m_fitCx) * m_fitScale, (p.y - m_fitMinY) * m_fitScale, (p.z - m_fitCz) * m_fitScale);
                    fwd = new Vector3(-fwd.x, fwd.y, fwd.z);
                    up = new Vector3(-up.x, up.y, up.z);
                }
                pos = p;
                // A degenerate axis falls back to world forward or up, so LookRotation never gets
                // a zero vector.
                if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
                rot = Quaternion.LookRotation(fwd.normalized, up.normalized);
                return true;
            }

            /// <summary>
            /// Adopts another clip's scale and offsets, so this clip's vertices land where that
            /// clip's would, not on its own time-0 fit.
            /// </summary>
            internal void CopyFitFrom(Clip other)
            {
                if (other == null) return;
                m_fitScale = other.m_fitScale;
                m_fitMinY = other.m_fitMinY;
                m_fitCx = other.m_fitCx;
                m_fitCz = other.m_fitCz;
                m_fitted = other.m_fitted;
            }

            public void Skin(float time, Vector3[] outPos, Vector3[] outNrm, bool applyFit)
            {
                // Time wraps into [0, Duration): with Duration 2, time 5 gives 1, and time -0.5
                // gives -0.5 + 2 = 1.5.
                if (Duration > 0f) { time = time % Duration; if (time < 0f) time += Duration; }

                // Each call starts from the rest pose, so nodes without a curve keep their base
                // values and nothing builds up between calls.
                Array.Copy(m_baseT, m_curT, m_nodeCount);
                Array.Copy(m_baseR, m_curR, m_nodeCount);
                Array.Copy(m_baseS, m_curS, m_nodeCount);
                for (int i = 0; i < m_curves.Length; i++)
                {
                    Curve cv = m_curves[i];
                    // A later curve on the same node and path overwrites an earlier one.
                    if (cv.Path == 1) m_curR[cv.Node] = SampleQuat(cv, time);
                    else
                    {
                        Vector3 v = SampleVec(cv, time);
                        if (cv.Path == 2) m_curS[cv.Node] = v; else m_curT[cv.Node] = v;
                    }
                }
                // Root-locked clips keep the hips' rest X and Z, so the model plays in place.
                if (m_lockXZ >= 0 && m_lockXZ < m_nodeCount)
                {
                    m_curT[m_lockXZ].x = m_baseT[m_lockXZ].x;
                    m_curT[m_lockXZ].z = m_baseT[m_lockXZ].z;
                }
                // Clearing the ready flags forces World to rebuild every matrix from this call's
                // local transforms.
                for (int i = 0; i < m_nodeCount; i++)
                {
                    m_local[i] = Matrix4x4.TRS(m_curT[i], m_curR[i], m_curS[i]);
                    m_worldReady[i] = false;
                }
                // World recurses to parents first, so the order in which nodes are stored does not
                // matter.
                for (int i = 0; i < m_nodeCount; i++) World(i);

                for (int i = 0; i < m_jointNodes.Length; i++)
                    m_skin[i] = m_world[m_jointNodes[i]] * m_ibm[i];

                Matrix4x4 meshWorld = m_world[m_meshNode];
                // Mirror X and fit to the target height once, after skinning.
                bool mirror = applyFit && m_fitted;
                for (int v = 0; v < VertCount; v++)
                {
                    Vector3 p = m_bindPos[v];
                    Vector3 n = m_bindNrm[v];
                    Vector3 sp = Vector3.zero, sn = Vector3.zero;
                    // Four influences per vertex; near-zero weights and joint indices outside the
                    // skin are skipped, and the weights are not renormalized.
                    int b = v * 4;
                    for (int s = 0; s < 4; s++)
                    {
                        float w = m_weights[b + s];
                        if (w <= 0.0001f) continue;
                        int ji = m_joints[b + s];
                        if (ji < 0 || ji >= m_skin.Length) continue;
                        Matrix4x4 m = m_skin[ji];
                        sp += m.MultiplyPoint3x4(p) * w;
                        sn += m.MultiplyVector(n) * w;
                    }
                    // Apply the mesh node's own world transform.
                    sp = meshWorld.MultiplyPoint3x4(sp);
                    sn = meshWorld.MultiplyVector(sn);
                    // Negating X flips handedness. Positions are also recentred and scaled, while
                    // normals are only mirrored, since a uniform scale leaves their direction
                    // unchanged.
                    if (mirror)
                    {
                        sp = new Vector3(-(sp.x - m_fitCx) * m_fitScale, (sp.y - m_fitMinY) * m_fitScale,
                            (sp.z - m_fitCz) * m_fitScale);
                        sn = new Vector3(-sn.x, sn.y, sn.z);
                    }
                    outPos[v] = sp;
                    // A vertex with no usable influence gets up as its normal.
                    outNrm[v] = sn.sqrMagnitude > 0.0001f ? sn.normalized : Vector3.up;
                }
            }

            /// <summary>
            /// Memoized parent-first product: world = parent world * local, computed once per Skin
            /// call.
            /// </summary>
            private Matrix4x4 World(int index)
            {
                if (m_worldReady[index]) return m_world[index];
                m_worldReady[index] = true;       // set first: the rig is a tree, never a cycle
                int p = m_parent[index];
                m_world[index] = p < 0 ? m_local[index] : World(p) * m_local[index];
                return m_world[index];
            }

            private int m_nodeCount;
            /// <summary>
            /// Node whose world matrix is applied to every vertex after skinning.
            /// </summary>
            private int m_meshNode;
            /// <summary>
            /// -1 marks a root node.
            /// </summary>
            private int[] m_parent;
            private Vector3[] m_baseT;
            private Quaternion[] m_baseR;
            private Vector3[] m_baseS;
            private Curve[] m_curves;
            private int[] m_jointNodes;
            private Matrix4x4[] m_ibm;
            private Vector3[] m_bindPos;
            private Vector3[] m_bindNrm;
            private byte[] m_joints;
            private float[] m_weights;

            /// <summary>
            /// Fit values from Load or CopyFitFrom: the scale, floor Y and center X/Z of the raw
            /// time-0 pose. They are unused until m_fitted is true.
            /// </summary>
            private float m_fitScale = 1f;
            private float m_fitMinY;
            private float m_fitCx;
            private float m_fitCz;
            private bool m_fitted;
            /// <summary>
            /// Hips node index when hip lock is on; -1 disables the lock.
            /// </summary>
            private int m_lockXZ = -1;
            private string[] m_nodeNames;

            /// <summary>
            /// Per-call scratch owned by this clip; because Skin reuses it, two Skin calls on one
            /// shared clip must not overlap.
            /// </summary>
            private Matrix4x4[] m_local;
            private Matrix4x4[] m_world;
            private bool[] m_worldReady;
            private Matrix4x4[] m_skin;
            private Vector3[] m_curT;
            private Quaternion[] m_curR;
            private Vector3[] m_curS;
        }

        /// <summary>
        /// Returns key i alone for STEP curves, before the first key (u is 0), or at or past the
        /// last key; otherwise it lerps toward key i + 1.
        /// </summary>
        private static Vector3 SampleVec(Curve curve, float time)
        {
            float u;
            int i = FindKey(curve.Times, time, out u);
            Vector3 a = VecAt(curve, i);
            if (curve.Step || u <= 0f || i + 1 >= curve.Times.Length) return a;
            return Vector3.Lerp(a, VecAt(curve, i + 1), u);
        }

        /// <summary>
        /// Rotations blend with Slerp between neighboring quaternion keys.
        /// </summary>
        private static Quaternion SampleQuat(Curve curve, float time)
        {
            float u;
            int i = FindKey(curve.Times, time, out u);
            Quaternion a = QuatAt(curve, i);
            if (curve.Step || u <= 0f || i + 1 >= curve.Times.Length) return a;
            return Quaternion.Slerp(a, QuatAt(curve, i + 1), u);
        }

        /// <summary>
        /// Linear scan: with times 0, 1, 2 and time 1.5 it stops at lo 1 with u = (1.5 - 1) / 1 =
        /// 0.5. Times before the first key return 0 and times at or after the last return the last
        /// index, both with u 0.
        /// </summary>
        private static int FindKey(float[] times, float time, out float u)
        {
            u = 0f;
            int count = times.Length;
            if (count <= 1 || time <= times[0]) return 0;
            if (time >= times[count - 1]) return count - 1;
            int lo = 0;
            while (lo < count - 2 && times[lo + 1] < time) lo++;
            float span = times[lo + 1] - times[lo];
            // Keys closer than 1e-6 apart give u 0 instead of dividing by a near-zero span.
            u = span > 1e-6f ? (time - times[lo]) / span : 0f;
            return lo;
        }

        private static Vector3 VecAt(Curve curve, int index)
        {
            // Comp is the stride, so one reader serves both translation and scale keys.
            int o = index * curve.Comp;
            return new Vector3(curve.Values[o], curve.Values[o + 1], curve.Values[o + 2]);
        }

        private static Quaternion QuatAt(Curve curve, int index)
        {
            int o = index * 4;
            return new Quaternion(curve.Values[o], curve.Values[o + 1], curve.Values[o + 2], curve.Values[o + 3]);
        }

        private static Vector3 ReadVec3(JToken token, Vector3 fallback)
        {
            JArray arr = token as JArray;
            // A missing or short array returns the caller's fallback: zero translation, unit scale
            // or identity rotation, which are glTF's own defaults.
            if (arr == null || arr.Count < 3) return fallback;
            return new Vector3(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>());
        }

        private static Quaternion ReadQuat(JToken token, Quaternion fallback)
        {
            JArray arr = token as JArray;
            if (arr == null || arr.Count < 4) return fallback;
            return new Quaternion(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(), arr[3].Value<float>());
        }

        private static Matrix4x4 ReadMat(float[] values, int offset)
        {
            Matrix4x4 m = new Matrix4x4();
            // Matrix4x4's single index is column-major, matching glTF's storage, so the 16 floats
            // copy in order.
            for (int i = 0; i < 16; i++) m[i] = values[offset + i];
            return m;
        }

        /// <summary>
        /// Start byte in the BIN data: the buffer view's offset plus the accessor's own offset,
        /// each counted as 0 when absent.
        /// </summary>
        private static int ViewStart(JArray views, JArray accessors, int accessorIndex)
        {
            JObject acc = (JObject)accessors[accessorIndex];
            JObject view = (JObject)views[acc["bufferView"].Value<int>()];
            int start = view["byteOffset"] != null ? view["byteOffset"].Value<int>() : 0;
            if (acc["byteOffset"] != null) start += acc["byteOffset"].Value<int>();
            return start;
        }

        private static float[] ReadFloats(byte[] bin, JArray accessors, JArray views, int accessorIndex)
        {
            JObject acc = (JObject)accessors[accessorIndex];
            int count = acc["count"].Value<int>();
            int comps = ComponentCount(acc["type"].Value<string>());
            int start = ViewStart(views, accessors, accessorIndex);
            float[] outv = new float[count * comps];
            // Reads count * components floats, each 4 bytes after the last; a VEC3 accessor with
            // 100 entries yields 300 floats.
            for (int i = 0; i < outv.Length; i++) outv[i] = BitConverter.ToSingle(bin, start + i * 4);
            return outv;
        }

        private static byte[] ReadBytes(byte[] bin, JArray accessors, JArray views, int accessorIndex)
        {
            JObject acc = (JObject)accessors[accessorIndex];
            int count = acc["count"].Value<int>();
            int comps = ComponentCount(acc["type"].Value<string>());
            int start = ViewStart(views, accessors, accessorIndex);
            // Other component types are copied as raw bytes; 16-bit joint indices are narrowed to
            // one byte each to fit m_joints.
            byte[] outv = new byte[count * comps];
            if (acc["componentType"] != null && acc["componentType"].Value<int>() == 5123) // u16 joints
                for (int i = 0; i < outv.Length; i++) outv[i] = (byte)BitConverter.ToUInt16(bin, start + i * 2);
            else
                Buffer.BlockCopy(bin, start, outv, 0, outv.Length);
            return outv;
        }

        private static int[] ReadIndices(byte[] bin, JArray accessors, JArray views, int accessorIndex)
        {
            JObject acc = (JObject)accessors[accessorIndex];
            int count = acc["count"].Value<int>();
            int componentType = acc["componentType"].Value<int>(); // 5123 u16, 5125 u32
            int start = ViewStart(views, accessors, accessorIndex);
            int[] outv = new int[count];
            // Unsigned 16-bit and 32-bit indices are widened to int; any other type is read as
            // 16-bit.
            if (componentType == 5123)
                for (int i = 0; i < count; i++) outv[i] = BitConverter.ToUInt16(bin, start + i * 2);
            else if (componentType == 5125)
                for (int i = 0; i < count; i++) outv[i] = BitConverter.ToInt32(bin, start + i * 4);
            else
                for (int i = 0; i < count; i++) outv[i] = BitConverter.ToUInt16(bin, start + i * 2);
            return outv;
        }

        /// <summary>
        /// Floats per element for a glTF accessor type; an unknown type counts as 1.
        /// </summary>
        private static int ComponentCount(string type)
        {
            if (type == "SCALAR") return 1;
            if (type == "VEC2") return 2;
            if (type == "VEC3") return 3;
            if (type == "VEC4") return 4;
            if (type == "MAT4") return 16;
            return 1;
        }

        /// <summary>
        /// Returns the first image whose name contains namePart, ignoring case, decoded from its
        /// buffer view; null if no name matches or decoding fails.
        /// </summary>
        private static Texture2D LoadImage(byte[] bin, JArray views, JArray images, string namePart, bool linear)
        {
            if (images == null) return null;
            for (int i = 0; i < images.Count; i++)
            {
                JObject img = (JObject)images[i];
                string name = img["name"] != null ? img["name"].Value<string>() : "";
                if (name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) < 0) continue;
                JObject view = (JObject)views[img["bufferView"].Value<int>()];
                int start = view["byteOffset"] != null ? view["byteOffset"].Value<int>() : 0;
                int len = view["byteLength"].Value<int>();
                byte[] data = new byte[len];
                Buffer.BlockCopy(bin, start, data, 0, len);
                // ImageConversion.LoadImage replaces the 2x2 size with the image's real size;
                // linear picks the color space.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
                // A texture that failed to decode is destroyed instead of returned.
                if (!ImageConversion.LoadImage(tex, data)) { UnityEngine.Object.Destroy(tex); return null; }
                tex.name = name;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                return tex;
            }
            return null;
        }
    }
}
