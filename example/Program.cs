// The host's part, as the game and BepInEx do it: put the game's assets in, load the plug-in, build
// the catalogs, show what a player would see of the load and the pickup model, then play one short
// run with the equipment.
using System;
using System.Collections.Generic;
using BearHoney;
using BepInEx;
using RoR2;
using RoR2.UI.LogBook;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

Paths.ConfigPath = args.Length > 0 ? args[0] : "BepInEx/config";
NetworkServer.active = true;
GameAssets.Add();
new GameObject("BepInEx_Manager").AddComponent<BearHoneyPlugin>();
ContentManager.BuildCatalogs();

EquipmentDef honey = BearHoneyPlugin.HoneyEquipment;
ItemDef sickness = BearHoneyPlugin.HoneyAffliction;
foreach (string language in new[] { "en", "zh-CN" })
{
    foreach ((string name, string pickup, string description, string lore) in new[]
    {
        (honey.nameToken, honey.pickupToken, honey.descriptionToken, honey.loreToken),
        (sickness.nameToken, sickness.pickupToken, sickness.descriptionToken, sickness.loreToken),
    })
    {
        Console.WriteLine($"--- [{language}] {Language.GetString(name, language)}");
        Console.WriteLine("Pickup: " + Language.GetString(pickup, language));
        Console.WriteLine("Description: " + Language.GetString(description, language));
        Console.WriteLine("Lore: " + Language.GetString(lore, language));
    }
}
Console.WriteLine($"Cooldown of {honey.name}: {honey.cooldown}s");
Console.WriteLine($"Tier of {sickness.name}: {sickness.tier}");
List<string> entries = LogBookController.GetItemEntries().ConvertAll(i => i.name);
Console.WriteLine("Logbook item entries: " + (entries.Count > 0 ? string.Join(", ", entries) : "(none)"));

GameObject model = honey.pickupModelPrefab;
Console.WriteLine("Pickup model: " + (model ? model.name : "(none)"));
if (model)
{
    foreach (Transform part in model.transform)
    {
        Material material = part.GetComponent<MeshRenderer>().sharedMaterial;
        Console.WriteLine($"  {part.gameObject.name}: {part.GetComponent<MeshFilter>().sharedMesh.vertices.Length} vertices, " +
            $"colour {material.GetColor("_Color")}, emission {material.GetColor("_EmissionColor")}");
    }
}

// A short run: the game's sound bank holds the tonic's sound, and a player on the host holds the
// equipment.
Util.soundBank.Add(BearHoneyPlugin.TonicUseSound);
EquipmentSlot slot = Player.Create();
CharacterBody body = slot.characterBody;

void PrintStats(string when) => Console.WriteLine($"{when}: damage {body.damage:0.##}, attack speed {body.attackSpeed:0.##}, " +
    $"move speed {body.moveSpeed:0.##}, regen {body.regen:0.##}, max health {body.maxHealth:0.##}, armor {body.armor:0.##}, shield {body.maxShield:0.##}");

PrintStats("Before");
Console.WriteLine("Use Bottled Honey: " + (slot.ExecuteIfReady() ? "used" : "refused"));
PrintStats("During the buff");
Console.WriteLine("Use it again at once: " + (slot.ExecuteIfReady() ? "used" : "refused (cooldown)"));
Time.Simulate(BearHoneyPlugin.CfgBuffDuration.Value + 1f);
Console.WriteLine($"After {Time.time:0.#}s: Honey Sickness x{body.inventory.GetItemCountEffective(sickness)}");
PrintStats("After the buff");

// A player on the host, as the game sets one up: a master with an inventory holding Bottled Honey,
// and a body with its stats and an equipment slot.
public static class Player
{
    public static EquipmentSlot Create()
    {
        GameObject masterObject = new GameObject("Player");
        masterObject.AddComponent<CharacterMaster>();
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

// The game's own assets that the plug-in loads, as placeholders: the fruit's pickup, whose material
// is the template of the bottle's, and the tonic's pickup, the fallback model.
public static class GameAssets
{
    public const string Fruit = "RoR2/Base/Fruit/PickupFruit.prefab";
    public const string Tonic = "RoR2/Base/Tonic/PickupTonic.prefab";

    public static void Add()
    {
        GameObject fruit = new GameObject("PickupFruit");
        GameObject fruitMesh = new GameObject("mdlFruit");
        fruitMesh.transform.SetParent(fruit.transform, false);
        Material material = new Material(new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor"));
        material.name = "matFruit";
        material.SetColor("_Color", new Color(0.8f, 0.25f, 0.2f));
        fruitMesh.AddComponent<MeshRenderer>().sharedMaterial = material;
        Addressables.ResourceLocator.Add(Fruit, fruit);
        Addressables.ResourceLocator.Add(Tonic, new GameObject("PickupTonic"));
    }
}
