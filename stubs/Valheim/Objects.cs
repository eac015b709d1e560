// Stand-in for the game's assembly_valheim: what a player hovers and uses, seats, carts, world objects, impacts and timed removal.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// A seat: a player who uses it within reach sits on its attach point.
public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public float m_useDistance = 2f;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    Transform Seat() => m_attachPoint != null ? m_attachPoint : transform;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        var seat = Seat();
        if (hold || !(human is Player player) || IsInUse() || Vector3.Distance(player.transform.position, seat.position) > m_useDistance) return false;
        player.AttachStart(seat, null, false, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool IsInUse() => Player.GetAllPlayers().Exists(p => p.IsAttached() && p.m_attachPoint == Seat());
}

// A cart: a player who uses it pulls it behind him (it is then in use) until he uses it again.
public class Vagon : MonoBehaviour
{
    public Chair m_chair;
    public float m_pullDistance = 2.5f;
    ZNetView m_nview;
    Player m_pulledBy;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        if (m_pulledBy == player) m_pulledBy = null;
        else if (!InUse()) { m_nview.ClaimOwnership(); m_pulledBy = player; }
        else return false;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, m_pulledBy != null ? 1 : 0);
        return true;
    }

    public bool IsAttached() => m_pulledBy != null;
    public bool InUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    void FixedUpdate()
    {
        if (m_pulledBy == null || m_nview == null || !m_nview.IsOwner()) return;
        var back = transform.position - m_pulledBy.transform.position;
        back.y = 0f;
        if (back.magnitude > m_pullDistance) transform.position = m_pulledBy.transform.position + back.normalized * m_pullDistance + Vector3.up * (transform.position.y - m_pulledBy.transform.position.y);
    }
}

// World objects the game clears or harvests; they are told apart by their component.
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }

// Plays its hit effect when the object strikes something hard enough, then rests a moment.
public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public float m_minVelocity = 2f, m_interval = 0.5f;
    public bool m_hitEffectEnabled = true;

    void OnCollisionEnter(Collision collision)
    {
        if (!m_hitEffectEnabled || collision.relativeVelocity.magnitude < m_minVelocity) return;
        var point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        m_hitEffect.Create(point, Quaternion.identity);
        m_hitEffectEnabled = false;
        Invoke("ResetHitTimer", m_interval);
    }

    void ResetHitTimer() => m_hitEffectEnabled = true;
}

// Removes its object m_timeout seconds after it woke (through the scene when it is networked and ours).
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    void Awake() { if (m_triggerOnAwake) Trigger(); }

    public void Trigger() => Invoke("DestroyNow", m_timeout);

    void DestroyNow()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) { if (view.IsOwner()) ZNetScene.instance.Destroy(gameObject); }
        else Object.Destroy(gameObject);
    }
}
