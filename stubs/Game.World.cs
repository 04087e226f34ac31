// Stand-in for the game starting a world: the vanilla prefabs made in code (ObjectDB and the
// scene's stations), this instance hosting (or joining) with ZNet, ZRoutedRpc and ZDOMan, and the
// local player spawned. The example and the tests start a world the same way.
using Jotunn.Managers;
using UnityEngine;

public static class Game
{
    private static GameObject _prefabRoot;
    private static GameObject _pieces;

    /// <summary>Starts a world; on the first start ObjectDB is readied with the vanilla prefabs.</summary>
    public static Player StartWorld(string playerName = "Host", bool isServer = true, long uid = 1L, long playerID = 101L)
    {
        if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject);
        if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
        ZNet.instance = new GameObject("_NetworkManager").AddComponent<ZNet>();
        ZNet.instance.Setup(uid, isServer);
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        Console.instance = new Console();
        if (ObjectDB.instance == null) ReadyObjectDB();
        if (InventoryGui.instance == null) InventoryGui.instance = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Pieces();

        var playerObject = new GameObject("Player");
        ZNetView nview = playerObject.AddComponent<ZNetView>();
        nview.m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero);
        Body(playerObject);
        Player player = playerObject.AddComponent<Player>();
        player.Setup(playerID, playerName);
        Player.m_localPlayer = player;
        ZNet.instance.AddPlayerInfo(playerName, nview.m_zdo.m_uid);
        player.OnSpawned(false);
        return player;
    }

    private static void ReadyObjectDB()
    {
        _prefabRoot = new GameObject("_Prefabs");
        _prefabRoot.SetActive(false);
        ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        ObjectDB.instance = new GameObject("_GameMain").AddComponent<ObjectDB>();
        CraftingStation forge = Station("piece_forge_potential", "$piece_forge_potential", true);
        Station("piece_cauldron", "$piece_cauldron", false);

        Item("MeadFrostResist", "$item_mead_frostres", ItemDrop.ItemData.ItemType.Consumable, 10);
        foreach (string material in new[] { "Honey", "Bloodbag", "DragonTear", "GreydwarfEye" })
            Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50);
        ItemDrop idol = Item("PotentialIdol", "$item_potential_idol", ItemDrop.ItemData.ItemType.Material, 50);
        idol.m_itemData.m_shared.m_upgradeChance = 0.5f;
        idol.m_itemData.m_shared.m_breakChance = 0.2f;

        Item("Frostner", "$item_frostner", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, particles: true);
        Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        foreach (string fist in new[] { "FistGold", "FistGold_FrostFire", "FistGold_BloodLightning" })
            Item(fist, "$item_fist_gold", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, particles: true)
                .m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
        Item("ShieldBronze", "$item_shield_bronze", ItemDrop.ItemData.ItemType.Shield, 1, particles: true);
        Item("ArmorIronChest", "$item_chest_iron", ItemDrop.ItemData.ItemType.Chest, 1, particles: true);
        Item("ArmorIronLegs", "$item_legs_iron", ItemDrop.ItemData.ItemType.Legs, 1);

        // Every weapon and armour piece upgrades at the Forge of Potential for one idol.
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Consumable || type == ItemDrop.ItemData.ItemType.Material) continue;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + prefab.name;
            recipe.m_item = drop;
            recipe.m_craftingStation = forge;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = idol, m_amount = 0, m_amountPerLevel = 1, m_upgraderResource = true } };
            ObjectDB.instance.m_recipes.Add(recipe);
        }
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>The world's item and armour stands and the HUD's inventory grid and hotbar, each with a ZDO, new each world.</summary>
    private static void Pieces()
    {
        Object.Destroy(_pieces);
        _pieces = new GameObject("_Pieces");
        foreach (System.Type type in new[] { typeof(ItemStand), typeof(ArmorStand), typeof(InventoryGrid), typeof(HotkeyBar) })
        {
            GameObject piece = Child(_pieces.transform, type.Name).gameObject;
            piece.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero);
            piece.AddComponent(type);
        }
    }

    /// <summary>The player's body: a skinned model over a few bones, and its VisEquipment holding the hands.</summary>
    private static void Body(GameObject player)
    {
        Transform visual = Child(player.transform, "Visual"), hips = Child(visual, "Hips"), spine = Child(hips, "Spine2");
        SkinnedMeshRenderer body = Child(visual, "body").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.rootBone = hips;
        body.bones = new[] { hips, spine, Child(spine, "LeftHand"), Child(spine, "RightHand") };
        VisEquipment equipment = player.AddComponent<VisEquipment>();
        equipment.m_leftHand = body.bones[2];
        equipment.m_rightHand = body.bones[3];
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    private static CraftingStation Station(string prefabName, string name, bool upgrader)
    {
        var prefab = new GameObject(prefabName);
        prefab.transform.SetParent(_prefabRoot.transform, false);
        CraftingStation station = prefab.AddComponent<CraftingStation>();
        station.m_name = name;
        station.m_upgrader = upgrader;
        ZNetScene.instance.m_prefabs.Add(prefab);
        return station;
    }

    /// <summary>An item prefab: its data, and a visual under "attach" (a mesh, and particles if it has them).</summary>
    private static ItemDrop Item(string prefabName, string name, ItemDrop.ItemData.ItemType type, int maxStack, bool particles = false)
    {
        var prefab = new GameObject(prefabName);
        prefab.transform.SetParent(_prefabRoot.transform, false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        Localization.instance.AddWord(name.Substring(1), prefabName);
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = prefab;

        var attach = new GameObject("attach");
        attach.transform.SetParent(prefab.transform, false);
        attach.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefabName, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.1f)) };
        attach.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = prefabName } };
        if (particles)
        {
            var fx = new GameObject("fx");
            fx.transform.SetParent(attach.transform, false);
            fx.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            fx.AddComponent<ParticleSystem>().shape = new ParticleSystem.ShapeModule { enabled = true, position = Vector3.zero };
            fx.AddComponent<ParticleSystemRenderer>();
            fx.AddComponent<ParticleIntensityScaler>();
        }
        ObjectDB.instance.m_items.Add(prefab);
        return drop;
    }
}
