// Stand-in for Valheim's Plant, Pickable and Beehive (game not available here).
using System.Runtime.CompilerServices;
using UnityEngine;

// A sapling: every 10 s it checks its health (biome, ground, sun, space); healthy past its grow time it becomes its grown prefab.
public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }

    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    private ZNetView m_nview;
    private Status m_status;
    private float m_updateTimer;
    private float m_plantTime;
    private static readonly Collider[] s_colliders = new Collider[30];
    private static int s_roofMask, s_spaceMask;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Planting time is kept as Time.time, seconds since this run began, so a stored value does
        // not carry over to a later session the way the game's network-time stamp does.
        m_plantTime = Time.time;
        m_updateTimer = 10f + Random.Range(0f, 2f);
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("plantTime", -1f) < 0f) m_nview.GetZDO().Set("plantTime", Time.time);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        m_updateTimer -= Time.deltaTime;
        if (m_updateTimer > 0f) return;
        m_updateTimer = 10f;
        double since = GetTimeSincePlanted();
        UpdateHealth(since);
        if (m_status == Status.Healthy && since >= GetGrowTime()) Grow();
    }

    public Status GetStatus() => m_status;

    private double GetTimeSincePlanted()
    {
        float planted = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("plantTime", m_plantTime) : m_plantTime;
        return Time.time - planted;
    }

    // Between the min and max grow time, fixed per plant by its ZDO id.
    private float GetGrowTime()
    {
        float t = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.ID * 2654435761u % 1000u / 1000f : 0.5f;
        return Mathf.Lerp(m_growTime, Mathf.Max(m_growTime, m_growTimeMax), t);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHealth(double timeSincePlanted)
    {
        Vector3 pos = transform.position;
        if (timeSincePlanted < 10.0) m_status = Status.Healthy;
        else if ((Heightmap.FindBiome(pos) & m_biome) == 0) m_status = Status.WrongBiome;
        else if (m_needCultivatedGround) m_status = Status.NotCultivated;   // the cultivator's ground paint is not kept here
        else if (HaveRoof()) m_status = Status.NoSun;
        else if (!HaveGrowSpace()) m_status = Status.NoSpace;
        else m_status = Status.Healthy;
    }

    // Something solid straight above (cast from just over the plant itself).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveRoof()
    {
        if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        float top = transform.position.y + 0.2f;
        foreach (Collider c in GetComponentsInChildren<Collider>()) top = Mathf.Max(top, c.bounds.max.y);
        Vector3 from = new Vector3(transform.position.x, top + 0.05f, transform.position.z);
        return Physics.Raycast(from, Vector3.up, out RaycastHit _, 100f, s_roofMask);
    }

    // No other object and no other healthy plant within the grow radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveGrowSpace()
    {
        if (s_spaceMask == 0) s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        int n = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_colliders, s_spaceMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            Collider col = s_colliders[i];
            if (col == null || col.transform.IsChildOf(transform)) continue;
            Plant other = col.GetComponentInParent<Plant>();
            if (other == null || (other != this && other.m_status == Status.Healthy)) return false;
        }
        return true;
    }

    // The grown prefab replaces the sapling.
    private void Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return;
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = Vector3.one * Random.Range(m_minScale, m_maxScale);
        WorldUtil.Remove(gameObject);
    }
}

// Picked for its item; respawns after its time, or is used up when it has none.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public GameObject m_hideWhenPicked;
    private ZNetView m_nview;
    private bool m_picked;
    private float m_pickedTime;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    private bool IsPicked() => Zdo != null ? Zdo.GetBool("picked", m_picked) : m_picked;
    public bool CanBePicked() => !IsPicked() && (m_nview == null || m_nview.IsValid());

    private void Update()
    {
        if (m_respawnTimeMinutes <= 0f || !IsPicked()) return;
        float pickedAt = Zdo != null ? Zdo.GetFloat("picked_time", m_pickedTime) : m_pickedTime;
        if (Time.time - pickedAt >= m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = Time.time;
        Zdo?.Set("picked", picked);
        Zdo?.Set("picked_time", m_pickedTime);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // Picking runs directly on whichever client interacts; the game sends the pick as an RPC
        // to the object's owner instead.
        if (repeat || !CanBePicked()) return false;
        if (m_itemPrefab != null) WorldUtil.DropItems(m_itemPrefab, m_amount, transform.position + Vector3.up * 0.3f);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) WorldUtil.Remove(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : gameObject.name;
    }

    public string GetHoverText() => IsPicked() ? "" : GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
}

// Fills its ZDO int "level" by one unit every m_secPerUnit up to m_maxHoney; "Extract" drops that much honey.
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register("Extract", RPC_Extract);
    }

    private void Update()
    {
        // Honey builds up whatever the biome or free space around the hive; the game stops
        // production when its biome or cover checks fail.
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int level = zdo.GetInt("level", 0);
        if (level >= m_maxHoney) return;
        float product = zdo.GetFloat("product", 0f) + Time.deltaTime;
        if (product >= m_secPerUnit)
        {
            int units = System.Math.Min(m_maxHoney - level, (int)(product / m_secPerUnit));
            zdo.Set("level", level + units);
            product = level + units >= m_maxHoney ? 0f : product - units * m_secPerUnit;
        }
        zdo.Set("product", product);
    }

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 0) : 0;

    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null) return;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up * 0.5f + transform.forward * 0.8f;
        WorldUtil.DropItems(m_honeyItem.gameObject, level, at);
        m_nview.GetZDO().Set("level", 0);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " ( $piece_beehive_honey " + GetHoneyLevel() + "/" + m_maxHoney + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract";
}
