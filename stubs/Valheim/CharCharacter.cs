// Stand-in for Valheim's Character, HitData, Skills and CharacterDrop (game not available here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_health = 10f;
    public bool m_aiSkipTarget;
    public Action m_onDeath;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir;
    protected float m_lookTransitionTime;
    protected bool m_run;
    private bool m_dead;
    private bool m_tamed;
    private float m_localHealth = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_lookDir = transform.forward;
    }

    // The game's per-physics-step update; moves the character through UpdateMotion.
    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (IsDead()) return;
        UpdateMotion(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        Vector3 vel = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
        if (m_body != null) m_body.linearVelocity = vel;
        else transform.position += vel * dt;
        Vector3 face = m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir : m_moveDir;
        face.y = 0f;
        if (face.sqrMagnitude < 0.0001f) return;
        float t = m_lookTransitionTime > 0f ? Mathf.Clamp01(dt / m_lookTransitionTime) : 1f;
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(face.normalized), t);
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { m_lookDir = dir; m_lookTransitionTime = transitionTime; }

    public void StopMovement()
    {
        m_moveDir = Vector3.zero;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;
    public Faction GetFaction() => m_faction;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public bool IsTamed() => Zdo != null ? Zdo.GetBool("tamed", m_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        Zdo?.Set("tamed", tamed);
    }

    public float GetMaxHealth() => m_health;
    public float GetHealth() => Zdo != null ? Zdo.GetFloat("health", GetMaxHealth()) : (m_localHealth < 0f ? GetMaxHealth() : m_localHealth);

    public void SetHealth(float health)
    {
        m_localHealth = Mathf.Max(0f, health);
        Zdo?.Set("health", m_localHealth);
        if (m_localHealth <= 0f) OnDeath();
    }

    /// <summary>
    /// The stub subtracts the total of all damage types at once, on whichever machine calls it,
    /// with no resistances, blocking or dodging; the game's Damage sends the hit by RPC to the
    /// owner, which applies the creature's damage modifiers before any health is lost.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
    }

    private void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_moveDir = Vector3.zero;
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public Vector3 GetCenterPoint()
    {
        Collider col = GetComponent<Collider>();
        return col != null ? col.bounds.center : transform.position + Vector3.up;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => IsTamed() ? m_name + " ( tamed )" : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHoverOffset()
    {
        Collider col = GetComponent<Collider>();
        return col != null ? col.bounds.max.y - transform.position.y : 2f;
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
}

/// <summary>
/// Only the skill enum exists in this stub; the game's Skills also keeps a level for each skill and
/// raises it as the skill is used.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
        Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }
}

// Drops loot when its character dies.
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    private void Awake()
    {
        Character character = GetComponent<Character>();
        if (character != null) character.m_onDeath += OnDeath;
    }

    private void OnDeath()
    {
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            WorldUtil.DropItems(drop.m_prefab, amount, transform.position + Vector3.up * 0.5f);
        }
    }
}
