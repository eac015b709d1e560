// Stand-in for the game's assembly_valheim: build pieces, the hammer's piece table, wear and support, crafting stations, item stands.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingStonecutter, Max }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_noInWater;
    public ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Snap points are the children whose name starts with "_snappoint", in their order.
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.name.StartsWith("_snappoint")) points.Add(child);
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    // Spawns the recoverable resources where the piece stands, in stacks no larger than the item allows.
    public void DropResources()
    {
        int n = 0;
        foreach (var req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover) continue;
            int max = Mathf.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize);
            for (int left = req.m_amount; left > 0; left -= max, n++)
            {
                var at = transform.position + Vector3.up * 0.5f + Quaternion.Euler(0f, n * 137.5f, 0f) * Vector3.forward * 0.3f;
                var drop = Instantiate(req.m_resItem.gameObject, at, Quaternion.identity).GetComponent<ItemDrop>();
                drop.SetStack(Mathf.Min(left, max));
            }
        }
    }
}

// The pieces a tool builds, sorted by category into a grid of m_columns once UpdateAvailable has run.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];
    public int m_columns = 10;

    public void UpdateAvailable(HashSet<string> knownRecipes, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (var go in m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (noPlacementCost || knownRecipes.Contains(piece.m_name)))
                m_availablePieces[(int)piece.m_category].Add(piece);
        }
    }

    public bool GetPieceIndex(Piece p, out Vector2Int index, out Piece.PieceCategory category)
    {
        string name = Utils.GetPrefabName(p.gameObject);
        for (int c = 0; c < m_availablePieces.Count; c++)
        {
            int i = m_availablePieces[c].FindIndex(x => x == p || Utils.GetPrefabName(x.gameObject) == name);
            if (i < 0) continue;
            index = new Vector2Int(i % m_columns, i / m_columns);
            category = (Piece.PieceCategory)c;
            return true;
        }
        index = Vector2Int.zero;
        category = Piece.PieceCategory.Misc;
        return false;
    }

    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;

    public void SetSelected(Vector2Int p) => m_selectedPiece[(int)m_selectedCategory] = p;

    public Piece GetSelectedPiece()
    {
        int c = (int)m_selectedCategory;
        if (c >= m_availablePieces.Count) return null;
        var at = m_selectedPiece[c];
        int i = at.y * m_columns + at.x;
        return i >= 0 && i < m_availablePieces[c].Count ? m_availablePieces[c][i] : null;
    }
}

// Health on the ZDO, and support: full on the ground, passed up through the pieces below (less
// m_supportLoss per piece); a piece whose support falls under the minimum breaks.
public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public float m_maxSupport = 1000f, m_minSupport = 100f, m_supportLoss = 100f;
    public ZNetView m_nview;
    Piece m_piece;
    float m_support = -1f, m_nextCheck;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
    }

    void OnDestroy() { s_allInstances.Remove(this); }

    /// <summary>
    /// Support spreads only through pieces stacked squarely on one another, losing a flat
    /// m_supportLoss per piece. In the game, support also passes through pieces touching at the
    /// sides, and its loss depends on the material and the direction.
    /// </summary>
    void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        // Support is judged only where the ground is loaded.
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(transform.position)) return;
        m_support = ComputeSupport();
        if (m_nview.IsOwner() && m_support < m_minSupport) Remove();
    }

    public float GetHealthPercentage() =>
        m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealthPercentage() >= 1f) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    public void Remove()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }

    public float GetSupport() => m_support >= 0f ? m_support : (m_support = ComputeSupport());
    public float GetMaxSupport() => m_maxSupport;
    public float GetMinSupport() => m_minSupport;

    bool GetBounds(out Bounds b)
    {
        b = default;
        bool any = false;
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger) continue;
            if (!any) b = c.bounds; else b.Encapsulate(c.bounds);
            any = true;
        }
        return any;
    }

    float ComputeSupport()
    {
        if (!GetBounds(out var b)) return m_maxSupport;
        var bottom = new Vector3(b.center.x, b.min.y + 0.1f, b.center.z);
        if (Physics.Raycast(bottom, Vector3.down, 0.6f, LayerMask.GetMask("terrain", "static_solid"), QueryTriggerInteraction.Ignore))
            return m_maxSupport;
        float best = 0f;
        foreach (var other in s_allInstances)
        {
            if (other == this || other == null || other.m_support < 0f || !other.GetBounds(out var o)) continue;
            bool below = Mathf.Abs(o.max.y - b.min.y) < 0.1f && o.min.x < b.max.x && o.max.x > b.min.x && o.min.z < b.max.z && o.max.z > b.min.z;
            if (below) best = Mathf.Max(best, other.m_support - m_supportLoss);
        }
        return best;
    }
}

// A station: a local player who comes within m_discoverRange learns it; pieces that need it are built
// within m_rangeBuild of one.
public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 20f;

    void Awake() { m_allStations.Add(this); }
    void OnDestroy() { m_allStations.Remove(this); }

    void Update()
    {
        var p = Player.m_localPlayer;
        if (p != null && !p.m_knownStations.ContainsKey(m_name)
            && Vector3.Distance(p.transform.position, transform.position) < m_discoverRange)
            p.m_knownStations[m_name] = 1;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }
}

public class ItemStand : MonoBehaviour
{
    // The model an item shows on a stand: its child named "attach".
    public static GameObject GetAttachPrefab(GameObject item)
    {
        var attach = item.transform.Find("attach");
        return attach != null ? attach.gameObject : null;
    }
}
