// Stand-in for the game's assembly_valheim content: the vanilla prefabs the jobs name, built in code with blank art.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Every prefab is an active child of the inactive root "_VanillaPrefabs", so it never wakes itself while
// its clones (Instantiate without a parent) do.
public static class VanillaPrefabs
{
    static GameObject s_root;

    public static (List<GameObject> items, List<GameObject> prefabs) Build()
    {
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        var items = new List<GameObject>();
        var others = new List<GameObject>();

        var stone = Item(items, "Stone", "$item_stone", 50, new Vector3(0.3f, 0.25f, 0.3f));
        var crystal = Item(items, "Crystal", "$item_crystal", 50, new Vector3(0.2f, 0.3f, 0.2f));
        Item(items, "DragonTear", "$item_dragontear", 50, new Vector3(0.15f, 0.2f, 0.15f));
        Item(items, "RawMeat", "$item_meat_raw", 20, new Vector3(0.3f, 0.15f, 0.2f));
        var wood = Item(items, "Wood", "$item_wood", 50, new Vector3(0.8f, 0.2f, 0.2f));
        var knife = Item(items, "KnifeButcher", "$item_knife_butcher", 1, new Vector3(0.1f, 0.05f, 0.4f));
        knife.m_itemData.m_shared.m_tamedOnly = true;
        var trophy = Item(items, "TrophyDragonQueen", "$item_trophy_dragonqueen", 20, new Vector3(0.8f, 0.6f, 0.8f));
        // The model Moder's trophy shows on a stand: a 2.6 m wide head with its own collider, and sparks with embers under them.
        var attach = new GameObject("attach");
        attach.transform.SetParent(trophy.transform, false);
        Model(attach, new Vector3(2.6f, 1.6f, 2f), new Vector3(0f, 0.8f, 0f));
        attach.AddComponent<BoxCollider>().size = new Vector3(2.6f, 1.6f, 2f);
        var sparks = new GameObject("sparks");
        sparks.transform.SetParent(attach.transform, false);
        sparks.AddComponent<ParticleSystem>();
        // Embers: a particle system under the sparks' own object.
        var embers = new GameObject("embers");
        embers.transform.SetParent(sparks.transform, false);
        embers.AddComponent<ParticleSystem>();

        // The stonecutter costs only wood and stone here; in the game it also takes iron.
        var cutter = PieceOf(others, "piece_stonecutter", "$piece_stonecutter", Piece.PieceCategory.Crafting, new Vector3(1.5f, 1f, 1f), 400f,
            Req(wood, 10), Req(stone, 4));
        var station = cutter.gameObject.AddComponent<CraftingStation>();
        station.m_name = "$piece_stonecutter";
        var pillar = PieceOf(others, "stone_pillar", "$piece_stonepillar", Piece.PieceCategory.BuildingStonecutter, new Vector3(1f, 2f, 1f), 1000f,
            Req(stone, 5));
        pillar.m_craftingStation = station;
        // In this order: top centre, bottom centre, then the bottom and the top corners.
        Snap(pillar, "_snappoint_top", 0f, 2f, 0f);
        Snap(pillar, "_snappoint_bottom", 0f, 0f, 0f);
        for (int y = 0; y <= 2; y += 2)
            for (int i = 0; i < 4; i++)
                Snap(pillar, "_snappoint_" + (y == 0 ? "bottom" : "top") + i, (i & 1) == 0 ? -0.5f : 0.5f, y, (i & 2) == 0 ? -0.5f : 0.5f);
        var ward = PieceOf(others, "guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, new Vector3(0.5f, 1.5f, 0.5f), 400f,
            Req(wood, 5), Req(crystal, 1));
        ward.gameObject.AddComponent<PrivateArea>();
        var chair = PieceOf(others, "piece_chair", "$piece_chair", Piece.PieceCategory.Misc, new Vector3(0.6f, 1f, 0.6f), 100f, Req(wood, 4));
        Seat(chair.gameObject, new Vector3(0f, 0.5f, 0f));

        var hammer = Item(items, "Hammer", "$item_hammer", 1, new Vector3(0.2f, 0.1f, 0.5f));
        var tableGo = new GameObject("_HammerPieceTable");
        tableGo.transform.SetParent(s_root.transform, false);
        var table = tableGo.AddComponent<PieceTable>();
        // The game's hammer table offers every buildable piece; this one holds three, and the
        // chair is not among them.
        table.m_pieces.AddRange(new[] { pillar.gameObject, cutter.gameObject, ward.gameObject });
        hammer.m_itemData.m_shared.m_buildPieces = table;

        Player(others);
        Creature(others, "Boar", "$enemy_boar", 10f, 0.5f, 1f, tameable: true);
        Creature(others, "Wolf", "$enemy_wolf", 80f, 0.5f, 1.2f, tameable: true);
        Creature(others, "Lox", "$enemy_lox", 1000f, 1.5f, 3.5f, tameable: true);
        Creature(others, "Troll", "$enemy_troll", 600f, 1.2f, 6.6f);
        Creature(others, "Eikthyr", "$enemy_eikthyr", 500f, 1.5f, 4f).m_boss = true;
        Creature(others, "Deer", "$enemy_deer", 10f, 0.5f, 1.5f, animal: true);
        Cart(others);
        var log = Prefab(others, "FirTree_log", "Default");
        Body(log, new Vector3(0.6f, 0.6f, 8f), new Vector3(0f, 0.3f, 0f));
        log.AddComponent<TreeLog>();

        others.AddRange(items);
        return (items, others);
    }

    static GameObject Prefab(List<GameObject> list, string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>().m_persistent = true;
        list.Add(go);
        return go;
    }

    // A blank model: a mesh of the given box.
    static void Model(GameObject go, Vector3 size, Vector3 center)
    {
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(center, size) };
        model.AddComponent<MeshRenderer>();
    }

    // A moving thing: rigid body, box collider and model of one size, synced over the network.
    static void Body(GameObject go, Vector3 size, Vector3 center)
    {
        go.AddComponent<Rigidbody>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        Model(go, size, center);
        go.AddComponent<ZSyncTransform>();
    }

    static ItemDrop Item(List<GameObject> list, string name, string token, int maxStack, Vector3 size)
    {
        var go = Prefab(list, name, "item");
        Body(go, size, Vector3.zero);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_autoPickup = true;
        return drop;
    }

    static Piece.Requirement Req(ItemDrop item, int amount) => new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };

    // A built piece standing on its pivot: collider and model of one box.
    static Piece PieceOf(List<GameObject> list, string name, string token, Piece.PieceCategory category, Vector3 size, float health,
        params Piece.Requirement[] cost)
    {
        var go = Prefab(list, name, "piece");
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        Model(go, size, box.center);
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = category;
        piece.m_resources = cost;
        go.AddComponent<WearNTear>().m_health = health;
        return piece;
    }

    static void Snap(Piece piece, string name, float x, float y, float z)
    {
        var p = new GameObject(name);
        p.transform.SetParent(piece.transform, false);
        p.transform.localPosition = new Vector3(x, y, z);
    }

    // Body, collider and a "Visual" child with the animator; the character's parts, then its AI.
    static GameObject Living(List<GameObject> list, string name, float radius, float height)
    {
        var go = Prefab(list, name, "character");
        go.AddComponent<Rigidbody>();
        var col = go.AddComponent<CapsuleCollider>();
        col.radius = radius;
        col.height = height;
        col.center = new Vector3(0f, height / 2f, 0f);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        Model(visual, new Vector3(radius * 2f, height, radius * 2f), col.center);
        return go;
    }

    static Character Creature(List<GameObject> list, string name, string token, float health, float radius, float height,
        bool tameable = false, bool animal = false)
    {
        var go = Living(list, name, radius, height);
        var c = go.AddComponent<Character>();
        c.m_name = token;
        c.m_health = health;
        if (animal) go.AddComponent<AnimalAI>(); else go.AddComponent<MonsterAI>();
        if (tameable) go.AddComponent<Tameable>();
        return c;
    }

    static void Player(List<GameObject> list)
    {
        var go = Living(list, "Player", 0.4f, 1.85f);
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        // The player's animator controller declares the poses others see in his ZDO.
        var controller = new RuntimeAnimatorController { name = "player" };
        controller.parameters = new[] { "attach_chair", "attach_lox", "intro" }
            .Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool }).ToArray();
        go.GetComponentInChildren<Animator>(true).runtimeAnimatorController = controller;
        var p = go.AddComponent<global::Player>();
        p.m_name = "Human";
        p.m_health = 25f;
        p.m_eye = eye.transform;
    }

    // A seat child with its attach point.
    static Chair Seat(GameObject go, Vector3 at)
    {
        var seat = new GameObject("seat");
        seat.transform.SetParent(go.transform, false);
        seat.transform.localPosition = at;
        var attachPoint = new GameObject("attachpoint");
        attachPoint.transform.SetParent(seat.transform, false);
        var chair = seat.AddComponent<Chair>();
        chair.m_attachPoint = attachPoint.transform;
        return chair;
    }

    static void Cart(List<GameObject> list)
    {
        var go = Prefab(list, "Cart", "vehicle");
        Body(go, new Vector3(1.6f, 1f, 2.6f), new Vector3(0f, 0.5f, 0f));
        go.AddComponent<Vagon>().m_chair = Seat(go, new Vector3(0f, 1f, -0.8f));
    }
}
