/*
 * Loads a binary glTF model once, turns its first mesh primitive and embedded images into a Unity
 * mesh, textures and material, and mounts that mesh as a scaled, shadowed, collidable child of a
 * ward object while disabling the ward's other renderers. TryAttach drives the flow:
 * EnsureModelLoaded finds the file and calls ParseGlb, which uses the accessor readers and
 * LoadEmbeddedImage to fill static caches shared by every attached hall. Material creation goes
 * through GetValidMaterial and CreateValidModelMaterial, which copy a working game material when
 * one exists and return null when no shader is available yet, so a later TryAttach on the same
 * ward can fill the material in. TryLoadFirstMesh reuses the same reading steps to hand an
 * uncached mesh and texture to other callers.
 */
using System;
using System.IO;
using System.Text;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Premium Union Hall visual attachment. Parses unionhall.glb (JSON + embedded PBR textures) into a Unity Mesh
    /// bound to a Troll Hall Ward root, with material cloning from vanilla Piece and Creature shaders for full lighting,
    /// normal detail, and smooth real-time shading.
    /// </summary>
    public static class UnionHallModel
    {
        /// <summary>
        /// Uniform scale applied to the hall holder, so every mesh unit becomes nine world units;
        /// the fallback box collider below is sized in the unscaled units and is multiplied by this
        /// too.
        /// </summary>
        private const float DefaultScale = 9.0f;
        private const uint GlbMagic = 0x46546C67; // "glTF"
        private const uint JsonChunkType = 0x4E4F534A; // "JSON"
        private const uint BinChunkType = 0x004E4942; // "BIN\0"

        /// <summary>
        /// Process-wide caches filled by ParseGlb and GetValidMaterial; every attached hall points
        /// at this one Mesh and Material through sharedMesh and sharedMaterial, so editing them
        /// changes every instance at once.
        /// </summary>
        private static Mesh s_cachedMesh;
        private static Material s_cachedMaterial;
        private static Texture2D s_cachedBaseTex;
        private static Texture2D s_cachedNormalTex;
        /// <summary>
        /// Set true when the file is missing or parsing throws; nothing in this class clears it, so
        /// after one failure EnsureModelLoaded stops trying for the rest of the session.
        /// </summary>
        private static bool s_loadFailed;

        /// <summary>Adds a visible, collidable Union Hall mesh to the local Trolwayard ward prefab (non-persistent).</summary>
        public static bool TryAttach(GameObject wardObj)
        {
            if (wardObj == null) return false;

            // The child name acts as the marker for an earlier attach: a second call on the same
            // ward takes this branch and never adds a second mesh or collider.
            var existing = wardObj.transform.Find("UnionHallVisual");
            if (existing != null)
            {
                // Refresh existing mesh with robust shader resolution (handles stale Custom/Creature references)
                existing.localScale = Vector3.one * DefaultScale;
                var mr = existing.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    // The material is swapped only when the current one is missing or uses an
                    // error shader, so a working material is kept; GetValidMaterial can return
                    // null before game prefabs exist, which leaves the renderer untouched until a
                    // later call.
                    var refreshMat = GetValidMaterial();
                    if (refreshMat != null && (mr.sharedMaterial == null || mr.sharedMaterial.shader == null || mr.sharedMaterial.shader.name.Contains("InternalError") || mr.sharedMaterial.shader.name.Contains("Error")))
                    {
                        mr.sharedMaterial = refreshMat;
                    }
                }
                // Reports success even if no material could be resolved, because the mesh and
                // collider are already in place.
                return true;
            }

            EnsureModelLoaded();
            // A missing file or failed parse leaves the cached mesh null, and the ward is returned
            // unchanged.
            if (s_cachedMesh == null) return false;

            var holder = new GameObject("UnionHallVisual");
            // Passing false for worldPositionStays makes the zero position, identity rotation and
            // scale below relative to the ward, so the hall sits on the ward's pivot and turns
            // with it.
            holder.transform.SetParent(wardObj.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one * DefaultScale;
            // Copying the ward's layer makes raycasts and camera culling treat the hall the same
            // way as the ward.
            holder.layer = wardObj.layer;
            // Hide vanilla ward visuals (floating candles/aura) so the Union Hall model is the star of the show
            HideVanillaWardVisuals(wardObj);

            var mf = holder.AddComponent<MeshFilter>();
            // The cached mesh is shared rather than copied, matching the shared collider mesh
            // below.
            mf.sharedMesh = s_cachedMesh;

            var renderer = holder.AddComponent<MeshRenderer>();
            // When no shader can be found yet the renderer gets no assigned material; the refresh
            // branch above fills it on a later TryAttach for this ward.
            var mat = GetValidMaterial();
            if (mat != null)
            {
                renderer.sharedMaterial = mat;
            }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;

            // Solid hall shell collider; fall back to a soft box if non-convex MeshCollider is rejected on this build.
            try
            {
                var col = holder.AddComponent<MeshCollider>();
                col.sharedMesh = s_cachedMesh;
                // A non-convex MeshCollider follows the exact shell shape, so the interior stays
                // walkable instead of being filled by a convex hull.
                col.convex = false;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Blue Collar Trolls] Non-convex collider fallback: {ex.Message}");
                // The box lives in local units and inherits the nine-times scale: size (1, 0.6,
                // 0.8) becomes 9 × 5.4 × 7.2 world units, centred 2.7 units above the ward pivot.
                var bc = holder.AddComponent<BoxCollider>();
                bc.center = new Vector3(0f, 0.3f, 0f);
                bc.size = new Vector3(1.0f, 0.6f, 0.8f);
            }

            return true;
        }

        /// <summary>Disables any renderers that are vanilla ward decorations (aura, candles, misc objects) when our hall visual is attached.</summary>
        private static void HideVanillaWardVisuals(GameObject wardObj)
        {
            // Passing true also collects renderers on inactive children, so they stay disabled if
            // their objects are activated later.
            var renderers = wardObj.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null || r.gameObject == null) continue;
                // Preserve our hall visual and the union rep npc
                if (r.name.Contains("UnionHall")) continue;
                // Skips everything under the hall holder. TryAttach calls this after parenting the
                // holder, so Find succeeds; without the holder the fallback is the ward's own
                // transform, which every child renderer sits under, and nothing would be disabled.
                if (r.transform.IsChildOf(wardObj.transform.Find("UnionHallVisual") ?? wardObj.transform)) continue;
                // Renderers anywhere beneath a TrolwardRep component are kept, as are those whose
                // name contains UnionRep.
                if (r.GetComponentInParent<TrolwardRep>() != null) continue;
                if (r.name.Contains("UnionRep")) continue;

                // Only the Renderer component is switched off; its GameObject, colliders and
                // scripts stay active.
                r.enabled = false;
            }
        }

        private static void EnsureModelLoaded()
        {
            // Returns at once after a successful load or a recorded failure, so every TryAttach
            // can call this cheaply.
            if (s_cachedMesh != null || s_loadFailed) return;

            string glbPath = FindGlbFile();
            if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath))
            {
                s_loadFailed = true;
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] unionhall.glb not found in search paths.");
                return;
            }

            try
            {
                Jotunn.Logger.LogInfo($"[Blue Collar Trolls] Loading Union Hall model: {glbPath}");
                // The whole file is read into memory; ParseGlb either fills the caches or throws,
                // and any throw is logged and recorded as a failure.
                ParseGlb(File.ReadAllBytes(glbPath));
                Jotunn.Logger.LogInfo("[Blue Collar Trolls] Union Hall model loaded successfully.");
            }
            catch (Exception ex)
            {
                s_loadFailed = true;
                Jotunn.Logger.LogError($"[Blue Collar Trolls] Failed to parse unionhall.glb: {ex}");
            }
        }

        private static string FindGlbFile()
        {
            var candidateNames = new[] { "unionhall.glb", "UnionHall.glb" };
            // Directories are tried in the order FarmPlotModel returns them, and within each the
            // lowercase name is tried before the capitalised one; the first existing file wins.
            foreach (var dir in FarmPlotModel.GetSearchDirectories())
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                foreach (var name in candidateNames)
                {
                    var candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        private static void ParseGlb(byte[] file)
        {
            // Twenty bytes covers the 12-byte GLB header plus the first chunk's 8-byte header of
            // length and type.
            if (file == null || file.Length < 20) throw new InvalidDataException("Invalid GLB header");

            uint magic = BitConverter.ToUInt32(file, 0);
            if (magic != GlbMagic) throw new InvalidDataException("Invalid GLB header");

            // Offset 12 holds the first chunk's byte length, which this reader takes to be the
            // JSON chunk; its text starts at offset 20.
            uint jsonLen = BitConverter.ToUInt32(file, 12);
            string jsonStr = Encoding.UTF8.GetString(file, 20, (int)jsonLen);

            // The binary chunk header follows straight after the JSON data: a 1,000-byte JSON
            // chunk puts it at offset 1,020 and its payload at 1,028.
            int binOffset = 20 + (int)jsonLen;
            if (binOffset + 8 > file.Length) throw new InvalidDataException("GLB missing binary chunk");

            uint binLen = BitConverter.ToUInt32(file, binOffset);
            var bin = new byte[binLen];
            // The BIN payload is copied into its own array starting at zero, so bufferView
            // byteOffset values index it directly.
            Buffer.BlockCopy(file, binOffset + 8, bin, 0, (int)binLen);

            var root = JObject.Parse(jsonStr);
            var accessors = (JArray)root["accessors"];
            var bufferViews = (JArray)root["bufferViews"];
            var images = (JArray)root["images"];
            var meshes = (JArray)root["meshes"];
            if (meshes == null || meshes.Count == 0) throw new InvalidDataException("No meshes found in GLB");

            // Only the first primitive of the first mesh is read; further meshes, primitives and
            // node transforms are not applied.
            var prim = (JObject)((JArray)((JObject)meshes[0])["primitives"])[0];
            var attrs = (JObject)prim["attributes"];

            // Unlike NORMAL and TEXCOORD_0, which fall back to -1 meaning absent, POSITION and
            // indices have no default, so the model must contain both.
            int posAcc = attrs["POSITION"].Value<int>();
            int normAcc = attrs.ContainsKey("NORMAL") ? attrs["NORMAL"].Value<int>() : -1;
            int uvAcc = attrs.ContainsKey("TEXCOORD_0") ? attrs["TEXCOORD_0"].Value<int>() : -1;
            int idxAcc = prim["indices"].Value<int>();

            // Negating Z converts glTF's right-handed coordinates to Unity's left-handed ones;
            // normals get the same flip so they stay consistent with the mirrored surface.
            Vector3[] vertices = ReadVec3Accessor(accessors, bufferViews, bin, posAcc, flipZ: true);
            Vector3[] normals = normAcc >= 0 ? ReadVec3Accessor(accessors, bufferViews, bin, normAcc, flipZ: true) : null;
            Vector2[] uvs = uvAcc >= 0 ? ReadVec2Accessor(accessors, bufferViews, bin, uvAcc) : null;
            int[] indices = ReadIndicesAccessor(accessors, bufferViews, bin, idxAcc);

            // Flip winding order after Z negation to maintain correct visible faces
            if (indices != null)
            {
                // Mirroring one axis reverses every triangle's orientation, so the first two
                // indices of each triple are swapped: (4, 7, 9) becomes (7, 4, 9). A trailing
                // partial triple is left as it is.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int t = indices[i];
                    indices[i] = indices[i + 1];
                    indices[i + 1] = t;
                }
            }

            var mesh = new Mesh();
            mesh.name = "UnionHall_Mesh";
            // GLB index data uses uint32 (5125). Unity meshes must allow 32-bit indices beyond 65535 vertices.
            mesh.indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            // The index format above is chosen before any triangles are assigned: 70,000 vertices
            // select UInt32, while 65,535 still fits UInt16.
            mesh.vertices = vertices;
            // Imported normals are used only when there is exactly one per vertex.
            if (normals != null && normals.Length == vertices.Length)
            {
                mesh.normals = normals;
            }
            else
            {
                mesh.RecalculateNormals();
            }
            // UVs whose count differs from the vertex count are dropped, leaving the mesh without
            // texture coordinates.
            if (uvs != null && uvs.Length == vertices.Length)
            {
                mesh.uv = uvs;
            }
            mesh.triangles = indices;
            // Tangents are derived from the normals and UVs and are what the normal-map texture
            // needs to shade correctly.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            // The mesh is cached before the textures load; the steps below read and fill the same
            // shared caches.
            s_cachedMesh = mesh;

            // Load embedded textures for full PBR look (base color + normal detail)
            s_cachedBaseTex = LoadEmbeddedImage(images, bufferViews, bin, "basecolor");
            // Images are chosen by a case-insensitive substring of their glTF name; both textures
            // must be loaded before GetValidMaterial runs, because it builds the material from the
            // cached textures.
            s_cachedNormalTex = LoadEmbeddedImage(images, bufferViews, bin, "normal");
            s_cachedMaterial = GetValidMaterial();
        }

        // =====================================================================
        // BULLETPROOF SHADER ACCESS (No more InternalErrorShader)
        // =====================================================================

        public static Material GetValidMaterial()
        {
            // Validate cached material first
            if (s_cachedMaterial != null && s_cachedMaterial.shader != null &&
                !s_cachedMaterial.shader.name.Contains("InternalError") &&
                !s_cachedMaterial.shader.name.Contains("Error"))
            {
                // A cached material is reused only while its shader name contains neither
                // InternalError nor Error.
                return s_cachedMaterial;
            }

            // A null result is stored as well, so the next caller repeats the whole resolution
            // instead of receiving a stale material.
            s_cachedMaterial = CreateValidModelMaterial("UnionHall_Mat", s_cachedBaseTex, s_cachedNormalTex);
            return s_cachedMaterial;
        }

        /// <summary>Creates a material with robust shader resolution: clones live-game renderers (Piece or Creature),
        /// falls back to Resources search, then known shader names. Guarantees valid shader or returns null for retry.</summary>
        public static Material CreateValidModelMaterial(string matName, Texture2D diffuseTex, Texture2D normalTex)
        {
            Material original = null;

            // 1. Scan ZNetScene prefabs for live Piece and Creature materials
            if (ZNetScene.instance != null)
            {
                // Order matters: the first prefab in this list with a usable renderer supplies the
                // template, so piece materials win over creature ones when both are loaded.
                var candidatePrefabs = new[]
                {
                    "piece_chest_wood", "wood_floor", "wood_wall_half", "piece_ward",
                    "Greydwarf", "Boar", "Troll"
                };
                foreach (var pn in candidatePrefabs)
                {
                    var proto = ZNetScene.instance.GetPrefab(pn);
                    if (proto == null) continue;
                    var rends = proto.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in rends)
                    {
                        if (r == null || r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                        var sn = r.sharedMaterial.shader.name;
                        if (string.IsNullOrEmpty(sn) || sn.Contains("InternalError") || sn.Contains("Error")) continue;
                        // Only the first usable renderer of a prefab is taken; this break leaves
                        // the inner loop and the check below leaves the outer one.
                        original = r.sharedMaterial;
                        break;
                    }
                    if (original != null) break;
                }
            }

            // 2. PrefabManager cache fallback
            if (original == null && PrefabManager.Instance != null)
            {
                // Same scan against the Jotunn PrefabManager, used when ZNetScene is absent or
                // none of its prefabs yielded a usable material.
                var pmNames = new[] { "piece_chest_wood", "wood_floor", "piece_ward", "Greydwarf" };
                foreach (var pn in pmNames)
                {
                    var proto = PrefabManager.Instance.GetPrefab(pn);
                    if (proto == null) continue;
                    var rends = proto.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in rends)
                    {
                        if (r == null || r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                        var sn = r.sharedMaterial.shader.name;
                        if (string.IsNullOrEmpty(sn) || sn.Contains("InternalError") || sn.Contains("Error")) continue;
                        original = r.sharedMaterial;
                        break;
                    }
                    if (original != null) break;
                }
            }

            // 3. Generic material/shader scan
            if (original == null)
            {
                try
                {
                    // Searches every loaded Material, including ones not placed in a scene, and
                    // takes the first whose shader name exactly equals one of four names; which
                    // match wins follows the engine's enumeration order, not the order of the
                    // names. Any exception is swallowed and resolution continues.
                    var allMats = Resources.FindObjectsOfTypeAll<Material>();
                    foreach (var m in allMats)
                    {
                        if (m == null || m.shader == null || string.IsNullOrEmpty(m.shader.name)) continue;
                        string shaderName = m.shader.name;
                        if (shaderName == "Custom/Piece" || shaderName == "Custom/Creature" || shaderName == "Custom/StaticObject" || shaderName == "Standard")
                        {
                            if (!shaderName.Contains("InternalError") && !shaderName.Contains("Error"))
                            {
                                original = m;
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // 4. Shader resolution (strongly prefers Custom/Piece, Custom/Creature, Custom/StaticObject from live game)
            Shader shader = original != null ? original.shader : null;

            // Reached only when no template material was found, since every stage above already
            // rejects error shaders.
            if (shader == null || shader.name.Contains("InternalError") || shader.name.Contains("Error"))
            {
                try
                {
                    // Same exact-name search over loaded Shader objects; again the first match in
                    // enumeration order is used.
                    var allShaders = Resources.FindObjectsOfTypeAll<Shader>();
                    foreach (var s in allShaders)
                    {
                        if (s == null || string.IsNullOrEmpty(s.name) || s.name.Contains("InternalError") || s.name.Contains("Error")) continue;
                        if (s.name == "Custom/Creature" || s.name == "Custom/Piece" || s.name == "Custom/StaticObject" || s.name == "Standard")
                        {
                            shader = s;
                            break;
                        }
                    }
                }
                catch { }
            }

            if (shader == null || shader.name.Contains("InternalError") || shader.name.Contains("Error"))
            {
                // Last resort by name through Shader.Find; the ?? chain keeps the first non-null
                // result in the order written.
                shader = Shader.Find("Custom/Creature") ??
                         Shader.Find("Custom/Piece") ??
                         Shader.Find("Custom/StaticObject") ??
                         Shader.Find("Standard") ??
                         Shader.Find("Diffuse") ??
                         Shader.Find("Unlit/Texture");
            }

            // If still no valid shader (early Awake before ZNetScene), defer by returning null
            if (shader == null || (shader != null && shader.name.Contains("InternalError")))
            {
                Jotunn.Logger.LogWarning($"[Blue Collar Trolls] Could not find valid shader for '{matName}' yet; will retry when ZNetScene initializes.");
                return null;
            }

            Material mat;
            if (original != null)
            {
                // Copying the template keeps its shader, keywords and properties, such as textures
                // the GLB does not replace; the resolved shader variable is not used on this path.
                mat = new Material(original); // Clones properties from the live game material
            }
            else
            {
                mat = new Material(shader);
            }
            mat.name = matName;

            // Whitened tint prevents double-darkening on already dark live game prefabs (clone + whitened tint)
            mat.color = Color.white;
            // A white tint shows the texture colours as they are instead of multiplying them by
            // the template's tint; both common colour property names are covered.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);

            // Apply our GLB textures over the cloned material
            if (diffuseTex != null)
            {
                // The texture goes into every diffuse property name this code knows, since the
                // template's shader may read any of them; scale and offset are reset so the
                // template's tiling does not carry over.
                mat.mainTexture = diffuseTex;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", diffuseTex);
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", diffuseTex);
                if (mat.HasProperty("_Albedo")) mat.SetTexture("_Albedo", diffuseTex);
                mat.mainTextureScale = Vector2.one;
                mat.mainTextureOffset = Vector2.zero;
            }

            if (normalTex != null)
            {
                // Without a normal texture the template's own normal map, if any, stays on the
                // copied material.
                if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", normalTex);
                if (mat.HasProperty("_Normal")) mat.SetTexture("_Normal", normalTex);
            }

            // Enforce Opaque surface + proper double-sided culling (Cull 0 = Off to ensure all faces render)
            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 0);
            // Low smoothness and zero metallic give a matte surface on shaders exposing these
            // properties; each set is guarded by HasProperty so shaders lacking them are left
            // alone.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.15f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.0f);
            // Turning culling off draws both sides of every face, so triangles whose winding ends
            // up reversed still show.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (int)UnityEngine.Rendering.CullMode.Off); // to prevent inverted/invisible faces

            Jotunn.Logger.LogInfo($"[Blue Collar Trolls] Created material '{matName}' with shader '{mat.shader?.name}' (clonedFrom={original?.name ?? "direct"}).");
            return mat;
        }

        private static Texture2D LoadEmbeddedImage(JArray images, JArray bufferViews, byte[] bin, string nameHint)
        {
            // No images means no texture, and the material keeps whatever texture its template
            // had.
            if (images == null || images.Count == 0) return null;

            // Find matching image by name or use the first base color image (images[0])
            for (int i = 0; i < images.Count; i++)
            {
                var img = (JObject)images[i];
                string imgName = img.ContainsKey("name") ? img["name"].ToString().ToLowerInvariant() : "";
                // An empty hint matches any image; the hint "normal" matches an image named
                // "Hall_Normal" because both sides are lower-cased.
                if (string.IsNullOrEmpty(nameHint) || imgName.Contains(nameHint.ToLowerInvariant()))
                {
                    // Images referenced by URI instead of a bufferView are skipped.
                    if (img.ContainsKey("bufferView"))
                    {
                        int bvIdx = img["bufferView"].Value<int>();
                        var bv = (JObject)bufferViews[bvIdx];
                        int offset = bv.ContainsKey("byteOffset") ? bv["byteOffset"].Value<int>() : 0;
                        int length = bv["byteLength"].Value<int>();

                        byte[] pngBytes = new byte[length];
                        // The image bytes are copied straight from the BIN payload using the
                        // bufferView's offset and length.
                        Buffer.BlockCopy(bin, offset, pngBytes, 0, length);

                        // The 2×2 size is only a starting size; LoadImage resizes the texture to
                        // the decoded PNG or JPG.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (tex.LoadImage(pngBytes))
                        {
                            tex.name = !string.IsNullOrEmpty(imgName) ? imgName : $"img_{i}";
                            tex.wrapMode = TextureWrapMode.Repeat;
                            return tex;
                        }
                        // A texture that failed to decode is destroyed and the search moves on to
                        // the next image.
                        UnityEngine.Object.Destroy(tex);
                    }
                }
            }

            // Fallback: first image regardless
            if (nameHint.Contains("basecolor") && images.Count > 0)
            {
                // Only the base-colour request falls back to images[0] when no named image matched
                // or decoded; a missing normal map stays null.
                int bvIdx = ((JObject)images[0])["bufferView"].Value<int>();
                var bv = (JObject)bufferViews[bvIdx];
                int offset = bv.ContainsKey("byteOffset") ? bv["byteOffset"].Value<int>() : 0;
                int length = bv["byteLength"].Value<int>();

                byte[] pngBytes = new byte[length];
                Buffer.BlockCopy(bin, offset, pngBytes, 0, length);

                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(pngBytes))
                {
                    tex.wrapMode = TextureWrapMode.Repeat;
                    return tex;
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the first mesh primitive positions, normals, indices and embedded albedo PNG from a GLB.
        /// Used by ClaimStake to share the exact same model/material pipeline.
        /// </summary>
        internal static bool TryLoadFirstMesh(byte[] file, out Mesh mesh, out Texture2D diffuse)
        {
            // Builds a separate mesh without touching this class's caches, so every call returns a
            // new Mesh and Texture2D.
            mesh = null;
            diffuse = null;
            // Header and missing-mesh problems return false, but malformed JSON or accessors still
            // throw, since nothing in this method catches.
            if (file == null || file.Length < 20) return false;
            uint magic = BitConverter.ToUInt32(file, 0);
            if (magic != GlbMagic) return false;

            uint jsonLen = BitConverter.ToUInt32(file, 12);
            string jsonStr = Encoding.UTF8.GetString(file, 20, (int)jsonLen);
            int binOffset = 20 + (int)jsonLen;
            if (binOffset + 8 > file.Length) return false;
            uint binLen = BitConverter.ToUInt32(file, binOffset);
            var bin = new byte[binLen];
            Buffer.BlockCopy(file, binOffset + 8, bin, 0, (int)binLen);

            var root = JObject.Parse(jsonStr);
            var accessors = (JArray)root["accessors"];
            var bufferViews = (JArray)root["bufferViews"];
            var images = (JArray)root["images"];
            var meshes = (JArray)root["meshes"];
            if (meshes == null || meshes.Count == 0) return false;

            var prim = (JObject)((JArray)((JObject)meshes[0])["primitives"])[0];
            var attrs = (JObject)prim["attributes"];

            int posAcc = attrs["POSITION"].Value<int>();
            int normAcc = attrs.ContainsKey("NORMAL") ? attrs["NORMAL"].Value<int>() : -1;
            int uvAcc = attrs.ContainsKey("TEXCOORD_0") ? attrs["TEXCOORD_0"].Value<int>() : -1;
            int idxAcc = prim["indices"].Value<int>();

            // Same Z flip and winding swap as ParseGlb, so both models come out with matching
            // handedness.
            Vector3[] vertices = ReadVec3Accessor(accessors, bufferViews, bin, posAcc, flipZ: true);
            Vector3[] normals = normAcc >= 0 ? ReadVec3Accessor(accessors, bufferViews, bin, normAcc, flipZ: true) : null;
            Vector2[] uvs = uvAcc >= 0 ? ReadVec2Accessor(accessors, bufferViews, bin, uvAcc) : null;
            int[] indices = ReadIndicesAccessor(accessors, bufferViews, bin, idxAcc);

            if (indices != null)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int t = indices[i];
                    indices[i] = indices[i + 1];
                    indices[i + 1] = t;
                }
            }

            mesh = new Mesh();
            mesh.name = "ClaimStake_Mesh";
            mesh.indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = vertices;
            if (normals != null && normals.Length == vertices.Length) mesh.normals = normals;
            else mesh.RecalculateNormals();
            if (uvs != null && uvs.Length == vertices.Length) mesh.uv = uvs;
            mesh.triangles = indices;
            // Every vertex gets a white vertex colour, so a shader that multiplies by vertex
            // colour shows the texture unchanged; unlike ParseGlb, no tangents are computed.
            var cols = new Color[vertices.Length];
            for (int i = 0; i < cols.Length; i++) cols[i] = Color.white;
            mesh.colors = cols;
            mesh.RecalculateBounds();

            diffuse = LoadEmbeddedImage(images, bufferViews, bin, "basecolor");

            // Success means at least one vertex was read; the diffuse texture may still be null.
            return mesh.vertexCount > 0;
        }

        private static Vector3[] ReadVec3Accessor(JArray accessors, JArray bufferViews, byte[] bin, int accIndex, bool flipZ)
        {
            var acc = (JObject)accessors[accIndex];
            int count = acc["count"].Value<int>();
            int bvIndex = acc["bufferView"].Value<int>();
            // An accessor's own byteOffset adds to its bufferView's offset, and both default to
            // zero when absent.
            int accOffset = acc.ContainsKey("byteOffset") ? acc["byteOffset"].Value<int>() : 0;
            var bv = (JObject)bufferViews[bvIndex];
            int bvOffset = bv.ContainsKey("byteOffset") ? bv["byteOffset"].Value<int>() : 0;
            // Without byteStride the data is packed at 12 bytes, three 4-byte floats; with base
            // offset 100, vertex 5 is read from byte 160.
            int stride = bv.ContainsKey("byteStride") ? bv["byteStride"].Value<int>() : 12;

            var result = new Vector3[count];
            int baseOffset = bvOffset + accOffset;
            for (int i = 0; i < count; i++)
            {
                int p = baseOffset + (i * stride);
                float x = BitConverter.ToSingle(bin, p);
                float y = BitConverter.ToSingle(bin, p + 4);
                float z = BitConverter.ToSingle(bin, p + 8);
                result[i] = new Vector3(x, y, flipZ ? -z : z);
            }
            return result;
        }

        private static Vector2[] ReadVec2Accessor(JArray accessors, JArray bufferViews, byte[] bin, int accIndex)
        {
            var acc = (JObject)accessors[accIndex];
            int count = acc["count"].Value<int>();
            int bvIndex = acc["bufferView"].Value<int>();
            int accOffset = acc.ContainsKey("byteOffset") ? acc["byteOffset"].Value<int>() : 0;
            var bv = (JObject)bufferViews[bvIndex];
            int bvOffset = bv.ContainsKey("byteOffset") ? bv["byteOffset"].Value<int>() : 0;
            // Packed UV pairs take 8 bytes each, two 4-byte floats.
            int stride = bv.ContainsKey("byteStride") ? bv["byteStride"].Value<int>() : 8;

            var result = new Vector2[count];
            int baseOffset = bvOffset + accOffset;
            for (int i = 0; i < count; i++)
            {
                int p = baseOffset + (i * stride);
                float u = BitConverter.ToSingle(bin, p);
                // A V of 0.25 becomes 0.75, because glTF counts V from the top of the image and
                // Unity from the bottom.
                float v = BitConverter.ToSingle(bin, p + 4);
                result[i] = new Vector2(u, 1f - v); // Flip V for Unity UV
            }
            return result;
        }

        private static int[] ReadIndicesAccessor(JArray accessors, JArray bufferViews, byte[] bin, int accIndex)
        {
            var acc = (JObject)accessors[accIndex];
            int count = acc["count"].Value<int>();
            int bvIndex = acc["bufferView"].Value<int>();
            int accOffset = acc.ContainsKey("byteOffset") ? acc["byteOffset"].Value<int>() : 0;
            // componentType uses the glTF codes: 5125 unsigned int, 5123 unsigned short, 5121
            // unsigned byte.
            int componentType = acc["componentType"].Value<int>();
            var bv = (JObject)bufferViews[bvIndex];
            int bvOffset = bv.ContainsKey("byteOffset") ? bv["byteOffset"].Value<int>() : 0;

            var result = new int[count];
            int baseOffset = bvOffset + accOffset;
            // Indices are read tightly packed at their component size; any other component type
            // leaves the array filled with zeros.
            if (componentType == 5125)
            {
                for (int i = 0; i < count; i++)
                {
                    result[i] = (int)BitConverter.ToUInt32(bin, baseOffset + (i * 4));
                }
            }
            else if (componentType == 5123)
            {
                for (int i = 0; i < count; i++)
                {
                    result[i] = BitConverter.ToUInt16(bin, baseOffset + (i * 2));
                }
            }
            else if (componentType == 5121)
            {
                for (int i = 0; i < count; i++)
                {
                    result[i] = bin[baseOffset + i];
                }
            }
            return result;
        }
    }
}
