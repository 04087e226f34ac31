/*
 * Checks what the plugin sets up once it has loaded and a world has started: console commands, the
 * permission RPC, both status effects, a localized name, Harmony patches, the settings file, the
 * two draught prefabs and the potentiallevels command. The tests read the registered state from
 * Jotunn's managers, Harmony, Localization and ObjectDB after PluginHost.StartWorld, and drive the
 * command only through the console.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PotentialDraught;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeRegistersEverythingPatchesAndWritesSettings()
        {
            PluginHost.StartWorld();

            foreach (string command in new[] { "potentiallevels", "purgeadminpotions", "allowadminpotion", "disableadminpotion", "maximumitemquality" })
                Assert.True(Console.commands.ContainsKey(command), command);
            Assert.Contains(NetworkManager.Instance.CustomRPCs, r => r.Name == "AdminPotionPermission");
            // Exactly these two status effects, in this order, must be registered.
            Assert.Equal(new[] { "SE_PotentialDraught", "SE_PotentialDraughtAdmin" },
                ItemManager.Instance.StatusEffects.Select(s => s.StatusEffect.name));
            Assert.Equal("Tempered Potential", Localization.instance.Localize("$se_potentialdraught"));
            var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.ConsumeItem))).Prefixes;
            // The ConsumeItem prefix must be owned by the plugin's Harmony id; the total patched
            // count is only a lower bound.
            Assert.Contains(prefixes, p => p.owner == PotentialDraughtPlugin.PluginGuid);
            Assert.True(Harmony.GetAllPatchedMethods().Count() >= 17);

            // The seeded identity written by PluginHost before load must survive, and the default
            // quality cap of 25 is written to the file.
            string settings = File.ReadAllText(PluginHost.ConfigPath);
            Assert.Contains("AllowedPlayerIdentities = " + PluginHost.SeededIdentity, settings);
            Assert.Contains("MaximumItemQuality = 25", settings);
        }

        [Fact]
        public void VanillaPrefabsRegisterBothDraughts()
        {
            PluginHost.StartWorld();
            ObjectDB db = ObjectDB.instance;
            ItemDrop draught = db.GetItemPrefab("PotionPotentialDraught").GetComponent<ItemDrop>();
            ItemDrop admin = db.GetItemPrefab("PotionPotentialDraughtAdmin").GetComponent<ItemDrop>();

            // Single fails the test if the draught has no recipe or more than one; the admin
            // draught must have none.
            Recipe recipe = Assert.Single(db.m_recipes, r => r.m_item == draught);
            Assert.Equal("piece_cauldron", recipe.m_craftingStation.name);
            Assert.Equal(3, recipe.m_minStationLevel);
            // The resources are compared as a whole sequence, so their order matters.
            Assert.Equal(new[] { "Honey:10", "Bloodbag:5", "DragonTear:5", "GreydwarfEye:5" },
                recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.DoesNotContain(db.m_recipes, r => r.m_item == admin);
            Assert.Equal("SE_PotentialDraught", draught.m_itemData.m_shared.m_consumeStatusEffect.name);
            Assert.Equal("SE_PotentialDraughtAdmin", admin.m_itemData.m_shared.m_consumeStatusEffect.name);
            foreach (ItemDrop item in new[] { draught, admin })
            {
                Assert.Equal(10, item.m_itemData.m_shared.m_maxStackSize);
                // Only the first icon's texture width is checked.
                Assert.Equal(64, item.m_itemData.m_shared.m_icons[0].texture.width);
            }
            // The vanilla mead the draughts are copied from keeps its own data.
            Assert.Equal("$item_mead_frostres", db.GetItemPrefab("MeadFrostResist").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        [Fact]
        public void PotentialLevelsArmsTheNextAdminUpgradeOrPrintsUsage()
        {
            PluginHost.StartWorld();

            // PluginHost resets the pending levels to 1 before each test, so the 3 here comes only
            // from this command.
            Assert.StartsWith("The next Forge of Potential upgrade made while Absolute Potential is active will add 3 levels.",
                PluginHost.Run("potentiallevels 3"));
            Assert.Equal(3, PotentialDraughtPlugin.PendingAdminUpgradeLevels);
            Assert.True(PotentialDraughtPlugin.AdminLevelOverrideArmed);
            // No argument, a non-number, zero and two arguments are each rejected with output
            // ending in the current value, leaving the armed 3 untouched.
            foreach (string bad in new[] { "potentiallevels", "potentiallevels x", "potentiallevels 0", "potentiallevels 2 3" })
                Assert.EndsWith("Current value: 3.", PluginHost.Run(bad));
            Assert.Equal(3, PotentialDraughtPlugin.PendingAdminUpgradeLevels);
        }
    }
}
