// Stand-in for Jotunn's prefab and piece registration (PrefabManager, PieceManager, CustomPiece, PieceConfig).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Append(requirement).ToArray();
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        // Clones the base prefab (kept inactive, so nothing of it Awakes) and applies the config.
        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig.PieceTable;
            var basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null)
            {
                Managers.PrefabManager.Log.LogError($"CustomPiece {name}: base prefab {basePrefabName} not found");
                return;
            }
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null)
            {
                Managers.PrefabManager.Log.LogError($"CustomPiece {name}: {basePrefabName} has no Piece");
                return;
            }
            Apply(pieceConfig);
        }

        private void Apply(PieceConfig config)
        {
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (!string.IsNullOrEmpty(config.Category))
            {
                // Only the game's own category names are accepted. Jotunn also takes a new
                // category name and adds that category to the build menu.
                if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
                else Managers.PrefabManager.Log.LogWarning($"CustomPiece {PiecePrefab.name}: unknown category {config.Category}");
            }
            if (!string.IsNullOrWhiteSpace(config.CraftingStation))
            {
                // The station, like each requirement item below, is looked up at once and dropped
                // if it is not loaded yet. Jotunn keeps a placeholder reference and resolves it
                // once the game's prefabs exist.
                var station = Managers.PrefabManager.Instance.GetPrefab(config.CraftingStation.Trim())?.GetComponent<CraftingStation>();
                if (station != null) Piece.m_craftingStation = station;
                else Managers.PrefabManager.Log.LogWarning($"CustomPiece {PiecePrefab.name}: unknown crafting station {config.CraftingStation}");
            }
            var resources = new List<Piece.Requirement>();
            foreach (var req in config.Requirements)
            {
                var item = Managers.PrefabManager.Instance.GetPrefab(req.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Managers.PrefabManager.Log.LogWarning($"CustomPiece {PiecePrefab.name}: unknown item {req.Item}");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
            }
            Piece.m_resources = resources.ToArray();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;

        internal static void Reset()
        {
            s_instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
        }

        // Stand-in only: the host's moment when the game's vanilla prefabs are there (main menu).
        public static void FireVanillaPrefabsAvailable()
        {
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(); }
                catch (Exception e) { Log.LogError($"OnVanillaPrefabsAvailable handler failed: {e}"); }
            }
        }

        // Own clones first, then the game's scene and item prefabs.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        // Clones sit under an inactive holder: they exist as prefabs and never Awake themselves.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_holder == null)
            {
                _holder = new GameObject("JotunnPrefabs");
                _holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(baseObject, _holder.transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }
    }

    public class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance => s_instance ??= new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        internal static void Reset() => s_instance = new PieceManager();

        // Registers the piece's prefab in the game's scene and in its piece table's build menu.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null)
            {
                PrefabManager.Log.LogError("AddPiece: the custom piece has no prefab");
                return false;
            }
            var name = customPiece.PiecePrefab.name;
            if (_pieces.Any(p => p.PiecePrefab != null && p.PiecePrefab.name == name))
            {
                PrefabManager.Log.LogWarning($"AddPiece: {name} is already added");
                return false;
            }
            var table = FindPieceTable(customPiece.PieceTable);
            if (table == null)
            {
                PrefabManager.Log.LogError($"AddPiece: piece table {customPiece.PieceTable} not found for {name}");
                return false;
            }
            // Registration happens at once and fails when there is no ZNetScene. Jotunn queues the
            // piece and adds it to the scene and to the piece tables whenever the game loads them.
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                PrefabManager.Log.LogError($"AddPiece: no ZNetScene to register {name} in");
                return false;
            }
            if (!scene.m_prefabs.Contains(customPiece.PiecePrefab)) scene.m_prefabs.Add(customPiece.PiecePrefab);
            scene.m_namedPrefabs[name.GetStableHashCode()] = customPiece.PiecePrefab;
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
            _pieces.Add(customPiece);
            return true;
        }

        // A piece table is named by its tool ("Hammer") or by its own prefab name.
        private static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return null;
            var table = prefab.GetComponent<PieceTable>();
            if (table != null) return table;
            var tool = prefab.GetComponent<ItemDrop>();
            return tool != null ? tool.m_itemData.m_shared.m_buildPieces : null;
        }
    }
}
