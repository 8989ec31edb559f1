/*
 * Runs a flying collector for a stake object in the game's networked world: the owning client
 * drives a blimp model through a phase machine that flies from a dock above a spawned chest out to
 * loose item drops, lands, copies each drop into an in-memory cargo list, flies back and deposits
 * the cargo into the chest. The owner writes position, yaw, phase, fuel, packed cargo and look
 * settings into the stake's ZDO under the string keys below, publishing motion and fuel every 0.15
 * s, while other clients only read those keys and smooth the model toward them. Fuel is work time
 * in seconds, gained by eating food from a container and burned whenever the collector is away
 * from Home. Bind must succeed each frame before any other per-frame work runs, and it seeds the
 * owner's local state from the ZDO once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Jotunn;
using HarmonyLib;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Component on the stake object; all per-frame work happens in Update, and public members
    /// serve hover text, feeding and look editing.
    /// </summary>
    public class CollectorStake : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled stakes that live in a valid scene, filled by OnEnable and emptied by
        /// OnDisable; HungriestOwned and PickName scan it.
        /// </summary>
        internal static readonly List<CollectorStake> Instances = new List<CollectorStake>();
        /// <summary>
        /// ZDO keys shared by owner and remote clients; renaming any of them orphans values already
        /// saved in the world.
        /// </summary>
        private const string RadiusKey = "bct_col_radius";
        private const string ChestKey = "bct_col_chest";
        /// <summary>
        /// Fuel is stored twice: as a float under FuelKey and as rounded whole seconds under
        /// SecsKey, and StoredFuel reads the larger of the two.
        /// </summary>
        private const string FuelKey = "bct_col_fuel";
        private const string SecsKey = "bct_col_secs";
        private const string NameKey = "bct_col_name";
        /// <summary>
        /// Holds the cargo list packed as text by WriteCargo and read back by LoadCargo.
        /// </summary>
        private const string CargoKey = "bct_col_cargo";
        private const string PosKey = "bct_col_pos";
        private const string YawKey = "bct_col_yaw";
        private const string FaceKey = "bct_col_face";
        private const string ScaleKey = "bct_col_scale";
        private const string SitKey = "bct_col_sit";
        /// <summary>
        /// Stores the phase as its integer value, so remote StatusText can show what the owner is
        /// doing.
        /// </summary>
        private const string PhaseKey = "bct_col_phase";
        /// <summary>
        /// Capacity of the shared overlap buffer; a query that fills it is repeated with an
        /// allocating call in FindDropObject.
        /// </summary>
        private const int MaxOverlap = 48;
        /// <summary>
        /// Static, so every stake shares one buffer; it is only valid until the next query.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[MaxOverlap];
        /// <summary>
        /// Tried in this order when the hold is spawned; the first prefab the scene can supply is
        /// used.
        /// </summary>
        private static readonly string[] ChestPrefabs = { "piece_chest_blackmetal", "piece_chest", "piece_chest_wood" };
        /// <summary>
        /// Pool PickName draws from, preferring names no other registered stake shows.
        /// </summary>
        private static readonly string[] Names =
        {
            "Bag-Blimp Berta", "Sky-Sack Sven", "Haul-Balloon Helga", "Drift-Bag Dag", "Cloud-Crate Cora",
            "Loft-Looter Lars", "Puff-Purse Peder", "Wind-Wallet Willa", "Float-Freight Finn", "Zephyr Zeke",
            "Basket Betty", "Gust Gus", "High-Haul Hilda", "Rope-and-Rag Ragnar", "Scout-Sack Sigrid", "Mooring Mae"
        };
        /// <summary>
        /// Phase cycle Home → Out → Land → Gather (repeating Land/Gather while drops are close) →
        /// Up → Return → Dump → Home; the numbers are saved in the ZDO, so existing values must
        /// keep their meaning.
        /// </summary>
        enum Phase { Home = 0, Out = 1, Land = 2, Gather = 3, Up = 4, Return = 5, Dump = 6 }
        private ZNetView m_nview;
        private ZDO m_zdo;
        private GameObject m_blimp;
        /// <summary>
        /// Half the model's height, scaled by ModelScale once the model exists; used for dock,
        /// cruise and landing heights.
        /// </summary>
        private float m_halfHeight = 1.2f;
        /// <summary>
        /// Owner-only flag meaning local state has been seeded from the ZDO; cleared on disable and
        /// while not owner so a later owner reseeds.
        /// </summary>
        private bool m_ready;
        /// <summary>
        /// Time.time before which RestoreCollectorLook does nothing, throttling it to once a
        /// second.
        /// </summary>
        private float m_lookCheck;
        private bool m_lookLogged;
        /// <summary>
        /// Set once Bind has seeded m_fuel from the ZDO; PublishFuel writes nothing before this.
        /// </summary>
        private bool m_fuelLoaded;
        /// <summary>
        /// Becomes true m_fuelWait seconds after loading; until then the owner neither accepts food
        /// nor publishes fuel, only adopts higher stored values.
        /// </summary>
        private bool m_fuelStable;
        private float m_fuelWait = 2f;
        private float m_fuel;
        /// <summary>
        /// Last fuel value known to be in the ZDO, used to tell a write made elsewhere from local
        /// changes.
        /// </summary>
        private float m_fuelSeen;
        private float m_sync;
        /// <summary>
        /// Countdown reused by Gather (settle before pickup) and Dump (pause between deposit
        /// attempts).
        /// </summary>
        private float m_dwell;
        /// <summary>
        /// Countdown between drop searches while at Home.
        /// </summary>
        private float m_scan;
        private Vector3 m_pos;
        private float m_yaw;
        private Phase m_phase = Phase.Home;
        private Vector3 m_target;
        /// <summary>
        /// Instance ID of the drop most recently targeted or picked; the next chained search within
        /// Gather skips it.
        /// </summary>
        private int m_targetDrop;
        private bool m_loggedChestMiss;
        /// <summary>
        /// Clones of picked-up items, each entry counting as one cargo slot against CargoLimit;
        /// mirrored to CargoKey by WriteCargo.
        /// </summary>
        private readonly List<ItemDrop.ItemData> m_cargo = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Cached reflection handle for Container's non-public Save, looked up on first use.
        /// </summary>
        private static MethodInfo s_containerSave;
        public float Fuel { get { return m_fuel; } }
        /// <summary>
        /// Reads the stored value, so clients that do not own the stake still see the owner's
        /// published fuel.
        /// </summary>
        public float ShownFuel { get { return StoredFuel(); } }
        /// <summary>
        /// Only the owner feeds, only after the fuel stabilisation wait, and only while below the
        /// cap.
        /// </summary>
        public bool CanAcceptFood { get { return IsOwner && m_fuelStable && m_fuel < Cap(); } }
        /// <summary>
        /// Uses the configured radius (40 if config is absent) when no positive value is stored,
        /// then clamps to 10–80 m; for example a stored 0 with config 100 yields 80.
        /// </summary>
        public float Radius { get { float fallback = BlueCollarTrollsPlugin.CollectorRadius != null ? BlueCollarTrollsPlugin.CollectorRadius.Value : 40f; ZDO zdo = Zdo; if (zdo == null) { return Mathf.Clamp(fallback, 10f, 80f); } float stored = zdo.GetFloat(RadiusKey, fallback); if (stored <= 0f) { stored = fallback; } return Mathf.Clamp(stored, 10f, 80f); } }
        /// <summary>
        /// Claims ownership first so the radius is written by the client that owns the ZDO.
        /// </summary>
        public void SetRadius(float value) { ClaimOwner(); ZDO zdo = Zdo; if (zdo != null) { zdo.Set(RadiusKey, Mathf.Clamp(value, 10f, 80f)); } }
        /// <summary>
        /// Wraps the stored yaw offset into −180…180; for example 270 becomes Repeat(450, 360) −
        /// 180 = −90.
        /// </summary>
        public float Facing { get { ZDO zdo = Zdo; return Mathf.Repeat((zdo != null ? zdo.GetFloat(FaceKey, 0f) : 0f) + 180f, 360f) - 180f; } }
        /// <summary>
        /// Re-wraps after adding the delta and keeps scale and sit unchanged.
        /// </summary>
        public void NudgeFacing(float delta) { float next = Mathf.Repeat(Facing + delta + 180f, 360f) - 180f; SetLook(next, ModelScale, Sit); }
        /// <summary>
        /// A stored value below 0.2 is treated as unset and becomes 1, then the result is clamped
        /// to 0.4–2.5.
        /// </summary>
        public float ModelScale { get { ZDO zdo = Zdo; float raw = zdo != null ? zdo.GetFloat(ScaleKey, 1f) : 1f; if (raw < 0.2f) { raw = 1f; } return Mathf.Clamp(raw, 0.4f, 2.5f); } }
        public string Id { get { ZDO zdo = Zdo; return zdo == null ? "" : zdo.m_uid.ToString(); } }
        /// <summary>
        /// Vertical offset in metres added to the dock height by DockAt, clamped to −2…4.
        /// </summary>
        public float Sit { get { ZDO zdo = Zdo; return zdo == null ? 0f : Mathf.Clamp(zdo.GetFloat(SitKey, 0f), -2f, 4f); } }
        /// <summary>
        /// Normalises face, scale and sit, writes them to the ZDO and also to LookMemory under the
        /// ZDO id, from which RestoreCollectorLook can reapply them later.
        /// </summary>
        public void SetLook(float face, float scale, float sit)
        {
            ClaimOwner();
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            float wrapped = Mathf.Repeat(face + 180f, 360f) - 180f;
            // Snaps yaw within half a degree of zero to exactly zero.
            if (Mathf.Abs(wrapped) < 0.5f)
            {
                wrapped = 0f;
            }
            // Rounds scale to two decimals before clamping; for example 1.234 is stored as 1.23
            // and 3.0 as 2.5.
            float clampedScale = Mathf.Clamp(Mathf.Round(scale * 100f) / 100f, 0.4f, 2.5f);
            float clampedSit = Mathf.Clamp(sit, -2f, 4f);
            zdo.Set(FaceKey, wrapped);
            zdo.Set(ScaleKey, clampedScale);
            zdo.Set(SitKey, clampedSit);
            LookMemory.SaveCollector(zdo.m_uid.ToString(), wrapped, clampedScale, clampedSit);
        }
        public void NudgeScale(float delta) { SetLook(Facing, ModelScale + delta, Sit); }
        /// <summary>
        /// Sign text wins unless it is empty or a placeholder; otherwise the stored name is used,
        /// and "Collector" when neither exists.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string signText = ReadSignText();
                if (!IsGenericName(signText))
                {
                    return signText.Trim();
                }
                ZDO zdo = Zdo;
                string stored = zdo != null ? zdo.GetString(NameKey, "") : "";
                return string.IsNullOrWhiteSpace(stored) ? "Collector" : stored.Trim();
            }
        }
        public string StatusText
        {
            get
            {
                ZDO zdo = Zdo;
                // Reads the phase from the ZDO when available so remote clients show the owner's
                // state rather than their own unused m_phase.
                Phase phase = zdo != null ? (Phase)zdo.GetInt(PhaseKey, (int)Phase.Home) : m_phase;
                switch (phase)
                {
                    case Phase.Out: return "Flying out";
                    case Phase.Land: return "Coming down";
                    case Phase.Gather: return "Collecting";
                    // Climbing and flying home share one status.
                    case Phase.Up:
                    case Phase.Return: return "Heading back";
                    case Phase.Dump: return "Unloading";
                    // Home and any unknown value fall here; zero stored fuel reads as Hungry.
                    default: return StoredFuel() <= 0f ? "Hungry" : "Docked";
                }
            }
        }
        /// <summary>
        /// Builds the multi-line hover text from name, radius, remaining work time, status and the
        /// rename prompt; fuel comes from StoredFuel so it matches on every client.
        /// </summary>
        public string HoverText()
        {
            float sec = StoredFuel();
            return DisplayName + "\n<color=#ffdd88>Collector</color>" + string.Format("\n<color=#ffdd88>{0:0}m gather radius</color>", Radius) +
                "\nWork time: <color=#aaffaa>" + FormatTime(sec) + "</color>\n" + StatusText + "\n[<color=yellow><b>$KEY_Use</b></color>] Rename\n" +
                "Eats from the union hall, same as the crew";
        }
        /// <summary>
        /// Always succeeds; the point sits 0.35 m above the top of the model, or above the stake's
        /// origin before the model exists.
        /// </summary>
        public bool TryNamePoint(out Vector3 point)
        {
            point = (m_blimp != null ? m_blimp.transform.position : transform.position) + Vector3.up * (m_halfHeight + 0.35f);
            return true;
        }
        /// <summary>
        /// Picks the stake with the least local fuel among those within the claim assign range
        /// (default 120 m) that can accept food; since CanAcceptFood needs ownership, only stakes
        /// this client owns qualify, and null means none did.
        /// </summary>
        public static CollectorStake HungriestOwned(Vector3 origin)
        {
            float range = BlueCollarTrollsPlugin.ClaimAssignRange != null ? BlueCollarTrollsPlugin.ClaimAssignRange.Value : 120f;
            float lowest = float.MaxValue;
            CollectorStake pick = null;
            for (int i = 0; i < Instances.Count; i++)
            {
                CollectorStake one = Instances[i];
                if (one == null || !one.CanAcceptFood)
                {
                    continue;
                }
                // Compares squared distances to avoid a square root per stake.
                if ((one.transform.position - origin).sqrMagnitude > range * range)
                {
                    continue;
                }
                // Strict less-than keeps the earlier stake on equal fuel.
                if (one.m_fuel < lowest)
                {
                    lowest = one.m_fuel;
                    pick = one;
                }
            }
            return pick;
        }
        /// <summary>
        /// Eats at most one unit of the first item with positive food value; work seconds are the
        /// sum of health, stamina and eitr food times the configured seconds per point (default
        /// 60), capped at Cap, so 20 + 20 + 0 points give 2400 s.
        /// </summary>
        public bool EatFrom(Container larder)
        {
            if (!CanAcceptFood || larder == null)
            {
                return false;
            }
            Inventory pantry = larder.GetInventory();
            if (pantry == null)
            {
                return false;
            }
            List<ItemDrop.ItemData> items = pantry.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData one = items[i];
                if (one == null || one.m_shared == null)
                {
                    continue;
                }
                // Items whose three food values sum to zero or less are skipped as inedible.
                float points = one.m_shared.m_food + one.m_shared.m_foodStamina + one.m_shared.m_foodEitr;
                if (points <= 0f)
                {
                    continue;
                }
                float seconds = points * (BlueCollarTrollsPlugin.FoodSecondsPerPoint != null ? BlueCollarTrollsPlugin.FoodSecondsPerPoint.Value : 60f);
                if (pantry.RemoveItem(one, 1))
                {
                    // Any amount past the cap is discarded, not kept for later.
                    m_fuel = Mathf.Min(Cap(), m_fuel + seconds);
                    // Publishes at once instead of waiting for the next sync tick, then saves the
                    // larder so the removed unit persists.
                    PublishFuel();
                    SaveContainer(larder);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Clears the stored chest link before destroying so the stake never points at a removed
        /// chest; destroys through the chest's view when it is loaded, otherwise removes its ZDO
        /// directly.
        /// </summary>
        public void RemoveLinkedChest()
        {
            ZDO zdo = Zdo;
            if (zdo == null || ZNetScene.instance == null)
            {
                return;
            }
            ZDOID id = zdo.GetZDOID(ChestKey);
            zdo.Set(ChestKey, ZDOID.None);
            if (id.IsNone())
            {
                return;
            }
            GameObject host = ZNetScene.instance.FindInstance(id);
            // Guards against a link that resolves to the stake itself, which would destroy the
            // stake.
            if (host != null && host != gameObject)
            {
                ZNetView chestView = host.GetComponent<ZNetView>();
                if (chestView != null)
                {
                    chestView.Destroy();
                    return;
                }
            }
            ZDO chestZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (chestZdo != null && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(chestZdo);
            }
        }

        /// <summary>
        /// Objects outside a valid scene are skipped so they never register or get visuals.
        /// </summary>
        private void OnEnable()
        {
            if (!gameObject.scene.IsValid())
            {
                return;
            }
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
            ClaimStakeModel.AttachVisual(gameObject);
        }
        /// <summary>
        /// Destroys the blimp model and resets m_ready and the look throttle, so the next Bind
        /// reseeds fuel, position, phase and cargo from the ZDO.
        /// </summary>
        private void OnDisable()
        {
            Instances.Remove(this);
            if (m_blimp != null)
            {
                Destroy(m_blimp);
                m_blimp = null;
            }
            m_ready = false;
            m_lookCheck = 0f;
        }

        /// <summary>
        /// Per frame: bind, ensure visuals, then either follow the owner's published state (remote)
        /// or run the fuel, chest, naming, burn, phase step, placement and periodic publishing
        /// sequence (owner).
        /// </summary>
        private void Update()
        {
            if (!gameObject.scene.IsValid())
            {
                return;
            }
            if (!Bind())
            {
                return;
            }
            ClaimStakeModel.AttachVisual(gameObject);
            EnsureBlimp();
            CollectorModel.EnsureMaterial(m_blimp);
            float dt = Time.deltaTime;
            // Remote clients still dress the hold locally but take motion only from the ZDO.
            if (!IsOwner)
            {
                DressHold();
                FollowRemote(dt);
                return;
            }
            // Starts the stabilisation countdown only after Bind has loaded fuel; by default fuel
            // becomes stable 2 s later.
            if (!m_fuelStable && m_fuelLoaded)
            {
                m_fuelWait -= dt;
                if (m_fuelWait <= 0f)
                {
                    m_fuelStable = true;
                }
            }
            // While unstable, a stored value more than 0.5 s above the last seen one is adopted
            // and local gains are added on top; with seen 100, local 100 and stored 500, m_fuel
            // becomes 500.
            if (!m_fuelStable)
            {
                float saved = StoredFuel();
                if (saved > m_fuelSeen + 0.5f)
                {
                    float made = Mathf.Max(0f, m_fuel - m_fuelSeen);
                    m_fuelSeen = saved;
                    m_fuel = saved + made;
                }
            }
            // Hold must exist before Step, because Home only searches when Chest() resolves and
            // docking heights depend on it.
            EnsureChest();
            DressHold();
            EnsureName();
            // Fuel burns only while away from Home; it can reach zero mid-trip, in which case the
            // trip is still finished.
            if (m_phase != Phase.Home && m_fuel > 0f)
            {
                // Burns the configured rate per second, 1 when config is absent.
                m_fuel = Mathf.Max(0f, m_fuel - (BlueCollarTrollsPlugin.FuelBurnPerSecond != null ? BlueCollarTrollsPlugin.FuelBurnPerSecond.Value : 1f) * dt);
            }
            Step(dt);
            // Places the model after Step so it shows this frame's position; bobbing applies at
            // Home.
            PlaceBlimp(true);
            // Publishes motion and fuel every 0.15 s rather than every frame.
            m_sync -= dt;
            if (m_sync <= 0f)
            {
                m_sync = 0.15f;
                PublishMotion();
                PublishFuel();
            }
        }

        /// <summary>
        /// Returns false until the view and ZDO are valid; on the first owner call it seeds fuel,
        /// position, yaw, phase and cargo from the ZDO, and a non-owner call clears m_ready so
        /// gaining ownership later reseeds.
        /// </summary>
        private bool Bind()
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }
            if (m_nview == null || !m_nview.IsValid())
            {
                return false;
            }
            m_zdo = m_nview.GetZDO();
            if (m_zdo == null)
            {
                return false;
            }
            // Runs before the ownership check, but RestoreCollectorLook itself returns unless this
            // client owns the stake.
            RestoreCollectorLook();
            if (!IsOwner)
            {
                m_ready = false;
                return true;
            }
            if (m_ready)
            {
                return true;
            }
            m_ready = true;
            float seed = StoredFuel();
            m_fuel = seed;
            m_fuelSeen = seed;
            m_fuelLoaded = true;
            Vector3 savedPos = m_zdo.GetVec3(PosKey, DockAt(HomePoint()));
            // A saved position within 0.1 m of the world origin is treated as unset and replaced
            // by the dock point.
            m_pos = savedPos.sqrMagnitude >= 0.01f ? savedPos : DockAt(HomePoint());
            m_yaw = m_zdo.GetFloat(YawKey, transform.eulerAngles.y);
            m_phase = (Phase)m_zdo.GetInt(PhaseKey, (int)Phase.Home);
            LoadCargo();
            // Cargo saved while docked would otherwise wait at Home, so it is sent straight to
            // Dump.
            if (m_cargo.Count > 0 && m_phase == Phase.Home)
            {
                m_phase = Phase.Dump;
            }
            return true;
        }

        /// <summary>
        /// Owner-only, at most once a second: reapplies face, scale and sit saved in LookMemory for
        /// this ZDO id when they differ from the ZDO beyond small tolerances, logging the first
        /// restore.
        /// </summary>
        private void RestoreCollectorLook()
        {
            if (!IsOwner || m_zdo == null || Time.time < m_lookCheck)
            {
                return;
            }
            m_lookCheck = Time.time + 1f;
            float savedFace;
            float savedScale;
            float savedSit;
            if (!LookMemory.TryCollector(m_zdo.m_uid.ToString(), out savedFace, out savedScale, out savedSit))
            {
                return;
            }
            savedFace = Mathf.Repeat(savedFace + 180f, 360f) - 180f;
            savedScale = Mathf.Clamp(savedScale, 0.4f, 2.5f);
            savedSit = Mathf.Clamp(savedSit, -2f, 4f);
            // Tolerances are half a degree of yaw and 0.01 for scale and sit; inside them nothing
            // is written.
            if (Mathf.Abs(Mathf.DeltaAngle(Facing, savedFace)) < 0.5f && Mathf.Abs(ModelScale - savedScale) < 0.01f && Mathf.Abs(Sit - savedSit) < 0.01f)
            {
                return;
            }
            m_zdo.Set(FaceKey, savedFace);
            m_zdo.Set(ScaleKey, savedScale);
            m_zdo.Set(SitKey, savedSit);
            if (!m_lookLogged)
            {
                m_lookLogged = true;
                Jotunn.Logger.LogInfo("[Blue Collar Trolls] collector nose restored to " + savedFace.ToString("0") + "°.");
            }
        }

        /// <summary>
        /// Advances the phase machine by one frame; transitions happen either here or inside
        /// FlyToward on arrival.
        /// </summary>
        private void Step(float dt)
        {
            switch (m_phase)
            {
                case Phase.Home:
                    Vector3 dockHome = DockAt(HomePoint());
                    // Drifts back to the dock, so a saved position that is off the dock settles
                    // over time.
                    m_pos = Vector3.MoveTowards(m_pos, dockHome, Speed() * dt);
                    m_scan -= dt;
                    if (m_scan <= 0f)
                    {
                        // Searches every 1.2 s, and only with fuel, a resolved chest and a drop
                        // within Radius of the stake itself.
                        m_scan = 1.2f;
                        if (m_cargo.Count > 0)
                        {
                            m_phase = Phase.Dump;
                        }
                        else
                        {
                            Vector3 spot;
                            if (m_fuel > 0f && Chest() != null && TryFindDrop(transform.position, Radius, 0, out spot))
                            {
                                m_target = spot;
                                m_phase = Phase.Out;
                            }
                        }
                    }
                    break;
                case Phase.Out:
                    // Travels at cruise height toward the point above the target, then switches to
                    // Land.
                    FlyToward(new Vector3(m_target.x, CruiseY(m_target), m_target.z), dt, Phase.Land);
                    break;
                case Phase.Land:
                    // Descends to just above the item; arriving in Gather sets a 0.55 s settle
                    // time inside FlyToward.
                    FlyToward(new Vector3(m_target.x, LandY(m_target), m_target.z), dt, Phase.Gather);
                    break;
                case Phase.Gather:
                    m_dwell -= dt;
                    if (m_dwell > 0f)
                    {
                        // Waits out the settle time before trying the pickup.
                        break;
                    }
                    PickupHere();
                    Vector3 next;
                    // Chains to another drop within 5 m of the current target, skipping the last
                    // one, while cargo slots remain; otherwise climbs.
                    if (m_cargo.Count < CargoLimit() && TryFindDrop(m_target, 5f, m_targetDrop, out next))
                    {
                        m_target = next;
                        m_dwell = 0.15f;
                        m_phase = Phase.Land;
                    }
                    else
                    {
                        m_phase = Phase.Up;
                    }
                    break;
                case Phase.Up:
                    // Climbs straight up at the current horizontal position to cruise height.
                    FlyToward(new Vector3(m_pos.x, CruiseY(m_target), m_pos.z), dt, Phase.Return);
                    break;
                case Phase.Return:
                    Vector3 dock = HomePoint();
                    // Flies to cruise height above the chest, then switches to Dump.
                    FlyToward(new Vector3(dock.x, CruiseY(dock), dock.z), dt, Phase.Dump);
                    break;
                case Phase.Dump:
                    Vector3 home = DockAt(HomePoint());
                    // Dump first flies to the dock until within 1.2 m horizontally and vertically;
                    // passing Dump as the next phase keeps it in Dump on arrival.
                    if (HorizontalDistance(m_pos, home) > 1.2f || Mathf.Abs(m_pos.y - home.y) > 1.2f)
                    {
                        FlyToward(home, dt, Phase.Dump);
                        break;
                    }
                    // Pause between deposit attempts when the chest was too full for part of the
                    // cargo.
                    if (m_dwell > 0f)
                    {
                        m_dwell -= dt;
                        break;
                    }
                    Deposit();
                    if (m_cargo.Count == 0)
                    {
                        // Only an empty cargo returns to Home; leftovers cause another attempt
                        // after 1.5 s.
                        m_phase = Phase.Home;
                    }
                    else
                    {
                        m_dwell = 1.5f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves m_pos toward goal at Speed() metres per second and turns toward it; within about
        /// 0.45 m (squared 0.2) it snaps to the goal and enters the next phase.
        /// </summary>
        private void FlyToward(Vector3 goal, float dt, Phase next)
        {
            Vector3 flat = goal - m_pos;
            flat.y = 0f;
            // Turns only when more than 0.2 m away horizontally, so pure climbs and final arrival
            // keep the current heading.
            if (flat.sqrMagnitude > 0.04f)
            {
                m_yaw = Quaternion.LookRotation(flat.normalized).eulerAngles.y;
            }
            m_pos = Vector3.MoveTowards(m_pos, goal, Speed() * dt);
            if ((m_pos - goal).sqrMagnitude < 0.2f)
            {
                m_pos = goal;
                if (next == Phase.Gather)
                {
                    m_dwell = 0.55f;
                }
                m_phase = next;
            }
        }
        /// <summary>
        /// Picks the nearest valid drop within 2.2 m of the target into cargo, then destroys the
        /// world drop; it does nothing when the drop is gone, cargo is full, or neither the chest
        /// nor an existing cargo stack has room.
        /// </summary>
        private void PickupHere()
        {
            ItemDrop drop = FindDropObject(m_target, 2.2f);
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_pickedUp)
            {
                return;
            }
            if (m_cargo.Count >= CargoLimit())
            {
                return;
            }
            Container hold = Chest();
            Inventory room = hold != null ? hold.GetInventory() : null;
            // Counts as fitting when the chest is unavailable or has room; otherwise an existing
            // cargo stack or free slot must take it.
            bool fits = room == null || RoomFor(room, drop.m_itemData);
            if (!fits && !CargoCanHold(drop.m_itemData))
            {
                return;
            }
            // Stores a clone, since the drop's own item data goes away with the object.
            m_cargo.Add(drop.m_itemData.Clone());
            m_targetDrop = drop.GetInstanceID();
            // Writes cargo before destroying the drop, so the item is already saved once the world
            // copy is removed.
            WriteCargo();
            ZNetView dropView = drop.GetComponent<ZNetView>();
            if (dropView != null && dropView.IsValid())
            {
                // Takes ownership of the drop before destroying it through its view.
                if (!dropView.IsOwner())
                {
                    dropView.ClaimOwnership();
                }
                dropView.Destroy();
            }
            else
            {
                Destroy(drop.gameObject);
            }
        }

        /// <summary>
        /// Moves every cargo entry the chest has room for into it, keeps the rest, then saves cargo
        /// and the chest; does nothing while the chest is unavailable.
        /// </summary>
        private void Deposit()
        {
            Container hold = Chest();
            Inventory room = hold != null ? hold.GetInventory() : null;
            if (room == null)
            {
                return;
            }
            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = m_cargo.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = m_cargo[i];
                // Null entries are dropped rather than retried.
                if (item == null)
                {
                    m_cargo.RemoveAt(i);
                    continue;
                }
                if (!RoomFor(room, item))
                {
                    continue;
                }
                if (room.AddItem(item))
                {
                    m_cargo.RemoveAt(i);
                }
            }
            WriteCargo();
            SaveContainer(hold);
        }
        /// <summary>
        /// On success returns the drop's position and records its instance ID in m_targetDrop; on
        /// failure returns the origin and false.
        /// </summary>
        private bool TryFindDrop(Vector3 origin, float range, int ignoreId, out Vector3 spot)
        {
            spot = origin;
            ItemDrop drop = FindDropObject(origin, range, ignoreId);
            if (drop == null)
            {
                return false;
            }
            spot = drop.transform.position;
            m_targetDrop = drop.GetInstanceID();
            return true;
        }
        /// <summary>
        /// Returns the closest loose, unpicked item drop within range, skipping the ignored ID,
        /// drops inside containers, and drops the cargo could not take.
        /// </summary>
        private ItemDrop FindDropObject(Vector3 origin, float range, int ignoreId = 0)
        {
            int mask = LayerMask.GetMask(new[] { "item", "Default" });
            // Falls back to every layer if neither named layer exists.
            if (mask == 0)
            {
                mask = ~0;
            }
            int found = Physics.OverlapSphereNonAlloc(origin, range, s_hits, mask, QueryTriggerInteraction.Ignore);
            Collider[] sweep = s_hits;
            // A full buffer may have missed colliders, so the query is repeated with an allocating
            // call that returns them all.
            if (found >= MaxOverlap)
            {
                sweep = Physics.OverlapSphere(origin, range, mask, QueryTriggerInteraction.Ignore);
                found = sweep.Length;
            }
            ItemDrop closest = null;
            // Starting at range squared keeps only drops strictly inside the radius.
            float best = range * range;
            for (int i = 0; i < found; i++)
            {
                Collider one = sweep[i];
                if (one == null || !one.enabled || !one.gameObject.activeInHierarchy)
                {
                    continue;
                }
                ItemDrop drop = one.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || drop.m_itemData.m_pickedUp)
                {
                    continue;
                }
                if (ignoreId != 0 && drop.GetInstanceID() == ignoreId)
                {
                    continue;
                }
                // Skips items that belong to a container in their parent chain.
                if (drop.GetComponentInParent<Container>() != null)
                {
                    continue;
                }
                // Rejects drops that fit no existing stack once all cargo slots are used.
                if (m_cargo.Count >= CargoLimit() && !CargoCanHold(drop.m_itemData))
                {
                    continue;
                }
                float d = (drop.transform.position - origin).sqrMagnitude;
                if (d >= best)
                {
                    continue;
                }
                best = d;
                closest = drop;
            }
            return closest;
        }

        /// <summary>
        /// Returns true when a cargo stack with the same name, quality and world level is below its
        /// max stack size, or when a cargo slot is free; a non-stackable item is refused at once
        /// when cargo is full.
        /// </summary>
        private bool CargoCanHold(ItemDrop.ItemData incoming)
        {
            if (incoming == null || incoming.m_shared == null)
            {
                return false;
            }
            if (m_cargo.Count >= CargoLimit() && incoming.m_shared.m_maxStackSize <= 1)
            {
                return false;
            }
            for (int i = 0; i < m_cargo.Count; i++)
            {
                ItemDrop.ItemData one = m_cargo[i];
                if (one != null && one.m_shared != null && one.m_shared.m_name == incoming.m_shared.m_name &&
                    one.m_quality == incoming.m_quality && one.m_worldLevel == incoming.m_worldLevel && one.m_stack < one.m_shared.m_maxStackSize)
                {
                    return true;
                }
            }
            return m_cargo.Count < CargoLimit();
        }

        /// <summary>
        /// Asks the inventory whether the whole stack fits; false for null item or inventory.
        /// </summary>
        private static bool RoomFor(Inventory inv, ItemDrop.ItemData item)
        {
            return item != null && inv != null && inv.CanAddItem(item, item.m_stack);
        }
        /// <summary>
        /// Spawns the hold when the stored chest ID is missing or its ZDO no longer exists, using
        /// the first available prefab at ChestPoint, turned to the stake's yaw, and records the new
        /// ZDO id; needs m_zdo, which Update guarantees through Bind.
        /// </summary>
        private void EnsureChest()
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            ZDOID id = m_zdo.GetZDOID(ChestKey);
            if (!id.IsNone() && (ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null) != null)
            {
                return;
            }
            GameObject prefab = null;
            for (int i = 0; i < ChestPrefabs.Length; i++)
            {
                prefab = ZNetScene.instance.GetPrefab(ChestPrefabs[i]);
                if (prefab != null)
                {
                    break;
                }
            }
            if (prefab == null)
            {
                // Warns only once per stake when none of the chest prefabs is loaded.
                if (!m_loggedChestMiss)
                {
                    m_loggedChestMiss = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] no large chest prefab is loaded, so the collector stake has nowhere to unload.");
                }
                return;
            }
            Vector3 spot = ChestPoint();
            GameObject chestObject = Instantiate(prefab, spot, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            ZNetView chestView = chestObject.GetComponent<ZNetView>();
            if (chestView == null || !chestView.IsValid() || chestView.GetZDO() == null)
            {
                Jotunn.Logger.LogWarning("[Blue Collar Trolls] the collector chest did not create a world object.");
                return;
            }
            m_zdo.Set(ChestKey, chestView.GetZDO().m_uid);
            Jotunn.Logger.LogInfo("[Blue Collar Trolls] collector stake spawned a hold beside the mooring.");
            EnsureHoldInventory(chestObject.GetComponent<Container>());
        }

        /// <summary>
        /// Makes the chest public and ignores guard stones; if it has no inventory yet, replaces
        /// the Container with a fresh one carrying the same name, size (default 8×4) and
        /// background, then invokes its non-public Load.
        /// </summary>
        private static void EnsureHoldInventory(Container chest)
        {
            if (chest == null)
            {
                return;
            }
            chest.m_privacy = Container.PrivacySetting.Public;
            chest.m_checkGuardStone = false;
            if (chest.GetInventory() != null)
            {
                return;
            }
            ZNetView view = chest.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                return;
            }
            string name = chest.m_name;
            int width = chest.m_width > 0 ? chest.m_width : 8;
            int height = chest.m_height > 0 ? chest.m_height : 4;
            Sprite bkg = chest.m_bkg;
            GameObject host = chest.gameObject;
            // Removes the old component immediately so AddComponent can put a new Container on the
            // same object this frame.
            DestroyImmediate(chest);
            Container fresh = host.AddComponent<Container>();
            fresh.m_name = string.IsNullOrEmpty(name) ? "Collector hold" : name;
            fresh.m_width = width;
            fresh.m_height = height;
            fresh.m_bkg = bkg;
            fresh.m_privacy = Container.PrivacySetting.Public;
            fresh.m_checkGuardStone = false;
            if (fresh.GetInventory() != null)
            {
                MethodInfo load = AccessTools.Method(typeof(Container), "Load");
                if (load != null)
                {
                    load.Invoke(fresh, null);
                }
            }
            Jotunn.Logger.LogInfo("[Blue Collar Trolls] collector hold inventory is ready (" + width + "x" + height + ").");
        }

        /// <summary>
        /// Runs every frame on every client: adds the landing pad once and fits the collider to it,
        /// ensures the inventory, names the hold after the collector, clears its open/closed
        /// visuals, strips the chest body and hides every renderer outside the pad.
        /// </summary>
        private void DressHold()
        {
            Container hold = Chest();
            if (hold == null)
            {
                return;
            }
            GameObject chest = hold.gameObject;
            Transform pad = chest.transform.Find("landing_pad");
            if (pad == null)
            {
                GameObject made = CollectorModel.CreateLandingPad();
                if (made == null)
                {
                    return;
                }
                made.name = "landing_pad";
                // Parents with worldPositionStays false so local zero position and identity
                // rotation place the pad on the chest origin.
                made.transform.SetParent(chest.transform, false);
                made.transform.localPosition = Vector3.zero;
                made.transform.localRotation = Quaternion.identity;
                pad = made.transform;
                FitHoldCollider(chest, made);
            }
            EnsureHoldInventory(chest.GetComponent<Container>());
            Container container = chest.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = DisplayName + " hold";
                container.m_open = null;
                container.m_closed = null;
            }
            StripChestBody(chest, pad);
            CollectorModel.EnsureMaterial(pad.gameObject);
            LODGroup tiers = chest.GetComponent<LODGroup>();
            if (tiers != null)
            {
                tiers.enabled = false;
            }
            Renderer[] shells = chest.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < shells.Length; i++)
            {
                if (shells[i] == null || shells[i].transform == pad || shells[i].transform.IsChildOf(pad))
                {
                    continue;
                }
                shells[i].enabled = false;
            }
        }

        /// <summary>
        /// Hides the chest's own mesh renderer, removes its mesh filter and LOD group, and destroys
        /// every child except the pad; children are collected first and destroyed in a second loop.
        /// </summary>
        private static void StripChestBody(GameObject host, Transform pad)
        {
            MeshRenderer meshRenderer = host.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                meshRenderer.enabled = false;
            }
            MeshFilter mesh = host.GetComponent<MeshFilter>();
            if (mesh != null)
            {
                Destroy(mesh);
            }
            LODGroup tiers = host.GetComponent<LODGroup>();
            if (tiers != null)
            {
                Destroy(tiers);
            }
            List<GameObject> shed = new List<GameObject>();
            for (int i = 0; i < host.transform.childCount; i++)
            {
                Transform child = host.transform.GetChild(i);
                if (child == null || child == pad || child.name == "landing_pad")
                {
                    continue;
                }
                shed.Add(child.gameObject);
            }
            for (int i = 0; i < shed.Count; i++)
            {
                Destroy(shed[i]);
            }
        }

        /// <summary>
        /// Sizes one BoxCollider to the combined world bounds of the pad's renderers and disables
        /// every other collider on the chest and its children; for example pad bounds 4 m wide on a
        /// chest with lossy scale 2 give a local box width of 2.
        /// </summary>
        private static void FitHoldCollider(GameObject chest, GameObject pad)
        {
            Renderer[] decks = pad.GetComponentsInChildren<Renderer>(true);
            if (decks.Length == 0)
            {
                return;
            }
            Bounds span = decks[0].bounds;
            for (int i = 1; i < decks.Length; i++)
            {
                if (decks[i] != null)
                {
                    span.Encapsulate(decks[i].bounds);
                }
            }
            Collider[] bodies = chest.GetComponents<Collider>();
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] is BoxCollider)
                {
                    continue;
                }
                bodies[i].enabled = false;
            }
            BoxCollider box = chest.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = chest.AddComponent<BoxCollider>();
            }
            box.enabled = true;
            Vector3 scale = chest.transform.lossyScale;
            // Scale components near zero are treated as 1 so the divisions below stay finite.
            float sx = Mathf.Abs(scale.x) < 0.01f ? 1f : Mathf.Abs(scale.x);
            float sy = Mathf.Abs(scale.y) < 0.01f ? 1f : Mathf.Abs(scale.y);
            float sz = Mathf.Abs(scale.z) < 0.01f ? 1f : Mathf.Abs(scale.z);
            box.center = chest.transform.InverseTransformPoint(span.center);
            box.size = new Vector3(span.size.x / sx, span.size.y / sy, span.size.z / sz);
            Collider[] strays = chest.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < strays.Length; i++)
            {
                if (strays[i] == null || strays[i] == box)
                {
                    continue;
                }
                strays[i].enabled = false;
            }
        }
        /// <summary>
        /// Resolves the linked chest only when it is loaded in the scene; returns null with no
        /// link, no scene or an unloaded chest.
        /// </summary>
        private Container Chest()
        {
            if (m_zdo == null || ZNetScene.instance == null)
            {
                return null;
            }
            ZDOID id = m_zdo.GetZDOID(ChestKey);
            if (id.IsNone())
            {
                return null;
            }
            GameObject host = ZNetScene.instance.FindInstance(id);
            return host != null ? host.GetComponent<Container>() : null;
        }

        /// <summary>
        /// Creates the model once; places it at the owner's position or the published one, and
        /// orients it with the local or published yaw.
        /// </summary>
        private void EnsureBlimp()
        {
            if (m_blimp != null)
            {
                return;
            }
            m_blimp = CollectorModel.Create();
            m_halfHeight = CollectorModel.HalfHeight;
            if (m_blimp == null)
            {
                return;
            }
            m_blimp.transform.position = IsOwner ? m_pos : RemotePos();
            ApplyLook(IsOwner ? m_yaw : m_zdo.GetFloat(YawKey, 0f));
        }

        /// <summary>
        /// Final rotation is travel yaw plus the Facing offset; scale and half height both follow
        /// ModelScale.
        /// </summary>
        private void ApplyLook(float travelYaw)
        {
            if (m_blimp == null)
            {
                return;
            }
            float scale = ModelScale;
            m_halfHeight = CollectorModel.HalfHeight * scale;
            m_blimp.transform.localScale = Vector3.one * (CollectorModel.FitScale * scale);
            m_blimp.transform.rotation = Quaternion.Euler(0f, travelYaw + Facing, 0f);
        }

        /// <summary>
        /// Bobbing changes only the model, not m_pos, so the published position stays steady; at
        /// Home it swings ±0.18 m with a period of about 4.8 s.
        /// </summary>
        private void PlaceBlimp(bool bob)
        {
            if (m_blimp == null)
            {
                return;
            }
            Vector3 spot = m_pos;
            if (bob && m_phase == Phase.Home)
            {
                spot.y += Mathf.Sin(Time.time * 1.3f) * 0.18f;
            }
            m_blimp.transform.position = spot;
            ApplyLook(m_yaw);
        }
        /// <summary>
        /// Eases the model toward the published position and rotation with factor 1 − e^(−8·dt),
        /// about 0.125 per frame at 60 fps, so the smoothing speed does not depend on frame rate.
        /// </summary>
        private void FollowRemote(float dt)
        {
            if (m_blimp == null || m_zdo == null)
            {
                return;
            }
            Vector3 remotePos = RemotePos();
            float theirYaw = m_zdo.GetFloat(YawKey, m_blimp.transform.eulerAngles.y);
            m_blimp.transform.position = Vector3.Lerp(m_blimp.transform.position, remotePos, 1f - Mathf.Exp(-8f * dt));
            float blend = 1f - Mathf.Exp(-8f * dt);
            Quaternion goal = Quaternion.Euler(0f, theirYaw + Facing, 0f);
            m_blimp.transform.rotation = Quaternion.Slerp(m_blimp.transform.rotation, goal, blend);
            float scale = ModelScale;
            m_halfHeight = CollectorModel.HalfHeight * scale;
            m_blimp.transform.localScale = Vector3.one * (CollectorModel.FitScale * scale);
        }
        /// <summary>
        /// Published position, with a value near the origin treated as unset and replaced by the
        /// local dock point.
        /// </summary>
        private Vector3 RemotePos()
        {
            Vector3 spot = m_zdo.GetVec3(PosKey, DockAt(HomePoint()));
            return spot.sqrMagnitude >= 0.01f ? spot : DockAt(HomePoint());
        }
        /// <summary>
        /// Copies non-placeholder sign text into NameKey; otherwise, when no name is stored, picks
        /// one, stores it and writes it to the sign, ignoring any exception from the sign.
        /// </summary>
        private void EnsureName()
        {
            string fromSign = ReadSignText();
            if (!IsGenericName(fromSign))
            {
                if (m_zdo.GetString(NameKey, "") != fromSign.Trim())
                {
                    m_zdo.Set(NameKey, fromSign.Trim());
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(m_zdo.GetString(NameKey, "")))
            {
                return;
            }
            string chosen = PickName();
            m_zdo.Set(NameKey, chosen);
            Sign sign = GetComponent<Sign>();
            if (sign != null)
            {
                try
                {
                    sign.SetText(chosen);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Starts at a random index and wraps around the pool, returning the first name no other
        /// registered stake displays; when all are taken it reuses the start name, so starting at
        /// 14 of 16 checks 14, 15, 0, 1 and so on.
        /// </summary>
        private string PickName()
        {
            HashSet<string> taken = new HashSet<string>();
            for (int i = 0; i < Instances.Count; i++)
            {
                CollectorStake one = Instances[i];
                if (one == null || one == this)
                {
                    continue;
                }
                taken.Add(one.DisplayName);
            }
            int start = UnityEngine.Random.Range(0, Names.Length);
            for (int i = 0; i < Names.Length; i++)
            {
                string one = Names[(start + i) % Names.Length];
                if (!taken.Contains(one))
                {
                    return one;
                }
            }
            return Names[start];
        }

        /// <summary>
        /// Rebuilds cargo from the '|' separated records, dropping any that fail to unpack; with no
        /// item database nothing is loaded.
        /// </summary>
        private void LoadCargo()
        {
            m_cargo.Clear();
            string packed = m_zdo.GetString(CargoKey, "");
            if (string.IsNullOrEmpty(packed) || ObjectDB.instance == null)
            {
                return;
            }
            string[] parts = packed.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                ItemDrop.ItemData item = Unpack(parts[i]);
                if (item != null)
                {
                    m_cargo.Add(item);
                }
            }
        }
        /// <summary>
        /// Only the owner writes; empty cargo stores an empty string.
        /// </summary>
        private void WriteCargo()
        {
            if (m_zdo == null || !IsOwner)
            {
                return;
            }
            if (m_cargo.Count == 0)
            {
                m_zdo.Set(CargoKey, "");
                return;
            }
            string[] packed = new string[m_cargo.Count];
            for (int i = 0; i < m_cargo.Count; i++)
            {
                packed[i] = Pack(m_cargo[i]);
            }
            m_zdo.Set(CargoKey, string.Join("|", packed));
        }
        /// <summary>
        /// Packs one item as six comma-separated fields: prefab name, stack, quality, variant,
        /// durability to three decimals and world level, all in invariant culture so a decimal
        /// comma cannot break the field split.
        /// </summary>
        private static string Pack(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return "";
            }
            return string.Join(",",
                Trolward.PrefabNameOf(item),
                item.m_stack.ToString(CultureInfo.InvariantCulture),
                item.m_quality.ToString(CultureInfo.InvariantCulture),
                item.m_variant.ToString(CultureInfo.InvariantCulture),
                item.m_durability.ToString("0.###", CultureInfo.InvariantCulture),
                item.m_worldLevel.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Returns null for fewer than six fields or an unknown prefab; unparsable fields fall back
        /// to stack 1, quality 1, variant 0, the prefab's durability and world level 0, and stack
        /// and quality are raised to at least 1.
        /// </summary>
        private static ItemDrop.ItemData Unpack(string record)
        {
            if (string.IsNullOrEmpty(record) || ObjectDB.instance == null)
            {
                return null;
            }
            string[] f = record.Split(',');
            if (f.Length < 6)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            ItemDrop spawn = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (spawn == null || spawn.m_itemData == null)
            {
                return null;
            }
            ItemDrop.ItemData item = spawn.m_itemData.Clone();
            int stack;
            if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stack))
            {
                stack = 1;
            }
            int quality;
            if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out quality))
            {
                quality = 1;
            }
            int variant;
            if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out variant))
            {
                variant = 0;
            }
            float durability;
            if (!float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out durability))
            {
                durability = item.m_durability;
            }
            int level;
            if (!int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
            {
                level = 0;
            }
            item.m_stack = Mathf.Max(1, stack);
            item.m_quality = Mathf.Max(1, quality);
            item.m_variant = variant;
            item.m_durability = durability;
            item.m_worldLevel = level;
            return item;
        }
        /// <summary>
        /// Publishes the owner's current position, yaw and phase for remote clients and for the
        /// next seeding.
        /// </summary>
        private void PublishMotion()
        {
            if (m_zdo == null)
            {
                return;
            }
            m_zdo.Set(PosKey, m_pos);
            m_zdo.Set(YawKey, m_yaw);
            m_zdo.Set(PhaseKey, (int)m_phase);
        }
        /// <summary>
        /// Writes fuel only for a stable, loaded owner; when the stored value exceeds both local
        /// and last-seen fuel by over 0.5 s, it adopts the stored value plus local gains and skips
        /// this write instead of overwriting it.
        /// </summary>
        private void PublishFuel()
        {
            if (m_zdo == null || !m_fuelLoaded || !m_fuelStable || !IsOwner)
            {
                return;
            }
            float stored = StoredFuel();
            if (stored > m_fuel + 0.5f && stored > m_fuelSeen + 0.5f)
            {
                float made = Mathf.Max(0f, m_fuel - m_fuelSeen);
                m_fuelSeen = stored;
                m_fuel = stored + made;
                return;
            }
            m_zdo.Set(FuelKey, m_fuel);
            // Also stores whole seconds, clamped at zero, alongside the float.
            m_zdo.Set(SecsKey, Mathf.Max(0, Mathf.RoundToInt(m_fuel)));
            // Records what was just written so the next comparison detects only outside writes.
            m_fuelSeen = m_fuel;
        }
        /// <summary>
        /// Takes the larger of the float and whole-second values; without a ZDO it reports local
        /// fuel.
        /// </summary>
        private float StoredFuel()
        {
            if (m_zdo == null)
            {
                return m_fuel;
            }
            return Mathf.Max(m_zdo.GetFloat(FuelKey, 0f), m_zdo.GetInt(SecsKey, 0));
        }

        /// <summary>
        /// Ground point of the dock: the chest position, or the computed spawn spot when the chest
        /// is not resolved.
        /// </summary>
        private Vector3 HomePoint()
        {
            Container hold = Chest();
            return hold != null ? hold.transform.position : ChestPoint();
        }
        /// <summary>
        /// Aims 3.2 m to the stake's right and casts down from 6 m above over 16 m, so ground from
        /// 6 m above to 10 m below the aim is found; with no hit the aim keeps the stake's height.
        /// </summary>
        private Vector3 ChestPoint()
        {
            Vector3 aim = transform.position + transform.right * 3.2f;
            Vector3 sky = aim + Vector3.up * 6f;
            int mask = LayerMask.GetMask(new[] { "terrain", "Default", "piece" });
            if (mask == 0)
            {
                mask = ~0;
            }
            RaycastHit hit;
            if (Physics.Raycast(sky, Vector3.down, out hit, 16f, mask, QueryTriggerInteraction.Ignore))
            {
                aim = hit.point;
            }
            return aim;
        }
        /// <summary>
        /// With ground y 10, clearance 0.6, half height 1.2 and sit 0, the dock sits at y 11.8.
        /// </summary>
        private Vector3 DockAt(Vector3 ground)
        {
            return new Vector3(ground.x, ground.y + DeckClearance() + m_halfHeight + Sit, ground.z);
        }
        /// <summary>
        /// Clearance above the chest: pad deck height plus 0.15 m, or 0.6 m without a chest or a
        /// measurable deck.
        /// </summary>
        private float DeckClearance()
        {
            Container hold = Chest();
            if (hold == null)
            {
                return 0.6f;
            }
            CollectorPadLights deck = hold.GetComponentInChildren<CollectorPadLights>();
            if (deck == null || deck.DeckHeight < 0.05f)
            {
                return 0.6f;
            }
            return deck.DeckHeight + 0.15f;
        }
        private Vector3 HoverAt(Vector3 ground)
        {
            return DockAt(ground);
        }
        /// <summary>
        /// Cruise height is the higher of 6 m above the dock and 6 m above the target's model top;
        /// with a dock at 11.8 and target ground at 20 with half height 1.2, it is max(17.8, 27.2)
        /// = 27.2.
        /// </summary>
        private float CruiseY(Vector3 ground)
        {
            return Mathf.Max(DockAt(HomePoint()).y + 6f, ground.y + m_halfHeight + 6f);
        }
        /// <summary>
        /// Hover height for pickup: the model's bottom sits 0.15 m above the item.
        /// </summary>
        private float LandY(Vector3 item)
        {
            return item.y + m_halfHeight + 0.15f;
        }
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
        /// <summary>
        /// Number of cargo entries (stacks, not items), default 8, clamped to 1–40.
        /// </summary>
        private static int CargoLimit()
        {
            return Mathf.Clamp(BlueCollarTrollsPlugin.CollectorCargo != null ? BlueCollarTrollsPlugin.CollectorCargo.Value : 8, 1, 40);
        }
        /// <summary>
        /// Flight speed in metres per second, default 8, clamped to 2–20.
        /// </summary>
        private static float Speed()
        {
            return Mathf.Clamp(BlueCollarTrollsPlugin.CollectorSpeed != null ? BlueCollarTrollsPlugin.CollectorSpeed.Value : 8f, 2f, 20f);
        }
        /// <summary>
        /// Fuel cap in seconds, default one day (86400); the configured value is used unclamped.
        /// </summary>
        private static float Cap()
        {
            return BlueCollarTrollsPlugin.FuelCapSeconds != null ? BlueCollarTrollsPlugin.FuelCapSeconds.Value : 24f * 3600f;
        }

        private bool IsOwner
        {
            get { return m_nview != null && m_nview.IsValid() && m_nview.IsOwner(); }
        }
        /// <summary>
        /// Fetches the ZDO lazily, so public properties work before Bind has run.
        /// </summary>
        private ZDO Zdo
        {
            get
            {
                if (m_zdo == null && m_nview != null && m_nview.IsValid())
                {
                    m_zdo = m_nview.GetZDO();
                }
                return m_zdo;
            }
        }
        /// <summary>
        /// Looks up the view if needed and claims ownership when valid and not already owner.
        /// </summary>
        private void ClaimOwner()
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
        }
        /// <summary>
        /// Empty string when the stake has no Sign or reading it throws.
        /// </summary>
        private string ReadSignText()
        {
            Sign sign = GetComponent<Sign>();
            if (sign == null)
            {
                return "";
            }
            try
            {
                return sign.GetText() ?? "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Treats blank text and the default placeholder labels as no name.
        /// </summary>
        private static bool IsGenericName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            text = text.Trim();
            return text == "Sign" || text == "..." || text == "Claim Stake" || text == "Collector Stake";
        }
        /// <summary>
        /// Rounds to whole seconds and shows hours and minutes, minutes alone, or seconds alone;
        /// 3725 gives "1h 2m", 125 gives "2m", 45 gives "45s".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            int whole = Mathf.Max(0, Mathf.RoundToInt(seconds));
            int hours = whole / 3600;
            int minutes = (whole % 3600) / 60;
            if (hours > 0)
            {
                return hours + "h " + minutes + "m";
            }
            if (minutes > 0)
            {
                return minutes + "m";
            }
            return (whole % 60) + "s";
        }
        /// <summary>
        /// Invokes Container's non-public Save through cached reflection; if the method is not
        /// found or throws, nothing happens.
        /// </summary>
        private static void SaveContainer(Container container)
        {
            if (container == null)
            {
                return;
            }
            if (s_containerSave == null)
            {
                s_containerSave = typeof(Container).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            try
            {
                s_containerSave?.Invoke(container, null);
            }
            catch
            {
            }
        }
    }
}
