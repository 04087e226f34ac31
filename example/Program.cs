// The host's part and no more: like the mod loader it adds the plugin to a GameObject; like the
// game it starts a hosted world with the local player, then reads lines as the game's console
// does. A line whose first word is a registered command runs that command; the others are the
// game's own verbs below.
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PotentialDraught;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>A frame's time: a binary fraction, so that frames add up to whole durations.</summary>
    private const float FrameTime = 1f / 128f;
    private static CraftingStation _forge;

    private static void Main()
    {
        // The game runs in its player's culture; here English (United States).
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        new GameObject("BepInEx_Manager").AddComponent<PotentialDraughtPlugin>();
        Game.StartWorld();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || Console.instance.TryRunCommand(line)) continue;
            switch (words[0])
            {
                case "spawn": Spawn(words); break;
                case "inventory": ListInventory(); break;
                case "use": Use(words); break;
                case "upgrade": Upgrade(words); break;
                case "join": Join(words); break;
                case "stash": Stash(words); break;
                case "equip": Equip(words); break;
                case "drop": Drop(words); break;
                case "hang": Hang(words); break;
                default: System.Console.WriteLine($"Unknown command '{words[0]}'."); break;
            }
        }
    }

    private static int Number(string[] words, int index, int fallback) =>
        words.Length > index && int.TryParse(words[index], out int value) ? value : fallback;

    /// <summary>spawn &lt;prefab&gt; [amount] [quality]: puts items into the local inventory.</summary>
    private static void Spawn(string[] words)
    {
        GameObject prefab = words.Length > 1 ? ObjectDB.instance.GetItemPrefab(words[1]) : null;
        if (prefab == null)
        {
            System.Console.WriteLine("Usage: spawn <prefab> [amount] [quality], with a prefab ObjectDB holds.");
            return;
        }
        int amount = Number(words, 2, 1), quality = Number(words, 3, 1);
        Player.m_localPlayer.GetInventory().AddItem(prefab, amount, quality);
        System.Console.WriteLine($"Spawned {amount} x {prefab.name} at quality {quality}.");
    }

    /// <summary>join &lt;name&gt; &lt;identity&gt;: a remote player of that platform identity connects.</summary>
    private static void Join(string[] words)
    {
        if (words.Length != 3)
        {
            System.Console.WriteLine("Usage: join <name> <identity>.");
            return;
        }
        ZNetPeer peer = ZNet.instance.Join(words[1], words[2]);
        System.Console.WriteLine($"{peer.m_playerName} joined as peer {peer.m_uid} ({words[2]}).");
    }

    /// <summary>stash &lt;prefab&gt; [amount] [stored]: moves items into a new chest; stored: one whose area is not loaded.</summary>
    private static void Stash(string[] words)
    {
        int amount = Number(words, 2, 1);
        bool stored = words.Length > 3 && words[3] == "stored";
        if (words.Length < 2 || Container.Stash(words[1], amount, stored) == null)
        {
            System.Console.WriteLine("Usage: stash <prefab> [amount] [stored], with that many in one inventory stack.");
            return;
        }
        System.Console.WriteLine($"Stashed {amount} x {words[1]} in a {(stored ? "stored" : "loaded")} chest.");
    }

    /// <summary>inventory: refreshes the inventory grid and the hotbar, and lists the items with their slots' glow.</summary>
    private static void ListInventory()
    {
        Player player = Player.m_localPlayer;
        InventoryGrid grid = UnityEngine.Object.FindObjectsOfType<InventoryGrid>()[0];
        HotkeyBar hotbar = UnityEngine.Object.FindObjectsOfType<HotkeyBar>()[0];
        grid.UpdateInventory(player.GetInventory(), player, null);
        hotbar.Update();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            string slot = item.m_gridPos.x + "," + item.m_gridPos.y;
            System.Console.WriteLine($"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}, quality {item.m_quality}" +
                $"; slot {slot}: {SlotGlow(grid.transform.Find(slot))}" +
                (hotbar.transform.Find(slot) is Transform key ? "; hotbar: " + SlotGlow(key) : ""));
        }
    }

    private static string SlotGlow(Transform slot)
    {
        Transform frame = slot.Find("PotentialDraught_SlotGlow");
        return frame == null || !frame.gameObject.activeSelf ? "frame hidden" :
            $"frame shown ({frame.childCount / 4} rings), background {slot.Find("TierBackground").GetComponent<Image>().color}";
    }

    private static ItemDrop.ItemData FindItem(string[] words, string usage)
    {
        ItemDrop.ItemData item = words.Length < 2 ? null : Player.m_localPlayer.GetInventory().GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab.name == words[1]);
        if (item == null) System.Console.WriteLine($"Usage: {usage}, with an item the inventory holds.");
        return item;
    }

    /// <summary>The item, unequipped and taken out of the inventory.</summary>
    private static ItemDrop.ItemData Take(ItemDrop.ItemData item)
    {
        Player.m_localPlayer.UnequipItem(item);
        Player.m_localPlayer.GetInventory().RemoveItem(item);
        return item;
    }

    /// <summary>equip &lt;prefab&gt;: equips the item, or unequips it if worn, and prints the player's visual.</summary>
    private static void Equip(string[] words)
    {
        ItemDrop.ItemData item = FindItem(words, "equip <prefab>");
        if (item == null) return;
        if (item.m_equipped) Player.m_localPlayer.UnequipItem(item);
        else Player.m_localPlayer.EquipItem(item);
        PrintTree(Player.m_localPlayer.transform.Find("Visual"));
    }

    /// <summary>drop &lt;prefab&gt;: drops the item into the world and prints it.</summary>
    private static void Drop(string[] words)
    {
        if (FindItem(words, "drop <prefab>") is ItemDrop.ItemData item)
            PrintTree(ItemDrop.DropItem(Take(item), item.m_stack, Vector3.zero, Quaternion.identity).transform);
    }

    /// <summary>hang &lt;prefab&gt;: puts the item on the item stand, or armour on the armour stand, and prints the stand.</summary>
    private static void Hang(string[] words)
    {
        if (FindItem(words, "hang <prefab>") is not ItemDrop.ItemData item) return;
        if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs
            or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility)
        {
            ArmorStand stand = UnityEngine.Object.FindObjectsOfType<ArmorStand>()[0];
            stand.SetItem(Take(item));
            PrintTree(stand.transform);
        }
        else
        {
            ItemStand stand = UnityEngine.Object.FindObjectsOfType<ItemStand>()[0];
            stand.SetItem(Take(item));
            PrintTree(stand.transform);
        }
    }

    /// <summary>Prints a tree of names, with a scaler's quality, particles' colour (or stopped) and arcs' count and colour.</summary>
    private static void PrintTree(Transform node, string indent = "")
    {
        string notes = "";
        if (node.GetComponent<ParticleIntensityScaler>() is ParticleIntensityScaler scaler)
            notes += ", quality " + Traverse.Create(scaler).Field("lastItemDropLevel").GetValue();
        if (node.GetComponent<ParticleSystem>() is ParticleSystem particles)
            notes += particles.isPlaying ? ", colour " + particles.startColor : ", stopped";
        Transform[] children = Enumerable.Range(0, node.childCount).Select(node.GetChild).ToArray();
        LineRenderer[] arcs = children.Select(c => c.GetComponent<LineRenderer>()).Where(a => a != null).ToArray();
        if (arcs.Length > 0) notes += $", {arcs.Length} arcs, colour {arcs[0].startColor}";
        if (!node.gameObject.activeSelf) notes += ", inactive";
        System.Console.WriteLine(indent + node.name + (notes.Length > 0 ? " (" + notes.Substring(2) + ")" : ""));
        foreach (Transform child in children.Where(c => c.GetComponent<LineRenderer>() == null))
            PrintTree(child, indent + "  ");
    }

    /// <summary>use &lt;prefab&gt;: the local player consumes that item from the inventory.</summary>
    private static void Use(string[] words)
    {
        ItemDrop.ItemData item = FindItem(words, "use <prefab>");
        if (item == null) return;
        Player player = Player.m_localPlayer;
        player.ConsumeItem(player.GetInventory(), item);
        foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            System.Console.WriteLine($"Active: {Localization.instance.Localize(effect.m_name)}, {effect.GetRemaningTime():0} s left.");
    }

    /// <summary>upgrade &lt;prefab&gt;: at the Forge, upgrades that inventory item frame by frame.</summary>
    private static void Upgrade(string[] words)
    {
        ItemDrop.ItemData item = FindItem(words, "upgrade <prefab>");
        if (item == null) return;
        Player player = Player.m_localPlayer;
        if (_forge == null)
            _forge = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_forge_potential")).GetComponent<CraftingStation>();
        player.SetCraftingStation(_forge);
        InventoryGui gui = InventoryGui.instance;
        gui.StartUpgrade(item);
        float elapsed = 0f;
        for (; gui.IsCrafting; elapsed += FrameTime) gui.UpdateRecipe(player, FrameTime);
        System.Console.WriteLine($"The upgrade took {elapsed:0.00} s.");
    }
}
