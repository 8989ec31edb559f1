/*
 * Builds the placeable farm-plot, garden-bed and tree-planter prefabs. The public Create methods
 * all call one private builder. It makes an inactive root on the "piece" layer with a box collider
 * and tries to load an OBJ found by searching an ordered list of directories. If no model loads,
 * it assembles cube primitives for a soil bed and a wooden frame. The collider height follows the
 * loaded mesh's top, nine snap points are added, and the component attached depends on the bed
 * kind. Wood and soil materials and the two plot icons are cached in static fields and filled
 * lazily from game prefabs, with generated fallbacks when those lookups come up empty.
 */
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Renders a farm plot (or raised Garden Bed) as a wooden frame with a soil bed inside.
    /// </summary>
    public static class FarmPlotModel
    {
        /// <summary>
        /// Shared by every prefab built; set by EnsureMaterials, which returns early only once both
        /// are non-null.
        /// </summary>
        private static Material s_woodMaterial;
        private static Material s_soilMaterial;

        /// <summary>
        /// Only the name depends on the size check, while the size itself passes through unchanged,
        /// so size 6 would build a 6-unit plot named "BCT_FarmPlot4x4".
        /// </summary>
        public static GameObject CreatePlotPrefab(int size)
        {
            string name = size == 8 ? "BCT_FarmPlot8x8" : "BCT_FarmPlot4x4";
            return CreatePlotPrefab(size, null, name);
        }

        /// <summary>Build the planter for a raised Garden Bed or a felled-tree Tree Planter.</summary>
        public static GameObject CreateBedPrefab(string bedKind, string prefabName)
        {
            // A non-empty bedKind makes the builder search bed file names, add a soil cube to a
            // loaded model and attach GardenBed or TreeBed.
            return CreatePlotPrefab(4, bedKind, prefabName); // bed size is fixed at 4x4
        }

        /// <summary>
        /// The root is deactivated first so components added below do not get Awake until the
        /// object is activated.
        /// </summary>
        private static GameObject CreatePlotPrefab(int size, string bedKind, string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            // NameToLayer returns -1 for an unknown layer name, so layer 0 is used instead.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0)
                pieceLayer = 0;
            go.layer = pieceLayer;

            // Distance from centre to edge, e.g. 2 for a 4x4 plot; it places the frame beams and
            // the snap points.
            float half = size * 0.5f;
            // Default height for the collider and the primitive frame; replaced by the mesh top
            // when a model loads.
            float height = 0.35f;

            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(size, height, size);
            // Raising the centre by half the height puts the collider's bottom at the root's
            // origin: 0.35 tall gives centre y 0.175.
            col.center = new Vector3(0f, height * 0.5f, 0f);

            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.layer = pieceLayer;

            // A null or empty bedKind means a plain plot searched by size; anything else searches
            // the bed file names.
            string modelPath = string.IsNullOrEmpty(bedKind) ? FindPlotModelPath(size) : FindBedModelPath(bedKind);
            GameObject custom = null;
            if (!string.IsNullOrEmpty(modelPath))
            {
                custom = ObjLoader.Load(modelPath, FindPlotShader(), false);
            }

            // A null result from the loader, or no path at all, falls through to the primitive
            // visuals.
            if (custom != null)
            {
                custom.name = "CustomModel";
                // Parenting with worldPositionStays false keeps the model's own local offset
                // relative to Visual.
                custom.transform.SetParent(visual.transform, false);
                // NEVER scale a fully-built 4x4 model to 8x8 (creates giant white slabs floating).
                // Use the dedicated 8x8 OBJ as-is; fallback: stretch base auto-fit horizontal axis only.
                if (string.IsNullOrEmpty(bedKind) && size == 8 && !modelPath.Contains("8x8"))
                {
                    // Only the generic names reach here for size 8: a match on farm_plot.obj
                    // stretches x and z by 2, while farm_plot_8x8.obj keeps scale 1.
                    custom.transform.localScale = new Vector3(2f, 1f, 2f); // stretch auto-fit base plate only
                    Jotunn.Logger.LogInfo($"Blue Collar Trolls: applied 2x horizontal scale for 8x8 plot using base model {Path.GetFileName(modelPath)}");
                }
                else
                {
                    custom.transform.localScale = Vector3.one;
                }

                // Model visual top in the plot root's local space.
                float meshTopLocal = GetMeshTopLocalY(custom, go.transform);
                // Measured after scaling, in the root's space. A top at or below 0.05 keeps the
                // 0.35 default; a model lying wholly below the origin yields 0 and lands here.
                if (meshTopLocal > 0.05f)
                {
                    height = meshTopLocal;
                    col.size = new Vector3(size, height, size);
                    // Center around mid-height of model visual only (no submerge) for bounds sanity
                    col.center = new Vector3(0f, height * 0.5f, 0f);
                }

                // Every child, inactive ones included, gets the same layer as the root and Visual.
                foreach (var t in custom.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = pieceLayer;

                // Plain plot models are used as loaded; only bed models get an added soil cube.
                if (!string.IsNullOrEmpty(bedKind))
                    FillPlanterSoil(custom, pieceLayer);
            }
            else
            {
                // This path always uses the default 0.35 height, since the collider was only
                // resized when a model loaded.
                BuildFallbackVisuals(visual.transform, size, half, height, pieceLayer);
            }
            // Snap points follow the nominal size via half, not the loaded model's bounds.
            CreateSnapPoints(go.transform, half);

            FarmPlot script;
            // Exact string matches: a non-empty kind other than "garden" or "tree" still loads a
            // garden-bed model and soil but gets a plain FarmPlot.
            if (bedKind == "garden")
                script = go.AddComponent<GardenBed>();
            else if (bedKind == "tree")
                script = go.AddComponent<TreeBed>();
            else
                script = go.AddComponent<FarmPlot>();
            // Beds always get 4 here, since CreateBedPrefab passes that size.
            script.PlotSize = size;
            return go;
        }

        /// <summary>
        /// Highest mesh vertex Y in local space of plotRoot (model visual top, no auto-submerge).
        /// </summary>
        private static float GetMeshTopLocalY(GameObject model, Transform root)
        {
            // Starting at 0 means the result is never negative.
            float maxY = 0f;
            var meshes = model.GetComponentsInChildren<MeshFilter>(true);
            for (int m = 0; m < meshes.Length; m++)
            {
                var mesh = meshes[m].sharedMesh;
                if (mesh == null)
                    continue;
                var verts = mesh.vertices;
                var tr = meshes[m].transform;
                for (int i = 0; i < verts.Length; i++)
                {
                    // Each vertex goes from mesh space to world to root space, so offsets and
                    // scales of every child transform are counted.
                    var local = root.InverseTransformPoint(tr.TransformPoint(verts[i]));
                    if (local.y > maxY)
                        maxY = local.y;
                }
            }

            return maxY;
        }

        /// <summary>Add a flat soil marker from the model's own bounds (no scene-dependent creature search).</summary>
        private static void FillPlanterSoil(GameObject model, int pieceLayer)
        {
            // Run first so s_soilMaterial is ready when the soil cube is coloured.
            EnsureMaterials();
            bool anyMesh = false;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var meshes = model.GetComponentsInChildren<MeshFilter>(true);
            for (int m = 0; m < meshes.Length; m++)
            {
                var mesh = meshes[m].sharedMesh;
                if (mesh == null)
                    continue;
                var verts = mesh.vertices;
                var tr = meshes[m].transform;
                for (int i = 0; i < verts.Length; i++)
                {
                    // Bounds are taken in the model's own space, not the root's, because the soil
                    // cube is parented to the model.
                    var local = model.transform.InverseTransformPoint(tr.TransformPoint(verts[i]));
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                    anyMesh = true;
                }
            }

            // A model with no mesh vertices gets no soil; the sentinel min/max would be
            // meaningless.
            if (!anyMesh)
                return;

            // The soil is square, sized from the shorter footprint side: a 4 by 3 footprint gives
            // 3 * 0.72 = 2.16 on both x and z.
            float span = Mathf.Min(max.x - min.x, max.z - min.z) * 0.72f;
            float soilThick = 0.22f;
            // The cube is centred so its top lands on soilTop: with max.y 1.0, the top is at 0.88
            // and the centre is at y 0.77.
            float soilTop = max.y - 0.12f;
            var soil = GameObject.CreatePrimitive(PrimitiveType.Cube);
            soil.name = "SoilBed";
            soil.transform.SetParent(model.transform, false);
            soil.transform.localPosition = new Vector3(
                (min.x + max.x) * 0.5f,
                soilTop - soilThick * 0.5f,
                (min.z + max.z) * 0.5f);
            soil.transform.localScale = new Vector3(span, soilThick, span);
            soil.layer = pieceLayer;
            var soilCol = soil.GetComponent<Collider>();
            // The primitive's own collider is removed at once, leaving the root's box as the
            // plot's collision.
            if (soilCol != null)
                Object.DestroyImmediate(soilCol);
            var soilRend = soil.GetComponent<MeshRenderer>();
            // With no material found, the cube keeps its default primitive material.
            if (soilRend != null && s_soilMaterial != null)
                soilRend.sharedMaterial = s_soilMaterial;
        }

        private static void BuildFallbackVisuals(Transform visual, int size, float half, float height, int pieceLayer)
        {
            EnsureMaterials();

            float border = 0.18f;
            // Interior width between the frame beams: a 4x4 plot gives 4 - 0.36 = 3.64.
            float inner = size - border * 2f;

            var soil = GameObject.CreatePrimitive(PrimitiveType.Cube);
            soil.name = "SoilBed";
            soil.transform.SetParent(visual, false);
            // At 0.45 of the height with 0.9 of it as thickness, the soil spans from 0 up to 0.9 *
            // height, just below the frame top.
            soil.transform.localPosition = new Vector3(0f, height * 0.45f, 0f);
            soil.transform.localScale = new Vector3(inner, height * 0.9f, inner);
            soil.layer = pieceLayer;
            var soilCol = soil.GetComponent<Collider>();
            if (soilCol != null)
                Object.DestroyImmediate(soilCol);
            var soilRend = soil.GetComponent<MeshRenderer>();
            if (soilRend != null && s_soilMaterial != null)
                soilRend.sharedMaterial = s_soilMaterial;

            // The two beams along x run the full width; the two along z are shortened by both
            // borders so corners don't overlap. For size 4, those are 4 x 0.35 x 0.18 at z = ±1.91
            // and 0.18 x 0.35 x 3.64 at x = ±1.91.
            CreateBorderBeam(visual, new Vector3(0f, height * 0.5f, half - border * 0.5f), new Vector3(size, height, border), pieceLayer);
            CreateBorderBeam(visual, new Vector3(0f, height * 0.5f, -half + border * 0.5f), new Vector3(size, height, border), pieceLayer);
            CreateBorderBeam(visual, new Vector3(half - border * 0.5f, height * 0.5f, 0f), new Vector3(border, height, size - border * 2f), pieceLayer);
            CreateBorderBeam(visual, new Vector3(-half + border * 0.5f, height * 0.5f, 0f), new Vector3(border, height, size - border * 2f), pieceLayer);
        }

        private static void CreateBorderBeam(Transform parent, Vector3 localPos, Vector3 localScale, int layer)
        {
            var beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
            beam.name = "WoodBorder";
            beam.transform.SetParent(parent, false);
            beam.transform.localPosition = localPos;
            beam.transform.localScale = localScale;
            beam.layer = layer;
            // Like the soil, beams carry no collider of their own.
            var col = beam.GetComponent<Collider>();
            if (col != null)
                Object.DestroyImmediate(col);
            var rend = beam.GetComponent<MeshRenderer>();
            if (rend != null && s_woodMaterial != null)
                rend.sharedMaterial = s_woodMaterial;
        }

        private static void CreateSnapPoints(Transform parent, float half)
        {
            // A 3x3 grid at ground level: for a 4x4 plot, offsets -2, 0 and 2 give four corners,
            // four edge midpoints and the centre.
            var offsets = new[] { -half, 0f, half };
            for (int oz = 0; oz < offsets.Length; oz++)
            {
                for (int ox = 0; ox < offsets.Length; ox++)
                {
                    var go = new GameObject("_snappoint");
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = new Vector3(offsets[ox], 0f, offsets[oz]);
                    go.tag = "snappoint";
                }
            }
        }

        public static string[] GetSearchDirectories()
        {
            // Order sets priority, because each finder returns the first match in the first
            // directory that has one; a repeated directory only costs a second check.
            var dirs = new System.Collections.Generic.List<string>();

            // Always check assembly's directory first (most reliable)
            try
            {
                // Assembly.Location can be empty for an assembly loaded from bytes; the empty
                // check and the catch skip this entry in that case.
                var asmDir = Path.GetDirectoryName(typeof(BlueCollarTrollsPlugin).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir) && Directory.Exists(asmDir))
                {
                    dirs.Add(Path.Combine(asmDir, "models"));
                    dirs.Add(asmDir);
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(BlueCollarTrollsPlugin.PluginDirectory))
            {
                dirs.Add(Path.Combine(BlueCollarTrollsPlugin.PluginDirectory, "models"));
                dirs.Add(BlueCollarTrollsPlugin.PluginDirectory);
            }

            // A null PluginPath leaves a relative folder name; directories that don't exist are
            // skipped by the finders.
            var pluginDir = Path.Combine(BepInEx.Paths.PluginPath ?? "", "BlueCollarTrolls");
            dirs.Add(Path.Combine(pluginDir, "models"));
            dirs.Add(pluginDir);

            // Another folder name under the plugin path, with its models subfolder tried first
            // like the others.
            var legacyDir = Path.Combine(BepInEx.Paths.PluginPath ?? "", "ELVOTIA-BlueCollarTrolls");
            dirs.Add(Path.Combine(legacyDir, "models"));
            dirs.Add(legacyDir);

            dirs.Add(@"C:\Users\melbero\Documents\MyMods\BlueCollarTrolls\models");
            dirs.Add(@"C:\Users\melbero\Documents\MyMods\BlueCollarTrolls");

            return dirs.ToArray();
        }

        public static string FindPlotModelPath(int size)
        {
            var dirs = GetSearchDirectories();
            // The directory loop is outer, so a generic farm_plot.obj in an earlier directory wins
            // over farm_plot_8x8.obj in a later one, which then triggers the 2x stretch.
            var fileNames = size == 8
                ? new[] { "farm_plot_8x8.obj", "FarmPlot8x8.obj", "farm_plot.obj", "FarmPlot.obj", "farmplot.obj" }
                : new[] { "farm_plot_4x4.obj", "FarmPlot4x4.obj", "farm_plot.obj", "FarmPlot.obj", "farmplot.obj" };

            foreach (var dir in dirs)
            {
                // Entries that are empty or missing on disk are skipped rather than probed file by
                // file.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;
                foreach (var f in fileNames)
                {
                    var path = Path.Combine(dir, f);
                    if (File.Exists(path))
                        return path;
                }
            }

            return null;
        }

        public static string FindBedModelPath(string bedKind)
        {
            var dirs = GetSearchDirectories();
            // Any kind other than "tree" searches the garden-bed names.
            var fileNames = bedKind == "tree"
                ? new[] { "tree_plot.obj", "treeplot.obj", "TreePlot.obj" }
                : new[] { "garden_bed.obj", "gardenbed.obj", "GardenBed.obj" };
            foreach (var dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;
                foreach (var f in fileNames)
                {
                    var path = Path.Combine(dir, f);
                    if (File.Exists(path))
                        return path;
                }
            }

            return null;
        }

        public static string FindPlotIconPath(int size)
        {
            var dirs = GetSearchDirectories();
            // Same precedence as the model search: directory first, then the size-specific names
            // before generic ones within it.
            var fileNames = size == 8
                ? new[] { "farm_plot_8x8_icon.png", "farm_plot_8x8_icon.jpg", "farm_plot_icon.png", "farm_plot_icon.jpg", "FarmPlot_icon.png", "farm_plot_8x8.png", "farm_plot.png" }
                : new[] { "farm_plot_4x4_icon.png", "farm_plot_4x4_icon.jpg", "farm_plot_icon.png", "farm_plot_icon.jpg", "FarmPlot_icon.png", "farm_plot_4x4.png", "farm_plot.png" };

            foreach (var dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;
                foreach (var f in fileNames)
                {
                    var path = Path.Combine(dir, f);
                    if (File.Exists(path))
                        return path;
                }
            }

            return null;
        }


        /// <summary>
        /// Any size other than 8 shares the 4x4 slot; null means nothing has been loaded yet.
        /// </summary>
        private static Sprite s_plot4x4Icon;
        private static Sprite s_plot8x8Icon;

        /// <summary>Plot icon loader — loads custom PNG first, then vanilla fallbacks.</summary>
        public static Sprite GetPlotIcon(int size)
        {
            // Whatever the first call returns stays cached. If it runs before ObjectDB and
            // ZNetScene exist, the generated icon sticks and later calls never reach the game's
            // icons.
            if (size == 8)
            {
                if (s_plot8x8Icon != null) return s_plot8x8Icon;
                s_plot8x8Icon = LoadOrFallbackIcon(8);
                return s_plot8x8Icon;
            }
            else
            {
                if (s_plot4x4Icon != null) return s_plot4x4Icon;
                s_plot4x4Icon = LoadOrFallbackIcon(4);
                return s_plot4x4Icon;
            }
        }

        private static Sprite LoadOrFallbackIcon(int size)
        {
            // 1. Try our custom icon file first (highest priority)
            var iconPath = FindPlotIconPath(size);
            // The file is checked again here before reading.
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                try
                {
                    byte[] data = File.ReadAllBytes(iconPath);
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image. A false result or an exception falls through to the prefab icons
                    // below.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (tex.LoadImage(data))
                    {
                        tex.name = Path.GetFileNameWithoutExtension(iconPath);
                        Jotunn.Logger.LogInfo($"Blue Collar Trolls: loaded custom plot icon for {size}x{size} from {iconPath}");
                        return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
                catch (System.Exception e)
                {
                    Jotunn.Logger.LogWarning($"Blue Collar Trolls: failed loading custom plot icon from {iconPath}: {e.Message}");
                }
            }

            // 2. Fallback chain (vanilla prefabs)
            if (ObjectDB.instance != null)
            {
                // Candidates are tried in order, and the first item prefab that has an icon wins.
                string[] candidates = { "Cultivator", "Turnip", "Carrot", "Onion" };
                foreach (var name in candidates)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(name);
                    if (prefab != null)
                    {
                        var item = prefab.GetComponent<ItemDrop>();
                        if (item != null && item.m_itemData != null && item.m_itemData.GetIcon() != null)
                            return item.m_itemData.GetIcon();
                    }
                }
            }

            if (ZNetScene.instance != null)
            {
                // The wood floor piece icon is used only when no item icon was found.
                var wood = ZNetScene.instance.GetPrefab("wood_floor");
                if (wood != null)
                {
                    var p = wood.GetComponent<Piece>();
                    if (p != null && p.m_icon != null) return p.m_icon;
                }
            }

            // Ultimate fallback: clean solid icon
            return CreateCleanFallbackIcon(size);
        }

        private static Sprite CreateCleanFallbackIcon(int size)
        {
            // 128-pixel square texture drawn with SetPixel.
            int res = 128;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            var woodBrown = new Color(0.42f, 0.28f, 0.16f, 1f);
            var border = new Color(0.24f, 0.15f, 0.08f, 1f);
            var soil = new Color(0.18f, 0.13f, 0.09f, 1f);
            var green = new Color(0.25f, 0.7f, 0.2f, 1f);

            // Background frame + soil
            int borderw = 12;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    bool isBorder = x < borderw || x >= res - borderw || y < borderw || y >= res - borderw;
                    // The outer 2 pixels get the dark border colour, pixels up to 12 in from each
                    // edge get wood brown, and the interior gets soil.
                    if (x < 2 || x >= res - 2 || y < 2 || y >= res - 2)
                        tex.SetPixel(x, y, border);
                    else if (isBorder)
                        tex.SetPixel(x, y, woodBrown);
                    else
                        tex.SetPixel(x, y, soil);
                }
            }

            // Bright growing crops
            int gridN = size == 8 ? 6 : 3;
            // Cell spacing over the 104-pixel interior: 4x4 gives 104 / 4 = 26, so dots at 38, 64
            // and 90; 8x8 gives 104 / 7 = 14 with integer division, so dots from 26 to 96.
            int cell = (res - borderw * 2) / (gridN + 1);
            for (int gz = 1; gz <= gridN; gz++)
            {
                for (int gx = 1; gx <= gridN; gx++)
                {
                    int cx = borderw + gx * cell;
                    int cz = borderw + gz * cell;
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            // The distance test keeps 13 of the 25 pixels, drawing a small disc of
                            // radius 2.
                            if (dx * dx + dz * dz <= 4)
                                tex.SetPixel(cx + dx, cz + dz, green);
                        }
                    }
                }
            }

            // Pixels written with SetPixel do not reach the rendered texture until Apply uploads
            // them.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, res, res), new Vector2(0.5f, 0.5f));
        }

        private static void EnsureMaterials()
        {
            // Returns early only when both materials are set; if either is missing, both lookups
            // run again.
            if (s_woodMaterial != null && s_soilMaterial != null)
                return;

            // wood_floor_1x1 is tried only when wood_floor is not found.
            var woodPrefab = PrefabManager.Instance.GetPrefab("wood_floor")
                ?? PrefabManager.Instance.GetPrefab("wood_floor_1x1");
            if (woodPrefab != null)
            {
                var rend = woodPrefab.GetComponentInChildren<MeshRenderer>();
                if (rend != null && rend.sharedMaterial != null)
                    s_woodMaterial = rend.sharedMaterial;
            }

            // Names are tried in order, and the first prefab whose renderer has a material
            // supplies the soil.
            string[] soilNames = { "mudfloor", "dirtwall", "piece_ground_torch_wood", "mudpile" };
            foreach (var n in soilNames)
            {
                var prefab = PrefabManager.Instance.GetPrefab(n);
                if (prefab == null)
                    continue;
                var rend = prefab.GetComponentInChildren<MeshRenderer>();
                if (rend != null && rend.sharedMaterial != null)
                {
                    s_soilMaterial = rend.sharedMaterial;
                    break;
                }
            }

            if (s_woodMaterial == null)
            {
                // A generated wood colour on the plot shader is used when no game prefab supplied
                // one.
                s_woodMaterial = new Material(FindPlotShader());
                s_woodMaterial.color = new Color(0.48f, 0.36f, 0.24f);
            }

            if (s_soilMaterial == null)
            {
                // Soil built this way copies the wood material, so it shares that shader and
                // differs only in colour.
                s_soilMaterial = new Material(s_woodMaterial);
                s_soilMaterial.color = new Color(0.2f, 0.14f, 0.08f);
            }
        }

        /// <summary>Shader.Find may return a non-null shader that renders magenta (missing shader). Reject those.</summary>
        internal static bool IsUsableShader(Shader shader)
        {
            // Rejects null shaders, unnamed ones, names containing "InternalError" and anything
            // under "Hidden/".
            if (shader == null || string.IsNullOrEmpty(shader.name))
                return false;
            var name = shader.name;
            if (name.IndexOf("InternalError", System.StringComparison.Ordinal) >= 0)
                return false;
            if (name.StartsWith("Hidden/", System.StringComparison.Ordinal))
                return false;
            return true;
        }

        /// <summary>Mod plot casing: standard world shader only (visible on light and dark soil).</summary>
        public static Shader FindPlotShader()
        {
            // "Custom/Creature" is preferred when it resolves to a usable shader.
            var creature = Shader.Find("Custom/Creature");
            if (IsUsableShader(creature))
                return creature;

            // Otherwise the first renderer in each listed prefab lends its shader, accepted only
            // if the shader's name contains Creature, Piece or StaticObject.
            string[] refs = { "Greydwarf", "Boar", "Deer", "wood_floor" };
            foreach (var name in refs)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null)
                    continue;
                var renderer = prefab.GetComponentInChildren<Renderer>(true);
                if (renderer != null && renderer.sharedMaterial != null && IsUsableShader(renderer.sharedMaterial.shader))
                {
                    var sn = renderer.sharedMaterial.shader.name;
                    if (sn.Contains("Creature") || sn.Contains("Piece") || sn.Contains("StaticObject"))
                        return renderer.sharedMaterial.shader;
                }
            }

            // Last resort is StaticObject, then Piece; this can return null, which then goes to
            // ObjLoader and to new Material in EnsureMaterials.
            var fallback = Shader.Find("Custom/StaticObject") ?? Shader.Find("Custom/Piece");
            return IsUsableShader(fallback) ? fallback : null;
        }
    }
}
