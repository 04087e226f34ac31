// The host's part and no more: like the mod loader it adds the plugin to a GameObject; like the
// game it starts a hosted world with the local player, then reads lines as the game's console
// does. A line whose first word is a registered command runs that command; the others are the
// game's own verbs below.
using System;
using System.Globalization;
using System.Linq;
using PotentialDraught;
using UnityEngine;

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

    private static void ListInventory()
    {
        foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
            System.Console.WriteLine($"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}, quality {item.m_quality}");
    }

    private static ItemDrop.ItemData FindItem(string[] words, string usage)
    {
        ItemDrop.ItemData item = words.Length < 2 ? null : Player.m_localPlayer.GetInventory().GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab.name == words[1]);
        if (item == null) System.Console.WriteLine($"Usage: {usage}, with an item the inventory holds.");
        return item;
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
