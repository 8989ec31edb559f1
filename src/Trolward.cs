/*
 * Runs one crew worker: either a hall (seat 0), or a seat object that EnsureCrew creates under the
 * hall for seats 1 to 3. On the hall owner's Update, each seat counts its timers, finds a target
 * for its job kind, walks a spawned troll to it and swings, burns work time, and eats from the
 * hall's dues chest when fed. All persistent state sits in the hall's ZDO under per-seat keys
 * (seat 0 plain, later seats suffixed "_n"), so seat objects read and write through PersistZdo. A
 * seat's tool is the chest item whose custom data carries that seat's index; ClaimTool,
 * RestoreGear and AdoptLooseTool keep that tag, the ZDO gear record and the in-hand model in step.
 * Clients that don't own the hall only refresh the tool model, and pass tool hand-offs to the
 * owner by RPC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace BlueCollarTrolls
{
    /// <summary>
    /// Crew House Master Controller.
    /// Handles combining roles (Job/Level) into a single crew, syncing fuel/food via ZDO,
    /// and spawning a 3D walking troll worker.
    /// </summary>
    public class Trolward : MonoBehaviour
    {
        /// <summary>
        /// Every enabled ward, halls and seat objects of every hall alike. OnEnable adds an entry,
        /// and OnDisable and OnDestroy remove it. Name picking walks this list, so worker names are
        /// deduplicated across all loaded halls, not just one.
        /// </summary>
        internal static readonly List<Trolward> Instances = new List<Trolward>();

        // ---------------------------------------------------------------------------
        // CREW EXPANSION: Extra seat holders
        // ---------------------------------------------------------------------------
        /// <summary>Hard capacity for the Crew House.</summary>
        public const int MaxCrew = 4;
        /// <summary>
        /// Key in an item's m_customData that marks it as a seat's tool. The value is the seat
        /// index as text, such as "0" for the hall's own worker.
        /// </summary>
        private const string SeatTag = "BCT_seat";
        /// <summary>
        /// Job kind used while no ZDO is bound. BindSeat loads it from the hall's ZDO, and the
        /// KindIndex setter updates it alongside the ZDO.
        /// </summary>
        [UnityEngine.SerializeField]
        internal int m_initialKindIndex = 0;

        /// <summary>
        /// Seat objects for seats 1 and up: list position i holds seat i + 1. Only a hall fills
        /// this list; EnsureCrew sizes it to CrewCount - 1.
        /// </summary>
        private readonly List<Trolward> m_extraSeats = new List<Trolward>();

        /// <summary>Cached state for the current kind to avoid unneeded worker-prefab respawns.</summary>
        private int m_spawnedKind = -1;

        [UnityEngine.SerializeField]
        internal bool m_initialIsUnionHall = false;

        /// <summary>
        /// Starting length of each shared overlap buffer. FillOverlap can swap a buffer for a
        /// longer array, up to OverlapHardCap.
        /// </summary>
        private const int MaxOverlap = 512;
        /// <summary>
        /// Distance at which the troll counts as arrived. It is the swing reach for farming,
        /// lumber, mining and apiary work, the point where DriveTroll stops walking, and the test
        /// that turns the work animations on.
        /// </summary>
        private const float TrollArriveDistance = 2.2f;
        /// <summary>
        /// Swing reach for other kinds such as Defense. It is also the distance at which phasing
        /// ends and under which EnsureNavProgress stops counting stuck time.
        /// </summary>
        private const float WorkReach = 3.2f;
        /// <summary>
        /// Seconds a target may stay out of reach before TrySwing puts it on the blacklist for 30
        /// seconds.
        /// </summary>
        private const float ChaseTimeout = 25f;
        private const int MaxSortChests = 12;
        /// <summary>
        /// Meters beyond WorkRange the troll may stray before DriveTroll teleports it back to
        /// WorkCenter. With a 30 m range that limit is 38 m.
        /// </summary>
        private const float LeashExtra = 8f;
        /// <summary>
        /// These names belong to seat 0. FuelKeyFor and StatusKeyFor append "_n" for other seats,
        /// while StockKey is only ever written by the hall.
        /// </summary>
        private const string FuelKey = "bct_fuel";
        private const string StockKey = "bct_stock";
        private const string StatusKey = "bct_status";
        public const string VaultDepositKey = "bct_vault_deposit";

        /// <summary>
        /// Overlap buffers shared by every ward. Each caller reads its results right after filling,
        /// before any other query on the same buffer. FillOverlap may replace the array, so callers
        /// copy the field only after the fill.
        /// </summary>
        private static Collider[] s_hits = new Collider[MaxOverlap];
        private static Collider[] s_chestHits = new Collider[MaxOverlap];
        private static Collider[] s_dropHits = new Collider[MaxOverlap];
        /// <summary>
        /// Set once per process so the rep-model log, or the candidate list that replaces it, is
        /// written a single time.
        /// </summary>
        private static string s_reportedRepModel;

        private ZNetView m_nview;
        private ZDO m_zdo;
        private Container m_larder;
        /// <summary>
        /// Set by the first EnsureInitialized call. Later calls only rebind the ZDO.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// Becomes true once BindZdo has read the stored work time into m_fuel. PublishFuel,
        /// WriteHud and EatOne do nothing before then.
        /// </summary>
        private bool m_fuelLoaded;
        /// <summary>
        /// Turns true m_fuelWait seconds after loading. Until then PublishFuel writes nothing, and
        /// BindZdo may still raise m_fuel when the ZDO shows a larger stored value.
        /// </summary>
        private bool m_fuelStable;
        /// <summary>
        /// The stored work time last read or written. m_fuel above this value is time gained
        /// locally since then, for example from eating.
        /// </summary>
        private float m_fuelSeen;
        private float m_fuelWait = 2f;
        /// <summary>
        /// RestoreGear runs its restore only once per object, after its preconditions first pass.
        /// </summary>
        private bool m_restoredGear;

        /// <summary>
        /// The current work target: a tree, log, rock, Pickable, Beehive or Character; for a
        /// planting task it is the FarmPlot itself.
        /// </summary>
        private Component m_target;
        private Collider m_targetCollider;
        /// <summary>
        /// Fallback aim point, used when there is no target collider and for farming without a
        /// slot.
        /// </summary>
        private Vector3 m_targetPoint;
        /// <summary>
        /// Nearest chest that the sorting troll walks to while m_hasWork is true.
        /// </summary>
        private Container m_patrolChest;
        /// <summary>
        /// Only the Sorting path sets this, from stacking results or loose drops lying nearby.
        /// </summary>
        private bool m_hasWork;
        private float m_fuel;
        private bool m_working;
        /// <summary>
        /// Maps a target's ZDO uid text to the Time.time at which it may be chosen again. Expired
        /// entries stay in the dictionary; IsBlacklisted just compares times.
        /// </summary>
        private readonly Dictionary<string, float> m_targetBlacklist = new Dictionary<string, float>();

        /// <summary>
        /// These timers count down by deltaTime in Update, except m_chaseTimer, which counts up.
        /// </summary>
        private float m_scanTimer;
        private float m_workTimer;
        private float m_depositTimer;
        private float m_chaseTimer;
        private float m_foodTimer;
        private float m_zdoTimer;

        private bool m_sawTrollParams;
        private GameObject m_troll;
        private Character m_trollChar;
        private MonsterAI m_trollAi;
        private ZSyncAnimation m_zanim;
        /// <summary>
        /// Point the troll walks toward. UpdateAimPoint sets it each frame, before DriveTroll reads
        /// it.
        /// </summary>
        private Vector3 m_trollAim;
        private float m_navTimer;
        private Vector3 m_navLastPos;
        /// <summary>
        /// Seconds of poor progress counted by EnsureNavProgress; at 4 s the troll starts phasing.
        /// </summary>
        private float m_navStuckTime;
        /// <summary>
        /// While true, DriveTroll moves the troll through UpdateClipMove instead of steering.
        /// EnterClip sets it, and Gradener acquisition also sets it directly.
        /// </summary>
        private bool m_clipTroll;
        private float m_clipTimer;
        /// <summary>
        /// Parallel lists: entry i of a states list holds the prior enabled or isKinematic value of
        /// entry i in the matching list. ExitClip restores those values.
        /// </summary>
        private readonly List<Collider> m_clipColliders = new List<Collider>();
        private readonly List<bool> m_clipColliderStates = new List<bool>();
        private readonly List<Rigidbody> m_clipRbs = new List<Rigidbody>();
        private readonly List<bool> m_clipRbStates = new List<bool>();
        private float m_wanderTimer;
        private Vector3 m_wanderPoint;
        /// <summary>
        /// False until a wander point is chosen, or after UpdateWanderPoint clears it to pick a
        /// fresh one.
        /// </summary>
        private bool m_haveWanderPoint;

        private GameObject m_rep;
        private Character m_repChar;
        private TrolwardRep m_repComponent;
        private bool m_loggedRepSpawnFail;

        /// <summary>
        /// Set only on seat objects made by EnsureCrew. Null means this component is the hall
        /// itself.
        /// </summary>
        private Trolward m_crewHall;
        /// <summary>
        /// 0 for the hall; 1 to 3 for seat objects. It selects the ZDO key suffix and the tool tag
        /// value.
        /// </summary>
        private int m_seatIndex;
        /// <summary>
        /// Stops AdoptLooseTool from running more than once per object.
        /// </summary>
        private bool m_adoptedTool;
        private string m_workerName;

        /// <summary>
        /// Plot and slot of the current farming task. The slot is -1 when there is none.
        /// </summary>
        private FarmPlot m_farmingPlot;
        private int m_farmingSlot = -1;
        private bool m_farmingIsPlanting;

        private Humanoid m_trollHumanoid;
        /// <summary>
        /// Chest item currently tagged with this seat's index. It is a reference into the chest
        /// inventory, not a copy.
        /// </summary>
        private ItemDrop.ItemData m_tool;
        private float m_toolTimer;
        /// <summary>
        /// Last logged tool signature, so a slot change is logged only when the tool really
        /// differs.
        /// </summary>
        private string m_lastGripLog;
        private Transform m_handBone;
        /// <summary>
        /// Fallback tool model created on the hand bone when the troll has no job-specific player
        /// component.
        /// </summary>
        private GameObject m_handTool;
        /// <summary>
        /// Name and quality of the tool model now shown, used to skip rebuilding the same model.
        /// </summary>
        private string m_handToolTag;
        private bool m_loggedBoneDiag;
        private bool m_loggedNoVisual;
        /// <summary>
        /// Set once the hall has registered its tool RPCs, so registration is not repeated.
        /// </summary>
        private bool m_toolRpc;
        /// <summary>
        /// Starts at int.MinValue so the first ShowVanillaGrip call is not skipped as unchanged,
        /// even when the hash is 0 (no tool).
        /// </summary>
        private int m_shownToolHash = int.MinValue;

        public int KindIndex
        {
            get
            {
                // Reads the seat's job key from the hall's ZDO when bound, else the serialized
                // fallback.
                ZDO zdo = PersistZdo;
                if (zdo == null) return m_initialKindIndex;
                return zdo.GetInt(JobZdoKey, m_initialKindIndex);
            }
            set
            {
                // The old kind is read before the write, so a new name is only forced when the job
                // really changes.
                int oldKind = KindIndex;
                m_initialKindIndex = value;
                if (PersistZdo != null)
                {
                    PersistZdo.Set(JobZdoKey, value);
                }
                // An equipped tool stops being real the instant the seat's work changes —
                // re-gate it now instead of waiting up to a second for HUD/tool refresh tick.
                TryUpdateTool();
                // Give the new work position a fitting name, keeping any surviving character
                // (changing what a troll does doesn't change who they are).
                if (oldKind != value) AssignWorkerName(true);
            }
        }

        public bool IsUnionHall
        {
            get
            {
                if (m_crewHall != null) return false; // Satellite crew seats are NEVER the hall
                // Checked in order: the persisted "bct_union" flag, the serialized field, the
                // object or prefab name, then the chest's display name. The first match wins.
                if (m_zdo != null && m_zdo.GetBool("bct_union", false)) return true;
                if (m_initialIsUnionHall) return true;
                if (gameObject != null)
                {
                    if (gameObject.name.Contains("UnionHall") || gameObject.name.Contains("BCT_UnionHall") || Utils.GetPrefabName(gameObject).Contains("UnionHall"))
                    {
                        return true;
                    }
                }
                if (m_larder != null && m_larder.m_name != null && m_larder.m_name.Contains("Union Hall"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                // Writes the field and, when bound, the hall's own ZDO flag that the getter checks
                // first.
                m_initialIsUnionHall = value;
                if (m_zdo != null)
                {
                    m_zdo.Set("bct_union", value);
                }
            }
        }

        public int WorkerLevel
        {
            get
            {
                // Level defaults to 1 when unset or unbound. AcquireTarget uses it to cap how many
                // farm plots are scanned.
                ZDO zdo = PersistZdo;
                if (zdo == null) return 1;
                return zdo.GetInt(LevelZdoKey, 1);
            }
            set { if (PersistZdo != null) PersistZdo.Set(LevelZdoKey, value); }
        }

        // -------------------------------------------------------------------------
        // Rep Offset properties & defaults
        // -------------------------------------------------------------------------
        public float DefaultRepOffsetX => IsUnionHall ? 0f : 1.1f;
        public float DefaultRepOffsetY => IsUnionHall ? 0f : 0f;
        public float DefaultRepOffsetZ => IsUnionHall ? 0f : 0.4f;
        /// <summary>
        /// With the defaults, a Union Hall places its rep at its own origin facing backward (180°).
        /// Other wards put it 1.1 m to the right and 0.4 m forward, facing the same way.
        /// </summary>
        public float DefaultRepRotation => IsUnionHall ? 180f : 0f;

        public float RepOffsetX
        {
            get
            {
                // Offsets live in this object's own m_zdo, not PersistZdo. Seat objects never bind
                // m_zdo, so they read the defaults and their setters only reposition the rep.
                if (m_zdo == null) return DefaultRepOffsetX;
                return m_zdo.GetFloat("bct_rep_ox", DefaultRepOffsetX);
            }
            set
            {
                // Each setter writes the ZDO, moves the rep at once, and records the placement in
                // LookMemory so RestoreRepLook can bring it back.
                if (m_zdo != null) m_zdo.Set("bct_rep_ox", value);
                UpdateRepTransform();
                RememberRep();
            }
        }

        public float RepOffsetY
        {
            get
            {
                if (m_zdo == null) return DefaultRepOffsetY;
                return m_zdo.GetFloat("bct_rep_oy", DefaultRepOffsetY);
            }
            set
            {
                if (m_zdo != null) m_zdo.Set("bct_rep_oy", value);
                UpdateRepTransform();
                RememberRep();
            }
        }

        public float RepOffsetZ
        {
            get
            {
                if (m_zdo == null) return DefaultRepOffsetZ;
                return m_zdo.GetFloat("bct_rep_oz", DefaultRepOffsetZ);
            }
            set
            {
                if (m_zdo != null) m_zdo.Set("bct_rep_oz", value);
                UpdateRepTransform();
                RememberRep();
            }
        }

        public float RepRotation
        {
            get
            {
                if (m_zdo == null) return DefaultRepRotation;
                return m_zdo.GetFloat("bct_rep_rot", DefaultRepRotation);
            }
            set
            {
                if (m_zdo != null) m_zdo.Set("bct_rep_rot", value);
                UpdateRepTransform();
                RememberRep();
            }
        }

        public void PlayEarl()
        {
            // Plays on the rep when it exists, otherwise on the ward's own object.
            TrollLines.PlayEarl(m_rep != null ? m_rep : gameObject);
        }
        public void UpdateRepTransform()
        {
            // Offsets are applied along the ward's local axes. With the ward at the origin facing
            // +Z and offsets (1.1, 0, 0.4), the rep stands at (1.1, 0, 0.4), turned by RepRotation
            // about the vertical axis.
            if (m_rep == null) return;
            Vector3 offset = transform.right * RepOffsetX + transform.up * RepOffsetY + transform.forward * RepOffsetZ;
            m_rep.transform.position = transform.position + offset;
            m_rep.transform.rotation = transform.rotation * Quaternion.Euler(0f, RepRotation, 0f);
        }

        // Remembers the rep's placement for this hall, keyed by the hall's uid.
        private void RememberRep()
        {
            // Only halls with a bound ZDO save; the uid text is the LookMemory key.
            if (m_zdo == null || m_crewHall != null) return;
            LookMemory.SaveRep(m_zdo.m_uid.ToString(),
                RepOffsetX, RepOffsetY, RepOffsetZ, RepRotation);
        }

        /// <summary>
        /// Next Time.time at which RestoreRepLook may check again, which keeps the check to once a
        /// second.
        /// </summary>
        private float m_repLookCheck;
        private bool m_repLookLogged;
        private void RestoreRepLook()
        {
            // Runs only on the owner with a valid view, and at most once per second.
            if (m_zdo == null || m_nview == null || !m_nview.IsValid() ||
                !m_nview.IsOwner() || Time.time < m_repLookCheck) return;
            m_repLookCheck = Time.time + 1f;
            float ox, oy, oz, rot;
            if (!LookMemory.TryRep(m_zdo.m_uid.ToString(), out ox, out oy, out oz, out rot)) return;
            // Normalizes the saved angle into 0 to 360. For example, -90 becomes ((-90 % 360) +
            // 360) % 360 = 270.
            rot = ((rot % 360f) + 360f) % 360f;
            // Returns early when the ZDO already matches within 1 mm and half a degree, so it is
            // not rewritten every second.
            if (Mathf.Abs(RepOffsetX - ox) < 0.001f && Mathf.Abs(RepOffsetY - oy) < 0.001f &&
                Mathf.Abs(RepOffsetZ - oz) < 0.001f && Mathf.Abs(Mathf.DeltaAngle(RepRotation, rot)) < 0.5f) return;
            // Writes the keys directly rather than through the setters, which would save the same
            // values back to LookMemory.
            m_zdo.Set("bct_rep_ox", ox);
            m_zdo.Set("bct_rep_oy", oy);
            m_zdo.Set("bct_rep_oz", oz);
            m_zdo.Set("bct_rep_rot", rot);
            UpdateRepTransform();
            if (!m_repLookLogged)
            {
                m_repLookLogged = true;
                Jotunn.Logger.LogInfo("[Blue Collar Trolls] union rep facing restored to " + rot.ToString("0") + "°.");
            }
        }

        // Overlap queries grow their buffer instead of going silent at a fixed cap:
        // past the cap the whole query returned nothing, so the crew quietly idled once a
        // hall's work area got busy enough (ground piled with loot, plenty of other clutter).
        // It never shrinks back - the larger array is kept for future queries.
        private const int OverlapHardCap = 4096;
        private static bool s_loggedOverlapCap;
        private static int FillOverlap(ref Collider[] buffer, Vector3 origin, float range, int mask)
        {
            // NonAlloc fills at most buffer.Length entries. A count equal to the length may mean
            // hits were cut off, so the query is repeated with a larger array.
            int count = Physics.OverlapSphereNonAlloc(origin, range, buffer, mask, QueryTriggerInteraction.Ignore);
            while (count >= buffer.Length && buffer.Length < OverlapHardCap)
            {
                // Doubles each pass and stops at the cap: 512 → 1024 → 2048 → 4096.
                int grow = buffer.Length * 2;
                if (grow > OverlapHardCap) grow = OverlapHardCap;
                buffer = new Collider[grow];
                count = Physics.OverlapSphereNonAlloc(origin, range, buffer, mask, QueryTriggerInteraction.Ignore);
            }
            // At the cap, a still-full result is returned as it is, and a one-time notice is
            // logged.
            if (count >= buffer.Length && !s_loggedOverlapCap)
            {
                s_loggedOverlapCap = true;
                Jotunn.Logger.LogInfo("[Blue Collar Trolls] overlap list stayed full at " + buffer.Length + " colliders.");
            }
            return count;
        }

        public bool IsCrewSeat => m_crewHall != null;
        /// <summary>
        /// Returns the hall for a seat object, and the component itself for a hall.
        /// </summary>
        public Trolward CrewHall => m_crewHall != null ? m_crewHall : this;
        public int SeatIndex => m_seatIndex;

        /// <summary>
        /// Seat objects keep no ZDO of their own, so they persist through the hall's.
        /// </summary>
        private ZDO PersistZdo => (m_crewHall != null) ? m_crewHall.m_zdo : m_zdo;
        private string JobZdoKey => JobKey(m_seatIndex);
        private string LevelZdoKey => LevelKey(m_seatIndex);
        private string FuelZdoKey => FuelKeyFor(m_seatIndex);
        private string StatusZdoKey => StatusKeyFor(m_seatIndex);
        private string ToolInitZdoKey => ToolInitKey(m_seatIndex);
        private string ClockZdoKey => ClockKey(m_seatIndex);
        private string GearZdoKey => GearKey(m_seatIndex);
        private string NameZdoKey => NameKey(m_seatIndex);

        /// <summary>
        /// Seat 0 uses the bare key, and other seats append their index. For example, seat 2's job
        /// lives in "bct_job_2".
        /// </summary>
        private static string JobKey(int index) => index == 0 ? "bct_job" : "bct_job_" + index;
        private static string LevelKey(int index) => index == 0 ? "bct_level" : "bct_level_" + index;
        private static string FuelKeyFor(int index) => index == 0 ? FuelKey : "bct_fuel_" + index;
        private static string StatusKeyFor(int index) => index == 0 ? StatusKey : "bct_status_" + index;
        private static string ToolInitKey(int index) => index == 0 ? "bct_tool_init" : "bct_tool_init_" + index;
        private static string ClockKey(int index) => index == 0 ? "bct_secs" : "bct_secs_" + index;
        private static string GearKey(int index) => index == 0 ? "bct_gear" : "bct_gear_" + index;
        private static string NameKey(int index) => index == 0 ? "bct_name" : "bct_name_" + index;

        // --------------------------------------------------------------
        // CLAIM STAKE ASSIGNMENT (one claim per worker seat)
        // --------------------------------------------------------------
        private static string ClaimKey(int index) => index == 0 ? "bct_claim" : "bct_claim_" + index;
        private string ClaimZdoKey => ClaimKey(m_seatIndex);

        /// <summary>The seat's assigned claim stake, or null when it has none (open area).</summary>
        public ClaimStake AssignedClaim()
        {
            ZDO zdo = PersistZdo;
            // Stops with null when no ZDO is bound yet.
            if (zdo == null) return null;
            ZDOID id = zdo.GetZDOID(ClaimZdoKey);
            // A stored ZDOID.None means no claim; otherwise the result is whatever ClaimStake.Find
            // returns for that id.
            return id.IsNone() ? null : ClaimStake.Find(id);
        }

        /// <summary>Assigns a claim (null = none). Resets the seat's current job so it rescans from scratch.</summary>
        public void AssignClaim(ClaimStake stake)
        {
            ZDO zdo = PersistZdo;
            // The claim id goes into the hall's ZDO under this seat's key, with ZDOID.None for no
            // claim. Clearing the target and the working flags makes the next scan start from the
            // new center.
            if (zdo == null) return;
            zdo.Set(ClaimZdoKey, stake != null ? stake.Id : ZDOID.None);
            m_target = null;
            m_targetCollider = null;
            m_working = false;
            m_hasWork = false;
        }

        /// <summary>The ward's work anchor: the assigned claim, else the ward itself.</summary>
        public Vector3 WorkCenter()
        {
            ClaimStake stake = AssignedClaim();
            // Centre for scans, wander points, the spawn spot and the leash.
            return stake != null ? stake.transform.position : transform.position;
        }

        /// <summary>The ward's work leash: its claim's radius when assigned, else its own range setting.</summary>
        public float WorkRange()
        {
            ClaimStake stake = AssignedClaim();
            if (stake != null) return stake.Radius;
            // Falls back to 30 m when the job's settings are missing.
            return Settings != null ? Settings.Range.Value : 30f;
        }

        // While the defense troll's own AI is in combat, no attack animation is forced.
        private bool TrollCombatActive
        {
            get
            {
                // True only for a Defense worker whose MonsterAI is enabled and aggravated. While
                // it is true, DriveTroll only applies the leash and TrySwing fires no attack
                // trigger.
                return Kind == TrolwardKind.Defense
                    && m_trollAi != null
                    && m_trollAi.enabled
                    && m_trollAi.IsAggravated();
            }
        }

        /// <summary>
        /// The stored index is clamped to 0 to 6, so an out-of-range value maps to the nearest end
        /// kind. Settings uses the same clamp.
        /// </summary>
        private TrolwardKind Kind { get { return (TrolwardKind)Mathf.Clamp(KindIndex, 0, 6); } }
        private TrolwardSettings Settings { get { return BlueCollarTrollsPlugin.Settings[Mathf.Clamp(KindIndex, 0, 6)]; } }

        // ------------------------------------------------------------------
        // Unity lifecycle
        // ------------------------------------------------------------------

        private void Awake()
        {
            // Sets these WearNTear fields on the ward and raises its health to at least 1000.
            // EnsureInitialized repeats this for halls and adds ash immunity.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_noSupportWear = false;
                wnt.m_noRoofWear = false;
                wnt.m_supports = false;
                wnt.m_snowDamageImmune = true;
                if (wnt.m_health < 1000f) wnt.m_health = 1000f;
            }

            // Awake, Start and EnsureInitialized each call TryAttach, since IsUnionHall may only
            // see the ZDO or chest once later steps have bound them.
            if (IsUnionHall)
            {
                UnionHallModel.TryAttach(gameObject);
            }
        }

        private void Start()
        {
            if (IsUnionHall)
            {
                UnionHallModel.TryAttach(gameObject);
            }
        }

        private void OnEnable()
        {
            // Guarded so that re-enabling doesn't add a duplicate entry.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        private void OnDisable()
        {
            // Publishes the work time before the entry is removed and the spawned troll and rep
            // are destroyed.
            StoreFuel();
            Instances.Remove(this);
            SafeDestroyWorker(ref m_troll);
            SafeDestroyWorker(ref m_rep);
        }

        private void OnDestroy()
        {
            // Repeats the cleanup for destruction without a prior disable. SafeDestroyWorker does
            // nothing on null, so running it twice is harmless.
            Instances.Remove(this);
            SafeDestroyWorker(ref m_troll);
            SafeDestroyWorker(ref m_rep);
        }

        /// <summary>
        /// Destroys a spawned worker: its ZDO first, then the object itself through
        /// ZNetScene when it exists, else directly.
        /// </summary>
        internal static void SafeDestroyWorker(ref GameObject go)
        {
            // The caller's field is cleared before anything is destroyed, so it is null even if
            // destruction throws. ZDO removal sits in its own try, so a failure there still lets
            // the object be destroyed.
            if (go == null) return;
            GameObject worker = go;
            go = null;
            try
            {
                ZNetView nview = worker.GetComponent<ZNetView>();
                if (nview != null && nview.GetZDO() != null)
                {
                    ZDO zdo = nview.GetZDO();
                    if (ZDOMan.instance != null)
                    {
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
            }
            catch { }

            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(worker);
            }
            else
            {
                UnityEngine.Object.Destroy(worker);
            }
        }

        // -------------------------------------------------------------
        // HUD values (read by the player panel)
        // -------------------------------------------------------------

        public float HudFuel
        {
            get
            {
                // Reads the published value so clients that don't own the hall see the owner's
                // figure, with local m_fuel as the fallback.
                if (PersistZdo == null) return m_fuel;
                return PersistZdo.GetFloat(FuelZdoKey, m_fuel);
            }
        }
        
        public int HudStock
        {
            get
            {
                // Only the hall writes this key: the number of food stacks in the dues chest, as
                // counted by CountFood.
                if (PersistZdo == null) return 0;
                return PersistZdo.GetInt(StockKey, 0);
            }
        }
        
        public int HudStatus
        {
            get
            {
                // WriteHud codes: 0 idle, 1 working, 2 starving, 3 missing tool.
                if (PersistZdo == null) return 0;
                return PersistZdo.GetInt(StatusZdoKey, 0);
            }
        }

        /// <summary>
        /// Clamps to 0 to 7, one wider than the 0 to 6 range used by Kind and Settings.
        /// </summary>
        public string KindName => BlueCollarTrollsPlugin.PieceNames[Mathf.Clamp(KindIndex, 0, 7)];

        /// <summary>The troll's own dues chest - the panel's cargo view reads it.</summary>
        internal Container Larder => m_larder;

        public bool AutoDepositToVault
        {
            get
            {
                ZDO zdo = PersistZdo;
                // A per-hall ZDO value overrides the global config default once it has been set.
                if (zdo == null) return BlueCollarTrollsPlugin.AutoDepositToVault.Value;
                return zdo.GetBool(VaultDepositKey, BlueCollarTrollsPlugin.AutoDepositToVault.Value);
            }
            set
            {
                if (PersistZdo != null)
                {
                    PersistZdo.Set(VaultDepositKey, value);
                }
            }
        }

        // -------------------------------------------------------------
        // Shared troll & tool logic
        // -------------------------------------------------------------

        /// <summary>The tool the job needs, or null for the kinds that work bare-handed.</summary>
        public string RequiredToolName
        {
            get
            {
                // Sorting and Apiary fall to default and need no tool, so HasTool is true for
                // them.
                switch (Kind)
                {
                    case TrolwardKind.Lumber: return "an Axe";
                    case TrolwardKind.Mining: return "a Pickaxe";
                    case TrolwardKind.Farming: return "a Cultivator";
                    case TrolwardKind.Gradener: return "a Cultivator";
                    case TrolwardKind.Defense: return "a Club";
                    default: return null;
                }
            }
        }

        public bool HasTool
        {
            // With a required tool, the seat's tagged item must also pass IsAcceptedTool for the
            // current kind.
            get { return RequiredToolName == null || (m_tool != null && IsAcceptedTool(m_tool)); }
        }

        public ItemDrop.ItemData EquippedTool => m_tool;

        public string GetEquippedToolName()
        {
            // Translates the shared name through Jotunn. When that gives nothing, the raw key is
            // shown without its leading "$".
            if (m_tool == null || m_tool.m_shared == null) return "None";
            string key = m_tool.m_shared.m_name ?? "";
            string translated = Jotunn.Managers.LocalizationManager.Instance.TryTranslate(key);
            if (string.IsNullOrEmpty(translated))
            {
                translated = key.TrimStart('$');
            }
            return translated;
        }

        public int GetEquippedToolTier()
        {
            if (m_tool == null || m_tool.m_shared == null) return 0;
            return m_tool.m_shared.m_toolTier;
        }

        public string GetEquippedToolStats()
        {
            if (m_tool == null || m_tool.m_shared == null) return "No tool equipped";
            // Lists only the damage types above zero. A tool with chop 30, tier 2 and quality 3
            // gives "Chop 30 (Tier 2, Q3)".
            var dmg = m_tool.m_shared.m_damages;
            var list = new System.Collections.Generic.List<string>();
            if (dmg.m_chop > 0f) list.Add($"Chop {dmg.m_chop:F0}");
            if (dmg.m_pickaxe > 0f) list.Add($"Pick {dmg.m_pickaxe:F0}");
            if (dmg.m_blunt > 0f) list.Add($"Blunt {dmg.m_blunt:F0}");
            if (dmg.m_slash > 0f) list.Add($"Slash {dmg.m_slash:F0}");

            string dmgStr = list.Count > 0 ? string.Join(", ", list) : "Standard";
            return $"{dmgStr} (Tier {m_tool.m_shared.m_toolTier}, Q{m_tool.m_quality})";
        }

        public string GetCurrentTaskDescription()
        {
            // Checked in order: no work time, missing tool, fixed texts for Sorting and Apiary,
            // the current target, then the idle scan text.
            if (HudFuel <= 0f) return "Starving — Needs food in dues box";
            if (!HasTool) return $"Grounded — Needs {RequiredToolName} equipped";

            if (Kind == TrolwardKind.Sorting)
            {
                if (!AutoDepositToVault) return "Sorting local chests & dues box";
                return "Hauling & Sorting to Viking Vault";
            }
            if (Kind == TrolwardKind.Apiary)
            {
                return "Tending apiaries & gathering honey";
            }

            if (m_target != null)
            {
                // Strips Unity's "(Clone)" suffix so the target reads as its prefab name.
                string targetName = m_target.name.Replace("(Clone)", "").Trim();
                string claimPrefix = "";
                ClaimStake claim = AssignedClaim();
                if (claim != null) claimPrefix = claim.DisplayName + " — ";

                switch (Kind)
                {
                    case TrolwardKind.Lumber: return claimPrefix + "Chopping " + targetName;
                    case TrolwardKind.Mining: return claimPrefix + "Mining " + targetName;
                    case TrolwardKind.Farming:
                    case TrolwardKind.Gradener: return claimPrefix + "Cultivating & harvesting " + targetName;
                    case TrolwardKind.Defense: return claimPrefix + "Attacking intruder (" + targetName + ")";
                    default: return claimPrefix + "Working at " + targetName;
                }
            }

            ClaimStake idleClaim = AssignedClaim();
            if (idleClaim != null) return "On shift — scanning " + idleClaim.DisplayName;
            return "On shift — scanning for work in range";
        }

        public bool IsAcceptedToolForCurrentJob(ItemDrop.ItemData item) => IsAcceptedTool(item);

        public bool TryEquipToolFromPlayer(Player player, ItemDrop.ItemData item)
        {
            // Refuses items that don't fit this seat's job, and refuses when there is no chest.
            if (player == null || item == null || !IsAcceptedTool(item) || m_larder == null) return false;

            Inventory larderInv = m_larder.GetInventory();
            Inventory playerInv = player.GetInventory();
            if (larderInv == null || playerInv == null) return false;

            // Room is checked locally on both paths, before the item leaves the player.
            if (!larderInv.CanAddItem(item))
            {
                player.Message(MessageHud.MessageType.Center, "The dues chest is full.");
                return false;
            }

            ZNetView owner = OwnerView;
            // Not the hall's owner: the item leaves the player here, and the owner rebuilds it in
            // the chest from the RPC payload "seat|prefab|quality|durability|variant".
            if (owner != null && owner.IsValid() && !owner.IsOwner())
            {
                string itemPrefab = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";
                // The owner rebuilds the item from its prefab name, so an item without a drop
                // prefab cannot be handed over.
                if (string.IsNullOrEmpty(itemPrefab)) return false;
                int quality = item.m_quality;
                float durability = item.m_durability;
                int variant = item.m_variant;
                // Unequipped before removal so the player's equipment slot doesn't keep pointing
                // at the removed item.
                if (item.m_equipped) player.UnequipItem(item, false);
                playerInv.RemoveItem(item);
                // Durability is written with the invariant culture so RPC_GiveTool parses the same
                // decimal separator.
                owner.InvokeRPC("BCT_GiveTool", $"{m_seatIndex}|{itemPrefab}|{quality}|{durability.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{variant}");
                player.Message(MessageHud.MessageType.Center, "Handed it to " + WorkerName + ".");
                return true;
            }

            if (item.m_equipped) player.UnequipItem(item, false);
            // The clone, not the player's item, goes into the chest and receives the seat tag.
            ItemDrop.ItemData claimed = item.Clone();
            playerInv.RemoveItem(item);
            larderInv.AddItem(claimed);
            ClaimTool(claimed);
            string toolName = GetEquippedToolName();
            player.Message(MessageHud.MessageType.Center, "Equipped " + toolName + " onto " + WorkerName + "!");
            return true;
        }

        public bool TryUnequipToolToPlayer(Player player)
        {
            // Only the seat's currently tagged tool can be taken back.
            if (m_tool == null || m_larder == null || player == null) return false;

            Inventory larderInv = m_larder.GetInventory();
            Inventory playerInv = player.GetInventory();
            if (larderInv == null || playerInv == null) return false;

            ItemDrop.ItemData current = m_tool;
            if (playerInv.CanAddItem(current))
            {
                // The tag is removed from the chest item before cloning, so the player's copy
                // carries no seat tag.
                ClearSeatTag(current);
                playerInv.AddItem(current.Clone());
                // Not the hall's owner: the owner takes the tool out of its chest.
                ZNetView owner = OwnerView;
                // Not the owner: the player gets the copy here, and the owner removes the chest
                // item once the seat index and prefab name match.
                if (owner != null && owner.IsValid() && !owner.IsOwner())
                {
                    owner.InvokeRPC("BCT_TakeTool", $"{m_seatIndex}|{PrefabNameOf(current)}");
                    player.Message(MessageHud.MessageType.Center, "Retrieved " + GetEquippedToolName() + " from " + WorkerName + "!");
                    return true;
                }
                // Owner path: remove from the chest, clear the seat's tool and gear record, drop
                // the model, then save the chest so the change persists.
                larderInv.RemoveItem(current);

                string toolName = GetEquippedToolName();
                m_tool = null;
                RememberGear(null);
                ApplyToolVisual();
                SaveLarder();

                player.Message(MessageHud.MessageType.Center, "Retrieved " + toolName + " from " + WorkerName + "!");
                return true;
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "Inventory is full! Free up a slot first.");
                return false;
            }
        }

        public void TryEquipToolFromBox(ItemDrop.ItemData item)
        {
            if (item == null || m_larder == null) return;
            // Items tagged for another seat are left alone. Untagged items, or this seat's own,
            // are claimed.
            if (TrySeatTag(item, out int slottedSeat) && slottedSeat != m_seatIndex) return;
            ClaimTool(item);
        }

        // Nameplate job text: the kind name without its " Trolward" suffix.
        public string JobLabel => (KindName ?? "").Replace(" Trolward", "");

        /// <summary>A good name for the troll now standing at this seat's work.</summary>
        public string WorkerName
        {
            get
            {
                // A stored name is used only when TrollNames.Fits accepts it for the current kind.
                // It is then cached with that kind.
                int kind = KindIndex;
                ZDO zdo = PersistZdo;
                if (zdo != null)
                {
                    string stored = zdo.GetString(NameZdoKey, "");
                    if (TrollNames.Fits(kind, stored))
                    {
                        m_workerName = stored;
                        m_workerNameKind = kind;
                        return stored;
                    }
                }
                // Without a fitting stored name, the cache is used only if it was chosen for this
                // same kind; otherwise a new name is picked and saved.
                if (m_workerNameKind == kind && TrollNames.Fits(kind, m_workerName)) return m_workerName;
                return AssignWorkerName(false);
            }
        }

        /// <summary>World position of the spawned troll's head (for the nameplate bar); false if not spawned.</summary>
        public bool TryWorkerHead(out Vector3 world)
        {
            world = transform.position;
            // Returns false with the ward's position when no troll is active.
            if (m_troll == null || !m_troll.activeInHierarchy) return false;
            // Top edge = highest renderer point, particle renderers excluded.
            float top = m_troll.transform.position.y;
            foreach (Renderer rend in m_troll.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers are matched by type name and skipped, so effects don't lift
                // the nameplate.
                if (rend == null || rend.GetType().Name == "ParticleSystemRenderer") continue;
                if (rend.bounds.max.y > top) top = rend.bounds.max.y;
            }
            // The nameplate sits 0.25 m above the highest renderer bound, over the troll's own x
            // and z.
            world = new Vector3(m_troll.transform.position.x, top + 0.25f, m_troll.transform.position.z);
            return true;
        }

        /// <summary>
        /// Kind the cached name was chosen for; -1 means nothing is cached.
        /// </summary>
        private int m_workerNameKind = -1;
        private string AssignWorkerName(bool force)
        {
            int kind = KindIndex;
            ZDO zdo = PersistZdo;
            // Without force, a stored name that fits is kept. Force skips this and always picks
            // anew.
            if (!force && zdo != null)
            {
                string stored = zdo.GetString(NameZdoKey, "");
                if (TrollNames.Fits(kind, stored))
                {
                    m_workerName = stored;
                    m_workerNameKind = kind;
                    StampWorkerName();
                    return stored;
                }
            }
            // Dedupe: no other ward may already wear this name.
            HashSet<string> taken = new HashSet<string>();
            // Collects names worn by every other ward in Instances, across all halls, so the new
            // pick avoids them.
            for (int i = 0; i < Instances.Count; i++)
            {
                Trolward other = Instances[i];
                if (other == null || other == this) continue;
                string n = other.PeekWorkerName();
                if (!string.IsNullOrEmpty(n)) taken.Add(n);
            }
            m_workerName = TrollNames.Pick(kind, taken);
            m_workerNameKind = kind;
            // Saved to the hall's ZDO under this seat's name key, and copied onto the spawned
            // troll.
            if (zdo != null) zdo.Set(NameZdoKey, m_workerName);
            StampWorkerName();
            return m_workerName;
        }

        /// <summary>Current name without side effects.</summary>
        private string PeekWorkerName()
        {
            // Reads without picking or saving, so AssignWorkerName can poll other wards safely.
            ZDO zdo = PersistZdo;
            if (zdo == null)
            {
                // Unbound: the cached name counts only if it was chosen for the current kind, else
                // the result is empty.
                if (m_workerNameKind != KindIndex) return "";
                return m_workerName;
            }
            return zdo.GetString(NameZdoKey, "");
        }

        private void StampWorkerName()
        {
            // Sets the spawned troll's Character.m_name, when both the troll and a name exist.
            if (m_trollChar != null && !string.IsNullOrEmpty(m_workerName))
                m_trollChar.m_name = m_workerName;
        }

        private HashSet<string> NamesOnHall()
        {
            // Takes names from every entry in Instances, this ward included. HireTroll uses the
            // set to avoid duplicates.
            HashSet<string> names = new HashSet<string>();
            for (int i = 0; i < Instances.Count; i++)
            {
                Trolward other = Instances[i];
                if (other == null) continue;
                string n = other.PeekWorkerName();
                if (!string.IsNullOrEmpty(n)) names.Add(n);
            }
            return names;
        }

        // ------------------------------------------------------------------
        // Contract / raven interface
        // ------------------------------------------------------------------

        public bool IsSlottedTool(ItemDrop.ItemData item)
        {
            // True when the item's seat tag equals this seat's index.
            return item != null && TrySeatTag(item, out int seat) && seat == m_seatIndex;
        }

        public bool IsReservedByOtherSeat(ItemDrop.ItemData item)
        {
            return item != null && TrySeatTag(item, out int seat) && seat != m_seatIndex;
        }

        public TrollContractData GetContractData(Vector3? playerPos = null)
        {
            // Distance is 0 when no player position is given.
            float dist = playerPos.HasValue ? Vector3.Distance(transform.position, playerPos.Value) : 0f;

            string biomeName = "Unknown";
            // Biome lookup errors are swallowed, and the text stays "Unknown".
            try
            {
                if (WorldGenerator.instance != null)
                {
                    biomeName = WorldGenerator.instance.GetBiome(transform.position).ToString();
                }
                else
                {
                    biomeName = Heightmap.FindBiome(transform.position).ToString();
                }
            }
            catch { }

            string statusText;
            // Maps the HudStatus codes written by WriteHud to panel text.
            switch (HudStatus)
            {
                case 1: statusText = "ON SHIFT"; break;
                case 2: statusText = "HUNGRY - FEED ME"; break;
                case 3: statusText = "NEEDS " + (RequiredToolName ?? "TOOL").ToUpperInvariant(); break;
                default: statusText = "IDLE"; break;
            }

            FindNearestVault(out string vName, out float vDist);
            bool hasVault = !string.IsNullOrEmpty(vName) && vName != "None";

            string kindStr = KindName;

            return new TrollContractData
            {
                WardId = GetInstanceID(),
                WardName = CrewHall.IsUnionHall ? "Union Hall" : kindStr,
                Kind = (int)Kind,
                KindName = kindStr,
                WorkerName = WorkerName,
                Level = WorkerLevel,
                Status = HudStatus,
                StatusText = statusText,
                FuelSeconds = HudFuel,
                TimeRemaining = FormatTime(HudFuel),
                StockCount = HudStock,
                RequiredTool = RequiredToolName,
                HasTool = HasTool,
                EquippedToolName = GetEquippedToolName(),
                EquippedToolTier = GetEquippedToolTier(),
                EquippedToolStats = GetEquippedToolStats(),
                CurrentTask = GetCurrentTaskDescription(),
                VaultName = hasVault ? vName : "None",
                VaultConnected = hasVault && AutoDepositToVault,
                SeedsInfo = (Kind == TrolwardKind.Farming || Kind == TrolwardKind.Gradener) ? GetSeedsSummary() : "",
                HoneyInfo = Kind == TrolwardKind.Apiary ? GetHoneySummary() : "",
                Biome = biomeName,
                Distance = dist,
                PosX = transform.position.x,
                PosY = transform.position.y,
                PosZ = transform.position.z,
                RepOffsetX = RepOffsetX,
                RepOffsetY = RepOffsetY,
                RepOffsetZ = RepOffsetZ,
                RepRotation = RepRotation
            };
        }

        public string GetSeedsSummary()
        {
            // Returns fixed texts for a missing chest or inventory.
            if (m_larder == null) return "No dues box";
            Inventory inv = m_larder.GetInventory();
            if (inv == null) return "Empty";
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (var item in inv.GetAllItems())
            {
                if (item != null && item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                {
                    string lower = item.m_shared.m_name.ToLowerInvariant();
                    // Picks items by substrings of the lowercased shared name.
                    if (lower.Contains("seed") || lower.Contains("sapling") || lower.Contains("barley") || lower.Contains("flax") || lower.Contains("acorn") || lower.Contains("cone"))
                    {
                        string key = item.m_shared.m_name ?? "";
                        string translated = Jotunn.Managers.LocalizationManager.Instance.TryTranslate(key);
                        if (string.IsNullOrEmpty(translated))
                        {
                            translated = key.TrimStart('$');
                        }
                        // Stacks are summed per translated name. Stacks of 10 and 5 of one seed
                        // give "15x" followed by that name.
                        if (!counts.ContainsKey(translated)) counts[translated] = 0;
                        counts[translated] += item.m_stack;
                    }
                }
            }
            if (counts.Count == 0) return "No seeds in dues box (Needs Seeds!)";
            List<string> parts = new List<string>();
            foreach (var kv in counts)
            {
                parts.Add($"{kv.Value}x {kv.Key}");
            }
            return string.Join(", ", parts);
        }

        public string GetHoneySummary()
        {
            int honeyCount = 0;
            if (m_larder != null)
            {
                Inventory inv = m_larder.GetInventory();
                if (inv != null)
                {
                    foreach (var item in inv.GetAllItems())
                    {
                        // Adds the stack sizes of every chest item whose shared name contains
                        // "honey" in any case.
                        if (item != null && item.m_shared != null && item.m_shared.m_name.IndexOf("honey", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            honeyCount += item.m_stack;
                        }
                    }
                }
            }

            int hiveCount = 0;
            // Falls back to 20 m when the job's settings are missing.
            float range = Settings != null ? Settings.Range.Value : 20f;
            int count = FillOverlap(ref s_chestHits, transform.position, range, BlueCollarTrollsPlugin.GetPieceMask());
            for (int i = 0; i < count; i++)
            {
                // Counts each hit collider with a Beehive in its parents, over the piece mask
                // around the ward.
                if (s_chestHits[i] != null && s_chestHits[i].GetComponentInParent<Beehive>() != null) hiveCount++;
            }

            return $"{honeyCount} stored | {hiveCount} hive(s) in range";
        }

        // ------------------------------------------------------------------
        // Per-frame work
        // ------------------------------------------------------------------

        private void Update()
        {
            // A config switch turns all worker behaviour off.
            if (!BlueCollarTrollsPlugin.Enabled.Value) return;

            // Runs on every client, so the tool model can be refreshed even where this client
            // doesn't own the hall.
            EnsureInitialized();
            // Crew seats live in the hall's own ZDO: the hall owner runs every seat, so
            // each seat's tool and fuel have exactly one writer.
            if (IsCrewSeat)
            {
                if (m_crewHall == null || m_crewHall.m_nview == null || !m_crewHall.m_nview.IsValid() || !m_crewHall.m_nview.IsOwner())
                {
                    // Not the owner: only keep the tool visual current.
                    TickLocalTool();
                    return;
                }
                // Resolve once the hall's larder exists; never keep a stale capture.
                if (m_larder == null) m_larder = m_crewHall.Larder;
            }
            else if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                TickLocalTool();
                return;
            }

            // Work, food and tool logic below runs only on the ZDO owner.
            float dt = Time.deltaTime;
            m_scanTimer -= dt;
            m_workTimer -= dt;
            m_depositTimer -= dt;
            // Crew seats have no own box: the hall feeds the whole crew (FeedCrew).
            if (!IsCrewSeat) m_foodTimer -= dt;
            // Counts up: seconds since the target was picked or last struck. TrySwing compares it
            // to ChaseTimeout.
            m_chaseTimer += dt;
            m_zdoTimer -= dt;
            m_toolTimer -= dt;
            // Let returning-player fuel recovery settle before any burn or stale fallback.
            if (!m_fuelStable && m_fuelLoaded)
            {
                // About 2 seconds after the first load, the fuel counts as stable and PublishFuel
                // starts writing.
                m_fuelWait -= dt;
                if (m_fuelWait <= 0f) m_fuelStable = true;
            }

            // Read before this frame's burn, so a seat that reaches zero this frame stops working
            // on the next.
            bool starving = m_fuel <= 0f;

            if (Kind == TrolwardKind.Sorting)
            {
                if (m_depositTimer <= 0f)
                {
                    // Sorting runs on the deposit interval, at least every 0.5 s.
                    m_depositTimer = Mathf.Max(0.5f, BlueCollarTrollsPlugin.DepositInterval.Value);
                    DoSortingWork();
                }

                // HasTool is true for Sorting, so this depends on food and on there being work.
                m_working = !starving && m_hasWork && HasTool;
            }
            else
            {
                // Drop a target that stopped being valid.
                if (m_target != null && !IsTargetValid(m_target))
                {
                    // Clearing the target also clears the farming task, so a stale plot slot isn't
                    // reused.
                    Log("lost target " + Label(m_target));
                    m_target = null;
                    m_targetCollider = null;
                    m_working = false;
                    m_farmingPlot = null;
                    m_farmingSlot = -1;
                    m_farmingIsPlanting = false;
                }

                if (m_target == null && m_scanTimer <= 0f)
                {
                    // Scans at most every 0.4 s, and only while there is no target.
                    m_scanTimer = 0.4f;
                    AcquireTarget();
                }

                m_working = !starving && m_target != null && HasTool;

                if (m_working)
                {
                    TrySwing(dt);
                }
            }

            // Burns work time after this frame's working decision.
            FuelTick(dt, starving);
            EnsureTroll();
            // Only the hall spawns the rep, keeps seat objects in line with CrewCount, and feeds
            // the crew.
            if (!IsCrewSeat)
            {
                EnsureRep();
                EnsureCrew();
                FeedCrew();
            }

            if (m_toolTimer <= 0f)
            {
                // The tool is re-checked once a second on the owner. The KindIndex setter also
                // calls TryUpdateTool when the job changes.
                m_toolTimer = 1f;
                TryUpdateTool();
            }

            // The aim point is set before DriveTroll reads it, and the animation flags use the
            // position after the move.
            UpdateAimPoint();
            DriveTroll(dt);
            UpdateFarmerAnim();
            UpdateLumberAnim();
            UpdateMiningAnim();
            UpdateDefenseAnim();
            UpdateBeeKeeperAnim();

            // Sorting and Defense don't use this deposit step; Sorting gathers inside
            // DoSortingWork on its own timer.
            if (m_depositTimer <= 0f && Kind != TrolwardKind.Sorting && Kind != TrolwardKind.Defense)
            {
                m_depositTimer = Mathf.Max(0.5f, BlueCollarTrollsPlugin.DepositInterval.Value);
                if (Settings != null && Settings.DepositToChests.Value)
                {
                    GatherItemsIntoChests();
                }
            }

            // WriteHud throttles itself to every 0.5 s.
            WriteHud();
        }

        private void EnsureInitialized()
        {
            // After the first call, only the ZDO binding is retried each frame, for a ZDO that
            // becomes valid late.
            if (m_initialized) { BindZdo(); return; }
            m_initialized = true;
            m_nview = GetComponent<ZNetView>();
            m_larder = GetComponent<Container>();

            if (IsCrewSeat)
            {
                // A seat shares the hall's dues chest.
                m_larder = m_crewHall.Larder;
                Log($"crew seat {m_seatIndex} kind={Kind} larder={(m_larder != null ? m_larder.m_name : "null")}");
            }
            else
            {
                WearNTear wnt = GetComponent<WearNTear>();
                if (wnt != null)
                {
                    wnt.m_noSupportWear = false;
                    wnt.m_noRoofWear = false;
                    wnt.m_supports = false;
                    wnt.m_snowDamageImmune = true;
                    wnt.m_ashDamageImmune = true;
                    if (wnt.m_health < 1000f) wnt.m_health = 1000f;
                }

                if (IsUnionHall)
                {
                    UnionHallModel.TryAttach(gameObject);
                }

                TrolwardSettings tws = Settings;
                // Logged only when debug logging is on.
                Log(string.Format("init kind={0} range={1} mask={2} larder={3} nview={4}",
                    Kind, tws != null ? tws.Range.Value : -1f, GetScanMask(),
                    m_larder != null ? m_larder.m_name : "null",
                    m_nview != null && m_nview.IsValid()));
            }
            BindZdo();
        }

        private void BindZdo()
        {
            // A seat binds the hall first, since it persists through the hall's ZDO.
            if (m_crewHall != null)
            {
                // Seats persist into the hall's ZDO, so bind the hall first.
                m_crewHall.BindZdo();
                if (m_larder == null) m_larder = m_crewHall.Larder;
            }
            else if (m_zdo == null)
            {
                if (m_nview == null) m_nview = GetComponent<ZNetView>();
                if (m_nview != null && m_nview.IsValid()) m_zdo = m_nview.GetZDO();
            }

            // Restoring the rep look and registering RPCs both check their own owner and hall
            // conditions.
            RestoreRepLook();
            EnsureToolRpc();
            if (PersistZdo == null) return;
            float stored = ReadStoredFuel(PersistZdo);
            // First load takes the stored value as both the current and the last-seen work time.
            if (!m_fuelLoaded)
            {
                m_fuel = stored;
                m_fuelSeen = stored;
                m_fuelLoaded = true;
                Jotunn.Logger.LogInfo($"[Blue Collar Trolls] seat {m_seatIndex} work time loaded {FormatTime(m_fuel)}");
            }
            else if (!m_fuelStable && stored > m_fuelSeen + 0.5f)
            {
                // Before the value settles, a stored value more than 0.5 s above the last one seen
                // is adopted, and any local gain is kept on top. Seen 100, local 130 (30 s eaten),
                // stored 500 gives 530. If the local value had burned to 95, the result is 500.
                float offlineBurn = Mathf.Max(0f, m_fuel - m_fuelSeen);
                m_fuelSeen = stored;
                m_fuel = stored + offlineBurn;
                Jotunn.Logger.LogInfo($"[Blue Collar Trolls] seat {m_seatIndex} work time recovered {FormatTime(m_fuel)}");
            }
        }

        private float ReadStoredFuel(ZDO zdo)
        {
            // Work time is kept twice: as a float, and as whole seconds in the clock key. The
            // larger one wins, so a float of 0 with a clock of 120 reads as 120.
            float decimalFuel = zdo.GetFloat(FuelZdoKey, 0f);
            int wholeSeconds = zdo.GetInt(ClockZdoKey, 0);
            return Mathf.Max(decimalFuel, wholeSeconds);
        }

        private void PublishFuel(ZDO zdo)
        {
            // Writes only after loading and settling, and only from the hall's owner.
            if (zdo == null || !m_fuelLoaded || !m_fuelStable) return;
            ZNetView owner = OwnerView;
            if (owner == null || !owner.IsValid() || !owner.IsOwner()) return;

            float storedNow = ReadStoredFuel(zdo);
            // If the ZDO holds more than both the local and the last-seen value by over 0.5 s,
            // that value is adopted as in BindZdo and nothing is written this time.
            if (storedNow > m_fuel + 0.5f && storedNow > m_fuelSeen + 0.5f)
            {
                float offlineBurn = Mathf.Max(0f, m_fuel - m_fuelSeen);
                m_fuelSeen = storedNow;
                m_fuel = storedNow + offlineBurn;
                Jotunn.Logger.LogInfo($"[Blue Collar Trolls] seat {m_seatIndex} work time recovered {FormatTime(m_fuel)}");
                return;
            }

            zdo.Set(FuelZdoKey, m_fuel);
            // The clock key holds the rounded, non-negative whole seconds: 89.6 is stored as 90.
            zdo.Set(ClockZdoKey, Mathf.Max(0, Mathf.RoundToInt(m_fuel)));
            m_fuelSeen = m_fuel;
        }

        private void StoreFuel()
        {
            // Before loading there is nothing valid to publish.
            if (!m_fuelLoaded) return;
            PublishFuel(PersistZdo);
        }

        private void FuelTick(float dt, bool starving)
        {
            if (m_working && m_fuel > 0f)
            {
                // Burns only while working. At 1 per second with a 0.02 s frame, that is 0.02 s of
                // work time, floored at 0.
                m_fuel = Mathf.Max(0f, m_fuel - BlueCollarTrollsPlugin.FuelBurnPerSecond.Value * dt);
            }
            if (m_fuel <= 0f) m_working = false;
        }

        private void FeedCrew()
        {
            // Runs once per second on the hall, eating at most one food item per tick in total.
            if (m_foodTimer > 0f || m_larder == null) return;
            m_foodTimer = 1f;
            float cap = BlueCollarTrollsPlugin.FuelCapSeconds.Value;
            // Feed the single hungriest crew seat: one food per second total. Ties favor
            // this hall's own seat, then the lowest seat index.
            Trolward hungriest = (m_fuel < cap) ? this : null;
            for (int i = 0; i < m_extraSeats.Count; i++)
            {
                Trolward seat = m_extraSeats[i];
                // Seats at or above the cap are skipped. The strict less-than keeps the first seat
                // found on a tie, so hall 300, seat1 50, seat2 50 feeds seat1.
                if (seat == null || seat.m_fuel >= cap) continue;
                if (hungriest == null || seat.m_fuel < hungriest.m_fuel) hungriest = seat;
            }
            // A hungrier owned collector stake nearby is fed from the hall's box instead.
            if (IsUnionHall)
            {
                CollectorStake hungryStake = CollectorStake.HungriestOwned(transform.position);
                // A Union Hall hands this tick to its hungriest owned collector stake when that
                // stake is lower than every seat, or when no seat needs food.
                if (hungryStake != null && (hungriest == null || hungryStake.Fuel < hungriest.m_fuel))
                {
                    hungryStake.EatFrom(m_larder);
                    return;
                }
            }
            if (hungriest != null) hungriest.EatOne();
        }

        private void EatOne()
        {
            // Binds first, so fuel can be loaded before anything is eaten.
            BindZdo();
            if (!m_fuelLoaded || m_larder == null || m_fuel >= BlueCollarTrollsPlugin.FuelCapSeconds.Value) return;
            Inventory inv = m_larder.GetInventory();
            if (inv == null) return;

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Takes the first item in inventory order whose full value fits under the cap. With a
            // cap of 3600, fuel 3000 and 30 s per point, a 20-point food (+600) fits exactly; a
            // 25-point one is skipped.
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null) continue;
                float nourishment = Nourishment(item);
                if (nourishment <= 0f) continue;
                float seconds = nourishment * BlueCollarTrollsPlugin.FoodSecondsPerPoint.Value;
                if (m_fuel + seconds > BlueCollarTrollsPlugin.FuelCapSeconds.Value) continue;
                // Removes one unit, then publishes the new fuel and saves the chest at once.
                if (inv.RemoveItem(item, 1))
                {
                    m_fuel = Mathf.Min(BlueCollarTrollsPlugin.FuelCapSeconds.Value, m_fuel + seconds);
                    Log($"nibbled 1 x {item.m_shared.m_name} (+{Mathf.RoundToInt(seconds)}s fuel, now {FormatTime(m_fuel)})");
                    StoreFuel();
                    SaveLarder();
                    return;
                }
            }
        }

        private static float Nourishment(ItemDrop.ItemData item)
        {
            // The sum of the health, stamina and eitr food values. A zero sum means the item isn't
            // food.
            return item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr;
        }

        // ------------------------------------------------------------------
        // Target acquisition & working
        // ------------------------------------------------------------------

        private void AcquireTarget()
        {
            // Farming and Gradener check farm plots first. If neither finds a task, control falls
            // through to the collider scan below, which only finds something for kinds that
            // ResolveDamageable handles.
            Vector3 originNow = WorkCenter();
            float rangeNow = WorkRange();
            if (Kind == TrolwardKind.Farming)
            {
                int considered = 0;
                // Level 1 looks at 2 plots in range, level 2 at 4, and any higher level at all of
                // them.
                int maxToScan = WorkerLevel == 1 ? 2 : (WorkerLevel == 2 ? 4 : 999);
                for (int i = 0; i < FarmPlot.Instances.Count; i++)
                {
                    FarmPlot plot = FarmPlot.Instances[i];
                    if (plot == null) continue;
                    Vector3 delta = plot.transform.position - originNow;
                    // Compares squared distances, so no square root is needed.
                    if (delta.sqrMagnitude > rangeNow * rangeNow) continue;

                    // Only plots in range count toward the cap. The loop stops on the first plot
                    // over it.
                    if (++considered > maxToScan) break;

                    for (int slot = 0; slot < plot.SlotCount; slot++)
                    {
                        // Harvest pass: the first ripe slot with a pickable becomes the target,
                        // aimed at the slot's world position.
                        FarmPlot.SlotStatus status = plot.GetSlotStatus(slot, out Component itemPickable);
                        if (status == FarmPlot.SlotStatus.ReadyToHarvest && itemPickable != null)
                        {
                            m_target = itemPickable;
                            m_targetCollider = itemPickable.GetComponentInChildren<Collider>();
                            m_targetPoint = plot.GetSlotWorldPosition(slot);
                            m_chaseTimer = 0f;
                            m_farmingPlot = plot;
                            m_farmingSlot = slot;
                            m_farmingIsPlanting = false;
                            Log($"acquired ripe crop at {plot.PlotName} slot {slot}");
                            return;
                        }
                    }
                }

                // Planting pass: the counter restarts, and only plots with a selected crop count.
                considered = 0;
                for (int i = 0; i < FarmPlot.Instances.Count; i++)
                {
                    FarmPlot plot = FarmPlot.Instances[i];
                    if (plot == null || plot.SelectedCrop == FarmPlot.CropType.None) continue;
                    Vector3 delta = plot.transform.position - originNow;
                    if (delta.sqrMagnitude > rangeNow * rangeNow) continue;

                    if (++considered > maxToScan) break;

                    for (int slot = 0; slot < plot.SlotCount; slot++)
                    {
                        FarmPlot.SlotStatus status = plot.GetSlotStatus(slot, out _);
                        if (status == FarmPlot.SlotStatus.Empty)
                        {
                            // For planting, the plot itself is the target; IsTargetValid keeps it
                            // only while the planting task is set.
                            m_target = plot;
                            m_targetCollider = plot.GetComponent<Collider>();
                            m_targetPoint = plot.GetSlotWorldPosition(slot);
                            m_chaseTimer = 0f;
                            m_farmingPlot = plot;
                            m_farmingSlot = slot;
                            m_farmingIsPlanting = true;
                            Log($"acquired planting task at {plot.PlotName} slot {slot} ({plot.SelectionLabel})");
                            return;
                        }
                    }
                }
            }
            else if (Kind == TrolwardKind.Gradener)
            {
                // Gradener covers only plots with a GardenBed or TreeBed, has no plot cap, and
                // takes ripe slots before empty ones on each plot.
                for (int i = 0; i < FarmPlot.Instances.Count; i++)
                {
                    FarmPlot plot = FarmPlot.Instances[i];
                    if (plot == null) continue;
                    bool isGarden = plot.GetComponent<GardenBed>() != null;
                    bool isTree = plot.GetComponent<TreeBed>() != null;
                    if (!isGarden && !isTree) continue;

                    Vector3 delta = plot.transform.position - originNow;
                    if (delta.sqrMagnitude > rangeNow * rangeNow) continue;

                    // 1. Ripe slots first
                    for (int slot = 0; slot < plot.SlotCount; slot++)
                    {
                        if (plot.GetSlotStatus(slot, out Component pickTarget) == FarmPlot.SlotStatus.ReadyToHarvest && pickTarget != null)
                        {
                            m_target = pickTarget;
                            m_targetCollider = pickTarget.GetComponentInChildren<Collider>();
                            m_targetPoint = plot.GetSlotWorldPosition(slot);
                            m_chaseTimer = 0f;
                            m_farmingPlot = plot;
                            m_farmingSlot = slot;
                            m_farmingIsPlanting = false;
                            // Gradener tasks start phasing right away, so the troll moves straight
                            // to the slot instead of steering.
                            m_clipTroll = true;
                            Log($"[Gradener] Acquired ripe garden/tree at {plot.PlotName} slot {slot}");
                            return;
                        }
                    }

                    // 2. Then empty slots to plant, when a crop is selected
                    if (plot.SelectedCrop != FarmPlot.CropType.None)
                    {
                        for (int slot = 0; slot < plot.SlotCount; slot++)
                        {
                            if (plot.GetSlotStatus(slot, out _) == FarmPlot.SlotStatus.Empty)
                            {
                                m_target = plot;
                                m_targetCollider = plot.GetComponent<Collider>();
                                m_targetPoint = plot.GetSlotWorldPosition(slot);
                                m_chaseTimer = 0f;
                                m_farmingPlot = plot;
                                m_farmingSlot = slot;
                                m_farmingIsPlanting = true;
                                m_clipTroll = true;
                                Log($"[Gradener] Acquired planting task at {plot.PlotName} slot {slot} ({plot.SelectionLabel})");
                                return;
                            }
                        }
                    }
                }
            }

            int mask = GetScanMask();
            Component best = null;
            Collider bestCollider = null;
            Vector3 bestPoint = originNow;
            // Starts at range squared, so a collider whose aim point lies beyond the range is
            // never chosen, even if the sphere touched it.
            float bestDist = rangeNow * rangeNow;

            int count = FillOverlap(ref s_hits, originNow, rangeNow, mask);
            Collider[] hits = s_hits;
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                // Skips colliders that belong to the ward itself or its seat objects.
                if (col.transform.IsChildOf(transform)) continue;

                Vector3 aim;
                Component damageable = ResolveDamageable(col, out aim);
                if (damageable == null) continue;
                if (!IsTargetValid(damageable)) continue;
                // Targets timed out earlier stay out of the scan until their blacklist entry
                // expires.
                if (IsBlacklisted(GetTargetId(damageable))) continue;

                Vector3 delta = aim - originNow;
                float sqr = delta.sqrMagnitude;
                // Keeps the nearest valid target, measured from the work center to its aim point.
                if (sqr < bestDist)
                {
                    bestDist = sqr;
                    best = damageable;
                    bestCollider = col;
                    bestPoint = aim;
                }
            }

            if (best != null)
            {
                m_target = best;
                m_targetCollider = bestCollider;
                m_targetPoint = bestPoint;
                m_chaseTimer = 0f;
                // The log shows the distance rounded to whole meters.
                Log($"acquired {Label(best)} at {Mathf.RoundToInt(Mathf.Sqrt(bestDist))}m");
            }
        }

        private int GetScanMask()
        {
            // Picks the physics layers each job scans. Farming, Apiary and other kinds use the
            // general object mask.
            switch (Kind)
            {
                case TrolwardKind.Defense: return BlueCollarTrollsPlugin.GetHuntMask();
                case TrolwardKind.Sorting: return BlueCollarTrollsPlugin.GetPieceMask();
                case TrolwardKind.Lumber:
                case TrolwardKind.Mining: return BlueCollarTrollsPlugin.GetResourceMask();
                default: return BlueCollarTrollsPlugin.GetObjectMask();
            }
        }

        /// <summary>
        /// Maps a hit collider to a workable Valheim resource component for this
        /// ward's job, or null when it carries nothing the job can work.
        /// </summary>
        private Component ResolveDamageable(Collider col, out Vector3 aim)
        {
            // Walks up from the hit collider to the job's component. The aim is the collider's
            // bounds center, or the character's center point for Defense; kinds without a case
            // return null.
            switch (Kind)
            {
                case TrolwardKind.Lumber:
                    TreeBase tree = col.GetComponentInParent<TreeBase>();
                    if (tree != null) { aim = col.bounds.center; return tree; }
                    TreeLog log = col.GetComponentInParent<TreeLog>();
                    if (log != null) { aim = col.bounds.center; return log; }
                    break;

                case TrolwardKind.Mining:
                    MineRock5 rock5 = col.GetComponentInParent<MineRock5>();
                    if (rock5 != null) { aim = col.bounds.center; return rock5; }
                    MineRock rock = col.GetComponentInParent<MineRock>();
                    if (rock != null) { aim = col.bounds.center; return rock; }
                    break;

                case TrolwardKind.Farming:
                    Pickable pickable = col.GetComponentInParent<Pickable>();
                    if (pickable != null) { aim = col.bounds.center; return pickable; }
                    break;

                case TrolwardKind.Defense:
                    Character ch = col.GetComponentInParent<Character>();
                    if (ch != null) { aim = ch.GetCenterPoint(); return ch; }
                    break;
                    
                case TrolwardKind.Apiary:
                    Beehive beehive = col.GetComponentInParent<Beehive>();
                    if (beehive != null) { aim = col.bounds.center; return beehive; }
                    break;
            }

            aim = col.bounds.center;
            return null;
        }

        private bool IsTargetValid(Component damageable)
        {
            if (damageable == null) return false;
            GameObject go = damageable.gameObject;
            // Every target must be active and carry a valid ZNetView.
            if (go == null || !go.activeInHierarchy) return false;

            ZNetView nview = damageable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;

            if (Kind == TrolwardKind.Farming)
            {
                if (damageable is FarmPlot)
                {
                    // A plot target is valid only while a planting task is in progress.
                    return m_farmingIsPlanting && m_farmingPlot != null;
                }
                Pickable pickable = damageable as Pickable;
                if (pickable == null || !pickable.CanBePicked()) return false;
                if (BlueCollarTrollsPlugin.FarmingOnlyPlantedCrops.Value)
                {
                    // With the config option on, a pickable counts as planted when a farming plot
                    // is recorded, or when a Plant or FarmPlot lies in its parents.
                    bool planted = m_farmingPlot != null || pickable.GetComponentInParent<Plant>() != null || pickable.GetComponentInParent<FarmPlot>() != null;
                    if (!planted) return false;
                }
                return true;
            }
            
            if (Kind == TrolwardKind.Apiary)
            {
                Beehive beehive = damageable as Beehive;
                if (beehive == null) return false;
                ZNetView bnview = beehive.GetComponent<ZNetView>();
                if (bnview == null || !bnview.IsValid()) return false;
                // A hive is worth visiting only while its "level" ZDO value is above 0.
                int honeyLevel = bnview.GetZDO().GetInt("level", 0);
                return honeyLevel > 0;
            }

            if (Kind == TrolwardKind.Defense)
            {
                Character ch = damageable as Character;
                // Defense skips dead characters, players, tamed creatures, and the Players and
                // AnimalsVeg factions.
                if (ch == null || ch.IsDead() || ch.IsPlayer() || ch.IsTamed()) return false;
                Character.Faction fac = ch.GetFaction();
                if (fac == Character.Faction.Players || fac == Character.Faction.AnimalsVeg) return false;
            }

            return true;
        }

        private static string GetTargetId(Component damageable)
        {
            // The blacklist key is the ZDO uid text. Without a valid ZDO the result is null, and
            // such targets cannot be blacklisted.
            if (damageable == null) return null;
            ZNetView nview = damageable.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return null;
            return nview.GetZDO().m_uid.ToString();
        }

        private bool IsBlacklisted(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // An id is blocked only until its stored expiry time.
            return m_targetBlacklist.TryGetValue(id, out float expiry) && Time.time < expiry;
        }

        /// <summary>
        /// Sends a target the troll is walking to but cannot reach into a cooldown
        /// instead of re-picking it every ChaseTimeout seconds.
        /// </summary>
        private void BlacklistTarget(Component damageable)
        {
            string id = GetTargetId(damageable);
            // Blocks the target for 30 seconds.
            if (!string.IsNullOrEmpty(id)) m_targetBlacklist[id] = Time.time + 30f;
        }

        private Vector3 GetTargetAim()
        {
            // Uses the point on the target collider closest to the ward, not to the troll.
            if (m_targetCollider != null) return m_targetCollider.ClosestPoint(transform.position);
            return m_targetPoint;
        }

        private Vector3 GetFarmingAim()
        {
            // Aims at the recorded plot slot while one is set.
            if (m_farmingPlot != null && m_farmingSlot >= 0)
            {
                return m_farmingPlot.GetSlotWorldPosition(m_farmingSlot);
            }
            return m_targetPoint;
        }

        private void TrySwing(float dt)
        {
            if (m_target == null) return;

            bool isFarming = (Kind == TrolwardKind.Farming || Kind == TrolwardKind.Gradener);
            bool isResource = (Kind == TrolwardKind.Lumber || Kind == TrolwardKind.Mining || Kind == TrolwardKind.Apiary);

            // Farming aims at the slot, resource jobs at the target's transform, and the rest at
            // the closest collider point.
            Vector3 aim = isFarming ? GetFarmingAim() : (isResource ? m_target.transform.position : GetTargetAim());
            m_targetPoint = aim;

            // Farming and resource jobs must come within 2.2 m; other jobs, such as Defense,
            // strike from 3.2 m.
            float reach = (isFarming || isResource) ? TrollArriveDistance : WorkReach;

            // Distance is measured from the troll when one exists, else from the ward.
            Vector3 from = m_troll != null ? m_troll.transform.position : transform.position;
            if (Vector3.Distance(from, aim) > reach)
            {
                // m_chaseTimer keeps running while the troll walks; a target it cannot
                // reach in time is set aside for a while.
                if (m_chaseTimer > ChaseTimeout)
                {
                    BlacklistTarget(m_target);
                    Log("chase timeout, dropping target " + Label(m_target) + " (id " + GetTargetId(m_target) + ")");
                    m_target = null;
                    m_targetCollider = null;
                    m_working = false;
                    m_farmingPlot = null;
                    m_farmingSlot = -1;
                    m_farmingIsPlanting = false;
                }
                return;
            }
            // Reaching the target after the timeout restarts the clock instead of dropping it.
            if (m_chaseTimer > ChaseTimeout) m_chaseTimer = 0f;

            if (m_workTimer > 0f) return;
            // Swing interval comes from the job's settings, at least 0.2 s, with 1.2 s when
            // settings are missing.
            m_workTimer = Mathf.Max(0.2f, Settings != null ? Settings.WorkInterval.Value : 1.2f);
            // Each swing restarts the chase clock, so the timeout counts from the last strike.
            m_chaseTimer = 0f;

            // While the defense troll fights on its own, no attack trigger is forced.
            if (!TrollCombatActive && m_zanim != null)
            {
                m_zanim.SetTrigger(BlueCollarTrollsPlugin.AttackAnimation.Value);
            }
            DoWork(m_target, aim);
            Log("swung at " + Label(m_target));
        }

        private void DoWork(Component target, Vector3 aimPoint)
        {
            if (target == null) return;
            if (Settings == null) return;
            // Direction runs from the ward to the aim point. When the two points are almost the
            // same, it falls back to the ward's forward.
            Vector3 dir = aimPoint - transform.position;
            if (dir.sqrMagnitude < 0.001f) dir = transform.forward;
            dir = dir.normalized;

            switch (Kind)
            {
                case TrolwardKind.Lumber:
                    if (!HasTool) break;
                    HitData chopHit = MakeHit(aimPoint, dir, Skills.SkillType.WoodCutting);
                    // Without a tool, MakeHit leaves chop at 0, so lumber does no damage.
                    if (chopHit.m_damage.m_chop <= 0f) break;
                    TreeBase tree = target as TreeBase;
                    if (tree != null) { tree.Damage(chopHit); return; }
                    TreeLog log = target as TreeLog;
                    if (log != null) { log.Damage(chopHit); return; }
                    break;

                case TrolwardKind.Mining:
                    HitData mineHit = MakeHit(aimPoint, dir, Skills.SkillType.Pickaxes);
                    MineRock5 rock5 = target as MineRock5;
                    if (rock5 != null) { rock5.Damage(mineHit); return; }
                    MineRock rock = target as MineRock;
                    if (rock != null) { rock.Damage(mineHit); return; }
                    break;

                case TrolwardKind.Gradener:
                case TrolwardKind.Farming:
                    // Planting is tried once, and the task is cleared whether it succeeded or not,
                    // so the next scan picks again.
                    if (m_farmingIsPlanting && m_farmingPlot != null && m_farmingSlot >= 0)
                    {
                        if (m_farmingPlot.PlantSlot(m_farmingSlot))
                        {
                            Log($"planted {m_farmingPlot.SelectionLabel} at {m_farmingPlot.PlotName} slot {m_farmingSlot}");
                        }
                        m_target = null;
                        m_farmingPlot = null;
                        m_farmingSlot = -1;
                        m_farmingIsPlanting = false;
                    }
                    else
                    {
                        Pickable pick = target as Pickable;
                        if (pick != null)
                        {
                            try
                            {
                                // Picks with a null user, inside a try so a failure is only
                                // logged.
                                pick.Interact(null, false, false);
                            }
                            catch (Exception ex)
                            {
                                Log("farming pick failed: " + ex.Message);
                            }
                            m_target = null;
                            m_farmingPlot = null;
                            m_farmingSlot = -1;
                            m_farmingIsPlanting = false;
                        }
                    }
                    // Farming work ends any phasing started for the task.
                    m_clipTroll = false;
                    break;

                case TrolwardKind.Defense:
                    HitData defHit = MakeHit(aimPoint, dir, Skills.SkillType.Unarmed);
                    // The troll is set as attacker, and its AI is aggravated, so its own combat
                    // takes over.
                    if (m_trollChar != null) defHit.SetAttacker(m_trollChar);
                    if (m_trollAi != null && m_trollAi.enabled) m_trollAi.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    Character character = target as Character;
                    if (character != null) { character.Damage(defHit); return; }
                    break;
                    
                case TrolwardKind.Apiary:
                    Beehive beehive = target as Beehive;
                    if (beehive != null)
                    {
                        ZNetView bnview = beehive.GetComponent<ZNetView>();
                        if (bnview != null && bnview.IsValid())
                        {
                            // Sends the hive's "Extract" RPC.
                            bnview.InvokeRPC("Extract");
                        }
                    }
                    break;
            }
        }

        private HitData MakeHit(Vector3 point, Vector3 dir, Skills.SkillType skill)
        {
            TrolwardSettings tws = Settings;
            HitData hit = new HitData();
            // The hit can't be dodged or blocked and raises no skill.
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_ranged = false;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            // Base tool tier comes from settings, clamped to 0 to 6. A held tool replaces it
            // below.
            hit.m_toolTier = (short)(tws != null ? Mathf.Clamp(tws.ToolTier.Value, 0, 6) : 0);
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_hitCollider = m_targetCollider;
            hit.m_skill = skill;
            hit.m_skillRaiseAmount = 0f;

            float baseDamage = tws != null ? tws.Damage.Value : 0f;

            switch (Kind)
            {
                case TrolwardKind.Lumber:
                    // Lumber takes chop damage only from the held tool's GetDamage. Without a
                    // tool, chop stays 0.
                    if (m_tool != null)
                    {
                        hit.m_toolTier = (short)Mathf.Clamp(m_tool.m_shared.m_toolTier, 0, 6);
                        hit.m_damage.m_chop = m_tool.GetDamage().m_chop;
                    }
                    break;

                case TrolwardKind.Mining:
                    // Mining and Defense use the larger of the setting's base damage and the
                    // tool's pickaxe or blunt damage.
                    hit.m_damage.m_pickaxe = ResolveToolDamage(hit, baseDamage, m_tool != null ? m_tool.m_shared.m_damages.m_pickaxe : 0f);
                    break;

                case TrolwardKind.Defense:
                    hit.m_damage.m_blunt = ResolveToolDamage(hit, baseDamage, m_tool != null ? m_tool.m_shared.m_damages.m_blunt : 0f);
                    break;
            }

            return hit;
        }

        private float ResolveToolDamage(HitData hit, float baseDamage, float toolDamage)
        {
            // With a tool, its tier always replaces the base tier. The damage is the larger of the
            // two when the tool has some: base 20 with a pickaxe of 35 gives 35, and with no tool
            // it gives 20.
            if (m_tool != null && m_tool.m_shared != null)
            {
                hit.m_toolTier = (short)Mathf.Clamp(m_tool.m_shared.m_toolTier, 0, 6);
                if (toolDamage > 0f)
                {
                    return Mathf.Max(baseDamage, toolDamage);
                }
            }
            return baseDamage;
        }

        // ------------------------------------------------------------------
        // Tool slot
        // ------------------------------------------------------------------

        public void TryUpdateTool()
        {
            // Runs in order: restore the recorded tool once, adopt a loose tool once, then read
            // the tag and refresh the model.
            if (m_larder == null) return;
            RestoreGear();
            AdoptLooseTool();
            Inventory inv = m_larder.GetInventory();
            if (inv == null) return;

            ItemDrop.ItemData slotted = FindSlottedTool(inv);
            // Compares references, so a different item with the same name still counts as a
            // change.
            bool changed = m_tool != slotted;
            m_tool = slotted;
            if (changed)
            {
                if (m_tool == null)
                {
                    string grip = "no tool";
                    if (m_lastGripLog != grip)
                    {
                        m_lastGripLog = grip;
                        // A missing tool is logged only for jobs that need one.
                        if (RequiredToolName != null)
                        {
                            Log(KindName + ": equipment slot is empty; the crew is grounded");
                        }
                    }
                }
                else
                {
                    // Logs again only when name, quality or tier differ from the last log.
                    string grip = m_tool.m_shared.m_name + "|" + m_tool.m_quality + "|" + m_tool.m_shared.m_toolTier;
                    if (m_lastGripLog != grip)
                    {
                        m_lastGripLog = grip;
                        Log($"{KindName}: slot holds {m_tool.m_shared.m_name} (tool tier {m_tool.m_shared.m_toolTier})");
                    }
                }
            }
            ApplyToolVisual();
        }

        /// <summary>
        /// The first time a seat starts without a recorded or slotted tool, it takes the
        /// strongest untagged tool in the chest that fits its job.
        /// </summary>
        private void AdoptLooseTool()
        {
            if (m_adoptedTool) return;
            // Waits for a bound ZDO, so the init flag can persist.
            ZDO zdo = PersistZdo;
            if (zdo == null) return;

            // A seat already set up keeps its state when it has a gear record or a tagged item.
            // Otherwise it adopts again, since its tool is gone.
            if (zdo.GetBool(ToolInitZdoKey, false))
            {
                if (!string.IsNullOrEmpty(zdo.GetString(GearZdoKey, "")))
                {
                    m_adoptedTool = true;
                    return;
                }
                Inventory slottedInv = m_larder != null ? m_larder.GetInventory() : null;
                if (slottedInv != null && FindSlottedTool(slottedInv) != null)
                {
                    m_adoptedTool = true;
                    return;
                }
            }

            Inventory inv = m_larder != null ? m_larder.GetInventory() : null;
            ItemDrop.ItemData best = inv != null ? FindBestUntaggedTool(inv) : null;
            // The init flag is set even when nothing suitable is found.
            zdo.Set(ToolInitZdoKey, true);
            m_adoptedTool = true;
            if (best != null)
            {
                // The chest is saved right after tagging, so the tag persists.
                SetSeatTag(best, m_seatIndex);
                SaveLarder();
            }
        }

        internal ItemDrop.ItemData FindBestUntaggedTool(Inventory inv)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            ItemDrop.ItemData best = null;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Only untagged items that fit this job count.
                if (item == null || item.m_shared == null || !IsAcceptedTool(item) || TrySeatTag(item, out _)) continue;
                // Strictly higher tier wins. With tier 1 and tier 2 axes, the tier 2 axe is taken,
                // and on a tie the earlier item stays.
                if (best == null || item.m_shared.m_toolTier > best.m_shared.m_toolTier) best = item;
            }
            return best;
        }

        private bool IsAcceptedTool(ItemDrop.ItemData item)
        {
            // Food, and items without durability, never count as tools.
            if (item.m_shared == null || item.m_shared.m_food > 0f || item.m_shared.m_maxDurability <= 0f) return false;
            Skills.SkillType skill = item.m_shared.m_skillType;
            switch (Kind)
            {
                case TrolwardKind.Lumber:
                    // Lumber takes any non-pickaxe item with the Axes or WoodCutting skill, chop
                    // damage, or "axe" in its shared name. The name test is case-insensitive.
                    return skill != Skills.SkillType.Pickaxes && (skill == Skills.SkillType.Axes
                        || skill == Skills.SkillType.WoodCutting
                        || item.m_shared.m_damages.m_chop > 0f
                        || (item.m_shared.m_name != null && item.m_shared.m_name.IndexOf("axe", StringComparison.OrdinalIgnoreCase) >= 0));
                case TrolwardKind.Mining:
                    return skill == Skills.SkillType.Pickaxes;
                case TrolwardKind.Defense:
                    return skill == Skills.SkillType.Clubs;
                case TrolwardKind.Farming:
                case TrolwardKind.Gradener:
                    // Farming and Gradener need "cultivator" in the shared name or the drop prefab
                    // name.
                    return (item.m_shared.m_name != null && item.m_shared.m_name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (item.m_dropPrefab != null && item.m_dropPrefab.name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0);
                default:
                    return false;
            }
        }

        private void ApplyToolVisual()
        {
            // The troll's VisEquipment right hand is updated first, in every case.
            ShowVanillaGrip();
            if (m_tool == null)
            {
                // Without a tool, the fallback model and the tools held by the job-specific player
                // components are cleared.
                DestroyHandTool();
                LumberPlayer lumber = m_troll != null ? m_troll.GetComponentInChildren<LumberPlayer>() : null;
                if (lumber != null) lumber.ClearAxe();
                MiningPlayer mining = m_troll != null ? m_troll.GetComponentInChildren<MiningPlayer>() : null;
                if (mining != null) mining.ClearAxe();
                DefensePlayer defense = m_troll != null ? m_troll.GetComponentInChildren<DefensePlayer>() : null;
                if (defense != null) defense.ClearAxe();
                m_handToolTag = null;
                return;
            }
            if (m_troll == null) return;
            if (m_handBone == null) FindTrollHand();

            string toolTag = m_tool.m_shared.m_name + "|" + m_tool.m_quality;
            LumberPlayer lumberPlayer = m_troll.GetComponentInChildren<LumberPlayer>();
            // Returns early when the same name and quality are already shown, so the model isn't
            // rebuilt every second.
            if (lumberPlayer != null && lumberPlayer.HasAxe && m_handToolTag == toolTag) return;
            if (m_handTool != null && m_handTool.activeSelf && m_handToolTag == toolTag && lumberPlayer == null) return;

            GameObject prefab = ResolveToolPrefab(m_tool);
            if (prefab == null)
            {
                if (!m_loggedNoVisual)
                {
                    m_loggedNoVisual = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] equipped '" + m_tool.m_shared.m_name + "' has no item model to put in the troll's hand.");
                }
                return;
            }

            // Takes the mesh from the prefab's MeshFilter, falling back to a SkinnedMeshRenderer
            // for both the mesh and its materials.
            MeshFilter filter = prefab.GetComponentInChildren<MeshFilter>(true);
            MeshRenderer meshRenderer = prefab.GetComponentInChildren<MeshRenderer>(true);
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                SkinnedMeshRenderer skinned = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (skinned != null) mesh = skinned.sharedMesh;
            }
            Material[] materials = meshRenderer != null ? meshRenderer.sharedMaterials : null;
            if ((materials == null || materials.Length == 0) && mesh != null)
            {
                SkinnedMeshRenderer skinned = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (skinned != null) materials = skinned.sharedMaterials;
            }

            // Job-specific player components (LumberPlayer, MiningPlayer, DefensePlayer) take the
            // mesh themselves, so the fallback model is removed.
            if (lumberPlayer != null && mesh != null)
            {
                DestroyHandTool();
                m_handToolTag = toolTag;
                lumberPlayer.SetAxe(mesh, materials, BlueCollarTrollsPlugin.AxeScale.Value);
                Jotunn.Logger.LogInfo("[Blue Collar Trolls] " + KindName + " is holding '" + prefab.name + "' in the tree-troll hand.");
                return;
            }

            MiningPlayer miningPlayer = m_troll.GetComponentInChildren<MiningPlayer>();
            if (miningPlayer != null && mesh != null)
            {
                DestroyHandTool();
                m_handToolTag = toolTag;
                miningPlayer.SetAxe(mesh, materials, BlueCollarTrollsPlugin.AxeScale.Value);
                if (!m_loggedBoneDiag)
                {
                    m_loggedBoneDiag = true;
                    Log("pickaxe '" + prefab.name + "' following the mining troll left hand");
                }
                return;
            }

            DefensePlayer defensePlayer = m_troll.GetComponentInChildren<DefensePlayer>();
            if (defensePlayer != null && mesh != null)
            {
                DestroyHandTool();
                m_handToolTag = toolTag;
                defensePlayer.SetAxe(mesh, materials, BlueCollarTrollsPlugin.AxeScale.Value);
                Jotunn.Logger.LogInfo("[Blue Collar Trolls] " + KindName + " is holding '" + prefab.name + "' in the defense-troll hand.");
                return;
            }

            // The fallback needs both a mesh and a hand bone; a failure is logged once.
            if (mesh == null || m_handBone == null)
            {
                if (!m_loggedNoVisual)
                {
                    m_loggedNoVisual = true;
                    Log("no in-hand mesh for '" + prefab.name + "'");
                }
                return;
            }

            DestroyHandTool();
            m_handToolTag = toolTag;
            GameObject handTool = new GameObject("TrollAxe");
            // The new object copies the bone's layer, is parented without keeping world pose,
            // takes the local pose of the prefab's mesh transform, and is scaled through
            // HandToolFit.
            handTool.layer = m_handBone.gameObject.layer;
            handTool.transform.SetParent(m_handBone, false);
            handTool.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer handRenderer = handTool.AddComponent<MeshRenderer>();
            if (materials != null && materials.Length != 0) handRenderer.sharedMaterials = materials;
            if (meshRenderer != null)
            {
                handRenderer.shadowCastingMode = meshRenderer.shadowCastingMode;
                handRenderer.receiveShadows = meshRenderer.receiveShadows;
            }
            handTool.transform.localPosition = filter != null ? filter.transform.localPosition : Vector3.zero;
            handTool.transform.localRotation = filter != null ? filter.transform.localRotation : Quaternion.identity;
            handTool.transform.localScale = Vector3.one * HandToolFit.LocalScale(mesh, m_handBone, m_troll.transform, BlueCollarTrollsPlugin.AxeScale.Value);
            m_handTool = handTool;
            if (!m_loggedBoneDiag)
            {
                m_loggedBoneDiag = true;
                Log("tool model attached to troll hand '" + m_handBone.name + "'");
            }
        }

        private static GameObject ResolveToolPrefab(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // The item's drop prefab is preferred. Next comes an ObjectDB lookup by the shared
            // name, then a scan of all items for a matching shared name.
            if (item.m_dropPrefab != null) return item.m_dropPrefab;
            if (ObjectDB.instance == null || item.m_shared == null || ObjectDB.instance.m_items == null) return null;

            string name = item.m_shared.m_name;
            GameObject direct = ObjectDB.instance.GetItemPrefab(name);
            if (direct != null) return direct;

            List<GameObject> items = ObjectDB.instance.m_items;
            for (int i = 0; i < items.Count; i++)
            {
                GameObject candidate = items[i];
                if (candidate == null) continue;
                ItemDrop drop = candidate.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                if (drop.m_itemData.m_shared.m_name == name)
                {
                    // Caches the match on the item, so later calls return at the first check.
                    item.m_dropPrefab = candidate;
                    return candidate;
                }
            }
            return null;
        }

        private void DestroyHandTool()
        {
            // Only the fallback model is destroyed here.
            if (m_handTool != null) UnityEngine.Object.Destroy(m_handTool);
            m_handTool = null;
        }

        /// <summary>
        /// The view whose owner runs the seat: the hall's view for seat objects.
        /// </summary>
        private ZNetView OwnerView => m_crewHall != null ? m_crewHall.m_nview : m_nview;

        private void TickLocalTool()
        {
            // Clients without ownership refresh the tool model at most once a second.
            m_toolTimer -= Time.deltaTime;
            if (m_toolTimer > 0f) return;
            m_toolTimer = 1f;
            RefreshLocalTool();
        }

        private void RefreshLocalTool()
        {
            // Only reads the tag and updates the model. RestoreGear and AdoptLooseTool, which
            // write, stay on the owner.
            if (m_larder == null && m_crewHall != null) m_larder = m_crewHall.Larder;
            if (m_larder == null) return;
            Inventory inv = m_larder.GetInventory();
            if (inv == null) return;
            m_tool = FindSlottedTool(inv);
            ApplyToolVisual();
        }

        private void EnsureToolRpc()
        {
            // Only a hall with a valid view registers. The flag is set even when registration
            // throws, so there is no retry.
            if (m_toolRpc || m_crewHall != null || m_nview == null || !m_nview.IsValid()) return;
            try
            {
                m_nview.Register<string>("BCT_GiveTool", RPC_GiveTool);
                m_nview.Register<string>("BCT_TakeTool", RPC_TakeTool);
            }
            catch (Exception ex)
            {
                Log("tool handoff: " + ex.Message);
            }
            m_toolRpc = true;
        }

        private void RPC_GiveTool(long sender, string payload)
        {
            // Only the owner handles it. The payload must have at least five fields, and a bad
            // seat index ends the call.
            if (m_nview == null || !m_nview.IsOwner() || string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split('|');
            if (parts.Length < 5) return;
            if (!int.TryParse(parts[0], out int seatIndex)) return;
            // Unparsable fields fall back to quality 1, durability 100 and variant 0.
            if (!int.TryParse(parts[2], out int quality)) quality = 1;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float durability)) durability = 100f;
            if (!int.TryParse(parts[4], out int variant)) variant = 0;

            // GetSeat gives the hall itself for an unknown index, so the tool then goes to seat 0.
            Trolward seat = GetSeat(seatIndex);
            if (seat == null) seat = this;
            seat.AcceptGivenTool(parts[1], quality, durability, variant);
        }

        private void RPC_TakeTool(long sender, string payload)
        {
            if (m_nview == null || !m_nview.IsOwner() || string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split('|');
            if (parts.Length < 2 || !int.TryParse(parts[0], out int seatIndex)) return;

            Trolward seat = GetSeat(seatIndex);
            ItemDrop.ItemData tool = seat.m_tool;
            Inventory inv = seat.m_larder != null ? seat.m_larder.GetInventory() : null;
            // Acts only when the seat's tagged tool has the prefab name the sender saw.
            if (tool == null || inv == null || PrefabNameOf(tool) != parts[1]) return;
            ClearSeatTag(tool);
            inv.RemoveItem(tool);
            seat.m_tool = null;
            seat.RememberGear(null);
            seat.ApplyToolVisual();
            seat.SaveLarder();
        }

        private void AcceptGivenTool(string prefabName, int quality, float durability, int variant)
        {
            if (m_larder == null && m_crewHall != null) m_larder = m_crewHall.Larder;
            if (m_larder == null || ObjectDB.instance == null || string.IsNullOrEmpty(prefabName)) return;

            // Rebuilds a fresh item from the prefab: quality at least 1, a stack of 1, and the
            // sent durability and variant.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return;

            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_quality = Mathf.Max(1, quality);
            item.m_variant = variant;
            item.m_durability = durability;
            item.m_stack = 1;

            Inventory inv = m_larder.GetInventory();
            // Stops when the chest refuses the item; otherwise the item is tagged for this seat.
            if (inv == null || !inv.AddItem(item)) return;
            ClaimTool(item);
        }

        private void ShowVanillaGrip()
        {
            if (m_troll == null) return;
            // Hash 0 and quality 1 stand for no tool, and also for a tool whose prefab can't be
            // resolved.
            int hash = 0;
            int quality = 1;
            if (m_tool != null)
            {
                GameObject prefab = ResolveToolPrefab(m_tool);
                if (prefab != null)
                {
                    hash = StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(prefab));
                    quality = Mathf.Max(1, m_tool.m_quality);
                }
            }
            // Skips VisEquipment when the hash matches what was last shown.
            if (hash == m_shownToolHash) return;
            VisEquipment vis = m_troll.GetComponentInChildren<VisEquipment>();
            if (vis == null) return;
            m_shownToolHash = hash;
            vis.SetRightItem(hash, quality);
        }

        private void FindTrollHand()
        {
            // Bones are matched case-insensitively: any name with "hand", and "righthand"
            // preferred. The first match of each is used.
            if (m_handBone != null || m_troll == null) return;
            List<string> candidates = new List<string>();
            Transform rightHand = null;
            Transform anyHand = null;
            foreach (Transform bone in m_troll.GetComponentsInChildren<Transform>(true))
            {
                if (bone == null || bone.name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) < 0) continue;
                candidates.Add(bone.name);
                if (anyHand == null) anyHand = bone;
                if (rightHand == null && bone.name.IndexOf("righthand", StringComparison.OrdinalIgnoreCase) >= 0) rightHand = bone;
            }
            m_handBone = rightHand != null ? rightHand : anyHand;
            if (!m_loggedBoneDiag && m_handBone != null)
            {
                m_loggedBoneDiag = true;
                Log("troll hand bone '" + m_handBone.name + "' (candidates: " + string.Join(", ", candidates) + ")");
            }
        }

        // ------------------------------------------------------------------
        // Sorting & depositing
        // ------------------------------------------------------------------

        private void DoSortingWork()
        {
            // Looks for chests around the ward using the job's range, 30 m when settings are
            // missing.
            List<Container> chests = FindChests(Settings != null ? Settings.Range.Value : 30f);
            bool stacked = false;
            if (chests.Count > 1)
            {
                // Uses the nearest chest as the main one and calls StackAll on it with every other
                // non-empty chest. Any positive result counts as work done.
                Container main = chests[0];
                Inventory mainInv = main.GetInventory();
                for (int i = 1; i < chests.Count; i++)
                {
                    Inventory other = chests[i].GetInventory();
                    if (other != null && other.GetAllItems().Count != 0 && mainInv != null && mainInv.StackAll(other, false) > 0)
                    {
                        stacked = true;
                    }
                }
                // The troll walks to the main chest only when there are at least two chests.
                m_patrolChest = main;
            }
            else
            {
                m_patrolChest = null;
            }

            // Work also exists while any dropped item lies within range.
            m_hasWork = stacked || CountDroppedItems() > 0;
            if (Settings != null && Settings.DepositToChests.Value)
            {
                GatherItemsIntoChests();
            }
        }

        private List<Container> FindChests(float range)
        {
            // Searched around the ward itself, not its claim.
            List<Container> chests = new List<Container>();
            Vector3 origin = transform.position;
            int count = FillOverlap(ref s_chestHits, origin, range, BlueCollarTrollsPlugin.GetPieceMask());
            Collider[] hits = s_chestHits;
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (col.transform.IsChildOf(transform)) continue;
                Container chest = col.GetComponentInParent<Container>();
                // Skips ward chests, other Trolward containers, and prefabs that IsChestLikeName
                // rejects. A chest hit by several colliders is added once.
                if (chest == null || chest.GetComponent<Trolward>() != null) continue;
                if (!BlueCollarTrollsPlugin.IsChestLikeName(PrefabNameOf(chest))) continue;
                if (!chests.Contains(chest)) chests.Add(chest);
            }
            chests.Sort((a, b) =>
            {
                float da = (a.transform.position - origin).sqrMagnitude;
                float db = (b.transform.position - origin).sqrMagnitude;
                return da.CompareTo(db);
            });
            // Keeps the 12 nearest.
            if (chests.Count > MaxSortChests) chests.RemoveRange(MaxSortChests, chests.Count - MaxSortChests);
            return chests;
        }

        private static string PrefabNameOf(Component c)
        {
            // Cuts the name at "(Clone)": "Chest(Clone)" gives "Chest".
            string name = c != null ? c.name : string.Empty;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return clone < 0 ? name : name.Substring(0, clone);
        }

        private void GatherItemsIntoChests()
        {
            float range = WorkRange();
            // Gathering centers on the claim when one is assigned; otherwise on the sorting troll,
            // or on the ward for other jobs.
            Vector3 center = AssignedClaim() != null
                ? WorkCenter()
                : (Kind == TrolwardKind.Sorting && m_troll != null ? m_troll.transform.position : transform.position);
            int count = FillOverlap(ref s_dropHits, center, range, GetItemMask());
            Collider[] hits = s_dropHits;
            // Returns before the chest search when no item is in range.
            if (count == 0) return;

            List<Container> chests = FindChests(range);
            int deposited = 0;
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (col.transform.IsChildOf(transform)) continue;
                ItemDrop drop = col.GetComponentInParent<ItemDrop>();
                // Skips items already marked as picked up.
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_pickedUp) continue;

                Container chest = FindChestFor(drop.transform.position, range, chests);
                if (chest == null) continue;
                Inventory inv = chest.GetInventory();
                // The whole stack must fit before AddItem runs, or the drop is left lying.
                if (inv == null || !inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack) || !inv.AddItem(drop.m_itemData)) continue;

                ZNetView nview = drop.GetComponent<ZNetView>();
                // A networked drop is removed through its ZNetView; otherwise the GameObject is
                // destroyed directly.
                if (nview != null && nview.IsValid()) nview.Destroy();
                else if (drop.gameObject != null) UnityEngine.Object.Destroy(drop.gameObject);
                deposited++;
            }
            if (deposited > 0) Log($"deposited {deposited} dropped item(s) into chests");
        }

        private static int GetItemMask()
        {
            int mask = LayerMask.GetMask("item", "Default");
            // When neither layer exists, the mask is -1, meaning every layer.
            return mask != 0 ? mask : -1;
        }

        private int CountDroppedItems()
        {
            // Counts around the ward using the job's range, not WorkRange.
            float range = Settings != null ? Settings.Range.Value : 30f;
            int count = FillOverlap(ref s_dropHits, transform.position, range, GetItemMask());
            // The mask takes in "Default" too: count only what is a drop lying there.
            int drops = 0;
            for (int i = 0; i < count; i++)
            {
                ItemDrop drop = s_dropHits[i] != null ? s_dropHits[i].GetComponentInParent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && !drop.m_itemData.m_pickedUp) drops++;
            }
            return drops;
        }

        public Container FindNearestVault(out string vaultName, out float dist)
        {
            // With no vault in range, it returns null with a distance of 0, and the name keeps its
            // default text.
            vaultName = "Viking Vault";
            dist = 0f;
            float range = BlueCollarTrollsPlugin.VaultSearchRange != null ? BlueCollarTrollsPlugin.VaultSearchRange.Value : 40f;
            Vector3 origin = transform.position;
            float bestSqr = range * range;
            Container best = null;
            int count = FillOverlap(ref s_chestHits, origin, range, BlueCollarTrollsPlugin.GetPieceMask());
            Collider[] hits = s_chestHits;
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (col.transform.IsChildOf(transform)) continue;
                Container chest = col.GetComponentInParent<Container>();
                if (chest == null) continue;
                // A chest is a vault when it carries a component named "VaultController" or its
                // name contains "VikingVault".
                bool isVault = chest.GetComponent("VaultController") != null
                    || (chest.gameObject.name != null && chest.gameObject.name.IndexOf("VikingVault", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!isVault) continue;
                float sqr = (chest.transform.position - origin).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = chest;
                    ZNetView nview = chest.GetComponent<ZNetView>();
                    if (nview != null && nview.GetZDO() != null)
                    {
                        // Reads the name from the nearest vault's ZDO, falling back to the default
                        // text.
                        vaultName = nview.GetZDO().GetString("vikingvault_name", "Viking Vault");
                    }
                }
            }
            if (best != null) dist = Mathf.Sqrt(bestSqr);
            return best;
        }

        private Container FindChestFor(Vector3 point, float range, List<Container> candidates)
        {
            // Tried in order: the nearest vault when auto-deposit is on, the ward's own chest,
            // then the nearest candidate. The first two are used only while they have an empty
            // slot.
            if (AutoDepositToVault)
            {
                Container vault = FindNearestVault(out _, out _);
                if (vault != null)
                {
                    Inventory vaultInv = vault.GetInventory();
                    if (vaultInv != null && vaultInv.GetEmptySlots() > 0) return vault;
                }
            }
            if (m_larder != null)
            {
                Inventory larderInv = m_larder.GetInventory();
                if (larderInv != null && larderInv.GetEmptySlots() > 0) return m_larder;
            }
            if (candidates == null || candidates.Count == 0) return null;

            Container best = null;
            // Candidates are ranked from the drop's position and must lie within range of it.
            float bestSqr = range * range;
            for (int i = 0; i < candidates.Count; i++)
            {
                Container chest = candidates[i];
                if (chest == null) continue;
                float sqr = (chest.transform.position - point).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = chest;
                }
            }
            return best;
        }

        // ------------------------------------------------------------------
        // Troll movement
        // ------------------------------------------------------------------

        private void UpdateAimPoint()
        {
            // While working, the aim follows the job's target: the plot slot for farming, the
            // target transform for resource jobs, the closest collider point for others.
            if (m_working && m_target != null && Kind != TrolwardKind.Sorting)
            {
                if (Kind == TrolwardKind.Farming || Kind == TrolwardKind.Gradener) { m_trollAim = GetFarmingAim(); return; }
                if (Kind == TrolwardKind.Lumber || Kind == TrolwardKind.Mining || Kind == TrolwardKind.Apiary) { m_trollAim = m_target.transform.position; return; }
                m_trollAim = GetTargetAim();
                return;
            }
            if (Kind == TrolwardKind.Sorting)
            {
                // The sorting troll heads to the patrol chest while there is work, and wanders
                // otherwise. Other idle jobs stand at the ward.
                if (m_patrolChest != null && m_hasWork)
                {
                    m_trollAim = m_patrolChest.transform.position;
                    return;
                }
                UpdateWanderPoint();
                m_trollAim = m_wanderPoint;
                return;
            }
            m_trollAim = transform.position;
        }

        private void UpdateWanderPoint()
        {
            // Picks a new point at most every 2 s.
            m_wanderTimer -= Time.deltaTime;
            if (m_wanderTimer > 0f) return;
            m_wanderTimer = 2f;

            Vector3 pos = m_troll != null ? m_troll.transform.position : transform.position;
            Vector3? drop = FindNearestDrop(pos);
            // The nearest drop becomes the point only when none is held, or the troll is within
            // 1.5 m of the current one.
            if (drop.HasValue)
            {
                if (!m_haveWanderPoint || Vector3.Distance(pos, m_wanderPoint) < 1.5f)
                {
                    m_wanderPoint = drop.Value;
                    m_haveWanderPoint = true;
                }
                return;
            }
            // Keeps an unreached point.
            if (m_haveWanderPoint && Vector3.Distance(pos, m_wanderPoint) >= 1.5f) return;

            float range = WorkRange();
            Vector3 center = WorkCenter();
            m_haveWanderPoint = false;
            for (int i = 0; i < 5; i++)
            {
                // Random point around the work center, within a radius of range - 3 and at least
                // 3; a 30 m range gives 27 m. Up to five tries, and points within 2 m of the troll
                // are rejected.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * Mathf.Max(3f, range - 3f);
                Vector3 candidate = center + new Vector3(offset.x, 0f, offset.y);
                if (Vector3.Distance(candidate, pos) < 2f) continue;
                m_wanderPoint = candidate;
                m_haveWanderPoint = true;
                return;
            }
        }

        private Vector3? FindNearestDrop(Vector3 pos)
        {
            float range = Settings != null ? Settings.Range.Value : 30f;
            // Searches around the troll using the job's range.
            int count = FillOverlap(ref s_dropHits, pos, range, GetItemMask());
            Collider[] hits = s_dropHits;
            Vector3 best = Vector3.zero;
            float bestSqr = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i];
                if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                ItemDrop drop = col.GetComponentInParent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_pickedUp) continue;
                float sqr = (drop.transform.position - pos).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = drop.transform.position;
                    found = true;
                }
            }
            if (!found) return null;
            return best;
        }

        // ------------------------------------------------------------------
        // Worker & rep spawning
        // ------------------------------------------------------------------

        private void EnsureTroll()
        {
            // A live troll of the current kind is kept, and only its scale is matched to config.
            if (m_troll != null && m_troll.activeInHierarchy && m_spawnedKind == (int)Kind)
            {
                float scale = BlueCollarTrollsPlugin.TrollScale.Value;
                if (Mathf.Abs(m_troll.transform.localScale.x - scale) > 0.01f)
                {
                    m_troll.transform.localScale = Vector3.one * scale;
                }
                return;
            }

            if (m_troll != null)
            {
                // A troll of the wrong kind, or an inactive one, is destroyed, and every field
                // tied to it is cleared before respawning.
                SafeDestroyWorker(ref m_troll);
                m_trollChar = null;
                m_trollAi = null;
                m_trollHumanoid = null;
                m_zanim = null;
                m_handBone = null;
                m_shownToolHash = int.MinValue;
                m_target = null;
                m_targetCollider = null;
                m_working = false;
                m_hasWork = false;
                m_farmingPlot = null;
                m_farmingSlot = -1;
                DestroyHandTool();
            }

            GameObject prefab = GetWorkerPrefab(Kind);
            if (prefab == null) return;

            try
            {
                // Spawns 2.2 m forward of the work center along world axes, shifted 1.8 m per seat
                // index along world x. Seat 2 gets +3.6 m.
                Vector3 spawnPos = WorkCenter() + Vector3.right * (m_seatIndex * 1.8f) + Vector3.forward * 2.2f + Vector3.up * 0.1f;
                m_troll = UnityEngine.Object.Instantiate(prefab, spawnPos, transform.rotation);
                m_troll.name = "HiredTroll";
                m_troll.transform.localScale = Vector3.one * BlueCollarTrollsPlugin.TrollScale.Value;
                // The worker's ZDO isn't saved with the world; the ward spawns a new one when
                // needed.
                MakeNonPersistent(m_troll);

                MonsterAI ai = m_troll.GetComponent<MonsterAI>();
                m_trollAi = ai;
                bool defense = Kind == TrolwardKind.Defense;
                if (ai != null)
                {
                    // Only Defense keeps MonsterAI. Other trolls are steered by DriveTroll.
                    ai.enabled = defense;
                    if (defense)
                    {
                        ai.SetHuntPlayer(false);
                        ai.SetDespawnInDay(false);
                        ai.m_attackPlayerObjects = false;
                        ai.m_privateAreaTriggerTreshold = 100;
                    }
                }

                m_trollChar = m_troll.GetComponent<Character>();
                if (m_trollChar != null)
                {
                    if (Kind == TrolwardKind.Sorting)
                    {
                        float speedFactor = BlueCollarTrollsPlugin.CleanupSpeedFactor.Value;
                        m_trollChar.m_walkSpeed *= speedFactor;
                        m_trollChar.m_runSpeed *= speedFactor;
                        m_trollChar.m_speed *= speedFactor;
                    }
                    // Every worker joins the Players faction. Non-defense trolls are tamed and
                    // skipped by AI targeting.
                    m_trollChar.m_faction = Character.Faction.Players;
                    if (defense)
                    {
                        m_trollChar.m_aiSkipTarget = false;
                    }
                    else
                    {
                        m_trollChar.SetTamed(true);
                        m_trollChar.m_aiSkipTarget = true;
                    }
                    // Given a huge health pool.
                    m_trollChar.SetHealth(1e9f);
                    m_trollChar.m_name = WorkerName;
                    m_zanim = m_trollChar.GetZAnim();
                    m_trollHumanoid = m_troll.GetComponent<Humanoid>();
                    if (defense && ai != null && m_target != null)
                    {
                        ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    }
                    if (!m_sawTrollParams)
                    {
                        m_sawTrollParams = true;
                        LogTrollParams();
                    }

                    TrollWorkerInteract interact = m_troll.GetComponent<TrollWorkerInteract>();
                    if (interact == null) interact = m_troll.AddComponent<TrollWorkerInteract>();
                    // Adds TrollWorkerInteract when missing and points it at this ward.
                    interact.Setup(this, Kind);
                }

                if (Kind == TrolwardKind.Farming) FarmerModel.TryAttach(m_troll);
                else if (Kind == TrolwardKind.Lumber) LumberModel.TryAttach(m_troll);
                else if (Kind == TrolwardKind.Mining) MiningModel.TryAttach(m_troll);
                else if (Kind == TrolwardKind.Defense) DefenseModel.TryAttach(m_troll);
                else if (Kind == TrolwardKind.Apiary) BeeTrollModel.TryAttach(m_troll);

                ApplyToolVisual();
                if (Kind == TrolwardKind.Sorting)
                {
                    Log($"hired the cleanup boy ({BlueCollarTrollsPlugin.TrollScale.Value:0.##}x, speed x{BlueCollarTrollsPlugin.CleanupSpeedFactor.Value:0.#})");
                }
                else
                {
                    Log($"hired a troll ({BlueCollarTrollsPlugin.TrollScale.Value:0.##}x) at the ward");
                }
                // Set only after a full spawn. A failed spawn leaves the kind mismatched, so the
                // next frame tries again.
                m_spawnedKind = (int)Kind;
            }
            catch (Exception ex)
            {
                SafeDestroyWorker(ref m_troll);
                Log("failed to spawn troll: " + ex.Message);
            }
        }

        private void LogTrollParams()
        {
            // Logs whether the configured attack name exists on the troll's animator as a trigger
            // or a bool.
            if (m_zanim == null) return;
            string anim = BlueCollarTrollsPlugin.AttackAnimation.Value;
            bool isTrigger = m_zanim.HasParameter(anim, AnimatorControllerParameterType.Trigger);
            bool isBool = m_zanim.HasParameter(anim, AnimatorControllerParameterType.Bool);
            Log($"troll animator '{anim}': trigger={isTrigger} bool={isBool}");
        }

        internal static void MakeNonPersistent(GameObject go)
        {
            if (go == null) return;
            ZNetView nview = go.GetComponent<ZNetView>();
            // Does nothing without a ZNetView or a ZDO.
            if (nview == null) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            zdo.Persistent = false;
        }

        private static GameObject GetWorkerPrefab(TrolwardKind kind)
        {
            // Returns the "Troll" prefab for every kind; each job's look comes from the model
            // attach in EnsureTroll.
            if (ZNetScene.instance == null) return null;
            return ZNetScene.instance.GetPrefab("Troll");
        }

        private static GameObject GetHaldorPrefab()
        {
            // Looks in ZNetScene first, then in Jotunn's PrefabManager.
            if (ZNetScene.instance != null)
            {
                GameObject haldor = ZNetScene.instance.GetPrefab("Haldor");
                if (haldor != null) return haldor;
            }
            return Jotunn.Managers.PrefabManager.Instance?.GetPrefab("Haldor");
        }

        private static bool IsRepModel(string name)
        {
            // Rejects names containing "boss", "giant", "dreamer" or "spawner".
            string lower = name.ToLowerInvariant();
            return lower.IndexOf("boss", StringComparison.Ordinal) < 0
                && lower.IndexOf("giant", StringComparison.Ordinal) < 0
                && lower.IndexOf("dreamer", StringComparison.Ordinal) < 0
                && lower.IndexOf("spawner", StringComparison.Ordinal) < 0;
        }

        private static GameObject GetRepPrefab()
        {
            GameObject found = null;
            // The first listed name that exists, has a Humanoid and passes IsRepModel is used.
            string[] names = { "Dverger", "DvergrLeader", "DvergrMage", "DvergrHauler", "DvergrWarrior", "DvergrRaider", "Dvergr", "DG_Dvergr" };
            if (ZNetScene.instance != null)
            {
                foreach (string name in names)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null && prefab.GetComponent<Humanoid>() != null && IsRepModel(prefab.name))
                    {
                        found = prefab;
                        break;
                    }
                }

                // Otherwise every prefab with "Dvergr" or "Dverger" in its name is scanned, and
                // the first humanoid is taken.
                if (found == null && ZNetScene.instance.m_prefabs != null)
                {
                    List<string> humanoids = new List<string>();
                    List<string> others = new List<string>();
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    {
                        if (prefab == null || !IsRepModel(prefab.name)) continue;
                        if (prefab.name.IndexOf("Dvergr", StringComparison.OrdinalIgnoreCase) < 0 &&
                            prefab.name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        bool humanoid = prefab.GetComponent<Humanoid>() != null;
                        (humanoid ? humanoids : others).Add(prefab.name);
                        if (found == null && humanoid) found = prefab;
                    }
                    if (s_reportedRepModel == null && (humanoids.Count > 0 || others.Count > 0))
                    {
                        // After the candidate list is logged, the model-name log below is skipped,
                        // because the marker is no longer null.
                        s_reportedRepModel = "scan";
                        Jotunn.Logger.LogInfo("Blue Collar Trolls: dvergr rep candidates humanoid=[" + string.Join(", ", humanoids) + "] other=[" + string.Join(", ", others) + "].");
                    }
                }
            }

            // "Haldor" is the last fallback.
            if (found == null) found = GetHaldorPrefab();
            if (found != null && s_reportedRepModel == null)
            {
                s_reportedRepModel = found.name;
                Jotunn.Logger.LogInfo("Blue Collar Trolls: union rep model = '" + found.name + "'.");
            }
            return found;
        }

        private void EnsureRep()
        {
            // A live rep only gets its scale matched to config and its placement refreshed each
            // frame.
            if (m_rep != null && m_rep.activeInHierarchy)
            {
                float scale = BlueCollarTrollsPlugin.RepScale.Value;
                if (Mathf.Abs(m_rep.transform.localScale.x - scale) > 0.01f)
                {
                    m_rep.transform.localScale = Vector3.one * scale;
                }
                UpdateRepTransform();
                return;
            }

            GameObject prefab = GetRepPrefab();
            if (prefab == null)
            {
                if (!m_loggedRepSpawnFail)
                {
                    m_loggedRepSpawnFail = true;
                    Log("could not find a dvergr or 'Haldor' prefab for the union rep.");
                }
                return;
            }

            try
            {
                m_rep = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
                m_rep.name = "TrollUnionRep";
                m_rep.transform.localScale = Vector3.one * BlueCollarTrollsPlugin.RepScale.Value;
                MakeNonPersistent(m_rep);
                UpdateRepTransform();

                // The Trader component is removed and any MonsterAI is disabled.
                Trader trader = m_rep.GetComponent<Trader>();
                if (trader != null) UnityEngine.Object.Destroy(trader);
                MonsterAI ai = m_rep.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;

                m_repChar = m_rep.GetComponent<Character>();
                if (m_repChar != null)
                {
                    m_repChar.SetHealth(1e9f);
                    m_repChar.m_faction = Character.Faction.Players;
                }

                CharacterController controller = m_rep.GetComponent<CharacterController>();
                if (controller != null) controller.enabled = false;

                // The body is made kinematic, without gravity or collisions.
                Rigidbody body = m_rep.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                    body.detectCollisions = false;
                    KinematicVelocityAnchor.Attach(body);
                }

                // Trigger colliders on the character layer. When UnionRepModel attaches, the
                // capsule grows to 4 m high with a radius of 0.84 m.
                CapsuleCollider capsule = m_rep.GetComponent<CapsuleCollider>();
                if (capsule == null) capsule = m_rep.AddComponent<CapsuleCollider>();
                capsule.enabled = true;
                capsule.isTrigger = true;
                capsule.center = new Vector3(0f, 0.9f, 0f);
                capsule.height = 2f;
                capsule.radius = 0.6f;
                m_rep.layer = LayerMask.NameToLayer("character");

                if (UnionRepModel.TryAttach(m_rep))
                {
                    capsule.center = new Vector3(0f, 2f, 0f);
                    capsule.height = 4f;
                    capsule.radius = 0.84f;
                }

                foreach (Collider col in m_rep.GetComponentsInChildren<Collider>(true))
                {
                    col.enabled = true;
                    col.isTrigger = true;
                    col.gameObject.layer = LayerMask.NameToLayer("character");
                }

                m_repComponent = m_rep.GetComponent<TrolwardRep>();
                if (m_repComponent == null) m_repComponent = m_rep.AddComponent<TrolwardRep>();
                // Setup links the rep component back to this ward.
                m_repComponent.Setup(this);
                Log("union rep (" + prefab.name + ") reporting for duty");
            }
            catch (Exception ex)
            {
                SafeDestroyWorker(ref m_rep);
                // Spawn failures are logged only once per ward.
                if (!m_loggedRepSpawnFail)
                {
                    m_loggedRepSpawnFail = true;
                    Log("failed to spawn union rep: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------
        // Work animations
        // ------------------------------------------------------------------

        private bool TrollAtAim => m_working && Vector3.Distance(m_troll.transform.position, m_trollAim) <= TrollArriveDistance;

        private void UpdateFarmerAnim()
        {
            // These animation flags are true only while working with the troll within 2.2 m of its
            // aim. The m_troll check comes before TrollAtAim reads the troll's position.
            if (Kind != TrolwardKind.Farming || m_troll == null) return;
            FarmerPlayer player = m_troll.GetComponentInChildren<FarmerPlayer>();
            if (player == null) return;
            player.Planting = TrollAtAim;
        }

        private void UpdateLumberAnim()
        {
            if (Kind != TrolwardKind.Lumber || m_troll == null) return;
            LumberPlayer player = m_troll.GetComponentInChildren<LumberPlayer>();
            if (player == null) return;
            player.Chopping = TrollAtAim;
        }

        private void UpdateMiningAnim()
        {
            if (Kind != TrolwardKind.Mining || m_troll == null) return;
            MiningPlayer player = m_troll.GetComponentInChildren<MiningPlayer>();
            if (player == null) return;
            player.Chopping = TrollAtAim;
        }

        private void UpdateDefenseAnim()
        {
            if (Kind != TrolwardKind.Defense || m_troll == null) return;
            DefensePlayer player = m_troll.GetComponentInChildren<DefensePlayer>();
            if (player == null) return;
            player.Chopping = TrollAtAim;
        }

        private void UpdateBeeKeeperAnim()
        {
            if (Kind != TrolwardKind.Apiary || m_troll == null) return;
            BeeTrollPlayer player = m_troll.GetComponentInChildren<BeeTrollPlayer>();
            if (player == null) return;
            player.Collecting = TrollAtAim;
        }

        private void DriveTroll(float dt)
        {
            if (m_troll == null || m_trollChar == null) return;
            Vector3 pos = m_troll.transform.position;
            Vector3 aim = m_trollAim;

            // While the defense AI fights, only the leash applies.
            if (TrollCombatActive)
            {
                float combatLeash = WorkRange() + LeashExtra;
                Vector3 combatCenter = WorkCenter();
                if (Vector3.Distance(pos, combatCenter) > combatLeash)
                {
                    m_troll.transform.position = combatCenter;
                    m_trollChar.StopMovement();
                    Log("troll leashed back to the work claim");
                }
                return;
            }

            // Only the horizontal distance to the aim counts.
            Vector3 flat = new Vector3(aim.x, pos.y, aim.z) - pos;
            flat.y = 0f;
            float dist = flat.magnitude;

            if (m_clipTroll)
            {
                UpdateClipMove(dt);
                return;
            }

            // Sorting moves the transform directly. Other jobs steer the Character, running, and
            // stop within 2.2 m.
            if (Kind == TrolwardKind.Sorting)
            {
                DriveDirect(dt, flat, dist);
            }
            else
            {
                EnsureNavProgress(dist);
                if (dist > TrollArriveDistance)
                {
                    Vector3 dir = flat.normalized;
                    m_trollChar.SetRun(true);
                    m_trollChar.SetMoveDir(dir);
                    m_trollChar.SetLookDir(dir, 0.15f);
                }
                else
                {
                    m_trollChar.SetMoveDir(Vector3.zero);
                    if (dist > 0.01f) m_trollChar.SetLookDir(flat.normalized, 0.15f);
                }
            }

            // Past range + 8 m from the work center, the troll is teleported to the center.
            float leash = WorkRange() + LeashExtra;
            Vector3 center = WorkCenter();
            if (Vector3.Distance(m_troll.transform.position, center) > leash)
            {
                m_troll.transform.position = center;
                m_trollChar.StopMovement();
                Log("troll leashed back to the work claim");
            }
        }

        private void DriveDirect(float dt, Vector3 flatDir, float dist)
        {
            // Within arrive distance it stops and turns toward the aim.
            if (dist <= TrollArriveDistance)
            {
                m_trollChar.SetMoveDir(Vector3.zero);
                if (dist > 0.01f) m_trollChar.SetLookDir(flatDir.normalized, 0.15f);
                return;
            }
            Vector3 dir = flatDir.normalized;
            // Steps along at walk speed, at least 0.5 m/s. A ray from 2.5 m above, reaching 6 m
            // down, sets the height to 0.1 m above ground.
            float speed = Mathf.Max(0.5f, m_trollChar.m_walkSpeed);
            Vector3 next = m_troll.transform.position + dir * (speed * dt);
            if (Physics.Raycast(next + Vector3.up * 2.5f, Vector3.down, out RaycastHit ground, 6f, BlueCollarTrollsPlugin.GetObjectMask()))
            {
                next.y = ground.point.y + 0.1f;
            }
            m_troll.transform.position = next;
            m_trollChar.SetMoveDir(Vector3.zero);
            m_trollChar.SetLookDir(dir, 0.15f);
        }

        private void EnsureNavProgress(float distToAim)
        {
            if (m_troll == null || m_trollChar == null) return;
            // Checks every 0.25 s.
            m_navTimer -= Time.deltaTime;
            if (m_navTimer > 0f) return;
            m_navTimer = 0.25f;

            // Within reach, stuck time is reset.
            if (distToAim <= WorkReach)
            {
                m_navStuckTime = 0f;
                return;
            }

            Vector3 pos = m_troll.transform.position;
            float moved = Vector3.Distance(pos, m_navLastPos);
            m_navLastPos = pos;
            // Moving under 0.15 m in a check, more than 2 s into the chase, adds 0.25 s of stuck
            // time; better progress takes 0.25 s away. Reaching 4 s starts phasing.
            if (moved < 0.15f && m_chaseTimer > 2f) m_navStuckTime += 0.25f;
            else m_navStuckTime = Mathf.Max(0f, m_navStuckTime - 0.25f);

            if (m_navStuckTime < 4f) return;
            m_navStuckTime = 0f;
            EnterClip();
        }

        private void EnterClip()
        {
            // Phasing lasts up to 8 s.
            if (m_clipTroll || m_troll == null) return;
            m_clipTroll = true;
            m_clipTimer = 8f;
            m_clipColliders.Clear();
            m_clipColliderStates.Clear();
            m_clipRbs.Clear();
            m_clipRbStates.Clear();

            // Non-trigger colliders are turned off and rigidbodies made kinematic; their prior
            // states are kept in the parallel lists.
            foreach (Collider col in m_troll.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                m_clipColliders.Add(col);
                m_clipColliderStates.Add(col.enabled);
                col.enabled = false;
            }
            foreach (Rigidbody body in m_troll.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null) continue;
                m_clipRbs.Add(body);
                m_clipRbStates.Add(body.isKinematic);
                body.isKinematic = true;
                KinematicVelocityAnchor.Attach(body);
            }
            if (m_trollChar != null) m_trollChar.StopMovement();
            Log("troll phasing through obstacles");
        }

        private void ExitClip()
        {
            if (!m_clipTroll) return;
            m_clipTroll = false;
            for (int i = 0; i < m_clipColliders.Count; i++)
            {
                if (m_clipColliders[i] != null) m_clipColliders[i].enabled = m_clipColliderStates[i];
            }
            m_clipColliders.Clear();
            m_clipColliderStates.Clear();
            for (int i = 0; i < m_clipRbs.Count; i++)
            {
                Rigidbody body = m_clipRbs[i];
                if (body == null) continue;
                body.isKinematic = m_clipRbStates[i];
                // The velocity anchor is removed only from bodies that go back to non-kinematic.
                if (!body.isKinematic) KinematicVelocityAnchor.Detach(body);
            }
            m_clipRbs.Clear();
            m_clipRbStates.Clear();
            if (m_trollChar != null) m_trollChar.StopMovement();
        }

        private void UpdateClipMove(float dt)
        {
            m_clipTimer -= dt;
            // Phasing ends when the target is gone.
            if (m_target == null)
            {
                ExitClip();
                return;
            }

            Vector3 aim = m_trollAim;
            Vector3 pos = m_troll.transform.position;
            Vector3 flat = new Vector3(aim.x, pos.y, aim.z) - pos;
            float dist = flat.magnitude;
            if (dist <= WorkReach)
            {
                ExitClip();
                return;
            }

            // Moves straight toward the aim at 5 m/s, snapped to the ground as in DriveDirect.
            Vector3 next = pos + flat.normalized * (5f * dt);
            if (Physics.Raycast(next + Vector3.up * 2.5f, Vector3.down, out RaycastHit ground, 6f, BlueCollarTrollsPlugin.GetObjectMask()))
            {
                next.y = ground.point.y + 0.1f;
            }
            m_troll.transform.position = next;
            m_trollChar.StopMovement();

            // When time runs out, the troll is parked 2.9 m from the aim on the ward's side. Ward
            // at (0,0,0) and aim at (10,0,0) give a park spot at (7.1, y, 0).
            if (m_clipTimer <= 0f && dist > WorkReach)
            {
                ExitClip();
                Vector3 back = transform.position - aim;
                back.y = 0f;
                float backLen = back.magnitude;
                Vector3 park = aim + (backLen > 0.01f ? back / backLen : Vector3.forward) * 2.9f;
                park.y = m_troll.transform.position.y;
                m_troll.transform.position = park;
                m_trollChar.StopMovement();
                Log("troll phasing timed out, parked at the work spot");
            }
        }

        // ------------------------------------------------------------------
        // HUD & logging helpers
        // ------------------------------------------------------------------

        private void WriteHud()
        {
            ZDO zdo = PersistZdo;
            // Publishes only after fuel has loaded, and at most every 0.5 s.
            if (!m_fuelLoaded || zdo == null || m_zdoTimer > 0f) return;
            m_zdoTimer = 0.5f;

            // Checked in order: starving (2), then missing tool (3), then working (1), else idle
            // (0).
            int status = 0;
            if (m_fuel <= 0f) status = 2;
            else if (RequiredToolName != null && (m_tool == null || !IsAcceptedTool(m_tool))) status = 3;
            else if (m_working) status = 1;

            PublishFuel(zdo);
            zdo.Set(StatusZdoKey, status);
            // Only the hall writes the food stock.
            if (!IsCrewSeat) zdo.Set(StockKey, CountFood());
        }

        private int CountFood()
        {
            if (m_larder == null) return 0;
            Inventory inv = m_larder.GetInventory();
            if (inv == null) return 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int count = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Counts food stacks, not units: a stack of 20 counts as 1.
                if (items[i] != null && items[i].m_shared != null && Nourishment(items[i]) > 0f) count++;
            }
            return count;
        }

        private string Label(Component damageable)
        {
            if (damageable == null) return "<null>";
            Character ch = damageable as Character;
            // Characters are labelled by m_name, other targets by their object name.
            if (ch != null) return ch.m_name;
            return damageable.gameObject.name;
        }

        private static string FormatTime(float seconds)
        {
            // From an hour up the format is hours and minutes, otherwise m:ss. 3725 gives "1h 2m",
            // 75 gives "1:15", and negatives give "0:00".
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            if (total >= 3600) return string.Format("{0:0}h {1:0}m", total / 3600, total % 3600 / 60);
            return string.Format("{0:0}:{1:00}", total / 60, total % 60);
        }

        private void Log(string message)
        {
            // Logged only with debug logging enabled.
            if (BlueCollarTrollsPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo(string.Format("[{0} {1}] {2}", "Blue Collar Trolls", Kind, message));
            }
        }

        // ------------------------------------------------------------------
        // Crew seats
        // ------------------------------------------------------------------

        public int CrewCount
        {
            get
            {
                // Seats defer to their hall. The hall reads "bct_crew", clamped to 1 to 4, and
                // counts 1 while unbound.
                if (IsCrewSeat) return m_crewHall.CrewCount;
                if (m_zdo == null) return 1;
                return Mathf.Clamp(m_zdo.GetInt("bct_crew", 1), 1, MaxCrew);
            }
            private set
            {
                // Writes clamp to 1 to 4.
                if (m_zdo != null) m_zdo.Set("bct_crew", Mathf.Clamp(value, 1, MaxCrew));
            }
        }

        public int SeatCount => IsCrewSeat ? m_crewHall.SeatCount : CrewCount;

        public Trolward GetSeat(int index)
        {
            if (IsCrewSeat) return m_crewHall.GetSeat(index);
            // Index 0 or an out-of-range index gives the hall itself.
            if (index <= 0) return this;
            EnsureCrew();
            int extra = index - 1;
            if (extra < 0 || extra >= m_extraSeats.Count) return this;
            return m_extraSeats[extra];
        }

        public bool HireTroll()
        {
            if (IsCrewSeat) return m_crewHall.HireTroll();
            // Refused when unbound or full. The new index is the current count: a crew of 2 hires
            // into seat 2.
            if (m_zdo == null || CrewCount >= MaxCrew) return false;

            int index = CrewCount;
            // The new seat takes the first job kind that no current seat holds.
            int job = PickFreeJob();
            m_zdo.Set(JobKey(index), job);
            m_zdo.Set(LevelKey(index), 1);
            m_zdo.Set(FuelKeyFor(index), 0f);
            m_zdo.Set(ClockKey(index), 0);
            m_zdo.Set(StatusKeyFor(index), 0);
            m_zdo.Set(ToolInitKey(index), false);
            m_zdo.Set(GearKey(index), "");
            // The name avoids every name already in use across Instances.
            m_zdo.Set(NameKey(index), TrollNames.Pick(job, NamesOnHall()));
            m_zdo.Set(ClaimKey(index), ZDOID.None);
            // The count is raised before EnsureCrew, so the new seat object is created right away.
            CrewCount = index + 1;
            EnsureCrew();
            return true;
        }

        public void DismissSeat(int index)
        {
            if (IsCrewSeat)
            {
                m_crewHall.DismissSeat(index);
                return;
            }
            // Seat 0 can't be dismissed.
            if (index <= 0 || index >= CrewCount || m_zdo == null) return;

            // Tool tags are shifted first, so each tool still matches its seat after the data
            // moves.
            RetagSeatsAfterDismiss(index);
            foreach (Trolward seat in m_extraSeats)
            {
                // Each seat publishes its fuel and is marked unloaded, so the seat objects rebuilt
                // below reload from the shifted keys.
                if (seat != null) { seat.StoreFuel(); seat.m_fuelLoaded = false; }
            }
            // Shifts later seats down by one. With a crew of 4, dismissing seat 1 moves 2→1 and
            // 3→2, clears 3, and leaves a crew of 3.
            for (int i = index; i < CrewCount - 1; i++)
            {
                MoveSeatData(i + 1, i);
            }
            ClearSeatData(CrewCount - 1);
            CrewCount -= 1;
            // Every seat object is rebuilt, so each binds to its new index.
            DestroyExtraSeats();
            EnsureCrew();
        }

        internal void BindSeat(Trolward hall, int index)
        {
            // Called right after AddComponent, before the seat's first Update.
            m_crewHall = hall;
            m_seatIndex = index;
            m_larder = hall != null ? hall.Larder : null;
            ZDO zdo = hall != null ? hall.m_zdo : null;
            if (zdo != null)
            {
                // Loads the seat's job and float work time from the hall's ZDO.
                m_initialKindIndex = zdo.GetInt(JobKey(index), 0);
                m_fuel = zdo.GetFloat(FuelKeyFor(index), 0f);
            }
        }

        private void EnsureCrew()
        {
            // Only a hall manages seat objects.
            if (IsCrewSeat) return;
            int wanted = Mathf.Max(0, CrewCount - 1);

            // Destroyed seats are pruned before the list is sized to CrewCount - 1.
            for (int i = m_extraSeats.Count - 1; i >= 0; i--)
            {
                if (m_extraSeats[i] == null) m_extraSeats.RemoveAt(i);
            }
            while (m_extraSeats.Count > wanted)
            {
                int last = m_extraSeats.Count - 1;
                Trolward seat = m_extraSeats[last];
                m_extraSeats.RemoveAt(last);
                if (seat != null) UnityEngine.Object.Destroy(seat.gameObject);
            }
            while (m_extraSeats.Count < wanted)
            {
                int index = m_extraSeats.Count + 1;
                // Seats are child objects named "BCT_CrewSeat_n", bound to seat n.
                GameObject holder = new GameObject("BCT_CrewSeat_" + index);
                holder.transform.SetParent(transform, false);
                Trolward seat = holder.AddComponent<Trolward>();
                seat.BindSeat(this, index);
                m_extraSeats.Add(seat);
            }
        }

        private void DestroyExtraSeats()
        {
            for (int i = 0; i < m_extraSeats.Count; i++)
            {
                if (m_extraSeats[i] != null) UnityEngine.Object.Destroy(m_extraSeats[i].gameObject);
            }
            m_extraSeats.Clear();
        }

        private int PickFreeJob()
        {
            // Covers kinds 0 to 6. When every kind is in use, job 0 is returned.
            bool[] taken = new bool[7];
            taken[Mathf.Clamp(KindIndex, 0, 6)] = true;
            for (int i = 0; i < m_extraSeats.Count; i++)
            {
                if (m_extraSeats[i] != null) taken[Mathf.Clamp(m_extraSeats[i].KindIndex, 0, 6)] = true;
            }
            for (int job = 0; job < 7; job++)
            {
                if (!taken[job]) return job;
            }
            return 0;
        }

        private void MoveSeatData(int from, int to)
        {
            if (m_zdo == null) return;
            // Copies all nine per-seat keys from one seat to another.
            m_zdo.Set(JobKey(to), m_zdo.GetInt(JobKey(from), 0));
            m_zdo.Set(LevelKey(to), m_zdo.GetInt(LevelKey(from), 1));
            m_zdo.Set(FuelKeyFor(to), m_zdo.GetFloat(FuelKeyFor(from), 0f));
            m_zdo.Set(ClockKey(to), m_zdo.GetInt(ClockKey(from), 0));
            m_zdo.Set(StatusKeyFor(to), m_zdo.GetInt(StatusKeyFor(from), 0));
            m_zdo.Set(ToolInitKey(to), m_zdo.GetBool(ToolInitKey(from), false));
            m_zdo.Set(GearKey(to), m_zdo.GetString(GearKey(from), ""));
            m_zdo.Set(NameKey(to), m_zdo.GetString(NameKey(from), ""));
            m_zdo.Set(ClaimKey(to), m_zdo.GetZDOID(ClaimKey(from)));
        }

        private void ClearSeatData(int index)
        {
            if (m_zdo == null) return;
            // Resets every per-seat key to the default a new hire gets, except the name, which is
            // cleared.
            m_zdo.Set(JobKey(index), 0);
            m_zdo.Set(LevelKey(index), 1);
            m_zdo.Set(FuelKeyFor(index), 0f);
            m_zdo.Set(ClockKey(index), 0);
            m_zdo.Set(StatusKeyFor(index), 0);
            m_zdo.Set(ToolInitKey(index), false);
            m_zdo.Set(GearKey(index), "");
            m_zdo.Set(NameKey(index), "");
            m_zdo.Set(ClaimKey(index), ZDOID.None);
        }

        private void RetagSeatsAfterDismiss(int removed)
        {
            Inventory inv = m_larder != null ? m_larder.GetInventory() : null;
            if (inv == null) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                // With seat 1 removed, tag 1 is cleared and tags 2 and 3 become 1 and 2; tag 0 is
                // untouched.
                if (!TrySeatTag(items[i], out int seat)) continue;
                if (seat == removed) ClearSeatTag(items[i]);
                else if (seat > removed) SetSeatTag(items[i], seat - 1);
            }
            SaveLarder();
        }

        // ------------------------------------------------------------------
        // Troll worker + its equipped axe
        // ------------------------------------------------------------------

        /// <summary>
        /// Once per seat, on the owner: keeps the seat's slotted tool on record, or else
        /// re-tags the recorded tool found loose in the dues chest, or puts that recorded
        /// tool back into the chest.
        /// </summary>
        private void RestoreGear()
        {
            if (m_restoredGear) return;
            ZDO zdo = PersistZdo;
            ZNetView owner = OwnerView;
            // Needs the owner, a bound ZDO and a chest. The done flag is set only after these
            // pass, so the call is retried until they do.
            if (zdo == null || owner == null || !owner.IsValid() || !owner.IsOwner() || m_larder == null) return;

            Inventory inv = m_larder.GetInventory();
            if (inv == null) return;
            m_restoredGear = true;

            // This seat's tag already survived: keep its record current.
            ItemDrop.ItemData already = FindSlottedTool(inv);
            // A tool still tagged for this seat refreshes the gear record and ends the restore.
            if (already != null)
            {
                RememberGear(already);
                return;
            }

            string stored = zdo.GetString(GearZdoKey, "");
            if (!string.IsNullOrEmpty(stored))
            {
                string[] bits = stored.Split('|');
                // The record is "prefab|quality|durability|variant". A failed TryParse leaves 0 in
                // its value, and quality is raised to 1 where it is used.
                if (bits.Length >= 4 && !string.IsNullOrEmpty(bits[0]))
                {
                    int quality = 1;
                    float durability = 100f;
                    int variant = 0;
                    int.TryParse(bits[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out quality);
                    float.TryParse(bits[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out durability);
                    int.TryParse(bits[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out variant);

                    // If the exact item survived as a loose one, simply seat it.
                    var all = inv.GetAllItems();
                    for (int i = 0; i < all.Count; i++)
                    {
                        ItemDrop.ItemData candidate = all[i];
                        if (candidate == null || TrySeatTag(candidate, out _)) continue;
                        string prefab = PrefabNameOf(candidate);
                        // An untagged chest item with the same prefab name and quality is tagged,
                        // so no second copy is made.
                        if (prefab == bits[0] && candidate.m_quality == Mathf.Max(1, quality))
                        {
                            SetSeatTag(candidate, m_seatIndex);
                            SaveLarder();
                            Jotunn.Logger.LogInfo($"[Blue Collar Trolls] seat {m_seatIndex} kept {prefab} from the hall record.");
                            return;
                        }
                    }
                    // Otherwise hand the hall back its own tool.
                    AcceptGivenTool(bits[0], Mathf.Max(1, quality), durability, variant);
                    Jotunn.Logger.LogInfo($"[Blue Collar Trolls] seat {m_seatIndex} put {bits[0]} back in the dues chest.");
                }
            }
        }

        private void RememberGear(ItemDrop.ItemData item)
        {
            ZDO zdo = PersistZdo;
            ZNetView owner = OwnerView;
            if (zdo == null || owner == null || !owner.IsValid() || !owner.IsOwner()) return;
            // An empty record means the seat holds no tool.
            if (item == null) { zdo.Set(GearZdoKey, ""); return; }
            string prefab = PrefabNameOf(item);
            if (string.IsNullOrEmpty(prefab))
            {
                GameObject itemPrefab = ResolveToolPrefab(item);
                if (itemPrefab != null) prefab = Utils.GetPrefabName(itemPrefab);
            }
            if (string.IsNullOrEmpty(prefab)) return;
            // Written with the invariant culture, for example "<prefab>|2|87.5|0".
            zdo.Set(GearZdoKey, prefab + "|"
                + Mathf.Max(1, item.m_quality).ToString(CultureInfo.InvariantCulture) + "|"
                + item.m_durability.ToString(CultureInfo.InvariantCulture) + "|"
                + item.m_variant.ToString(CultureInfo.InvariantCulture));
        }

        internal static string PrefabNameOf(ItemDrop.ItemData item)
        {
            // Empty when the item has no drop prefab.
            if (item == null || item.m_dropPrefab == null) return "";
            return Utils.GetPrefabName(item.m_dropPrefab);
        }

        private ItemDrop.ItemData FindSlottedTool(Inventory inv)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // The first item tagged for this seat wins.
                if (item != null && item.m_shared != null && TrySeatTag(item, out int seat) && seat == m_seatIndex)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts an item into this seat's slot (clearing the previous one), saves the
        /// chest, refreshes the model and writes the seat's gear record.
        /// </summary>
        private void ClaimTool(ItemDrop.ItemData item)
        {
            // The item must already be in the chest; callers add it first.
            if (item == null || m_larder == null) return;
            Inventory inv = m_larder.GetInventory();
            if (inv == null) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData current = items[i];
                if (current == null || current == item) continue;
                // Removes this seat's tag from any other item, so each seat has one tagged tool.
                if (TrySeatTag(current, out int seat) && seat == m_seatIndex) ClearSeatTag(current);
            }
            SetSeatTag(item, m_seatIndex);
            m_tool = item;
            RememberGear(item);
            ApplyToolVisual();
            SaveLarder();
        }

        private static bool TrySeatTag(ItemDrop.ItemData item, out int seat)
        {
            seat = -1;
            if (item == null || item.m_customData == null) return false;
            string raw;
            // A missing, empty or non-numeric tag counts as no tag.
            if (!item.m_customData.TryGetValue(SeatTag, out raw) || string.IsNullOrEmpty(raw)) return false;
            return int.TryParse(raw, out seat);
        }

        private static void SetSeatTag(ItemDrop.ItemData item, int seat)
        {
            if (item == null) return;
            // Creates the custom data dictionary when the item has none.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SeatTag] = seat.ToString();
        }

        private static void ClearSeatTag(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null) return;
            item.m_customData.Remove(SeatTag);
        }

        /// <summary>
        /// Persists the Container's inventory now by invoking the Container's own
        /// non-public Save(), so seat tags survive even while the chest panel is shut.
        /// Reflection resolves once; when it is missing, saving waits until the chest
        /// is next opened.
        /// </summary>
        private static MethodInfo s_containerSave;
        /// <summary>
        /// The missing-method warning is logged once.
        /// </summary>
        private static bool s_loggedSaveMiss;
        private void SaveLarder()
        {
            // Falls back to the hall's chest when this object has none.
            Container target = m_larder != null ? m_larder : (m_crewHall != null ? m_crewHall.m_larder : null);
            if (target == null) return;
            // The lookup is retried on each call while it stays null.
            if (s_containerSave == null)
                s_containerSave = typeof(Container).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic);
            if (s_containerSave == null)
            {
                if (!s_loggedSaveMiss)
                {
                    s_loggedSaveMiss = true;
                    Jotunn.Logger.LogWarning("[Blue Collar Trolls] Container.Save was not found; equipment tags may not persist until the chest is opened.");
                }
                return;
            }
            try { s_containerSave.Invoke(target, null); }
            catch (Exception ex) { Log("larder save failed: " + ex.Message); }
        }
    }
}
