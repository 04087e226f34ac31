using System.Globalization;
using System.IO;
using PotentialDraught;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the plugin once, as the example does (Harmony patches can be applied only once per
    /// process), and starts a fresh world for each test. The settings file is seeded with an
    /// allowed identity first, so its reading at load can be seen.
    /// </summary>
    internal static class PluginHost
    {
        internal const string ConfigPath = "BepInEx/config/" + PotentialDraughtPlugin.PluginGuid + ".cfg";
        internal const string SeededIdentity = "steam_seeded";

        internal static Player StartWorld(string playerName = "Host", bool isServer = true, long uid = 1L, long playerID = 101L)
        {
            if (PotentialDraughtPlugin.Instance == null)
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, "[Admin Potion]\nAllowedPlayerIdentities = " + SeededIdentity + "\n");
                new GameObject("BepInEx_Manager").AddComponent<PotentialDraughtPlugin>();
            }
            PotentialDraughtPlugin.PendingAdminUpgradeLevels = 1;
            PotentialDraughtPlugin.AdminLevelOverrideArmed = false;
            return Game.StartWorld(playerName, isServer, uid, playerID);
        }

        /// <summary>Runs a console line as the game's console does and returns what it printed last.</summary>
        internal static string Run(string line)
        {
            Assert.True(Console.instance.TryRunCommand(line), line);
            return Console.instance.m_output[Console.instance.m_output.Count - 1];
        }
    }
}
