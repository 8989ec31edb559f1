// Stand-in for Valheim's BaseAI, MonsterAI, VisEquipment and ZSyncAnimation (game not available here).
using System.Collections.Generic;
using UnityEngine;

// The AI idles here; the plug-in drives its workers itself. Aggravation is kept in the ZDO.
public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }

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

    public void SetHuntPlayer(bool hunt) { m_huntPlayer = hunt; }
    public bool HuntPlayer() => m_huntPlayer;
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
