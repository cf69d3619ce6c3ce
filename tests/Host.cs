// The host's part for the tests, as the example does it: a fresh game, the plug-in loaded with a
// config file of the test's own, the catalogs built, and a player on the host.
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

        public static BearHoneyPlugin Load(string config = null)
        {
            ContentManager.NewGame();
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

        public static EquipmentSlot Player(float luck = 0f)
        {
            GameObject masterObject = new GameObject("Player");
            masterObject.AddComponent<CharacterMaster>().luck = luck;
            masterObject.AddComponent<Inventory>().currentEquipment = BearHoneyPlugin.HoneyEquipment;
            GameObject bodyObject = new GameObject("PlayerBody");
            bodyObject.AddComponent<NetworkIdentity>();
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.master = masterObject.GetComponent<CharacterMaster>();
            body.baseDamage = 12f;
            body.baseAttackSpeed = 1f;
            body.baseMoveSpeed = 7f;
            body.baseRegen = 2.5f;
            body.baseMaxHealth = 110f;
            body.baseArmor = 20f;
            body.baseMaxShield = 100f;
            body.RecalculateStats();
            return bodyObject.AddComponent<EquipmentSlot>();
        }
    }
}
