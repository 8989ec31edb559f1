// Stand-in for Valheim's TreeBase, TreeLog, MineRock, MineRock5, Destructible and DropTable (game not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

// The drops a container starts with or a destroyed object leaves.
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Weighted picks (weight 0 counts as 1), each a stack between its min and max; one entry per unit.
    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        List<DropData> pool = new List<DropData>(m_drops);
        int rolls = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += d.m_weight > 0f ? d.m_weight : 1f;
            float pick = UnityEngine.Random.Range(0f, total);
            int index = 0;
            while (index < pool.Count - 1 && (pick -= pool[index].m_weight > 0f ? pool[index].m_weight : 1f) > 0f) index++;
            DropData drop = pool[index];
            int stack = UnityEngine.Random.Range(Math.Max(1, drop.m_stackMin), Math.Max(1, drop.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) result.Add(drop.m_item);
            if (m_oneOfEach) pool.RemoveAt(index);
        }
        return result;
    }
}

// Shared by the world objects: health in the ZDO, drops, removal.
internal static class WorldUtil
{
    // Subtracts damage from the ZDO's (else the local) health; true when it is used up.
    internal static bool Wear(ZNetView nview, ref float local, string key, float damage)
    {
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        local = (zdo != null ? zdo.GetFloat(key, local) : local) - damage;
        zdo?.Set(key, local);
        return local <= 0f;
    }

    // A whole-object hit: damage from a tool of at least the minimum tier wears its health; at 0 it drops and goes.
    internal static void Hit(Component self, ZNetView nview, ref float hp, ref bool gone, HitData hit, int minTier, float damage, DropTable drops)
    {
        if (gone || hit == null || hit.m_toolTier < minTier || damage <= 0f || !Wear(nview, ref hp, "health", damage)) return;
        gone = true;
        Drop(drops, self.transform.position + Vector3.up * 0.5f);
        Remove(self.gameObject);
    }

    internal static void Remove(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (ZNetScene.instance != null && nview != null && nview.IsValid()) ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }

    internal static void Drop(DropTable table, Vector3 pos)
    {
        if (table == null) return;
        Dictionary<GameObject, int> counts = new Dictionary<GameObject, int>();
        foreach (GameObject item in table.GetDropList())
            if (item != null) counts[item] = counts.TryGetValue(item, out int n) ? n + 1 : 1;
        foreach (KeyValuePair<GameObject, int> kv in counts) DropItems(kv.Key, kv.Value, pos);
    }

    // Item prefabs drop as stacks (ItemDrop.DropItem) a little apart; other prefabs are spawned.
    internal static void DropItems(GameObject prefab, int amount, Vector3 pos)
    {
        ItemDrop item = prefab.GetComponent<ItemDrop>();
        while (amount > 0)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * 0.5f;
            Vector3 at = pos + new Vector3(r.x, 0f, r.y);
            if (item == null) { UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity); amount--; continue; }
            int n = Math.Min(amount, Math.Max(1, item.m_itemData.m_shared.m_maxStackSize));
            ItemDrop.DropItem(item.m_itemData, n, at, Quaternion.identity);
            amount -= n;
        }
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;
    private float m_hp;
    private bool m_gone;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_hp = m_health; }

    // Chop damage from a tool of at least the minimum tier; at 0 health the tree drops its wood and goes.
    public void Damage(HitData hit) => WorldUtil.Hit(this, m_nview, ref m_hp, ref m_gone, hit, m_minToolTier, hit?.m_damage.m_chop ?? 0f, m_dropWhenDestroyed);
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 40f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;
    private float m_hp;
    private bool m_gone;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_hp = m_health; }

    public void Damage(HitData hit) => WorldUtil.Hit(this, m_nview, ref m_hp, ref m_gone, hit, m_minToolTier, hit?.m_damage.m_chop ?? 0f, m_dropWhenDestroyed);
}

// A rock of separately breakable areas (its child colliders); each area drops when broken, the rock goes with the last.
public class MineRock : MonoBehaviour
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public GameObject m_areaRoot;
    private ZNetView m_nview;
    private Collider[] m_hitAreas = new Collider[0];
    private float[] m_areaHealth = new float[0];
    private bool m_gone;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = (m_areaRoot != null ? m_areaRoot : gameObject).GetComponentsInChildren<Collider>();
        m_areaHealth = new float[m_hitAreas.Length];
        for (int i = 0; i < m_areaHealth.Length; i++) m_areaHealth[i] = m_health;
    }

    private bool AreaAlive(int i) => (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("Health" + i, m_areaHealth[i]) : m_areaHealth[i]) > 0f;

    public void Damage(HitData hit)
    {
        if (m_gone || hit == null || hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f) return;
        int area = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (area < 0 || !AreaAlive(area)) area = FirstAlive();
        if (area < 0) return;
        if (!WorldUtil.Wear(m_nview, ref m_areaHealth[area], "Health" + area, hit.m_damage.m_pickaxe)) return;
        Collider col = m_hitAreas[area];
        WorldUtil.Drop(m_dropItems, col != null ? col.bounds.center : transform.position);
        if (FirstAlive() < 0)
        {
            m_gone = true;
            WorldUtil.Remove(gameObject);
        }
        else if (col != null && col.gameObject != gameObject) col.gameObject.SetActive(false);
    }

    private int FirstAlive()
    {
        for (int i = 0; i < m_hitAreas.Length; i++) if (AreaAlive(i)) return i;
        return -1;
    }
}

// A rock broken as a whole.
public class MineRock5 : MonoBehaviour
{
    public float m_health = 50f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    private ZNetView m_nview;
    private float m_hp;
    private bool m_gone;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_hp = m_health; }

    public void Damage(HitData hit) => WorldUtil.Hit(this, m_nview, ref m_hp, ref m_gone, hit, m_minToolTier, hit?.m_damage.m_pickaxe ?? 0f, m_dropItems);
}

// Breakable props; src/ only strips it from its clones, so it carries nothing here.
public class Destructible : MonoBehaviour { }
