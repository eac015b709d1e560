// Stand-in for the Ygg.ElementalDragons plugin: its 25 tameable, rideable dragon prefabs in five growth stages.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ElementalDragons
{
    [BepInPlugin(Guid, "Elemental Dragons", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class ElementalDragonsPlugin : BaseUnityPlugin
    {
        public const string Guid = "Ygg.ElementalDragons";
        public const int Stages = 5;

        // The element as the prefab names it, its name, the size of its last stage against the Fire
        // dragon's, and its health in that stage.
        private static readonly (string id, string name, float size, float health)[] Elements =
        {
            ("Fire", "Fire Dragon", 1f, 2400f),
            ("Frost", "Frost Dragon", 1.1f, 2400f),
            ("Lightning", "Lightning Dragon", 0.95f, 2000f),
            ("Poison", "Poison Dragon", 1.5f, 3000f),
            ("BigblackD", "Black Dragon", 1.9f, 4000f),
        };
        // The model's own scale, on the Visual child: Dragon_Fire_4 measures 1 x 1.2.
        private const float ModelScale = 1.2f;
        private static readonly string[] Food = { "RawMeat", "DeerMeat", "LoxMeat" };

        private GameObject _holder;

        private void Awake()
        {
            LocalizationManager.Instance.GetLocalization().AddTranslation("English",
                Elements.ToDictionary(e => Token(e.id), e => e.name));
            if (ZNetScene.instance != null) Register();
            else PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static string Token(string id) => "ygg_dragon_" + id.ToLowerInvariant();

        private void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                Logger.LogError("There is no ZNetScene to add the dragons to.");
                return;
            }
            if (_holder == null)
            {
                // Prefabs sit under an inactive holder, so they never wake themselves.
                _holder = new GameObject("ElementalDragons_Prefabs");
                _holder.SetActive(false);
            }
            var food = Food.Select(n => ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n) : null)
                .Where(p => p != null).Select(p => p.GetComponent<ItemDrop>()).Where(i => i != null).ToList();
            if (food.Count == 0) Logger.LogWarning("No meat found in ObjectDB: the dragons eat nothing.");
            int added = 0;
            foreach (var e in Elements)
                for (int stage = 0; stage < Stages; stage++)
                {
                    string name = $"Dragon_{e.id}_{stage}";
                    if (scene.GetPrefab(name) != null) continue;
                    var prefab = Build(name, e, stage, food);
                    scene.m_prefabs.Add(prefab);
                    scene.m_namedPrefabs[name.GetStableHashCode()] = prefab;
                    added++;
                }
            Logger.LogInfo($"{added} dragons added to the game");
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        // A dragon of one element and stage. Each stage is a sixth of the last one's size bigger than
        // the one before; health grows evenly up to the last stage's.
        private GameObject Build(string name, (string id, string name, float size, float health) e, int stage, List<ItemDrop> food)
        {
            var go = Child(_holder, name, Vector3.zero);
            go.layer = LayerMask.NameToLayer("character");
            go.transform.localScale = Vector3.one * (e.size * (stage + 2f) / (Stages + 1f));
            go.AddComponent<ZNetView>().m_persistent = true;
            var body = go.AddComponent<Rigidbody>();
            body.mass = 500f * e.size;
            body.freezeRotation = true;
            // A long body, 3 m wide and high and 7 m from snout to tail at scale 1.
            var col = go.AddComponent<CapsuleCollider>();
            col.direction = 2;
            col.radius = 1.5f;
            col.height = 7f;
            col.center = new Vector3(0f, 1.5f, 0f);
            go.AddComponent<ZSyncTransform>().m_syncScale = true;
            go.AddComponent<ZSyncAnimation>();

            var visual = Child(go, "Visual", Vector3.zero);
            visual.transform.localScale = Vector3.one * ModelScale;
            visual.AddComponent<Animator>();
            var model = Child(visual, "model", Vector3.zero);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(col.center / ModelScale, new Vector3(3f, 3f, 7f) / ModelScale) };
            model.AddComponent<MeshRenderer>();
            // The feet stand under the middle of the body, a little ahead of it.
            var hips = Child(visual, "Hips", new Vector3(0f, 1.5f, 0.5f) / ModelScale);
            Child(hips, "L Foot", new Vector3(-0.7f, -1.3f, 0f) / ModelScale);
            Child(hips, "R Foot", new Vector3(0.7f, -1.3f, 0f) / ModelScale);

            var c = go.AddComponent<Character>();
            c.m_name = "$" + Token(e.id);
            c.m_health = e.health * (stage + 1) / Stages;
            c.m_faction = Character.Faction.ForestMonsters;
            var ai = go.AddComponent<MonsterAI>();
            ai.m_consumeItems = new List<ItemDrop>(food);
            // A long body: food is reached from further off, and looked for further around.
            ai.m_consumeRange = 4f;
            ai.m_consumeSearchRange = 15f;

            var tame = go.AddComponent<Tameable>();
            tame.m_commandable = true;
            tame.m_fedDuration = 600f;
            // The saddle waits, inactive, on the back until the dragon is saddled.
            var seat = Child(go, "Saddle", Vector3.zero);
            seat.SetActive(false);
            var saddle = seat.AddComponent<Sadle>();
            saddle.m_attachPoint = Child(seat, "attach", new Vector3(0f, 3.1f, 0.6f)).transform;
            tame.m_saddle = saddle;
            return go;
        }
    }
}
