/*
 * Turns a Wavefront OBJ file into a Unity GameObject whose "VisualMesh" child carries the parsed
 * mesh and a material, then gives that material the shader and settings of a material taken from
 * the game's own prefabs. Load parses the text into vertex lists, triangulates the faces, looks
 * for a diffuse texture and calls CreatePlotMaterial. When no game material can be found yet, new
 * materials wait in s_pendingMaterials. RepairPendingMaterials, called again later, finishes them
 * once a game material exists and then, at most once a second, repairs the renderers on every
 * FarmPlot. The cached template in s_liveMaterial and the name-to-texture map in s_albedoByName
 * are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Minimal Wavefront OBJ loader.
    ///
    /// The model is a .obj + .mtl + diffuse texture set. The diffuse texture is
    /// found through the .mtl file's map_Kd entry or by a list of usual file names.
    /// </summary>
    internal static class ObjLoader
    {
        /// <summary>
        /// A material made before any game material could be found, kept together with the texture
        /// it should end up showing, so RepairPendingMaterials can finish it later.
        /// </summary>
        private struct PendingPlotMaterial
        {
            public Material Material;
            /// <summary>
            /// Kept beside the material because copying properties from the game material replaces
            /// its textures, so the diffuse has to be assigned again afterwards.
            /// </summary>
            public Texture Diffuse;
        }

        /// <summary>
        /// Filled by CreatePlotMaterial and CreateAlbedoMaterial, and emptied in one pass by
        /// RepairPendingMaterials once a game material is found.
        /// </summary>
        private static readonly List<PendingPlotMaterial> s_pendingMaterials =
            new List<PendingPlotMaterial>();

        /// <summary>Last good live material template.</summary>
        private static Material s_liveMaterial;

        /// <summary>Material name → diffuse (for late repair).</summary>
        private static readonly Dictionary<string, Texture> s_albedoByName =
            new Dictionary<string, Texture>();

        /// <summary>
        /// Time.time at which the next sweep over all plots may run. It starts at zero, so the
        /// first call that has a game material sweeps at once.
        /// </summary>
        private static float s_nextPlotSweep;

        /// <summary>
        /// Loads a .obj file and returns a root GameObject containing a child
        /// "VisualMesh" with a MeshFilter + MeshRenderer.
        /// </summary>
        public static GameObject Load(string objPath, Shader shader, bool addCollider = false)
        {
            // Returns null after logging for an empty or missing path, an unreadable file, or a
            // file with no usable triangles. Otherwise the caller gets a new root object.
            if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath))
            {
                Jotunn.Logger.LogWarning(
                    $"Blue Collar Trolls: OBJ file not found: {objPath}");
                return null;
            }

            Jotunn.Logger.LogInfo($"Blue Collar Trolls: loading OBJ model: {objPath}");

            string dir = Path.GetDirectoryName(objPath);

            string[] lines;
            try
            {
                lines = File.ReadAllLines(objPath);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError(
                    $"Blue Collar Trolls: could not read OBJ file: {e.Message}");
                return null;
            }

            // The src lists hold the file's v, vt and vn entries in file order, so OBJ's 1-based
            // indices map to list index minus one. The mesh lists hold one Unity vertex per
            // distinct corner token.
            var srcPositions = new List<Vector3>();
            var srcUVs = new List<Vector2>();
            var srcNormals = new List<Vector3>();

            var meshVertices = new List<Vector3>();
            var meshUVs = new List<Vector2>();
            var meshNormals = new List<Vector3>();
            var meshTriangles = new List<int>();

            // Maps a face corner token such as "3/7/2" to the Unity vertex made for it, so a
            // corner repeated across faces reuses one vertex. Two different tokens always make
            // separate vertices.
            var cache = new Dictionary<string, int>();
            string mtlLibName = null;

            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li].Trim();
                // Blank lines, single-character lines and # comments are skipped. Lines starting
                // with any other keyword, such as o, g, s or usemtl, match none of the branches
                // below and are ignored.
                if (line.Length < 2 || line[0] == '#')
                {
                    continue;
                }

                if (line.StartsWith("v ") || line.StartsWith("v\t"))
                {
                    // Parsing uses the invariant culture so a decimal point reads the same under
                    // every system locale. A value that fails to parse throws, and that exception
                    // propagates out of Load to the caller.
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4)
                    {
                        float x = float.Parse(p[1], CultureInfo.InvariantCulture);
                        float y = float.Parse(p[2], CultureInfo.InvariantCulture);
                        float z = float.Parse(p[3], CultureInfo.InvariantCulture);
                        // X is negated to move OBJ's right-handed coordinates into Unity's
                        // left-handed space. Normals read from vn lines get the same flip so they
                        // stay matched to the surface.
                        srcPositions.Add(new Vector3(-x, y, z));
                    }
                }
                else if (line.StartsWith("vt ") || line.StartsWith("vt\t"))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 3)
                    {
                        float u = float.Parse(p[1], CultureInfo.InvariantCulture);
                        float v = float.Parse(p[2], CultureInfo.InvariantCulture);
                        // Only u and v are read; a third vt component, if present, is ignored.
                        srcUVs.Add(new Vector2(u, v));
                    }
                }
                else if (line.StartsWith("vn ") || line.StartsWith("vn\t"))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4)
                    {
                        float nx = float.Parse(p[1], CultureInfo.InvariantCulture);
                        float ny = float.Parse(p[2], CultureInfo.InvariantCulture);
                        float nz = float.Parse(p[3], CultureInfo.InvariantCulture);
                        srcNormals.Add(new Vector3(-nx, ny, nz));
                    }
                }
                else if (line.StartsWith("mtllib ", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the last mtllib line counts. The name after the keyword is kept whole,
                    // including any spaces, and is resolved later against the OBJ's folder.
                    mtlLibName = line.Substring(7).Trim();
                }
                else if (line.StartsWith("f ") || line.StartsWith("f\t"))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A face needs at least three corners after the f keyword; shorter lines make
                    // no triangles.
                    if (p.Length < 4)
                    {
                        continue;
                    }

                    int[] polyIdx = new int[p.Length - 1];
                    for (int pi = 1; pi < p.Length; pi++)
                    {
                        string tok = p[pi];
                        int unified;
                        if (!cache.TryGetValue(tok, out unified))
                        {
                            string[] parts = tok.Split('/');
                            // Corner tokens take the forms v, v/vt, v//vn or v/vt/vn. The position
                            // index is required, while empty vt or vn slots are treated as absent.
                            int posIdx = int.Parse(parts[0]);
                            if (posIdx < 0)
                            {
                                // A negative index counts back from the entries read so far. With
                                // 10 positions, -1 becomes 10 and reads srcPositions[9], the
                                // latest one.
                                posIdx = srcPositions.Count + posIdx + 1;
                            }

                            Vector3 pos = srcPositions[posIdx - 1];

                            // Corners without a texture index get UV (0,0), and corners without a
                            // normal index get straight up.
                            Vector2 uv = Vector2.zero;
                            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                            {
                                int uvIdx = int.Parse(parts[1]);
                                if (uvIdx < 0)
                                {
                                    uvIdx = srcUVs.Count + uvIdx + 1;
                                }

                                uv = srcUVs[uvIdx - 1];
                            }

                            Vector3 nrm = Vector3.up;
                            if (parts.Length > 2 && !string.IsNullOrEmpty(parts[2]))
                            {
                                int nrmIdx = int.Parse(parts[2]);
                                if (nrmIdx < 0)
                                {
                                    nrmIdx = srcNormals.Count + nrmIdx + 1;
                                }

                                nrm = srcNormals[nrmIdx - 1];
                                // Normals shorter than 0.01 (squared length under 1e-4) become
                                // straight up instead of being normalized; all others are scaled
                                // to unit length.
                                nrm = nrm.sqrMagnitude > 1e-4f ? nrm.normalized : Vector3.up;
                            }

                            unified = meshVertices.Count;
                            meshVertices.Add(pos);
                            meshUVs.Add(uv);
                            meshNormals.Add(nrm);
                            cache[tok] = unified;
                        }

                        polyIdx[pi - 1] = unified;
                    }

                    // Fan triangulation from the first corner: a quad a,b,c,d gives (a,b,c) and
                    // (a,c,d), so an n-corner face yields up to n-2 triangles.
                    for (int fan = 1; fan < polyIdx.Length - 1; fan++)
                    {
                        int ia = polyIdx[0];
                        int ib = polyIdx[fan];
                        int ic = polyIdx[fan + 1];

                        // A triangle is dropped as degenerate when it reuses a vertex index, or
                        // when its cross product has squared length under 1e-10, meaning an area
                        // under about 5e-6.
                        if (ia == ib || ia == ic || ib == ic)
                        {
                            continue;
                        }

                        Vector3 va = meshVertices[ia];
                        Vector3 vb = meshVertices[ib];
                        Vector3 vc = meshVertices[ic];
                        Vector3 area = Vector3.Cross(vb - va, vc - va);
                        if (area.sqrMagnitude < 1e-10f)
                        {
                            continue;
                        }

                        meshTriangles.Add(ia);
                        meshTriangles.Add(ib);
                        meshTriangles.Add(ic);
                    }
                }
            }

            // A file whose faces were all dropped counts as empty, even if it had positions.
            if (meshVertices.Count == 0 || meshTriangles.Count == 0)
            {
                Jotunn.Logger.LogWarning(
                    "Blue Collar Trolls: OBJ file contained no valid geometry.");
                return null;
            }

            var mesh = new Mesh();
            mesh.name = Path.GetFileNameWithoutExtension(objPath);
            // 32-bit indices lift the 16-bit limit of 65535 vertices per mesh.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(meshVertices);
            mesh.SetTriangles(meshTriangles, 0);

            if (meshUVs.Count == meshVertices.Count)
            {
                mesh.SetUVs(0, meshUVs);
            }

            // Normals from the file are used only if the file had at least one vn entry. Otherwise
            // Unity computes normals from the triangles.
            if (srcNormals.Count > 0 && meshNormals.Count == meshVertices.Count)
            {
                mesh.SetNormals(meshNormals);
            }
            else
            {
                mesh.RecalculateNormals();
            }

            // Every vertex gets white vertex color and a fixed +X tangent with handedness +1, so
            // shaders that read these channels get defined values rather than no data.
            var vertColors = new Color[meshVertices.Count];
            for (int i = 0; i < vertColors.Length; i++)
            {
                vertColors[i] = Color.white;
            }

            mesh.colors = vertColors;

            var tangs = new Vector4[meshVertices.Count];
            for (int i = 0; i < tangs.Length; i++)
            {
                tangs[i] = new Vector4(1f, 0f, 0f, 1f);
            }

            mesh.tangents = tangs;
            // Bounds are computed after all vertex data is set; the optional collider below is
            // sized from them.
            mesh.RecalculateBounds();

            string baseName = Path.GetFileNameWithoutExtension(objPath);
            // A null texture is passed on as is. The material then shows whatever texture it takes
            // from the game material, or none if it stays pending.
            Texture2D diffuse = ResolveDiffuseTexture(dir, mtlLibName, baseName);

            var root = new GameObject(baseName);
            var visual = new GameObject("VisualMesh");
            visual.transform.SetParent(root.transform, false);

            var mf = visual.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            var mr = visual.AddComponent<MeshRenderer>();
            Material mat = CreatePlotMaterial(shader, diffuse, baseName);
            mr.sharedMaterial = mat;

            // The box matches the mesh bounds in the VisualMesh child's own space, so it follows
            // that child's transform.
            if (addCollider)
            {
                var col = visual.AddComponent<BoxCollider>();
                col.size = mesh.bounds.size;
                col.center = mesh.bounds.center;
            }

            Jotunn.Logger.LogInfo(
                $"Blue Collar Trolls: OBJ loaded successfully - {meshVertices.Count} vertices, " +
                $"{meshTriangles.Count / 3} triangles, shader '{(mat.shader != null ? mat.shader.name : "none")}'.");

            return root;
        }

        /// <summary>
        /// Starts the material on the requested shader, or on Unity's built-in error shader when
        /// none is given, and records its diffuse under the material name for ApplyToPlot. With a
        /// game material available it is finished at once. Otherwise it is queued and keeps its
        /// starting shader, with no texture, until RepairPendingMaterials runs.
        /// </summary>
        private static Material CreatePlotMaterial(Shader requested, Texture2D diffuse, string baseName)
        {
            var mat = new Material(requested != null ? requested : Shader.Find("Hidden/InternalErrorShader"));
            mat.name = baseName + "_Mat";
            RememberAlbedo(mat.name, diffuse);

            Material live = FindLiveMaterial();
            if (live != null)
            {
                ApplyLiveAlbedo(mat, live, diffuse);
            }
            else
            {
                s_pendingMaterials.Add(new PendingPlotMaterial
                {
                    Material = mat,
                    Diffuse = diffuse
                });
            }

            Jotunn.Logger.LogInfo(
                $"Blue Collar Trolls: plot material '{mat.name}' " +
                $"shader '{(mat.shader != null ? mat.shader.name : "none")}' " +
                $"brightness {(live != null ? "from " + live.name : "waiting for a creature")}, " +
                $"diffuse {(diffuse != null ? diffuse.width + "x" + diffuse.height : "missing")}.");

            return mat;
        }

        /// <summary>
        /// Copies every property of the game material onto mat, then restores the name and forces
        /// the settings this loader relies on. The shader is taken over only if
        /// FarmPlotModel.IsUsableShader accepts it; otherwise mat keeps its own shader with the
        /// copied values.
        /// </summary>
        private static void ApplyLiveAlbedo(Material mat, Material live, Texture diffuse)
        {
            // The name is saved before the copy and restored after it, since ApplyToPlot finds
            // stored diffuse textures by this name.
            string keepName = mat.name;
            var liveShader = live.shader;
            mat.CopyPropertiesFromMaterial(live);
            if (FarmPlotModel.IsUsableShader(liveShader))
            {
                mat.shader = liveShader;
            }

            mat.name = keepName;
            // _NORMALMAP is turned off through DisableKeyword and also filtered out of the keyword
            // array, so it is absent from both the keyword state and the list copied from the game
            // material.
            mat.DisableKeyword("_NORMALMAP");
            string[] keywords = mat.shaderKeywords;
            if (keywords != null && keywords.Length > 0)
            {
                var kept = new List<string>(keywords.Length);
                for (int i = 0; i < keywords.Length; i++)
                {
                    if (keywords[i] != "_NORMALMAP")
                    {
                        kept.Add(keywords[i]);
                    }
                }

                mat.shaderKeywords = kept.ToArray();
            }

            // White base colors keep the game material's tint from coloring the diffuse texture.
            // Each property is set only where the shader declares it.
            mat.color = Color.white;
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }

            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", Color.white);
            }

            if (mat.HasProperty("_Cull"))
            {
                // With culling off, both faces of each triangle are drawn, and doubleSidedGI makes
                // global illumination treat the back faces the same way.
                mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }

            mat.doubleSidedGI = true;
            // The Geometry queue draws the material with opaque objects, whatever queue was copied
            // from the game material.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

            // With no diffuse, the textures copied from the game material stay in place. Otherwise
            // the texture goes into each of the three texture slots the shader has, and tiling and
            // offset are reset so the game material's values do not scale or shift it.
            if (diffuse != null)
            {
                mat.mainTexture = diffuse;
                AssignTexture(mat, "_MainTex", diffuse);
                AssignTexture(mat, "_BaseMap", diffuse);
                AssignTexture(mat, "_Albedo", diffuse);
                mat.mainTextureScale = Vector2.one;
                mat.mainTextureOffset = Vector2.zero;
            }
        }

        /// <summary>
        /// Uses the same finishing path as CreatePlotMaterial, for callers that only have a name
        /// and a texture. The material always starts on the error shader, is finished now or queued
        /// for RepairPendingMaterials, and nothing is logged.
        /// </summary>
        internal static Material CreateAlbedoMaterial(string materialName, Texture diffuse)
        {
            var mat = new Material(Shader.Find("Hidden/InternalErrorShader"));
            mat.name = materialName;
            RememberAlbedo(mat.name, diffuse);

            Material live = FindLiveMaterial();
            if (live != null)
            {
                ApplyLiveAlbedo(mat, live, diffuse);
            }
            else
            {
                s_pendingMaterials.Add(new PendingPlotMaterial { Material = mat, Diffuse = diffuse });
            }

            return mat;
        }

        /// <summary>
        /// Repairs one plot's renderers with the cached game material. Does nothing while no game
        /// material can be found, or when plot is null.
        /// </summary>
        internal static void RefreshPlot(FarmPlot plot)
        {
            Material live = LiveMaterial();
            if (live == null || plot == null)
            {
                return;
            }

            ApplyToPlot(plot, live);
        }

        /// <summary>
        /// Each call returns at once while no game material exists. The first call that finds one
        /// finishes every queued material in a single pass.
        /// </summary>
        internal static void RepairPendingMaterials()
        {
            Material live = LiveMaterial();
            if (live == null)
            {
                return;
            }

            if (s_pendingMaterials.Count > 0)
            {
                for (int i = 0; i < s_pendingMaterials.Count; i++)
                {
                    Material mat = s_pendingMaterials[i].Material;
                    // Materials destroyed while waiting compare equal to null under Unity's rules
                    // and are skipped; they still leave the queue when it is cleared.
                    if (mat == null)
                    {
                        continue;
                    }

                    Texture diffuse = s_pendingMaterials[i].Diffuse;
                    // Recording the texture again stores it under the material's current name, for
                    // ApplyToPlot to look up.
                    RememberAlbedo(mat.name, diffuse);
                    ApplyLiveAlbedo(mat, live, diffuse);
                    Jotunn.Logger.LogInfo(
                        $"Blue Collar Trolls: repaired plot material '{mat.name}' " +
                        $"from '{live.name}' shader '{(mat.shader != null ? mat.shader.name : "none")}', " +
                        $"diffuse {(diffuse != null ? diffuse.width + "x" + diffuse.height : "missing")}.");
                }

                s_pendingMaterials.Clear();
            }

            // The queue step runs on every call, but the plot sweep below runs at most once per
            // second of game time.
            if (Time.time < s_nextPlotSweep)
            {
                return;
            }

            s_nextPlotSweep = Time.time + 1f;
            IReadOnlyList<FarmPlot> plots = FarmPlot.Instances;
            for (int p = 0; p < plots.Count; p++)
            {
                ApplyToPlot(plots[p], live);
            }
        }

        /// <summary>
        /// Returns the cached game material while it still exists and its shader is usable.
        /// Otherwise it searches again and caches the result, null included, so every call without
        /// a valid cache repeats the full prefab search.
        /// </summary>
        private static Material LiveMaterial()
        {
            if (s_liveMaterial != null && FarmPlotModel.IsUsableShader(s_liveMaterial.shader))
            {
                return s_liveMaterial;
            }

            s_liveMaterial = FindLiveMaterial();
            return s_liveMaterial;
        }

        /// <summary>
        /// Gives each renderer under the plot, inactive ones included, a fresh copy of the game
        /// material that carries its diffuse. Renderers already on a usable shader with a main
        /// texture are left alone, as are those whose diffuse cannot be found.
        /// </summary>
        private static void ApplyToPlot(FarmPlot plot, Material live)
        {
            if (plot == null)
            {
                return;
            }

            Renderer[] renderers = plot.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer rend = renderers[r];
                Material mat = rend != null ? rend.sharedMaterial : null;
                if (mat != null && FarmPlotModel.IsUsableShader(mat.shader) &&
                    mat.mainTexture != null)
                {
                    continue;
                }

                Texture diffuse = mat != null ? mat.mainTexture : null;
                if (diffuse == null && mat != null)
                {
                    // Unity adds a " (Instance)" suffix to the names of instanced materials.
                    // Removing it turns "farm_plot_Mat (Instance)" back into the "farm_plot_Mat"
                    // key that RememberAlbedo stored.
                    string key = mat.name.Replace(" (Instance)", "");
                    s_albedoByName.TryGetValue(key, out diffuse);
                }

                // A null renderer has no material and therefore no diffuse, so every renderer that
                // reaches the code below is non-null.
                if (diffuse == null)
                {
                    continue;
                }

                // Each repaired renderer gets its own new Material rather than a shared one.
                var repaired = new Material(live);
                repaired.name = mat != null ? mat.name : "plot_Mat";
                ApplyLiveAlbedo(repaired, live, diffuse);
                rend.sharedMaterial = repaired;
            }
        }

        /// <summary>
        /// Null textures and empty names are ignored, so a later call with a null texture never
        /// erases a stored one. A repeated name keeps the latest texture.
        /// </summary>
        private static void RememberAlbedo(string materialName, Texture diffuse)
        {
            if (!string.IsNullOrEmpty(materialName) && diffuse != null)
            {
                s_albedoByName[materialName] = diffuse;
            }
        }

        /// <summary>
        /// Searches a fixed list of building-piece and creature prefab names for a material with a
        /// usable shader. A shader whose name contains "Piece" or "Static" wins over one containing
        /// "Creature", whatever the prefab order, and within each kind the first match found wins.
        /// Matching is case-sensitive. Returns null when no listed prefab is loaded or no shader
        /// fits.
        /// </summary>
        private static Material FindLiveMaterial()
        {
            string[] candidates =
            {
                "wood_floor", "wood_wall", "piece_wood_wall",
                "Greydwarf", "Boar", "Deer", "Wolf"
            };

            Material pieceMat = null;
            Material creatureMat = null;
            for (int c = 0; c < candidates.Length; c++)
            {
                GameObject prefab = FindNamedPrefab(candidates[c]);
                if (prefab == null)
                {
                    continue;
                }

                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    Material mat = renderers[r] != null ? renderers[r].sharedMaterial : null;
                    if (mat == null || !FarmPlotModel.IsUsableShader(mat.shader))
                    {
                        continue;
                    }

                    string sn = mat.shader.name;
                    if (pieceMat == null &&
                        (sn.IndexOf("Piece", StringComparison.Ordinal) >= 0 ||
                         sn.IndexOf("Static", StringComparison.Ordinal) >= 0))
                    {
                        pieceMat = mat;
                    }

                    if (creatureMat == null &&
                        sn.IndexOf("Creature", StringComparison.Ordinal) >= 0)
                    {
                        creatureMat = mat;
                    }
                }
            }

            return pieceMat != null ? pieceMat : creatureMat;
        }

        /// <summary>
        /// Prefers the prefab registered with the running ZNetScene and falls back to Jotunn's
        /// PrefabManager. Returns null when neither has the prefab or neither exists yet.
        /// </summary>
        private static GameObject FindNamedPrefab(string name)
        {
            if (ZNetScene.instance != null)
            {
                GameObject inScene = ZNetScene.instance.GetPrefab(name);
                if (inScene != null)
                {
                    return inScene;
                }
            }

            return PrefabManager.Instance == null ? null : PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>
        /// Sets the texture only on properties the material's shader declares, so the same call
        /// works whether the shader uses _MainTex, _BaseMap or _Albedo.
        /// </summary>
        private static void AssignTexture(Material mat, string property, Texture texture)
        {
            if (mat != null && mat.HasProperty(property))
            {
                mat.SetTexture(property, texture);
            }
        }

        /// <summary>
        /// Loads the first map_Kd entry in the .mtl whose file exists, with the path taken relative
        /// to the OBJ's folder. Errors while reading the .mtl are swallowed, and the search moves
        /// on to fixed file names.
        /// </summary>
        private static Texture2D ResolveDiffuseTexture(string dir, string mtlLib, string baseName)
        {
            if (!string.IsNullOrEmpty(mtlLib))
            {
                string mtlPath = Path.Combine(dir, mtlLib);
                if (File.Exists(mtlPath))
                {
                    try
                    {
                        string[] mtlLines = File.ReadAllLines(mtlPath);
                        for (int i = 0; i < mtlLines.Length; i++)
                        {
                            string line = mtlLines[i].Trim();
                            if (line.StartsWith("map_Kd ", StringComparison.OrdinalIgnoreCase))
                            {
                                string texName = line.Substring(7).Trim();
                                string texPath = Path.Combine(dir, texName);
                                if (File.Exists(texPath))
                                {
                                    return LoadTextureFromFile(texPath);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Names built from the OBJ's name come first, then generic names. With baseName
            // "farm_plot" the list tries farm_plot_basecolor.jpg, then farm_plot_basecolor.png,
            // then farm_plot.jpg and so on, and the first file present is loaded.
            string[] candidates =
            {
                baseName + "_basecolor.jpg", baseName + "_basecolor.png",
                baseName + ".jpg", baseName + ".png",
                baseName + "_diffuse.jpg", baseName + "_diffuse.png",
                "farm_plot_basecolor.png", "farm_plot_basecolor.jpg",
                "farm_plot.png", "farm_plot.jpg",
                "basecolor.jpg", "basecolor.png"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string path = Path.Combine(dir, candidates[i]);
                if (File.Exists(path))
                {
                    return LoadTextureFromFile(path);
                }
            }

            // Reached only when neither the .mtl nor any listed name leads to an existing file.
            return null;
        }

        /// <summary>
        /// Reads a PNG or JPG into an uncompressed RGBA32 texture without mipmaps. isNormal is
        /// passed on as the linear flag, so normal maps skip sRGB conversion. Returns null when
        /// decoding fails, destroying the partial texture, and logs a warning when reading throws.
        /// </summary>
        public static Texture2D LoadTextureFromFile(string path, bool isNormal = false)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                // image's own dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, isNormal);
                if (tex.LoadImage(data))
                {
                    tex.name = Path.GetFileNameWithoutExtension(path);
                    // Repeat wrapping lets UVs outside 0..1 tile the texture.
                    tex.wrapMode = TextureWrapMode.Repeat;
                    tex.filterMode = FilterMode.Bilinear;

                    Jotunn.Logger.LogInfo(
                        $"Blue Collar Trolls: loaded texture: {Path.GetFileName(path)} ({tex.width}x{tex.height})");
                    return tex;
                }

                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning(
                    $"Blue Collar Trolls: failed to load texture {path}: {e.Message}");
            }

            return null;
        }
    }
}
