// The host's part for the tests, as the example does it: a fresh game (with the game's assets or
// without), the plug-in loaded with a config file of the test's own, and the catalogs built.
// Players and the game's assets come from the example.
using System;
using System.IO;
using BearHoney;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BearHoney.Tests
{
    internal static class Host
    {
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, BearHoneyPlugin.PluginGuid + ".cfg");

        public static BearHoneyPlugin Load(string config = null, bool gameAssets = false)
        {
            ContentManager.NewGame();
            if (gameAssets) GameAssets.Add();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "BearHoneyTests", Guid.NewGuid().ToString("N"));
            if (config != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigFile, config);
            }
            NetworkServer.active = true;
            BearHoneyPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<BearHoneyPlugin>();
            ContentManager.BuildCatalogs();
            return plugin;
        }
    }
}
