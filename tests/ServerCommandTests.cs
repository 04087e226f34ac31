/*
 * Drives the plugin's server commands and its AdminPotionPermission RPC from both ends. The host
 * runs commands through the console; Result and Sent capture what it printed and what it sent each
 * joined peer, and Package rebuilds the expected bytes. Client-side steps start Bob's world with
 * BobsClient and feed recorded or built packages to the client handler. They check that only
 * packages from peer 1, the host, take effect. The tests cover the quality cap, permissions, name
 * resolution, identity matching and the purge.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PotentialDraught;
using Splatform;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The server commands: the host runs them through the console; a test playing a peer's
    /// client hands what was recorded on that peer to this instance's client handler.
    /// </summary>
    public class ServerCommandTests
    {
        private const string Admin = PotentialDraughtPlugin.AdminItemPrefabName;
        /// <summary>
        /// Single fails if the RPC is missing or registered twice.
        /// </summary>
        private static CustomRPC Rpc => NetworkManager.Instance.CustomRPCs.Single(r => r.Name == "AdminPotionPermission");

        /// <summary>The server's result is printed before the command's own "Requesting..." line.</summary>
        private static string Result(string line)
        {
            PluginHost.Run(line);
            return Console.instance.m_output[Console.instance.m_output.Count - 2];
        }

        /// <summary>The last package of a message type the plugin's RPC sent to a peer.</summary>
        private static byte[] Sent(ZNetPeer peer, byte type) =>
            peer.m_sent.Where(s => s.Key == Rpc.Name).Select(s => (byte[])s.Value[0]).Last(b => b[0] == type);

        /// <summary>A package as the plugin writes it: its type, a player id, then a quality or a flag.</summary>
        private static byte[] Package(byte type, long playerId, object field = null)
        {
            // The type is written first, so Sent can pick messages by their first byte.
            var package = new ZPackage();
            package.Write(type);
            package.Write(playerId);
            // Any other field, null included, writes nothing, so requests carry only the type and
            // the id.
            if (field is int quality) package.Write(quality);
            if (field is bool allowed) package.Write(allowed);
            return package.GetArray();
        }

        /// <summary>Starts Bob's client world, with the host as its server peer.</summary>
        private static Player BobsClient()
        {
            // Bob runs as a client with uid 2 and player id 102.
            Player bob = PluginHost.StartWorld("Bob", false, 2L, 102L);
            // Peer 1 is the host, so packages received from 1L count as the server's, while 3L
            // stands for a peer that is not the server.
            ZNet.instance.AddPeer(new ZNetPeer { m_uid = 1L });
            return bob;
        }

        /// <summary>
        /// Sums the stack sizes of every item whose drop prefab is the admin draught.
        /// </summary>
        private static int AdminDraughts(Inventory inventory) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab.name == Admin).Sum(i => i.m_stack);

        private static void GiveAdminDraughts(int amount) =>
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Admin), amount);

        [Fact]
        public void MaximumItemQualityIsSetSavedAndSyncedByTheServerOnly()
        {
            PluginHost.StartWorld();
            // Bob's platform identity is on neither the admin list nor the allowed identities.
            ZNetPeer bob = ZNet.instance.Join("Bob", "steam_1001");

            Assert.StartsWith("Maximum item quality is now 30.", Result("maximumitemquality 30"));
            Assert.Contains("MaximumItemQuality = 30", File.ReadAllText(PluginHost.ConfigPath));
            Assert.Equal(30, PotentialDraughtPlugin.MaximumItemQuality);
            // The cap sync carries player id 0 and the new value 30.
            byte[] sync = Sent(bob, 6);
            Assert.Equal(Package(6, 0L, 30), sync);
            // Missing, zero and non-numeric values are refused with the current cap, so it stays
            // 30.
            foreach (string bad in new[] { "maximumitemquality", "maximumitemquality 0", "maximumitemquality x" })
                Assert.EndsWith("Current cap: 30.", PluginHost.Run(bad));

            // Bob, who has no admin rights, asks to raise the cap to 40; the cap stays and he is
            // sent a rejection, kept for the client part.
            Rpc.ReceiveAsServer(bob.m_uid, Package(5, bob.m_playerID, 40));
            Assert.Equal(30, PotentialDraughtPlugin.MaximumItemQuality);
            byte[] rejection = Sent(bob, 4);
            // The static cap survives StartWorld, which resets only the pending levels and the
            // armed flag, so setting 25 here makes the later client changes visible.
            Result("maximumitemquality 25");

            BobsClient();
            // The recorded sync arriving from peer 3 leaves 25 in place; the same bytes from peer
            // 1 apply 30.
            Rpc.ReceiveAsClient(3L, sync);
            Assert.Equal(25, PotentialDraughtPlugin.MaximumItemQuality);
            Rpc.ReceiveAsClient(1L, sync);
            Assert.Equal(30, PotentialDraughtPlugin.MaximumItemQuality);
            Rpc.ReceiveAsClient(1L, rejection);
            Assert.Equal("The server rejected the command: host or administrator access is required.",
                Console.instance.m_output.Last());
        }

        [Fact]
        public void AllowAndDisableAdminPotionKeepTheIdentityAndSyncThePlayer()
        {
            PluginHost.StartWorld();
            ZNetPeer bob = ZNet.instance.Join("Bob", "steam_1001");

            // Allowing Bob puts steam_1001 in front of the seeded identity, separated by a bar,
            // and sends him a permission package with true.
            Assert.Equal("'Bob' may now use admin potions.", Result("allowadminpotion Bob"));
            Assert.Contains("AllowedPlayerIdentities = steam_1001|" + PluginHost.SeededIdentity, File.ReadAllText(PluginHost.ConfigPath));
            byte[] allowed = Sent(bob, 3);
            Assert.Equal(Package(3, bob.m_playerID, true), allowed);
            Assert.Equal("Admin-potion permission disabled for 'Bob'.", Result("disableadminpotion Bob"));
            // Disabling leaves only the seeded identity on that line and sends false.
            Assert.Contains("AllowedPlayerIdentities = " + PluginHost.SeededIdentity + "\n", File.ReadAllText(PluginHost.ConfigPath));
            Assert.Equal(Package(3, bob.m_playerID, false), Sent(bob, 3));

            Player client = BobsClient();
            // Bob's client holds one admin draught; with no permission received yet, consuming it
            // shows the refusal.
            GiveAdminDraughts(1);
            ItemDrop.ItemData draught = client.GetInventory().GetAllItems().Single();
            const string refused = "You are not authorized to use admin potions.";
            client.ConsumeItem(client.GetInventory(), draught);
            Assert.Equal(refused, client.m_messages.Last());
            // The private registration method is called through reflection so the routed
            // permission handler exists in this client world.
            AccessTools.Method(typeof(PotentialDraughtPlugin), "RegisterAdminPotionRpcs").Invoke(null, null);
            // Neither the recorded permission from peer 3 nor a routed permission from peer 3 lets
            // Bob consume the draught.
            Rpc.ReceiveAsClient(3L, allowed);
            ZRoutedRpc.instance.HandleRoutedRPC(3L, "PotentialDraught_SyncAdminPotionPermission", client.GetPlayerID(), true);
            client.ConsumeItem(client.GetInventory(), draught);
            Assert.Equal(refused, client.m_messages.Last());
            client.m_messages.Clear();
            // Only the same permission package from peer 1 ends the refusal.
            Rpc.ReceiveAsClient(1L, allowed);
            client.ConsumeItem(client.GetInventory(), draught);
            Assert.DoesNotContain(refused, client.m_messages);
        }

        [Fact]
        public void PermissionCommandsNameTheirErrorsAndCompleteConnectedNames()
        {
            PluginHost.StartWorld();
            // Two peers share the name Ann, Ghost has player info but no peer, and one player info
            // entry has a blank name.
            ZNet.instance.Join("Ann", "steam_1");
            ZNet.instance.Join("Ann", "steam_2");
            ZNet.instance.Join("bob", "steam_3");
            ZNet.instance.AddPlayerInfo("Ghost", new ZDOID(9L, 9));
            ZNet.instance.AddPlayerInfo(" ", new ZDOID(9L, 10));

            Assert.Equal("No connected player named 'Nobody' was found.", Result("allowadminpotion Nobody"));
            Assert.Equal("More than one connected player is named 'Ann'.", Result("allowadminpotion Ann"));
            Assert.Equal("'Host' is the host and is always authorized to use admin potions.", Result("disableadminpotion Host"));
            Assert.StartsWith("Found 'Ghost', but could not resolve their network peer.", Result("allowadminpotion Ghost"));
            Assert.StartsWith("Usage: allowadminpotion <player name>", PluginHost.Run("allowadminpotion"));
            // Completion lists each name once, ordered without regard to case so that bob sorts
            // between Ann and Ghost, and leaves out the blank name.
            Assert.Equal(new[] { "Ann", "bob", "Ghost", "Host" },
                CommandManager.Instance.CustomCommands.Single(c => c.Name == "disableadminpotion").CommandOptionList());
        }

        [Fact]
        public void PermissionRequestsAreAnsweredByAdminListAndIdentityInOrder()
        {
            PluginHost.StartWorld();
            ZNet.instance.m_adminList.AddRange(new[] { "steam_admin", "10.0.0.5" });
            ZNetPeer byPlatform = ZNet.instance.Join("Carol", "steam_admin");
            ZNetPeer listed = ZNet.instance.Join("Seed", PluginHost.SeededIdentity);
            ZNetPeer other = ZNet.instance.Join("Bob", "steam_1001");
            // This peer's socket address is the one on the admin list.
            var byHost = new ZNetPeer { m_uid = 9L, m_playerID = 109L, m_socket = new ZSocket2("10.0.0.5") };
            ZNet.instance.AddPeer(byHost);

            foreach (ZNetPeer peer in new[] { byPlatform, listed, other, byHost })
            {
                // Each peer requests permission; the answer is true for all but Bob, matched by
                // platform id, allowed identity and socket address in turn, and each also gets the
                // cap of 25 with its own player id.
                Rpc.ReceiveAsServer(peer.m_uid, Package(1, peer.m_playerID));
                Assert.Equal(Package(3, peer.m_playerID, peer != other), Sent(peer, 3));
                Assert.Equal(Package(6, peer.m_playerID, 25), Sent(peer, 6));
            }

            var identity = AccessTools.Method(typeof(PotentialDraughtPlugin), "GetPeerIdentity");
            ZNetPeer[] peers =
            {
                new ZNetPeer { m_uid = 5L, m_playfabId = "pf", m_socket = new ZPlayFabSocket(new PlatformUserID("steam_5"), "host5") },
                new ZNetPeer { m_uid = 6L, m_playfabId = "pf", m_socket = new ZPlayFabSocket(PlatformUserID.None, "host6") },
                new ZNetPeer { m_uid = 7L, m_playfabId = " pf7 " },
                new ZNetPeer { m_uid = 8L }
            };
            // Identity falls back in order: the PlayFab socket's platform user id, the socket's
            // host name when that id is None, the trimmed PlayFab id prefixed with playfab:, then
            // the uid prefixed with peer:. Peer 5 shows the socket id winning over its PlayFab id.
            Assert.Equal(new[] { "steam_5", "host6", "playfab:pf7", "peer:8" }, peers.Select(p => identity.Invoke(null, new object[] { p })));
        }

        [Fact]
        public void PurgeEmptiesWorldStorageAndOtherPlayersButSparesTheRequester()
        {
            Player host = PluginHost.StartWorld();
            GiveAdminDraughts(6);
            // The two containers hold 2 and 3 admin draughts, giving the 5 removed in the report,
            // and Bob is the one other connected player.
            ZDO loaded = Container.Stash(Admin, 2, false);
            ZDO stored = Container.Stash(Admin, 3, true);
            ZNetPeer bob = ZNet.instance.Join("Bob", "steam_1001");

            Assert.Equal("Purge complete: removed 5 admin potions from world storage and delivered the inventory " +
                "purge to 1 other connected player.", Result("purgeadminpotions"));
            foreach (ZDO chest in new[] { loaded, stored })
            {
                // Each container's item list is loaded from its ZDO string into a scratch
                // inventory to count what is left.
                var inventory = new Inventory("Chest", null, 5, 2);
                inventory.Load(new ZPackage(chest.GetString(ZDOVars.s_items)));
                Assert.Equal(0, AdminDraughts(inventory));
            }
            Assert.Equal(1, AdminDraughts(host.GetInventory()));
            // The purge sent to Bob is kept to be replayed on his client.
            byte[] purge = Sent(bob, 8);
            // An extra argument only prints usage.
            Assert.StartsWith("Usage: purgeadminpotions", PluginHost.Run("purgeadminpotions now"));

            // A purge request from Bob is rejected and the host's count stays at 1.
            Rpc.ReceiveAsServer(bob.m_uid, Package(7, bob.m_playerID));
            Assert.Equal(1, AdminDraughts(host.GetInventory()));
            byte[] rejection = Sent(bob, 4);

            Player client = BobsClient();
            GiveAdminDraughts(2);
            // A purge from peer 1 naming the client's own player id leaves its draughts, as does
            // the recorded purge arriving from peer 3.
            Rpc.ReceiveAsClient(1L, Package(8, client.GetPlayerID()));
            Rpc.ReceiveAsClient(3L, purge);
            Assert.Equal(2, AdminDraughts(client.GetInventory()));
            // The recorded purge from peer 1 removes both draughts and tells the player how many
            // were taken.
            Rpc.ReceiveAsClient(1L, purge);
            Assert.Equal(0, AdminDraughts(client.GetInventory()));
            Assert.Equal("An administrator removed 2 Absolute Potential potions from your inventory.", client.m_messages.Last());
            Rpc.ReceiveAsClient(1L, rejection);
            Assert.StartsWith("The server rejected the purge", Console.instance.m_output.Last());
        }

        [Fact]
        public void RoutedPurgeRunsEverywhereOnlyFromTheServerForAnAdmin()
        {
            PluginHost.StartWorld();
            // Registers the routed purge handlers through reflection in the host world.
            AccessTools.Method(typeof(PotentialDraughtPlugin), "RegisterAdminPotionRpcs").Invoke(null, null);
            ZNet.instance.m_adminList.Add("steam_admin");
            ZNetPeer carol = ZNet.instance.Join("Carol", "steam_admin");
            ZNetPeer bob = ZNet.instance.Join("Bob", "steam_1001");
            GiveAdminDraughts(3);
            const string request = "PotentialDraught_RequestAdminPotionPurge", execute = "PotentialDraught_ExecuteAdminPotionPurge";

            // Execute calls from Bob and from the host naming its own id 101, plus a request from
            // non-admin Bob, all leave the host's 3 draughts and route nothing to Bob.
            ZRoutedRpc.instance.HandleRoutedRPC(bob.m_uid, execute, bob.m_playerID);
            ZRoutedRpc.instance.HandleRoutedRPC(1L, execute, 101L);
            ZRoutedRpc.instance.HandleRoutedRPC(bob.m_uid, request, bob.m_playerID);
            Assert.Equal(3, AdminDraughts(Player.m_localPlayer.GetInventory()));
            Assert.Empty(bob.m_sent.Where(s => s.Key == execute));

            // Carol's platform id is on the admin list, so her request purges the host and routes
            // execute to both peers with her player id as its argument.
            ZRoutedRpc.instance.HandleRoutedRPC(carol.m_uid, request, carol.m_playerID);
            Assert.Equal(0, AdminDraughts(Player.m_localPlayer.GetInventory()));
            foreach (ZNetPeer peer in new[] { carol, bob })
                Assert.Equal(carol.m_playerID, peer.m_sent.Single(s => s.Key == execute).Value[0]);
        }
    }
}
