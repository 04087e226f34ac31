/*
 * Checks the plugin's quality-based visuals in a started world: particle glows on equipped,
 * dropped and displayed weapons, electric arcs on armour, and the frame and tint on inventory and
 * hotbar slots. Each test starts a fresh world through PluginHost and gives items with Give. It
 * then acts through game calls such as EquipItem or SetItem and finds the resulting objects by
 * path under the player's or stand's transform. Level reads the scaler's private lastItemDropLevel
 * field through Harmony's Traverse, so renaming that field breaks these tests without a compile
 * error.
 */
using System.Linq;
using HarmonyLib;
using PotentialDraught;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class GlowTests
    {
        /// <summary>
        /// Expected start colour for qualities 10 to 14, which the band test checks at both edges;
        /// the other tests compare against it at quality 12.
        /// </summary>
        private static readonly Color Green = new Color(0.12f, 1f, 0.22f, 1f);

        /// <summary>
        /// Adds one item of the given quality to the local player's inventory and returns the last
        /// item listed, which assumes the new item is appended rather than merged into an existing
        /// stack.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int quality)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1, quality);
            return inventory.GetAllItems().Last();
        }

        /// <summary>
        /// Returns null when nothing is attached at that path under Visual, which the removal
        /// asserts rely on.
        /// </summary>
        private static Transform Body(string path) => Player.m_localPlayer.transform.Find("Visual/" + path);

        /// <summary>
        /// Passing true lets an inactive scaler still be found.
        /// </summary>
        private static ParticleIntensityScaler Scaler(Transform visual) => visual.GetComponentInChildren<ParticleIntensityScaler>(true);

        private static int Level(ParticleIntensityScaler scaler) => Traverse.Create(scaler).Field<int>("lastItemDropLevel").Value;

        [Fact]
        public void EquippedWeaponGlowsAtItsQualityOrGetsFrostnersFog()
        {
            Player player = PluginHost.StartWorld();
            player.EquipItem(Give("Frostner", 12));
            // The scaler sits on the weapon visual in the right hand and records quality 12 as its
            // level.
            ParticleIntensityScaler scaler = Scaler(Body("Hips/Spine2/RightHand/Frostner"));
            Assert.Equal(12, Level(scaler));
            Assert.Equal(Green, scaler.GetComponent<ParticleSystem>().startColor);

            // SwordIron at quality 22 gets a separate FogGlow child coloured for the 20 to 24
            // band, and equipping it into the same hand removes the Frostner visual.
            player.EquipItem(Give("SwordIron", 22));
            Transform fog = Body("Hips/Spine2/RightHand/SwordIron/PotentialDraught_FogGlow");
            Assert.Equal(new Color(1f, 0.62f, 0.05f, 1f), fog.GetComponentInChildren<ParticleSystem>().startColor);
            Assert.Null(Body("Hips/Spine2/RightHand/Frostner"));
        }

        [Fact]
        public void BandEdgesColourTheScalersAndBelowFiveNothingIsAdded()
        {
            Player player = PluginHost.StartWorld();
            // A bare object carrying both components lets SetQuality be tried directly, without
            // equipping anything.
            var fx = new GameObject("fx", typeof(ParticleSystem), typeof(ParticleIntensityScaler));
            // Pairs of quality and expected start colour at band edges: 10, 15, 20, 25 and 30 each
            // start a new colour, 9 belongs to a band the hotbar test also reaches at 5, and 4
            // gives a translucent white.
            var bands = new (int, Color)[]
            {
                (4, new Color(1f, 1f, 1f, 0.8f)), (9, new Color(0.12f, 0.42f, 1f, 1f)), (10, Green), (14, Green),
                (15, new Color(0.65f, 0.18f, 1f, 1f)), (19, new Color(0.65f, 0.18f, 1f, 1f)),
                (20, new Color(1f, 0.62f, 0.05f, 1f)), (24, new Color(1f, 0.62f, 0.05f, 1f)),
                (25, new Color(1f, 0.04f, 0.04f, 1f)), (29, new Color(1f, 0.04f, 0.04f, 1f)), (30, new Color(1f, 0.05f, 0.55f, 1f))
            };
            foreach ((int quality, Color colour) in bands)
            {
                fx.GetComponent<ParticleIntensityScaler>().SetQuality(quality);
                Assert.Equal(colour, fx.GetComponent<ParticleSystem>().startColor);
            }

            // At quality 4 the equipped sword's visual gets no children at all, neither glow nor
            // fog.
            player.EquipItem(Give("SwordIron", 4));
            Assert.Equal(0, Body("Hips/Spine2/RightHand/SwordIron").childCount);
        }

        [Fact]
        public void ShieldAndFistWeaponsHaveTheirParticlesStopped()
        {
            Player player = PluginHost.StartWorld();
            player.EquipItem(Give("ShieldBronze", 12));
            player.EquipItem(Give("FistGold", 12));
            // For the shield and the fist weapon, the first particle system found, inactive ones
            // included, must be both stopped and deactivated.
            foreach (string hand in new[] { "LeftHand/ShieldBronze", "RightHand/FistGold" })
            {
                ParticleSystem particles = Body("Hips/Spine2/" + hand).GetComponentInChildren<ParticleSystem>(true);
                Assert.False(particles.isPlaying, hand);
                Assert.False(particles.gameObject.activeSelf, hand);
            }
        }

        [Fact]
        public void EquippedArmourKeepsItsParticlesAtMaximumWithArcsUntilUnequipped()
        {
            Player player = PluginHost.StartWorld();
            ItemDrop.ItemData chest = Give("ArmorIronChest", 12);
            player.EquipItem(chest);

            // Although the chest is quality 12, its scaler level is 5, while the arcs below still
            // take the quality-12 colour.
            Assert.Equal(5, Level(Scaler(Body("ArmorIronChest"))));
            LineRenderer[] arcs = Body("Hips/Spine2/PotentialDraught_ArmorElectric_Chest").GetComponentsInChildren<LineRenderer>(true);
            Assert.Equal(20, arcs.Length);
            Assert.All(arcs, arc => Assert.Equal(Green, arc.startColor));
            // The chest quality goes into the player's ZDO under the plugin's own key, the key the
            // next test sets to drive another player's visuals.
            Assert.Equal(12, player.GetComponent<ZNetView>().GetZDO().GetInt("PotentialDraught_ChestQuality"));

            // Unequipping removes both the arc holder and the chest visual.
            player.UnequipItem(chest);
            Assert.Null(Body("Hips/Spine2/PotentialDraught_ArmorElectric_Chest"));
            Assert.Null(Body("ArmorIronChest"));
        }

        [Fact]
        public void AnotherPlayersQualityComesFromTheZdoKeys()
        {
            Player player = PluginHost.StartWorld();
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            // Owner 2 differs from the local uid 1 that StartWorld uses by default, so this player
            // counts as another peer's.
            zdo.m_owner = 2L;
            zdo.Set(ZDOVars.s_rightItem, "Frostner".GetStableHashCode());
            // The vanilla quality key says 1 while the plugin's key says 12; the level of 12
            // asserted below shows the plugin's key is the one read.
            zdo.Set(ZDOVars.s_rightItemQuality, 1);
            zdo.Set("PotentialDraught_RightHandQuality", 12);
            zdo.Set(ZDOVars.s_chestItem, "ArmorIronChest".GetStableHashCode());
            zdo.Set("PotentialDraught_ChestQuality", 12);
            // Rebuilds the equipment visuals from the ZDO values just set.
            player.GetComponent<VisEquipment>().CustomUpdate(0f, 0f);

            Assert.Equal(12, Level(Scaler(Body("Hips/Spine2/RightHand/Frostner"))));
            Assert.Equal(Green, Body("Hips/Spine2/PotentialDraught_ArmorElectric_Chest").GetComponentInChildren<LineRenderer>().startColor);
        }

        [Fact]
        public void DroppedWeaponGlowsButDroppedArmourDoesNot()
        {
            PluginHost.StartWorld();
            // Both items are dropped at the origin; the weapon's particles take the quality colour
            // while the armour's scaler stays at level 0.
            ItemDrop weapon = ItemDrop.DropItem(Give("Frostner", 12), 1, Vector3.zero, Quaternion.identity);
            ItemDrop armour = ItemDrop.DropItem(Give("ArmorIronChest", 12), 1, Vector3.zero, Quaternion.identity);
            Assert.Equal(Green, weapon.GetComponentInChildren<ParticleSystem>().startColor);
            Assert.Equal(0, Level(Scaler(armour.transform)));
        }

        [Fact]
        public void ItemStandGlowsAtTheItemsQuality()
        {
            PluginHost.StartWorld();
            ItemStand stand = Object.FindObjectsOfType<ItemStand>()[0];
            // The sword on an item stand gets the same FogGlow child as an equipped one, coloured
            // for quality 12.
            stand.SetItem(Give("SwordIron", 12));
            Assert.Equal(Green, stand.transform.Find("SwordIron/PotentialDraught_FogGlow").GetComponentInChildren<ParticleSystem>().startColor);
        }

        [Fact]
        public void ArmorStandUsesTheStoredQualityAndRestoresThePrefabs()
        {
            PluginHost.StartWorld();
            ArmorStand stand = Object.FindObjectsOfType<ArmorStand>()[0];
            stand.SetItem(Give("ArmorIronChest", 12));
            // On an armour stand the chest scaler takes the full quality 12, unlike the level 5
            // seen when worn, and the shared prefab's item data is back at quality 1 afterwards.
            Assert.Equal(12, Level(Scaler(stand.transform.Find("ArmorIronChest"))));
            Assert.Equal(1, ObjectDB.instance.GetItemPrefab("ArmorIronChest").GetComponent<ItemDrop>().m_itemData.m_quality);
        }

        /// <summary>
        /// Counts a frame as shown only when it exists and is active, so a hidden frame reads as
        /// null.
        /// </summary>
        private static Transform Frame(Transform slot)
        {
            Transform frame = slot.Find("PotentialDraught_SlotGlow");
            return frame != null && frame.gameObject.activeSelf ? frame : null;
        }

        [Fact]
        public void InventorySlotsShowTheFrameFromQualityFive()
        {
            Player player = PluginHost.StartWorld();
            ItemDrop.ItemData frostner = Give("Frostner", 12);
            Give("SwordIron", 4);
            InventoryGrid grid = Object.FindObjectsOfType<InventoryGrid>()[0];
            grid.UpdateInventory(player.GetInventory(), player, null);

            // At quality 12 the frame has 12 children and the slot background takes the quality
            // colour; the quality-4 sword in slot 1,0 has no visible frame.
            Assert.Equal(12, Frame(grid.transform.Find("0,0")).childCount);
            Assert.Equal(Green, grid.transform.Find("0,0/TierBackground").GetComponent<Image>().color);
            Assert.Null(Frame(grid.transform.Find("1,0")));
            // Lowering the quality in place and refreshing the grid hides the frame again.
            frostner.m_quality = 4;
            grid.UpdateInventory(player.GetInventory(), player, null);
            Assert.Null(Frame(grid.transform.Find("0,0")));
        }

        [Fact]
        public void HotbarSlotsShowTheFrameFromQualityFive()
        {
            PluginHost.StartWorld();
            Give("Frostner", 5);
            Give("SwordIron", 4);
            HotkeyBar hotbar = Object.FindObjectsOfType<HotkeyBar>()[0];
            // Update is called directly to refresh the hotbar; quality 5 already gives the
            // quality-9 band colour and a visible frame.
            hotbar.Update();
            Assert.Equal(new Color(0.12f, 0.42f, 1f, 1f), hotbar.transform.Find("0,0/TierBackground").GetComponent<Image>().color);
            Assert.NotNull(Frame(hotbar.transform.Find("0,0")));
            Assert.Null(Frame(hotbar.transform.Find("1,0")));
        }
    }
}
