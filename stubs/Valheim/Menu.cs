// Stand-in for the game's assembly_valheim: the main menu, profiles and worlds on disk, and loading a world.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

public static class FileHelpers
{
    public enum FileSource { Legacy, Local }
}

// A character: its name and id, kept in <save path>/characters/<file>.fch as "key=value" lines.
public class PlayerProfile
{
    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    string m_playerName = "Stranger";
    long m_playerID = new System.Random().NextInt64(1, long.MaxValue);

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    string FilePath => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters", m_filename + ".fch");

    /// <summary>
    /// Save writes plain "key=value" text lines, while the game stores a profile as a binary
    /// package.
    /// </summary>
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, new[] { "name=" + m_playerName, "id=" + m_playerID, "firstSpawn=" + m_firstSpawn });
        return true;
    }

    public bool Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(FilePath)) return false;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq), value = line.Substring(eq + 1);
            if (key == "name") m_playerName = value;
            else if (key == "id") long.TryParse(value, out m_playerID);
            else if (key == "firstSpawn") bool.TryParse(value, out m_firstSpawn);
        }
        return true;
    }
}

// A world: name and seed, its metadata kept in <save path>/worlds/<name>.fwl.
public class World
{
    public string m_name;
    public string m_seedName;
    public long m_uid = new System.Random().NextInt64(1, long.MaxValue);
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    /// <summary>
    /// Only text lines are written and true is always returned, while the game writes this world
    /// metadata as a binary package.
    /// </summary>
    public bool SaveWorldFWLData(DateTime now)
    {
        string path = Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds", m_name + ".fwl");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[] { "name=" + m_name, "seed=" + m_seedName, "uid=" + m_uid, "saved=" + now.ToString("o") });
        return true;
    }
}

public class ServerJoinDataDedicated
{
    public string m_host;
    public int m_port = 2456;

    public ServerJoinDataDedicated(string address)
    {
        int colon = address.LastIndexOf(':');
        m_host = colon < 0 ? address : address.Substring(0, colon);
        if (colon >= 0) int.TryParse(address.Substring(colon + 1), out m_port);
    }

    public override string ToString() => m_host + ":" + m_port;
}

public class ServerJoinData
{
    public ServerJoinDataDedicated m_dedicated;
    public ServerJoinData(ServerJoinDataDedicated dedicated) { m_dedicated = dedicated; }
    public override string ToString() => m_dedicated.ToString();
}

// The main menu. Waking, it makes ObjectDB and ZNetScene with the vanilla prefabs; TransitionToMainScene
// loads the world (ZNet as server, ZoneSystem, Game, the GUI and the camera) at once.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    public ServerJoinData m_queuedJoinServer;
    public GameObject m_mainMenu;

    void Awake()
    {
        instance = this;
        // A new game at its menu: English, no profile and no world chosen yet.
        Localization.Reset();
        Game.SetProfile(null, FileHelpers.FileSource.Local);
        ZNet.m_world = null;
        m_mainMenu = new GameObject("MainMenu");
        m_mainMenu.transform.SetParent(transform, false);
        if (Console.instance == null) new GameObject("_Console").AddComponent<Console>();
        if (ObjectDB.instance != null && ZNetScene.instance != null) return;
        var content = VanillaPrefabs.Build();
        if (ObjectDB.instance == null)
        {
            var go = new GameObject("_ObjectDB");
            go.SetActive(false);
            go.AddComponent<ObjectDB>().m_items = new List<GameObject>(content.items);
            go.SetActive(true);
        }
        if (ZNetScene.instance == null)
        {
            var go = new GameObject("_ZNetScene");
            go.SetActive(false);
            go.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(content.prefabs);
            go.SetActive(true);
        }
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void SetServerToJoin(ServerJoinData serverData) => m_queuedJoinServer = serverData;

    // There is no network in this one-process game: a join can only be reported, the menu stays.
    public void JoinServer()
    {
        if (m_queuedJoinServer == null) return;
        Debug.LogError("Cannot join " + m_queuedJoinServer + ": the game stand-in has no network.");
        m_queuedJoinServer = null;
    }

    /// <summary>
    /// In the game this fades out and loads the main scene. Here, the world, the GUI and the camera
    /// are built in the current scene within this call. A second call does nothing while a ZNet
    /// exists.
    /// </summary>
    public void TransitionToMainScene()
    {
        if (ZNet.instance != null) return;
        var world = m_world ?? ZNet.m_world ?? new World("World", Guid.NewGuid().ToString("N").Substring(0, 10));
        if (ZNet.m_world == null) ZNet.SetServer(true, false, false, world.m_name, "", world);
        m_world = world;
        m_startingWorld = true;
        m_mainMenu.SetActive(false);

        var main = new GameObject("_World");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<ClutterSystem>();
        main.AddComponent<Game>();

        var gui = new GameObject("_GameGUI");
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Menu>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<StoreGui>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<Minimap>();

        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
    }
}

// The running game: loads the profile chosen with SetProfile, and (re)spawns the local player at the
// world's centre whenever there is none.
public class Game : MonoBehaviour
{
    static string s_profileFilename;
    static FileHelpers.FileSource s_profileFileSource = FileHelpers.FileSource.Local;
    public PlayerProfile m_playerProfile;
    public Vector3 m_spawnPoint;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileFileSource = fileSource;
    }

    public void Start()
    {
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileFileSource);
        m_playerProfile.Load();
        // The player always spawns at the world's centre on the ground. The game instead uses the
        // profile's spawn point or the world's start location.
        m_spawnPoint = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero) + 0.1f, 0f);
    }

    void Update()
    {
        if (Player.m_localPlayer != null || m_playerProfile == null || ZNetScene.instance == null) return;
        var prefab = ZNetScene.instance.GetPrefab("Player");
        if (prefab == null) return;
        var player = Object.Instantiate(prefab, m_spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        if (!m_playerProfile.m_firstSpawn) return;
        m_playerProfile.m_firstSpawn = false;
        m_playerProfile.Save();
    }
}
