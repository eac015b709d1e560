// Stand-in for the game's assembly_valheim: creature minds (wander, follow, hunt, flee, eat), taming, saddles, growing up and breeding.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static class Pathfinding
{
    /// <summary>
    /// The game's AgentType has many sizes of agent; this stub has only Humanoid.
    /// </summary>
    public enum AgentType { Humanoid }
}

// Runs UpdateAI each frame on the object's owner; wanders around its spawn point.
public class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 4f, m_randomMoveInterval = 5f, m_alertRange = 9f;
    public float m_flyAltitudeMin = 3f, m_flyAltitudeMax = 10f, m_chanceToTakeoff, m_chanceToLand, m_groundDuration, m_airDuration;
    public Pathfinding.AgentType m_pathAgentType;
    public EffectList m_alertedEffects = new EffectList();
    [NonSerialized] public Character m_character;
    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public GameObject m_targetStatic;
    protected ZNetView m_nview;
    protected Tameable m_tameable;
    protected Vector3 m_spawnPoint, m_randomMoveTarget;
    float m_randomMoveTimer, m_alertedAt;
    bool m_alerted, m_randomMoving;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsOwner() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        if (m_alerted && Time.time - m_alertedAt > 20f) SetAlerted(false);
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        RandomMove(dt);
        return true;
    }

    protected void RandomMove(float dt)
    {
        if (m_randomMoveRange <= 0f) { if (m_randomMoving) StopMoving(); m_randomMoving = false; return; }
        m_randomMoveTimer += dt;
        if (m_randomMoveTimer >= m_randomMoveInterval)
        {
            m_randomMoveTimer = 0f;
            var r = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
            m_randomMoving = true;
        }
        if (m_randomMoving && MoveTo(m_randomMoveTarget, 1f, false)) m_randomMoving = false;
    }

    // Heads for a point on the ground plane; true once within dist of it.
    protected bool MoveTo(Vector3 point, float dist, bool run)
    {
        // Unlike the game's BaseAI, this goes in a straight line, with no path search and no
        // steering around obstacles.
        var d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        return false;
    }

    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }

    public void SetAlerted(bool alert)
    {
        m_alertedAt = Time.time;
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }
    public bool IsAlerted() => m_alerted;

    public TimeSpan GetTimeSinceSpawned()
    {
        long t = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) : 0L;
        return t == 0L || ZNet.instance == null ? TimeSpan.Zero : ZNet.instance.GetTime() - new DateTime(t);
    }
}

// A monster: a mount steered by its rider does nothing of its own; a hungry one eats what it likes from the ground;
// a tame one follows its player; a wild one hunts the nearest player or tame creature in range.
public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f, m_consumeSearchRange = 5f, m_consumeSearchInterval = 10f;
    [NonSerialized] public Action<ItemDrop> m_onConsumedItem;
    GameObject m_follow;
    ItemDrop m_consumeTarget;
    float m_consumeSearchTimer = float.MaxValue;
    bool m_huntPlayer = true;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    // The point it stays around is where it stands now.
    public void ResetPatrolPoint() => m_spawnPoint = transform.position;

    public override bool UpdateAI(float dt)
    {
        if (m_tameable != null && m_tameable.m_saddle != null && m_tameable.m_saddle.HaveValidUser()) return true;
        Think(dt);
        // In the air it keeps between its lowest and highest flight altitude over the ground.
        if (m_character.IsFlying() && ZoneSystem.instance != null)
        {
            float alt = transform.position.y - ZoneSystem.instance.GetGroundHeight(transform.position);
            m_character.m_moveDir.y = alt < m_flyAltitudeMin ? 1f : alt > m_flyAltitudeMax ? -1f : 0f;
        }
        return true;
    }

    void Think(float dt)
    {
        bool tamed = m_character.IsTamed();
        if (tamed && m_follow == null)
        {
            string name = m_nview.GetZDO().GetString(ZDOVars.s_follow);
            if (name.Length > 0) m_follow = Player.GetAllPlayers().Find(p => p.GetPlayerName() == name)?.gameObject;
        }
        if (UpdateConsume(dt)) return;
        if (m_follow != null)
        {
            float near = 3f + m_character.GetRadius();
            MoveTo(m_follow.transform.position, near, Utils.DistanceXZ(m_follow.transform.position, transform.position) > near + 10f);
            return;
        }
        m_targetCreature = tamed ? null : FindEnemy();
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            // A hunting monster only closes in here and never attacks, unlike the game's
            // MonsterAI.
            if (m_huntPlayer) { MoveTo(m_targetCreature.transform.position, 1.5f + m_character.GetRadius() + m_targetCreature.GetRadius(), true); return; }
        }
        RandomMove(dt);
    }

    Character FindEnemy()
    {
        Character best = null;
        float range = m_alertRange;
        foreach (var c in Character.GetAllCharacters())
        {
            // Any living player or tame creature counts as a foe here, whatever its faction; the
            // game asks whether the two factions are enemies and whether the target is seen or
            // heard.
            if (c == m_character || c.IsDead() || c.m_aiSkipTarget || !(c.IsPlayer() || c.IsTamed())) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < range) { range = d; best = c; }
        }
        return best;
    }

    bool UpdateConsume(float dt)
    {
        if (m_consumeItems.Count == 0 || m_tameable == null || !m_tameable.IsHungry()) { m_consumeTarget = null; return false; }
        if (m_consumeTarget == null)
        {
            m_consumeSearchTimer += dt;
            if (m_consumeSearchTimer < m_consumeSearchInterval) return false;
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindFood();
            if (m_consumeTarget == null) return false;
        }
        if (!MoveTo(m_consumeTarget.transform.position, m_consumeRange, false)) return true;
        var food = m_consumeTarget;
        m_consumeTarget = null;
        m_onConsumedItem?.Invoke(food);
        if (food.m_itemData.m_stack > 1) food.SetStack(food.m_itemData.m_stack - 1);
        else ZNetScene.instance.Destroy(food.gameObject);
        return true;
    }

    ItemDrop FindFood()
    {
        ItemDrop best = null;
        float range = m_consumeSearchRange;
        foreach (var item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            var view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            string name = Utils.GetPrefabName(item.gameObject);
            if (!m_consumeItems.Any(f => f != null && f.name == name)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d < range) { range = d; best = item; }
        }
        return best;
    }
}

// An animal: runs from a player who comes within its alert range, else wanders.
public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt)
    {
        var p = m_character.IsTamed() ? null : Player.GetClosestPlayer(transform.position, m_alertRange);
        if (p == null) { RandomMove(dt); return true; }
        SetAlerted(true);
        var away = transform.position - p.transform.position;
        away.y = 0f;
        MoveTo(transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : transform.forward) * 10f, 0.5f, true);
        return true;
    }
}

// Taming, feeding and the saddle of a creature.
public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public bool m_commandable = true;
    public bool m_dropSaddleOnDeath = true;
    public EffectList m_tamedEffect = new EffectList(), m_sootheEffect = new EffectList();
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    [NonSerialized] public Character m_character;
    [NonSerialized] public ZNetView m_nview;
    MonsterAI m_monsterAI;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem = OnConsumedItem;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        if (m_saddle != null) m_saddle.gameObject.SetActive(HaveSaddle());
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public void Tame()
    {
        // Tames at once when called; the game's Tameable counts down a taming time while the
        // creature is fed near players.
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        m_character.SetTamed(true);
        ResetFeedingTimer();
        if (m_monsterAI != null) { m_monsterAI.SetHuntPlayer(false); m_monsterAI.SetAlerted(false); }
        m_tamedEffect.Create(transform.position, transform.rotation);
    }

    // Hungry once m_fedDuration has passed since it last ate.
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding);
        return (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds > m_fedDuration;
    }

    void ResetFeedingTimer() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks); }

    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry()) m_sootheEffect.Create(m_character.GetCenterPoint(), Quaternion.identity);
        ResetFeedingTimer();
    }

    public string GetStatusString()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        if (IsHungry()) return "$hud_tamehungry";
        return IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    public string GetName() => Localization.instance.Localize(m_character.m_name);
    public string GetHoverName() => GetName();

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        if (!IsTamed()) return Localization.instance.Localize(GetName() + " ( " + GetStatusString() + " )");
        bool following = m_monsterAI != null && m_monsterAI.GetFollowTarget() != null;
        return Localization.instance.Localize(GetName() + " ( $hud_tame, " + GetStatusString() + " )\n[<color=yellow><b>$KEY_Use</b></color>] "
            + (following ? "$hud_tamestay" : "$hud_tamefollow"));
    }

    // Use: a tame creature follows the player, or stays where it is.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed() || !m_commandable || m_monsterAI == null || !(user is Player player)) return false;
        bool follow = m_monsterAI.GetFollowTarget() == null;
        m_monsterAI.SetFollowTarget(follow ? player.gameObject : null);
        m_monsterAI.ResetPatrolPoint();
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_follow, follow ? player.GetPlayerName() : "");
        player.Message(MessageHud.MessageType.Center, GetName() + " " + (follow ? "$hud_tamefollow" : "$hud_tamestay"));
        return true;
    }

    // A saddle item used on a tame creature without a saddle puts it on.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || item == null || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name || !IsTamed() || HaveSaddle()) return false;
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddle);

    void RPC_AddSaddle(long sender)
    {
        if (m_nview.IsOwner() && !HaveSaddle()) SetSaddle(true);
    }

    public void SetSaddle(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, enabled);
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    internal void OnDeath()
    {
        if (m_dropSaddleOnDeath && HaveSaddle() && m_saddleItem != null)
            Object.Instantiate(m_saddleItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
    }
}

// The seat on a mount: a player who uses it rides, his id on the mount's ZDO, and steers it; the mount has stamina.
public class Sadle : MonoBehaviour, IDoodadController
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxUseRange = 10f, m_maxStamina = 100f, m_runStaminaDrain = 10f, m_staminaRegen = 10f;
    [NonSerialized] public Character m_character;
    ZNetView m_nview;

    void Awake() => Init();

    // The mount is the character above the saddle (looked up on first use, the saddle may never have woken).
    void Init()
    {
        if (m_character != null) return;
        for (var t = transform; t != null && m_character == null; t = t.parent) m_character = t.GetComponent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        if (m_attachPoint == null) m_attachPoint = transform;
    }

    public Character GetCharacter() { Init(); return m_character; }
    public bool IsValid() { if (this == null) return false; Init(); return m_nview != null && m_nview.IsValid(); }

    public bool Interact(Humanoid character, bool repeat, bool alternativeMode)
    {
        if (repeat || !(character is Player player) || !IsValid() || player.GetDoodadController() == (IDoodadController)this) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_maxUseRange) return false;
        if (HaveValidUser()) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return false; }
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_user, player.GetZDOID().UserID);
        player.AttachStart(m_attachPoint, m_character.gameObject, false, m_attachAnimation, m_detachOffset);
        player.m_doodadController = this;
        return true;
    }

    public void OnUseStop(Player player)
    {
        if (IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        if (player != null && player.m_attached && player.m_attachPoint == m_attachPoint) player.AttachStop();
    }

    // Someone whose id is on the ZDO sits in it now.
    public bool HaveValidUser()
    {
        if (!IsValid()) return false;
        long user = m_nview.GetZDO().GetLong(ZDOVars.s_user);
        return user != 0L && Player.GetAllPlayers().Any(p => p.GetZDOID().UserID == user && p.m_attached && p.m_attachPoint == m_attachPoint);
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (!IsValid() || !m_nview.IsOwner()) return;
        var flat = new Vector3(lookDir.x, 0f, lookDir.z);
        m_character.SetMoveDir((flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat) : m_character.transform.rotation) * moveDir);
        m_character.SetRun(run && GetStamina() > 0f);
    }

    public float GetStamina() => IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina) : 0f;
    public void SetStamina(float stamina) { if (IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Clamp(stamina, 0f, m_maxStamina)); }
    public float GetMaxStamina() => m_maxStamina;

    // Running drains the mount's stamina, anything else restores it.
    void FixedUpdate()
    {
        if (!IsValid() || !m_nview.IsOwner()) return;
        bool running = m_character.m_run && m_character.m_moveDir.sqrMagnitude > 0.01f && HaveValidUser();
        SetStamina(GetStamina() + (running ? -m_runStaminaDrain : m_staminaRegen) * Time.fixedDeltaTime);
    }
}

// A young creature turns into its grown form once it has lived m_growTime seconds.
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    BaseAI m_baseAI;
    ZNetView m_nview;
    float m_nextCheck;

    void Awake()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
    }

    void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        GrowUpdate();
    }

    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_baseAI == null || m_grownPrefab == null) return;
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds < m_growTime) return;
        var grown = Object.Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        var young = GetComponent<Character>();
        if (grown != null && young != null && young.IsTamed()) grown.SetTamed(true);
        ZNetScene.instance.Destroy(gameObject);
    }
}

// A tame, fed creature with room around it bears an offspring after m_pregnancyDuration seconds.
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_pregnancyDuration = 60f, m_updateInterval = 10f, m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    Character m_character;
    Tameable m_tameable;
    ZNetView m_nview;
    float m_nextCheck, m_pregnantSince = -1f;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        m_nview = GetComponent<ZNetView>();
    }

    void Update()
    {
        if (Time.time < m_nextCheck || m_nview == null || !m_nview.IsOwner() || m_offspring == null || m_character == null) return;
        m_nextCheck = Time.time + m_updateInterval;
        string kind = Utils.GetPrefabName(gameObject);
        int near = Character.GetAllCharacters().Count(c => Utils.GetPrefabName(c.gameObject) == kind && Vector3.Distance(c.transform.position, transform.position) < m_totalCheckRange);
        // The game's Procreation needs a partner in range, starts a pregnancy only by chance and
        // keeps it on the ZDO; here no partner or chance is needed, and the start time lives in a
        // local field that is lost when the object goes away.
        if (!m_character.IsTamed() || (m_tameable != null && m_tameable.IsHungry()) || near >= m_maxCreatures) { m_pregnantSince = -1f; return; }
        if (m_pregnantSince < 0f) { m_pregnantSince = Time.time; return; }
        if (Time.time - m_pregnantSince < m_pregnancyDuration) return;
        m_pregnantSince = -1f;
        var child = Object.Instantiate(m_offspring, transform.position - transform.forward * 2f, transform.rotation).GetComponent<Character>();
        if (child != null) child.SetTamed(true);
    }
}
