// Stand-in for the game's assembly_valheim: the world's ground and zones, its generator, weather, clutter and wards.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap
{
    public enum Biome { Meadows = 1, Ocean = 256 }
}

// A flat meadow (ground top at 34, 4 m above the sea) on every zone whose centre lies within m_landRadius of the world's
// centre, sea floor (10) beyond it; heights follow the zones, so the ground colliders match them exactly.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_landRadius = 800f, m_landHeight = 34f, m_seaFloor = 10f, m_zoneSize = 64f;

    public WorldGenerator() { instance = this; }

    bool IsLand(float x, float z)
    {
        float cx = Mathf.Floor(x / m_zoneSize + 0.5f) * m_zoneSize, cz = Mathf.Floor(z / m_zoneSize + 0.5f) * m_zoneSize;
        return new Vector2(cx, cz).magnitude < m_landRadius;
    }

    public float GetHeight(float x, float z) => IsLand(x, z) ? m_landHeight : m_seaFloor;

    public Heightmap.Biome GetBiome(Vector3 point) => IsLand(point.x, point.z) ? Heightmap.Biome.Meadows : Heightmap.Biome.Ocean;
}

// Loads the zones around the local player (and each creature's own): a loaded zone is one box collider on layer "terrain".
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public readonly Dictionary<Vector2Int, GameObject> m_zones = new Dictionary<Vector2Int, GameObject>();

    void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) new WorldGenerator();
        LoadAround(Vector3.zero, m_activeArea);
    }

    void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        WorldGenerator.instance = null;
    }

    void Update()
    {
        if (Player.m_localPlayer != null) LoadAround(Player.m_localPlayer.transform.position, m_activeArea);
        // A creature never stands where the ground is missing: its own zone loads with it.
        foreach (var c in Character.GetAllCharacters()) LoadAround(c.transform.position, 0);
    }

    public Vector2Int GetZone(Vector3 point) =>
        new Vector2Int(Mathf.FloorToInt(point.x / m_zoneSize + 0.5f), Mathf.FloorToInt(point.z / m_zoneSize + 0.5f));

    void LoadAround(Vector3 point, int area)
    {
        var c = GetZone(point);
        for (int x = -area; x <= area; x++)
            for (int z = -area; z <= area; z++)
            {
                var zone = new Vector2Int(c.x + x, c.y + z);
                if (!m_zones.ContainsKey(zone)) m_zones[zone] = LoadZone(zone);
            }
    }

    GameObject LoadZone(Vector2Int zone)
    {
        float cx = zone.x * m_zoneSize, cz = zone.y * m_zoneSize;
        float top = WorldGenerator.instance.GetHeight(cx, cz);
        var go = new GameObject("Zone " + zone.x + "," + zone.y);
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.SetParent(transform, false);
        go.transform.position = new Vector3(cx, top - 25f, cz);
        go.AddComponent<BoxCollider>().size = new Vector3(m_zoneSize, 50f, m_zoneSize);
        return go;
    }

    public bool IsZoneLoaded(Vector3 point) => m_zones.ContainsKey(GetZone(point));

    // The loaded ground under a point; the generator's height where its zone is not loaded.
    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
            ? hit.point.y : WorldGenerator.instance.GetHeight(p.x, p.z);

    // The first solid surface below a point: ground, pieces or static objects.
    public bool FindFloor(Vector3 p, out float height)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 1000f, mask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = 0f;
        return false;
    }
}

// Time of day: the sun light follows the day fraction of the network clock, or the debug time. There is no weather
// here; a forced one (m_debugEnv) is only held.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public double m_dayLengthSec = 1800.0;
    public float m_dayFraction;
    public Light m_dirLight;

    void Awake()
    {
        instance = this;
        var sun = new GameObject("Sun");
        sun.transform.SetParent(transform, false);
        m_dirLight = sun.AddComponent<Light>();
        m_dirLight.type = LightType.Directional;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        m_dayFraction = m_debugTimeOfDay ? m_debugTime : (float)(now / m_dayLengthSec % 1.0);
        // Noon (0.5) puts the sun straight overhead, midnight below the horizon.
        m_dirLight.transform.rotation = Quaternion.Euler(m_dayFraction * 360f - 90f, 30f, 0f);
        m_dirLight.intensity = Mathf.Max(0f, Mathf.Sin((m_dayFraction - 0.25f) * 2f * Mathf.PI));
    }
}

// Grass on the loaded meadow zones, as many tufts per zone as the quality asks; ClearAll lets it grow anew.
public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Low, High }
    public static ClutterSystem instance;
    public Quality m_quality = Quality.High;
    readonly Dictionary<Vector2Int, List<GameObject>> m_patches = new Dictionary<Vector2Int, List<GameObject>>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        var zs = ZoneSystem.instance;
        if (zs == null) return;
        foreach (var zone in zs.m_zones.Keys)
        {
            if (m_patches.ContainsKey(zone)) continue;
            var tufts = new List<GameObject>();
            Vector3 c = new Vector3(zone.x * zs.m_zoneSize, 0f, zone.y * zs.m_zoneSize);
            if (WorldGenerator.instance.GetBiome(c) == Heightmap.Biome.Meadows)
                for (int i = 0; i < (m_quality == Quality.Low ? 2 : 6); i++)
                {
                    var t = new GameObject("grass");
                    t.transform.SetParent(transform, false);
                    var at = c + new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f)) * zs.m_zoneSize;
                    at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
                    t.transform.position = at;
                    t.AddComponent<MeshRenderer>();
                    tufts.Add(t);
                }
            m_patches[zone] = tufts;
        }
    }

    public void ClearAll()
    {
        foreach (var list in m_patches.Values)
            foreach (var t in list) if (t != null) Destroy(t);
        m_patches.Clear();
    }
}

// A ward: inside its radius only its builder has access while it is enabled (a new ward starts enabled).
// A refused access flashes its area marker for a second.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public ZNetView m_nview;
    public Piece m_piece;
    public GameObject m_areaMarker;
    float m_flashUntil;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_areaMarker = new GameObject("AreaMarker");
        m_areaMarker.transform.SetParent(transform, false);
        m_areaMarker.SetActive(false);
        m_allAreas.Add(this);
    }

    void OnDestroy() { m_allAreas.Remove(this); }

    void Update()
    {
        if (m_areaMarker.activeSelf != Time.time < m_flashUntil) m_areaMarker.SetActive(Time.time < m_flashUntil);
    }

    bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
        {
            if (area == null || !area.IsEnabled()) continue;
            var d = area.transform.position - point;
            if (new Vector2(d.x, d.z).magnitude > area.m_radius + radius) continue;
            if (me != 0L && area.m_piece != null && area.m_piece.GetCreator() == me) continue;
            if (flash) area.m_flashUntil = Time.time + 1f;
            return false;
        }
        return true;
    }
}
