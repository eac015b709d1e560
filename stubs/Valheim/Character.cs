// Stand-in for the game's assembly_valheim: characters (health on the ZDO, damage and death, walking, flying, swimming), hits, status effects, humanoids.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// Only three kinds of damage here; the game's DamageTypes also carries blunt, slash,
        /// pierce, chop, pickaxe, frost, lightning and spirit damage.
        /// </summary>
        public float m_damage, m_fire, m_poison;
        public float GetTotalDamage() => m_damage + m_fire + m_poison;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_fire *= multiplier; m_poison *= multiplier;
        }
    }
    public enum HitType { Undefined, Fall }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker()
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

// A lasting effect: here the burning and poisoning that fire and poison damage leave, dealing their damage over time.
public class StatusEffect
{
    public string m_name;
    public float m_ttl, m_time, m_damagePerSecond;
    public StatusEffect(string name, float ttl, float damage) { m_name = name; m_ttl = ttl; m_damagePerSecond = damage / ttl; }
    public bool IsDone() => m_time >= m_ttl;
}

public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public void AddStatusEffect(StatusEffect se)
    {
        m_statusEffects.RemoveAll(x => x.m_name == se.m_name);
        m_statusEffects.Add(se);
    }
    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            float step = Mathf.Min(dt, se.m_ttl - se.m_time);
            se.m_time += dt;
            if (step > 0f && se.m_damagePerSecond > 0f) m_character.ApplyDamage(se.m_damagePerSecond * step);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }
    static readonly List<Character> s_characters = new List<Character>();
    static readonly int s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public bool m_flying;
    public bool m_deathAnimation;
    public float m_health = 10f;
    public float m_walkSpeed = 2f, m_runSpeed = 6f, m_swimSpeed = 2f, m_turnSpeed = 300f;
    public float m_flySlowSpeed = 5f, m_flyFastSpeed = 12f, m_flyTurnSpeed = 60f;
    public float m_acceleration = 4f, m_jumpForce = 8f, m_swimDepth = 1.5f;
    public EffectList m_hitEffects = new EffectList(), m_deathEffects = new EffectList();
    public GameObject m_visual;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public CapsuleCollider m_collider;
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public bool m_aiSkipTarget;
    [NonSerialized] public float m_maxAirAltitude;
    [NonSerialized] public Quaternion m_lookYaw = Quaternion.identity;
    [NonSerialized] public Vector3 m_moveDir, m_currentVel;
    [NonSerialized] public bool m_run;
    protected BaseAI m_baseAI;
    protected Tameable m_tameable;
    protected SEMan m_seman;
    protected bool m_dead;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_tameable = GetComponent<Tameable>();
        if (m_visual == null && transform.Find("Visual") is Transform vis) m_visual = vis.gameObject;
        m_seman = new SEMan(this);
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        m_maxAirAltitude = transform.position.y;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
    }

    protected virtual void SetupMaxHealth() => SetMaxHealth(m_health * GetLevel());

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The owner's body is drawn eased between its physics steps; another's follows its ZDO.
        if (m_body != null) m_body.interpolation = m_nview.IsOwner() ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
        if (!m_nview.IsOwner()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // One physics step of the owner: status effects, the way it moves, landing, and the death check.
    public void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_body == null) return;
        m_seman.Update(dt);
        if (IsDead()) return;
        if (IsAttached()) { m_maxAirAltitude = transform.position.y; CheckDeath(); return; }
        if (m_flying) UpdateFlying(dt);
        else if (IsSwimming()) UpdateSwimming(dt);
        else UpdateWalking(dt);
        UpdateGroundContact();
        CheckDeath();
    }

    public void UpdateFlying(float dt)
    {
        m_body.useGravity = false;
        m_currentVel = Vector3.Lerp(m_currentVel, m_moveDir * (m_run ? m_flyFastSpeed : m_flySlowSpeed), Mathf.Clamp01(m_acceleration * dt));
        m_body.linearVelocity = m_currentVel;
        UpdateRotation(m_flyTurnSpeed, dt);
    }

    void UpdateSwimming(float dt)
    {
        m_body.useGravity = false;
        var v = Vector3.Lerp(m_body.linearVelocity, m_moveDir * m_swimSpeed, Mathf.Clamp01(m_acceleration * dt));
        // It floats with its feet m_swimDepth under the surface.
        v.y = Mathf.Clamp((ZoneSystem.instance.m_waterLevel - m_swimDepth - Bottom()) * 2f, -3f, 3f);
        m_body.linearVelocity = m_currentVel = v;
        UpdateRotation(m_turnSpeed, dt);
    }

    void UpdateWalking(float dt)
    {
        m_body.useGravity = true;
        // On the ground it walks where it is told; in the air it flies on as it was thrown.
        if (IsOnGround())
        {
            var v = m_body.linearVelocity;
            var want = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
            var flat = Vector3.Lerp(new Vector3(v.x, 0f, v.z), want, Mathf.Clamp01(m_acceleration * 2f * dt));
            m_body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
        }
        m_currentVel = m_body.linearVelocity;
        UpdateRotation(m_turnSpeed, dt);
    }

    // A character turns toward where it looks while it moves.
    void UpdateRotation(float turnSpeed, float dt)
    {
        if (m_moveDir.sqrMagnitude < 0.0001f) return;
        var rot = Quaternion.RotateTowards(transform.rotation, m_lookYaw, turnSpeed * dt);
        transform.rotation = rot;
        m_body.rotation = rot;
    }

    // Where it was highest since it last stood; a player who lands from more than 4 m takes the fall.
    void UpdateGroundContact()
    {
        float y = transform.position.y;
        if (m_flying || InLiquid()) { m_maxAirAltitude = y; return; }
        if (!IsOnGround()) { m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y); return; }
        float fell = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        if (!IsPlayer() || fell <= 4f) return;
        var hit = new HitData { m_point = transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = Mathf.Clamp01((fell - 4f) / 16f) * 100f;
        Damage(hit);
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
        if (dir.sqrMagnitude > 0.0001f) SetLookDir(dir);
    }
    public void SetRun(bool run) => m_run = run;

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-8f) return;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-8f) m_lookYaw = Quaternion.LookRotation(flat);
    }

    public void Jump()
    {
        if (m_body == null || !IsOnGround()) return;
        var v = m_body.linearVelocity;
        v.y = m_jumpForce;
        m_body.linearVelocity = v;
    }

    public void Land() => m_flying = false;
    public void TakeOff()
    {
        m_flying = true;
        if (m_body != null) m_body.linearVelocity += Vector3.up * 2f;
    }
    public bool IsFlying() => m_flying;

    float Bottom() => m_collider != null ? m_collider.bounds.min.y : transform.position.y;

    // Standing: ground, a piece or a static object right under its feet, and not on its way up.
    public bool IsOnGround()
    {
        if (m_body != null && m_body.linearVelocity.y > 1f) return false;
        var p = transform.position;
        foreach (var hit in Physics.RaycastAll(new Vector3(p.x, Bottom() + 0.3f, p.z), Vector3.down, 0.5f, s_groundMask, QueryTriggerInteraction.Ignore))
            if (hit.collider.transform.root != transform.root) return true;
        return false;
    }

    float GetLiquidLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
    public bool InLiquid() => Bottom() < GetLiquidLevel();
    public bool IsSwimming() => !m_flying && GetLiquidLevel() - Bottom() > m_swimDepth * 0.9f;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public virtual bool IsAttached() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public float GetHeight() => m_collider != null ? m_collider.bounds.size.y : 2f;
    public float GetRadius() => m_collider != null ? Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z) : 0.5f;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * (GetHeight() * 0.5f);
    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }

    public virtual string GetHoverName() => m_tameable != null ? m_tameable.GetName() : Localization.instance.Localize(m_name);

    // What a player is shown on screen; a creature has no screen.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth()));
    }
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    // A hit goes to the character's owner, who applies it.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !m_nview.IsOwner() || IsDead() || InGodMode()) return;
        // Fire and poison burn on and poison over a few seconds; the rest strikes at once.
        var d = hit.m_damage;
        if (d.m_fire > 0f) m_seman.AddStatusEffect(new StatusEffect("Burning", 3f, d.m_fire));
        if (d.m_poison > 0f) m_seman.AddStatusEffect(new StatusEffect("Poison", 6f, d.m_poison));
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        if (m_baseAI != null && !IsTamed()) m_baseAI.SetAlerted(true);
        // What is left comes straight off health: unlike the game, no damage modifiers,
        // resistances or blocking lessen it first.
        ApplyDamage(hit.GetTotalDamage() - d.m_fire - d.m_poison);
    }

    public void ApplyDamage(float damage)
    {
        if (damage <= 0f || IsDead() || m_nview == null || !m_nview.IsOwner()) return;
        SetHealth(GetHealth() - damage);
        CheckDeath();
    }

    public virtual bool InGodMode() => false;

    public void CheckDeath()
    {
        if (IsDead() || m_nview == null || !m_nview.IsOwner()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        if (m_tameable != null) m_tameable.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ItemDrop.ItemData m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // An item from the bag goes into the hand.
    public virtual bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        // Every item goes into the one right-hand slot here; the game's Humanoid picks the slot by
        // the item's type, such as shield, helmet or two-handed weapon.
        m_rightItem = item;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (item != null && m_rightItem == item) m_rightItem = null;
    }
}

// Something a player steers while he is attached to it (a saddle).
public interface IDoodadController
{
    bool IsValid();
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}
