// Stand-in for the Jotunn modding library (Jotunn, .Configs, .Entities, .Managers, .Utils): each
// manager does its work on the game stand-in (console commands, translations, status effects,
// items with their recipes, the vanilla-prefabs event and custom RPCs). Written from the plugin's
// calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            VersionStrictness = strictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        internal Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount,
            m_amountPerLevel = AmountPerLevel,
            m_recover = Recover
        };
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>A copy of a vanilla prefab under a new name.</summary>
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = ObjectDB.instance.GetItemPrefab(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, basePrefab.transform.parent, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            ItemConfig = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored in this stub; in Jotunn, true asks for the effect's mock
        /// references to be replaced by the real prefabs.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    /// <summary>
    /// A custom RPC. A package addressed to this instance while it is the server goes to the
    /// server handler; one sent to a peer is recorded on that peer under this RPC's name, and
    /// <see cref="ReceiveAsClient"/> hands it to the client handler of the one who receives it.
    /// </summary>
    public class CustomRPC
    {
        private readonly Func<long, ZPackage, IEnumerator> _serverReceive;
        private readonly Func<long, ZPackage, IEnumerator> _clientReceive;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive,
            Func<long, ZPackage, IEnumerator> clientReceive)
        {
            Name = name;
            _serverReceive = serverReceive;
            _clientReceive = clientReceive;
        }

        public string Name { get; }

        /// <summary>
        /// Nothing goes over a network here: a package for a peer is only recorded in that peer's
        /// m_sent list, where Jotunn sends it through the game's routed RPCs.
        /// </summary>
        public void SendPackage(long target, ZPackage package)
        {
            if (target == ZNet.GetUID() && ZNet.instance.IsServer())
                Run(_serverReceive(ZNet.GetUID(), new ZPackage(package.GetArray())));
            else
                SendPackage(ZNet.instance.GetConnectedPeers().Where(p => p.m_uid == target).ToList(), package);
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers)
                peer.m_sent.Add(new KeyValuePair<string, object[]>(Name, new object[] { package.GetArray() }));
        }

        /// <summary>The client handler of this instance receives a package from a sender.</summary>
        public void ReceiveAsClient(long sender, byte[] package) => Run(_clientReceive(sender, new ZPackage(package)));

        /// <summary>The server handler of this instance receives a package from a sender.</summary>
        public void ReceiveAsServer(long sender, byte[] package) => Run(_serverReceive(sender, new ZPackage(package)));

        /// <summary>
        /// The handler's coroutine is drained at once, with no frames between its steps and every
        /// yielded value ignored, where Jotunn runs it as a Unity coroutine.
        /// </summary>
        private static void Run(IEnumerator coroutine)
        {
            while (coroutine.MoveNext()) { }
        }
    }

    public class CustomLocalization
    {
        /// <summary>
        /// The language argument is ignored and each word goes straight into the running
        /// Localization, while Jotunn keeps translations per language and applies those of the
        /// game's language.
        /// </summary>
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            foreach (var pair in translations) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        /// <summary>The command becomes one the game's console runs by name.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            CustomCommands.Add(command);
            Console.commands[command.Name] = command.Run;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        public List<CustomRPC> CustomRPCs { get; } = new List<CustomRPC>();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive,
            Func<long, ZPackage, IEnumerator> clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            CustomRPCs.Add(rpc);
            return rpc;
        }
    }

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect?.StatusEffect == null || StatusEffects.Any(s => s.StatusEffect.name == statusEffect.StatusEffect.name))
                return false;
            StatusEffects.Add(statusEffect);
            ObjectDB.instance?.m_StatusEffects.Add(statusEffect.StatusEffect);
            return true;
        }

        /// <summary>Puts the item into ObjectDB, with its recipe when it has a config.</summary>
        public bool AddItem(CustomItem item)
        {
            // Jotunn keeps custom items and adds them when ObjectDB is set up; this stub needs a
            // live ObjectDB and adds at once, returning false without one or when the name is
            // taken.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.GetItemPrefab(item.ItemPrefab.name) != null) return false;
            db.m_items.Add(item.ItemPrefab);
            ItemConfig config = item.ItemConfig;
            if (config == null) return true;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            recipe.m_amount = config.Amount;
            recipe.m_craftingStation = ZNetScene.instance?.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = config.Requirements.Select(r => r.GetRequirement()).ToArray();
            db.m_recipes.Add(recipe);
            return true;
        }
    }
}
