// Stand-in for the game's assembly_valheim: the player (controls from the keyboard, seats and saddles, teleport, god mode, building with the hammer).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoRayHits, PrivateZone, NoStation, NotInWater }
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    static readonly int s_placeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    public float m_baseHP = 25f;
    public float m_autoPickupRange = 2f;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 8f;
    public Transform m_eye;
    [NonSerialized] public float m_lookPitch;
    [NonSerialized] public bool m_attached, m_sleeping, m_godMode, m_noPlacementCost;
    [NonSerialized] public Transform m_attachPoint;
    [NonSerialized] public IDoodadController m_doodadController;
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] public int m_placeRotation, m_manualSnapPoint = -1;
    public readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    long m_playerID;
    string m_playerName = "";
    bool m_attachedToBed, m_autoRun, m_crouchToggled, m_teleporting;
    string m_attachAnimation = "";
    Vector3 m_detachOffset, m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    readonly List<(Collider, Collider)> m_attachIgnored = new List<(Collider, Collider)>();
    Piece m_hoveringPiece;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null) m_eye = transform.Find("EyePos") ?? transform;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
    }

    protected override void SetupMaxHealth() => SetMaxHealth(m_baseHP);
    /// <summary>
    /// flashBar is ignored, so only the maximum is set.
    /// </summary>
    public void SetMaxHealth(float health, bool flashBar) => SetMaxHealth(health);

    public void SetLocalPlayer() => m_localPlayer = this;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    public override string GetHoverName() => GetPlayerName();
    public override bool IsPlayer() => true;

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < maxRange) { maxRange = d; best = p; }
        }
        return best;
    }

    // Only the local player has a screen: his messages go to the message hud.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public override bool InGodMode() => m_godMode;
    public bool IsPVPEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_pvp);
    public void SetPVP(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_pvp, enabled); }
    public bool InIntro() => m_animator != null && m_animator.GetBool("intro");
    public bool InCutscene() => InIntro();
    public bool InBed() => m_attached && m_attachedToBed;
    public bool IsSleeping() => m_sleeping;
    public bool IsTeleporting() => m_teleporting;

    // The local player's keys, each frame: W/A/S/D move, Space jumps, Left Shift runs, Left Ctrl crouches,
    // Left Alt dodges, Q toggles auto-run.
    public void Update()
    {
        // The player reads the keys itself. In the game, a separate controller component reads
        // input and calls SetControls.
        if (this != m_localPlayer || m_nview == null || !m_nview.IsOwner()) return;
        UpdateTeleport();
        var move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        SetControls(move.normalized, false, false, false, false, false, false, Input.GetKeyDown(KeyCode.Space), Input.GetKeyDown(KeyCode.LeftControl),
            Input.GetKey(KeyCode.LeftShift), Input.GetKeyDown(KeyCode.Q), Input.GetKeyDown(KeyCode.LeftAlt));
        AutoPickup();
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // attack, attackHold, secondaryAttack, secondaryAttackHold and block are ignored, and
        // blockHold is only passed to a saddle. In the game these start attacks and raise the
        // shield.
        if (m_attached)
        {
            // A saddle takes the controls; from a seat, a jump gets up.
            if (m_doodadController != null && m_doodadController.IsValid())
                m_doodadController.ApplyControlls(movedir, m_lookYaw * Vector3.forward, run, autoRun, blockHold);
            else if (jump) AttachStop();
            return;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (movedir.sqrMagnitude > 0.01f) m_autoRun = m_autoRun && movedir.z >= 0f;
        var dir = m_lookYaw * (m_autoRun && movedir.sqrMagnitude < 0.01f ? Vector3.forward : movedir);
        SetRun(run && !m_crouchToggled);
        m_moveDir = dir;
        if (jump) Jump();
        // A dodge here is only a push of 6 added to the body's velocity, at no stamina cost. In
        // the game it is a roll that costs stamina.
        if (dodge && m_body != null && IsOnGround()) m_body.linearVelocity += (dir.sqrMagnitude > 0.01f ? dir : m_lookYaw * Vector3.forward) * 6f;
    }

    // Picks up what lies within reach and wants to be picked up.
    void AutoPickup()
    {
        // An item in range is taken at once. In the game, items are first pulled toward the
        // player.
        foreach (var item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (!item.m_autoPickup || Vector3.Distance(item.transform.position, transform.position + Vector3.up) > m_autoPickupRange) continue;
            var view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !m_inventory.AddItem(item.m_itemData.Clone())) continue;
            ZNetScene.instance.Destroy(item.gameObject);
        }
    }

    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        base.SetLookDir(dir, transitionTime);
        if (dir.sqrMagnitude > 1e-8f) m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
    }
    public void UpdateEyeRotation() => m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);

    /// <summary>
    /// distantTeleport is ignored, and there is no fade or loading screen.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // Moved at once; the teleport ends when the ground there is loaded.
    void UpdateTeleport()
    {
        if (!m_teleporting) return;
        if (transform.position != m_teleportTargetPos)
        {
            AttachStop();
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_lookYaw = Quaternion.Euler(0f, m_teleportTargetRot.eulerAngles.y, 0f);
            m_body.position = m_teleportTargetPos;
            m_body.linearVelocity = Vector3.zero;
            m_maxAirAltitude = m_teleportTargetPos.y;
            return;
        }
        if (ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(m_teleportTargetPos)) m_teleporting = false;
    }

    // ---- seats and saddles

    public override bool IsAttached() => m_attached;
    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool isBed, string attachAnimation, Vector3 detachOffset)
    {
        if (m_attached) AttachStop();
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToBed = isBed;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, true);
        if (m_body != null) { m_body.linearVelocity = Vector3.zero; m_body.isKinematic = true; }
        if (colliderRoot != null)
            foreach (var mine in GetComponentsInChildren<Collider>())
                foreach (var theirs in colliderRoot.GetComponentsInChildren<Collider>())
                {
                    Physics.IgnoreCollision(mine, theirs, true);
                    m_attachIgnored.Add((mine, theirs));
                }
        FollowAttachPoint();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, false);
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
        foreach (var (a, b) in m_attachIgnored) if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
        m_attachIgnored.Clear();
        if (m_body != null) { m_body.isKinematic = false; m_body.position = transform.position; m_body.linearVelocity = Vector3.zero; }
        m_maxAirAltitude = transform.position.y;
        var controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid()) controller.OnUseStop(this);
    }

    void FollowAttachPoint()
    {
        if (!m_attached) return;
        if (m_attachPoint == null) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    public override void FixedUpdate()
    {
        FollowAttachPoint();
        base.FixedUpdate();
    }

    // The eye looks where the player looks, whatever he sits on.
    void LateUpdate()
    {
        FollowAttachPoint();
        if (this == m_localPlayer) UpdateEyeRotation();
    }

    // ---- building with the hammer

    public override bool EquipItem(ItemDrop.ItemData item)
    {
        if (!base.EquipItem(item)) return false;
        m_buildPieces = item.m_shared.m_buildPieces;
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
        if (item != null && m_buildPieces != null && item.m_shared.m_buildPieces == m_buildPieces) SetBuildPieces(null);
    }

    void SetBuildPieces(PieceTable table)
    {
        m_buildPieces = table;
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
    }

    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    // A piece is known once every material of it is known and so is its station.
    public void UpdateKnownRecipesList()
    {
        if (m_buildPieces == null) return;
        foreach (var go in m_buildPieces.m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null) continue;
            bool station = piece.m_craftingStation == null || m_knownStations.ContainsKey(piece.m_craftingStation.m_name);
            if (station && piece.m_resources.All(r => r.m_resItem != null && m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(piece.m_name);
        }
    }

    public void UpdateAvailablePiecesList() { if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, m_noPlacementCost); }
    public void SetSelectedPiece(Vector2Int p) { if (m_buildPieces != null) { m_buildPieces.SetSelected(p); SetBuildPieces(m_buildPieces); } }
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    Transform View() => GameCamera.instance != null ? GameCamera.instance.transform : m_eye;

    bool LookAt(out RaycastHit found, float distance, GameObject ignore)
    {
        found = default;
        var view = View();
        foreach (var hit in Physics.RaycastAll(view.position, view.forward, distance, s_placeMask, QueryTriggerInteraction.Ignore))
        {
            var root = hit.collider.transform.root;
            if (root == transform.root || (ignore != null && root == ignore.transform)) continue;
            found = hit;
            return true;
        }
        return false;
    }

    // Puts the selected piece's ghost where the view meets the world, turned by the wheel, snapped to the piece there.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = GetSelectedPiece();
        if (piece == null) { SetBuildPieces(m_buildPieces); m_placementStatus = PlacementStatus.Invalid; return; }
        if (m_placementGhost != null && Utils.GetPrefabName(m_placementGhost) != piece.gameObject.name) SetBuildPieces(m_buildPieces);
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Object.Instantiate(piece.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
        if (!LookAt(out var hit, m_maxPlaceDistance, m_placementGhost))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        var ghost = m_placementGhost.transform;
        ghost.SetPositionAndRotation(hit.point, Quaternion.Euler(0f, m_placeRotation * 22.5f, 0f));
        var other = hit.collider.GetComponentInParent<Piece>();
        if (other != null) Snap(ghost, other, hit.point);
        m_placementStatus = PlacementStatusAt(piece, ghost.position);
    }

    // The ghost's snap point (the chosen one, or the one nearest to it) onto the other piece's snap point nearest the aim.
    void Snap(Transform ghost, Piece other, Vector3 aim)
    {
        var mine = new List<Transform>();
        var theirs = new List<Transform>();
        ghost.GetComponent<Piece>().GetSnapPoints(mine);
        other.GetSnapPoints(theirs);
        if (mine.Count == 0 || theirs.Count == 0) return;
        var target = theirs.OrderBy(t => Vector3.Distance(t.position, aim)).First();
        var from = m_manualSnapPoint >= 0 ? mine[m_manualSnapPoint % mine.Count] : mine.OrderBy(t => Vector3.Distance(t.position, target.position)).First();
        ghost.position += target.position - from.position;
    }

    /// <summary>
    /// Only water level, ward access and station range are checked. The game also rejects a piece
    /// that overlaps others or stands on unsuitable ground.
    /// </summary>
    PlacementStatus PlacementStatusAt(Piece piece, Vector3 at)
    {
        if (piece.m_noInWater && ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel) return PlacementStatus.NotInWater;
        if (!PrivateArea.CheckAccess(at, 0f, false)) return PlacementStatus.PrivateZone;
        if (piece.m_craftingStation != null && !m_noPlacementCost && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, at) == null)
            return PlacementStatus.NoStation;
        return PlacementStatus.Valid;
    }

    // Builds the piece where its ghost stands, if it may stand there and the materials are in the bag (they are paid with ConsumeResources).
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null) return false;
        if (!m_noPlacementCost && !piece.m_resources.All(r => HaveRequirementItems(r, false, 1)))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        var go = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        go.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        return true;
    }

    static int Amount(Piece.Requirement req, int qualityLevel) => qualityLevel <= 1 ? req.m_amount : req.m_amountPerLevel * (qualityLevel - 1);

    public bool HaveRequirementItems(Piece.Requirement req, bool discover, int qualityLevel)
    {
        if (req.m_resItem == null) return true;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        if (discover) return m_knownMaterial.Contains(name);
        return m_inventory.CountItems(name) >= Amount(req, qualityLevel);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, Amount(req, qualityLevel));
    }

    public void UpdateWearNTearHover() => m_hoveringPiece = LookAt(out var hit, m_maxInteractDistance, m_placementGhost) ? hit.collider.GetComponentInParent<Piece>() : null;
    public Piece GetHoveringPiece() => m_hoveringPiece;

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        var wnt = repairPiece != null ? repairPiece.GetComponent<WearNTear>() : null;
        if (wnt != null && wnt.Repair()) Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(repairPiece.m_name) + " $msg_repaired");
    }

    // Takes down the piece in view, giving its materials back.
    public bool RemovePiece()
    {
        UpdateWearNTearHover();
        var piece = m_hoveringPiece;
        if (m_buildPieces == null || piece == null || !piece.m_canBeRemoved || !PrivateArea.CheckAccess(piece.transform.position, 0f, true)) return false;
        var wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else { piece.DropResources(); ZNetScene.instance.Destroy(piece.gameObject); }
        m_hoveringPiece = null;
        return true;
    }
}
