/*
 * Defines a placeable farm plot where players pick a crop and set a name, both stored on the
 * plot's network ZDO so they persist in the world save. On wake it makes the piece persistent,
 * relaxes structural wear and lays out a grid of local planting offsets at a measured soil height.
 * Slot state is read live by probing physics colliders at each slot's world position, and
 * PlantSlot spawns the selected crop's prefab into an empty slot. Crop lookups go through
 * GrowCatalog, keyed by the plot kind and the stored selection id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Implements Interactable and Hoverable, so use-key presses reach Interact and hover queries
    /// reach the GetHover methods.
    /// </summary>
    public class FarmPlot : MonoBehaviour, Interactable, Hoverable
    {
        // Global Master Registry
        public static readonly List<FarmPlot> Instances = new List<FarmPlot>();

        // ZDO keys for the plot's name and crop
        public const string NameKey = "bct_plot_name";
        public const string CropKey = "bct_plot_crop";

        /// <summary>
        /// KeepInWorldSave fills the view and the ZDO; while m_zdo is null, the name and crop
        /// properties return defaults and ignore writes.
        /// </summary>
        private ZNetView m_nview;
        private ZDO m_zdo;

        /// <summary>
        /// These numeric values are the ids stored under CropKey and passed to GrowCatalog.Find, so
        /// renumbering them changes what saved plots read back; 0 is the fallow choice.
        /// </summary>
        public enum CropType
        {
            None = 0,
            Carrot = 1,
            Turnip = 2,
            Onion = 3,
            Barley = 4,
            Flax = 5,
            JotunPuffs = 6,
            Magecap = 7,
            Kale = 8,
            Poteitr = 9
        }

        public enum PlotKind
        {
            Normal = 0,
            Garden = 1,
            Tree = 2
        }

        public PlotKind Kind
        {
            get
            {
                // TreeBed is tested first, so an instance that is both a TreeBed and a GardenBed
                // reports Tree.
                if (this is TreeBed) return PlotKind.Tree;
                if (this is GardenBed) return PlotKind.Garden;
                return PlotKind.Normal;
            }
        }

        public string SelectionLabel
        {
            get
            {
                // Shows "None" when the catalog has no entry for this kind and id.
                GrowOption option = GrowCatalog.Find(this.Kind, this.Selection);
                return option != null ? option.Name : "None";
            }
        }

        public virtual string DefaultName
        {
            // Only a PlotSize of exactly 8 gets the large label; every other size reads as the 4x4
            // name.
            get { return this.PlotSize == 8 ? "Large Farm Plot (8x8)" : "Farm Plot (4x4)"; }
        }

        // Network property linked directly to ZDO
        public string PlotName
        {
            get
            {
                // An empty stored string counts as unset, so storing an empty or null name brings
                // DefaultName back.
                if (m_zdo != null)
                {
                    string val = m_zdo.GetString(NameKey, string.Empty);
                    if (!string.IsNullOrEmpty(val))
                    {
                        return val;
                    }
                }
                return this.DefaultName;
            }
            set
            {
                // Writes are dropped without notice until the view is valid and the ZDO is cached.
                if (m_zdo != null && m_nview != null && m_nview.IsValid())
                {
                    m_zdo.Set(NameKey, value ?? string.Empty);
                }
            }
        }

        // Network property linked directly to ZDO
        public int Selection
        {
            get
            {
                // Clamped on read as well as on write, so a stored id outside 0..GrowCatalog.MaxId
                // still maps into range; with no ZDO the plot reads as fallow (0).
                return m_zdo != null ? Mathf.Clamp(m_zdo.GetInt(CropKey, 0), 0, GrowCatalog.MaxId) : 0;
            }
            set
            {
                if (m_zdo != null && m_nview != null && m_nview.IsValid())
                {
                    m_zdo.Set(CropKey, Mathf.Clamp(value, 0, GrowCatalog.MaxId));
                }
            }
        }

        public CropType SelectedCrop
        {
            // A plain cast over Selection, so ids past the last enum member still round-trip as
            // unnamed CropType values.
            get { return (CropType)this.Selection; }
            set { this.Selection = (int)value; }
        }

        /// <summary>
        /// CalculateSlotOffsets and MeasureSoilSurfaceY read this during Awake, so it must be set
        /// on the prefab beforehand; changing it later does not rebuild the slots.
        /// </summary>
        public int PlotSize = 4;

        /// <summary>
        /// Plot-local slot positions; their count is SlotCount, and every slot method indexes into
        /// this list.
        /// </summary>
        protected readonly List<UnityEngine.Vector3> m_slotOffsets = new List<UnityEngine.Vector3>();

        public static string GetCropDisplayName(CropType crop, PlotKind kind)
        {
            GrowOption option = GrowCatalog.Find(kind, (int)crop);
            return option != null ? option.Name : "None";
        }

        // Prefab lookups based on crop
        public static string GetPlantPrefabName(CropType crop, bool isSeed, PlotKind kind)
        {
            // With isSeed set, the seed prefab is used only when the option defines one, otherwise
            // the regular prefab; null means there is no catalog entry.
            GrowOption option = GrowCatalog.Find(kind, (int)crop);
            if (option == null) return null;
            if (isSeed && !string.IsNullOrEmpty(option.SeedPrefab)) return option.SeedPrefab;
            return option.Prefab;
        }

        public static bool CropSupportsSeeds(CropType crop, PlotKind kind)
        {
            GrowOption option = GrowCatalog.Find(kind, (int)crop);
            return option != null && !string.IsNullOrEmpty(option.SeedPrefab);
        }

        public static string GetCropDisplayName(CropType crop)
        {
            // The overloads without a kind resolve against the Normal catalog.
            return GetCropDisplayName(crop, PlotKind.Normal);
        }

        public static string GetPlantPrefabName(CropType crop, bool isSeed)
        {
            return GetPlantPrefabName(crop, isSeed, PlotKind.Normal);
        }

        public static bool CropSupportsSeeds(CropType crop)
        {
            return CropSupportsSeeds(crop, PlotKind.Normal);
        }

        protected virtual void Awake()
        {
            this.KeepInWorldSave();
            this.CalculateSlotOffsets();

            // Turns off support and roof wear and snow and ash damage, and marks the piece as
            // giving no support to others.
            WearNTear pieceStability = base.GetComponent<WearNTear>();
            if (pieceStability != null)
            {
                pieceStability.m_noSupportWear = true;
                pieceStability.m_noRoofWear = true;
                pieceStability.m_supports = false;
                pieceStability.m_snowDamageImmune = true;
                pieceStability.m_ashDamageImmune = true;
            }
        }

        private void Start()
        {
            // Repeats the lookup so that a ZDO not yet available during Awake is cached now;
            // m_nview is fetched only if it is still null.
            this.KeepInWorldSave();
        }

        private void KeepInWorldSave()
        {
            if (this.m_nview == null)
            {
                this.m_nview = base.GetComponent<ZNetView>();
            }

            if (this.m_nview != null)
            {
                // Keep save on World file
                this.m_nview.m_persistent = true;

                // Read again on every call, so m_zdo follows the view's current ZDO.
                this.m_zdo = this.m_nview.GetZDO();

                if (this.m_zdo != null)
                {
                    // Keep valid renaming and crop data on disk
                    this.m_zdo.Persistent = true;
                }
            }
        }

        private void OnEnable()
        {
            // Instances is a static list shared by every plot; the Contains check stops a
            // re-enable from adding a duplicate, and removing an absent entry in OnDisable or
            // OnDestroy does nothing.
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }

            ObjLoader.RefreshPlot(this);
        }

        private void OnDisable()
        {
            Instances.Remove(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        protected virtual void CalculateSlotOffsets()
        {
            this.m_slotOffsets.Clear();
            // Measured once and shared by every slot, so all plants sit on one height plane.
            float topSurfaceY = MeasureSoilSurfaceY();

            // An 8 plot gets a 6x6 grid of 36 slots spaced 1.2 apart across -3..3, with rows along
            // z and columns along x, so index = row*6 + col; for example, slot 7 is row 1, col 1
            // at (-1.8, y, -1.8).
            if (this.PlotSize == 8)
            {
                float[] localOffsets = new float[] { -3.0f, -1.8f, -0.6f, 0.6f, 1.8f, 3.0f };
                for (int r = 0; r < localOffsets.Length; r++)
                {
                    for (int c = 0; c < localOffsets.Length; c++)
                    {
                        this.m_slotOffsets.Add(new UnityEngine.Vector3(localOffsets[c], topSurfaceY, localOffsets[r]));
                    }
                }
                return;
            }

            // Every other size gets 3x3 = 9 slots at -1.2, 0 and 1.2, indexed the same way; for
            // example, slot 4 is the centre (0, y, 0).
            float[] localOffsets4 = new float[] { -1.2f, 0.0f, 1.2f };
            for (int r = 0; r < localOffsets4.Length; r++)
            {
                for (int c = 0; c < localOffsets4.Length; c++)
                {
                    this.m_slotOffsets.Add(new UnityEngine.Vector3(localOffsets4[c], topSurfaceY, localOffsets4[r]));
                }
            }
        }

        protected float MeasureSoilSurfaceY()
        {
            // Falls back to 0.35 when the plot has no meshes.
            MeshFilter[] meshFilters = base.GetComponentsInChildren<MeshFilter>(true);
            if (meshFilters == null || meshFilters.Length == 0)
            {
                return 0.35f;
            }

            // Only the inner 70% of the tile, inside the rim.
            float halfReach = PlotSize * 0.5f * 0.70f;
            // halfReach is 1.4 for a 4 plot and 2.8 for an 8 plot (size * 0.5 * 0.7); vertices
            // outside that square in plot-local x or z are skipped.
            float weightedY = 0f;
            int sampled = 0;

            for (int mi = 0; mi < meshFilters.Length; mi++)
            {
                Mesh mesh = meshFilters[mi].sharedMesh;
                if (mesh == null)
                {
                    continue;
                }

                Vector3[] verts = mesh.vertices;
                Vector3[] normals = mesh.normals;
                Transform mt = meshFilters[mi].transform;

                for (int vi = 0; vi < verts.Length; vi++)
                {
                    // Goes from mesh space to world space to plot-local space, so child offsets,
                    // rotations and scales are taken into account.
                    Vector3 local = base.transform.InverseTransformPoint(mt.TransformPoint(verts[vi]));
                    if (Mathf.Abs(local.x) > halfReach || Mathf.Abs(local.z) > halfReach)
                    {
                        continue;
                    }

                    // Skip vertical sides so rim walls cannot pull the estimate upward.
                    if (normals != null && vi < normals.Length)
                    {
                        Vector3 worldN = mt.TransformDirection(normals[vi]);
                        // Keeps a vertex only if the upward part of its world-space normal is at
                        // least 0.45; a mesh without normals accepts every vertex in range.
                        if (worldN.y < 0.45f)
                        {
                            continue;
                        }
                    }

                    weightedY += local.y;
                    sampled++;
                }
            }

            // With no accepted vertex the default 0.35 is used; otherwise the result is the plain
            // average of local Y plus 0.02, so samples at 0.30 and 0.32 give 0.33.
            if (sampled == 0)
            {
                return 0.35f;
            }

            // Sit just above the averaged soil top.
            return (weightedY / sampled) + 0.02f;
        }

        public int SlotCount
        {
            get { return m_slotOffsets.Count; }
        }

        public UnityEngine.Vector3 GetSlotWorldPosition(int slotIndex)
        {
            // An out-of-range index returns the plot origin instead of throwing, so a bad index
            // probes the plot centre.
            if (slotIndex < 0 || slotIndex >= m_slotOffsets.Count)
            {
                return base.transform.position;
            }
            return base.transform.TransformPoint(m_slotOffsets[slotIndex]);
        }

        public enum SlotStatus
        {
            Empty,
            Growing,
            ReadyToHarvest
        }

        /// <summary>
        /// One buffer shared by every plot and reused on each query; hits past 32 are not returned.
        /// </summary>
        private static readonly Collider[] s_slotColliders = new Collider[32];

        public SlotStatus GetSlotStatus(int slotIndex, out Component target)
        {
            target = null;
            // The probe sphere sits 0.2 above the slot with radius 0.55, so at 1.2 slot spacing
            // the spheres of neighbouring slots (1.1 across) do not overlap; character layers are
            // masked out and trigger colliders are included.
            Vector3 worldPos = GetSlotWorldPosition(slotIndex);

            // Scan nearby colliders so mature bushes (Pickable) and crop bushes (Plant)
            // both read as occupied.
            int count = Physics.OverlapSphereNonAlloc(
                worldPos + UnityEngine.Vector3.up * 0.2f,
                0.55f,
                s_slotColliders,
                ~LayerMask.GetMask("character", "character_net", "character_ghost"),
                QueryTriggerInteraction.Collide);

            for (int i = 0; i < count; i++)
            {
                Collider col = s_slotColliders[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Colliders in the plot's own hierarchy are ignored, so the bed itself never reads
                // as a crop.
                if (col.transform.IsChildOf(base.transform))
                {
                    continue;
                }

                // Looks in the collider's parents, then its children; the first collider that
                // qualifies decides, and a Pickable that can be picked now makes the slot ripe.
                Pickable pickable = col.GetComponentInParent<Pickable>() ?? col.GetComponentInChildren<Pickable>();
                if (pickable != null && pickable.CanBePicked())
                {
                    target = pickable;
                    return SlotStatus.ReadyToHarvest;
                }

                Plant plant = col.GetComponentInParent<Plant>() ?? col.GetComponentInChildren<Plant>();
                // Either a Plant or a Pickable that cannot be picked yet marks the slot Growing;
                // in the second case, with no Plant, target stays null.
                if (plant != null || pickable != null)
                {
                    // Treat any plant as occupied so nothing is replanted over it.
                    target = plant;
                    return SlotStatus.Growing;
                }
            }

            return SlotStatus.Empty;
        }

        public void GetPlotCounts(out int empty, out int growing, out int ripe)
        {
            empty = 0;
            growing = 0;
            ripe = 0;
            // Runs one physics query per slot, for example 36 on an 8 plot, each time it is
            // called.
            for (int i = 0; i < m_slotOffsets.Count; i++)
            {
                Component target;
                SlotStatus status = GetSlotStatus(i, out target);
                switch (status)
                {
                    case SlotStatus.Empty:
                        empty++;
                        break;
                    case SlotStatus.Growing:
                        growing++;
                        break;
                    case SlotStatus.ReadyToHarvest:
                        ripe++;
                        break;
                }
            }
        }

        // Plant a specific empty slot right now
        public bool PlantSlot(int slotIndex)
        {
            // Stops without planting when the selection has no catalog entry or no prefab; the
            // warning is logged only for non-zero ids, so a fallow plot stays quiet.
            GrowOption option = GrowCatalog.Find(this.Kind, this.Selection);
            if (option == null || string.IsNullOrEmpty(option.Prefab))
            {
                if (option != null && option.Id != 0)
                {
                    Jotunn.Logger.LogWarning($"[Blue Collar Trolls] '{option.Name}' has no plant prefab in this game build.");
                }
                return false;
            }

            // Any status other than Empty, including Growing from a bare Pickable, blocks
            // planting, so repeated calls on one slot plant only once.
            SlotStatus status = GetSlotStatus(slotIndex, out _);
            
            // Prevent duplicate plants
            if (status != SlotStatus.Empty) return false;

            // When the option defines a seed variant, it goes to slots whose index divides by 4,
            // for example slots 0, 4 and 8 of a 9-slot plot.
            string prefabName;

            // Every fourth slot gets the seed variant when the crop has one
            if (!string.IsNullOrEmpty(option.SeedPrefab) && slotIndex % 4 == 0)
            {
                prefabName = option.SeedPrefab;
            }
            else
            {
                prefabName = option.Prefab;
            }

            // Tries the chosen prefab, then FallbackPrefab if one is defined; the warning names
            // whichever prefab was tried last.
            GameObject plantPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (plantPrefab == null && !string.IsNullOrEmpty(option.FallbackPrefab) && ZNetScene.instance != null)
            {
                prefabName = option.FallbackPrefab;
                plantPrefab = ZNetScene.instance.GetPrefab(prefabName);
            }
            if (plantPrefab == null)
            {
                Jotunn.Logger.LogWarning($"[Blue Collar Trolls] Crop prefab '{prefabName}' not found in ZNetScene.");
                return false;
            }

            // Create prefab at target offset slot
            UnityEngine.Vector3 spawnPos = this.GetSlotWorldPosition(slotIndex);
            // Only the yaw is random; the plant stands upright at the slot's world position.
            UnityEngine.Quaternion rotation = UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            GameObject planted = UnityEngine.Object.Instantiate(plantPrefab, spawnPos, rotation);
            if (planted != null)
            {
                Trolward.MakeNonPersistent(planted);
                var plant = planted.GetComponent<Plant>();
                // Casting -1 sets every bit of the Biome flags, so any biome matches, and
                // cultivated ground is no longer required; only spawned objects with a Plant
                // component get these overrides.
                if (plant != null)
                {
                    // Accept any biome and uncultivated ground.
                    plant.m_biome = (Heightmap.Biome)(-1);
                    plant.m_needCultivatedGround = false;
                }
                // Returns true once the object exists, whether or not it has a Plant.
                return true;
            }
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, so holding the key does not reopen the panel; a press
            // returns true even when UnionGui.Instance is null.
            if (hold) return false;

            UnionGui.Instance?.OpenPlot(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items cannot be used on a plot.
            return false;
        }

        public string GetHoverName()
        {
            return this.PlotName;
        }

        public string GetHoverText()
        {
            int empty, growing, ripe;
            // Counts are gathered before the fallow check, so each hover runs a full slot scan
            // even on an inactive plot.
            this.GetPlotCounts(out empty, out growing, out ripe);

            string cropLabel = this.SelectionLabel;
            string statusLabel = this.Selection == 0 ? "<color=#aaaaaa>Fallow / Inactive</color>" : 
                               $"<color=#66ff66>{ripe} ripe</color>, <color=#88ccff>{growing} growing</color>, <color=#ffdd66>{empty} empty</color>";

            return $"{this.PlotName}\nCrop: <color=#ffdd66>{cropLabel}</color> ({statusLabel})\n[<color=yellow><b>E</b></color>] Configure Plot / Rename";
        }

        public float GetHoverOffset()
        {
            return 0.5f;
        }
    }
}
