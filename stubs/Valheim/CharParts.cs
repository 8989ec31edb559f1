// Stand-in for Valheim's BaseAI, MonsterAI, VisEquipment and ZSyncAnimation (game not available here).
using System.Collections.Generic;
using UnityEngine;

// The AI idles here unless aggravated; then it closes in on the nearest enemy it sees (blows are left to its callers).
// Aggravation is kept in the ZDO.
public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }

    public float m_viewRange = 30f;
    public EffectList m_idleSound = new EffectList();
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_huntPlayer;
    private bool m_aggravated;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsAggravated() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("aggravated", m_aggravated) : m_aggravated;

    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        m_aggravated = aggro;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("aggravated", aggro);
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || !IsAggravated()) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        Character target = null;
        float best = m_viewRange;
        foreach (Character other in FindObjectsOfType<Character>())
        {
            float d = Vector3.Distance(other.transform.position, transform.position);
            if (d < best && IsEnemy(m_character, other)) { best = d; target = other; }
        }
        Vector3 dir = target != null && best > 2f ? target.transform.position - transform.position : Vector3.zero;
        dir.y = 0f;
        m_character.SetRun(true);
        m_character.SetMoveDir(dir.normalized);
        if (target != null) m_character.SetLookDir(target.transform.position - transform.position);
    }

    // Players and tamed creatures against the rest; animals are nobody's enemy.
    private static bool IsEnemy(Character a, Character b)
    {
        if (a == b || b.IsDead() || b.m_aiSkipTarget) return false;
        if (a.GetFaction() == Character.Faction.AnimalsVeg || b.GetFaction() == Character.Faction.AnimalsVeg) return false;
        bool aFriend = a.GetFaction() == Character.Faction.Players || a.IsTamed();
        bool bFriend = b.GetFaction() == Character.Faction.Players || b.IsTamed();
        return aFriend != bFriend;
    }

    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public int m_privateAreaTriggerTreshold = 4;
    public bool m_despawnInDay;

    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
}

// What the character shows in its hands.
public class VisEquipment : MonoBehaviour
{
    public int m_currentRightItemHash;      // stable hash of the item's prefab name, 0 = empty hand
    public int m_currentRightItemVariant;   // the shown item's quality

    public void SetRightItem(int hash, int variant)
    {
        m_currentRightItemHash = hash;
        m_currentRightItemVariant = variant;
    }
}

// The animator's synced parameters: which ones exist, and the triggers fired.
public class ZSyncAnimation : MonoBehaviour
{
    public string[] m_triggerParameters = new string[0];   // stand-in: the animator's declared triggers
    public string[] m_boolParameters = new string[0];      // stand-in: the animator's declared bools
    public List<string> Triggers = new List<string>();    // stand-in: every trigger set, in order

    private void Awake() { Triggers = new List<string>(); }

    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        string[] names = type == AnimatorControllerParameterType.Trigger ? m_triggerParameters
            : type == AnimatorControllerParameterType.Bool ? m_boolParameters : null;
        return names != null && System.Array.IndexOf(names, name) >= 0;
    }

    public void SetTrigger(string name) { Triggers.Add(name); }
}
