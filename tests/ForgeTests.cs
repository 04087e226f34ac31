using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PotentialDraught;
using Xunit;

namespace Tests
{
    public class ForgeTests
    {
        /// <summary>
        /// 1/128 is exact in binary floating point, so adding it frame after frame stays exact and
        /// lets Upgrade's result be compared to 6 or 3 seconds with plain equality.
        /// </summary>
        private const float FrameTime = 1f / 128f;

        /// <summary>
        /// Last returns the most recently listed entry of that prefab, so an earlier item with the
        /// same name is not the one returned.
        /// </summary>
        private static ItemDrop.ItemData Spawn(Player player, string prefab, int quality = 1)
        {
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1, quality);
            return player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        private static void Drink(Player player, string prefab) =>
            Assert.True(player.ConsumeItem(player.GetInventory(), Spawn(player, prefab)));

        private static CraftingStation Station(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<CraftingStation>();

        /// <summary>Upgrades the item at the Forge frame by frame; returns how long it took.</summary>
        private static float Upgrade(Player player, ItemDrop.ItemData item)
        {
            player.SetCraftingStation(Station("piece_forge_potential"));
            InventoryGui gui = InventoryGui.instance;
            gui.StartUpgrade(item);
            float elapsed = 0f;
            for (; gui.IsCrafting; elapsed += FrameTime) gui.UpdateRecipe(player, FrameTime);
            return elapsed;
        }

        private static int QualityOf(Player player, string prefab) =>
            player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == prefab).m_quality;

        private static ItemDrop.ItemData.SharedData Idol => ObjectDB.instance.GetItemPrefab("PotentialIdol").GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void DrinkingTheDraughtGivesTemperedPotentialFor300Seconds()
        {
            Player player = PluginHost.StartWorld();
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PotionPotentialDraught"), 2);
            ItemDrop.ItemData draught = player.GetInventory().GetAllItems().Single();

            Assert.True(player.ConsumeItem(player.GetInventory(), draught));

            StatusEffect effect = Assert.Single(player.GetSEMan().GetStatusEffects());
            Assert.Equal("Tempered Potential", Localization.instance.Localize(effect.m_name));
            Assert.Equal(300f, effect.GetRemaningTime());
            Assert.Equal("The threads of possibility burn brighter.", player.m_messages.Last());
            // The two draughts were added as one stack, so drinking one leaves a stack of 1.
            Assert.Equal(1, draught.m_stack);
        }

        [Fact]
        public void AdminDraughtIsForThoseTheServerAllows()
        {
            Player host = PluginHost.StartWorld();
            Drink(host, "PotionPotentialDraughtAdmin");
            Assert.True(host.GetSEMan().HaveStatusEffect(PotentialDraughtPlugin.AdminPotentialStatusEffect.StatusEffect.NameHash()));

            // A client of another server that has not answered is refused, keeps the draught and asks again.
            Player client = PluginHost.StartWorld("Bob", isServer: false, uid: 2L, playerID: 202L);
            var server = new ZNetPeer { m_uid = 1L };
            ZNet.instance.AddPeer(server);
            ItemDrop.ItemData admin = Spawn(client, "PotionPotentialDraughtAdmin");

            Assert.False(client.ConsumeItem(client.GetInventory(), admin));
            Assert.Equal("You are not authorized to use admin potions.", client.m_messages.Last());
            Assert.Equal(1, admin.m_stack);
            Assert.Empty(client.GetSEMan().GetStatusEffects());
            // The refused client sends exactly one request to the server peer, and its bytes read
            // back as a byte of 1 followed by the client's player ID, 202.
            var request = new ZPackage((byte[])Assert.Single(server.m_sent).Value[0]);
            Assert.Equal(1, request.ReadByte());
            Assert.Equal(202L, request.ReadLong());
        }

        [Fact]
        public void DraughtsSetTheAttemptsChancesAndTimeThenRestoreThem()
        {
            Player player = PluginHost.StartWorld();
            var log = new StringWriter();
            TextWriter stdout = System.Console.Out;
            // Console output is captured so the plugin's log can be read, and it is restored in
            // finally so a failed assertion does not leave later output redirected.
            System.Console.SetOut(log);
            try
            {
                Assert.Equal(6f, Upgrade(player, Spawn(player, "SwordIron")));
                Assert.DoesNotContain("Potential Draught active", log.ToString());

                Drink(player, "PotionPotentialDraught");
                // 3 s is half of the 6 s taken without the draught, which matches the halving of
                // (4, 1) to (2, 0.5) that the last test sees the prefix make.
                Assert.Equal(3f, Upgrade(player, Spawn(player, "Frostner")));
                Assert.Contains("this attempt uses 75% success, 10% break.", log.ToString());
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
            // These are read after the upgrades, while the log showed 75% and 10% during the
            // draught's attempt, so they check that the Idol's chances were put back.
            Assert.Equal((0.5f, 0.2f), (Idol.m_upgradeChance, Idol.m_breakChance));
            Assert.Equal((4f, 1f), (InventoryGui.instance.m_upgraderDuration, InventoryGui.instance.m_upgraderDurationPerLevel));
        }

        [Fact]
        public void AdminDraughtAlwaysUpgradesQuicklyAndPotentialLevelsAddsSeveralOnce()
        {
            Player player = PluginHost.StartWorld();
            Drink(player, "PotionPotentialDraughtAdmin");
            ItemDrop.ItemData sword = Spawn(player, "SwordIron", 2);

            // With the admin draught and three levels armed, a single upgrade takes the sword from
            // quality 2 to 5 in about 0.07 s, compared to two decimals.
            PluginHost.Run("potentiallevels 3");
            Assert.Equal(0.07f, Upgrade(player, sword), 2);
            Assert.Equal(5, QualityOf(player, "SwordIron"));
            // The item passed in keeps quality 2 and the override is used up after that one
            // upgrade, so the sword is found again by prefab and its next upgrade adds only one
            // level, 5 to 6.
            Assert.Equal(2, sword.m_quality);
            Assert.False(PotentialDraughtPlugin.AdminLevelOverrideArmed);

            Upgrade(player, player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "SwordIron"));
            Assert.Equal(6, QualityOf(player, "SwordIron"));
            Assert.Equal((0.5f, 0.2f), (Idol.m_upgradeChance, Idol.m_breakChance));
        }

        [Fact]
        public void TheCapRefusesUpgradesPastItUnlessAdminLevelsAreArmed()
        {
            Player player = PluginHost.StartWorld();
            ItemDrop.ItemData capped = Spawn(player, "Frostner", 25);

            // At 25 the upgrade is refused with a message, with or without the admin draught, and
            // the same item object stays in the inventory at quality 25.
            Upgrade(player, capped);
            Assert.StartsWith("The Forge of Potential is capped at level 25.", player.m_messages.Last());
            Drink(player, "PotionPotentialDraughtAdmin");
            Upgrade(player, capped);
            Assert.StartsWith("The Forge of Potential is capped at level 25.", player.m_messages.Last());
            Assert.Same(capped, player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Frostner"));
            Assert.Equal(25, capped.m_quality);

            // Arming two levels lets the next upgrade go past the cap, from 25 to 27.
            PluginHost.Run("potentiallevels 2");
            Upgrade(player, capped);
            Assert.Equal(27, QualityOf(player, "Frostner"));
        }

        [Fact]
        public void OnlyUpgraderStationsAreSpedUp()
        {
            Player player = PluginHost.StartWorld();
            Drink(player, "PotionPotentialDraught");
            MethodInfo prefix = typeof(PotentialDraughtPlugin).GetNestedType("ForgeDurationPatch", BindingFlags.NonPublic)
                .GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
            // Parameter 3 of Prefix is passed by reference, so an instance of its element type is
            // created to give the prefix a state object.
            object state = Activator.CreateInstance(prefix.GetParameters()[3].ParameterType.GetElementType());

            player.SetCraftingStation(Station("piece_cauldron"));
            // Invoke writes by-ref values back into args, so args[1] and args[2] show the
            // durations after the prefix. The cauldron leaves them at (4, 1), and the same array,
            // reused for the Forge, comes back halved to (2, 0.5).
            object[] args = { player, 4f, 1f, state };
            prefix.Invoke(null, args);
            Assert.Equal((4f, 1f), ((float)args[1], (float)args[2]));

            player.SetCraftingStation(Station("piece_forge_potential"));
            prefix.Invoke(null, args);
            Assert.Equal((2f, 0.5f), ((float)args[1], (float)args[2]));
        }
    }
}
