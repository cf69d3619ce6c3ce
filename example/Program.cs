// The host's part, as the game and BepInEx do it: load the plug-in, build the catalogs and show
// what a player would see of the load.
using System;
using System.Collections.Generic;
using BearHoney;
using BepInEx;
using RoR2;
using RoR2.UI.LogBook;
using UnityEngine;
using UnityEngine.Networking;

Paths.ConfigPath = args.Length > 0 ? args[0] : "BepInEx/config";
NetworkServer.active = true;
new GameObject("BepInEx_Manager").AddComponent<BearHoneyPlugin>();
ContentManager.BuildCatalogs();

foreach (string language in new[] { "en", "zh-CN" })
{
    foreach (string prefix in new[] { "BEARHONEY_EQUIP", "BEARHONEY_AFF" })
    {
        Console.WriteLine($"--- {language} {prefix}");
        foreach (string part in new[] { "NAME", "PICKUP", "DESC", "LORE" })
        {
            Console.WriteLine($"{part}: {Language.GetString(prefix + "_" + part, language)}");
        }
    }
}
Console.WriteLine($"Cooldown of {BearHoneyPlugin.HoneyEquipment.name}: {BearHoneyPlugin.HoneyEquipment.cooldown}s");
Console.WriteLine($"Tier of {BearHoneyPlugin.HoneyAffliction.name}: {BearHoneyPlugin.HoneyAffliction.tier}");
List<string> entries = LogBookController.GetItemEntries().ConvertAll(i => i.name);
Console.WriteLine("Logbook item entries: " + (entries.Count > 0 ? string.Join(", ", entries) : "(none)"));
