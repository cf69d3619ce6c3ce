// Stand-in for the game's content registry, pickup catalog, language and logbook. The members marked
// (host) do what the game does for a plug-in: build the catalogs, start a fresh game, list the logbook.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class ContentManager
    {
        internal static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        internal static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        internal static bool Register<T>(List<T> defs, T def) where T : ScriptableObject
        {
            if (!def || defs.Exists(d => d == def || d.name == def.name)) return false;
            defs.Add(def);
            return true;
        }

        // (host) Gives each registered item and equipment its index, in order, and a PickupDef.
        public static void BuildCatalogs()
        {
            PickupCatalog.pickupDefs.Clear();
            for (int i = 0; i < itemDefs.Count; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
                PickupCatalog.pickupDefs.Add(new PickupDef { itemIndex = (ItemIndex)i, nameToken = itemDefs[i].nameToken, displayPrefab = itemDefs[i].pickupModelPrefab });
            }
            for (int i = 0; i < equipmentDefs.Count; i++)
            {
                equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
                PickupCatalog.pickupDefs.Add(new PickupDef { equipmentIndex = (EquipmentIndex)i, nameToken = equipmentDefs[i].nameToken, displayPrefab = equipmentDefs[i].pickupModelPrefab });
            }
        }

        // (host) A fresh game: registered content, catalogs, language, assets, sound bank, what was
        // recorded, every object, coroutine and Harmony patch of the last one are forgotten.
        public static void NewGame()
        {
            foreach (Object o in Object.live.ToArray()) Object.Destroy(o);
            Time.Forget();
            new Harmony("host").UnpatchAll();
            itemDefs.Clear();
            equipmentDefs.Clear();
            buffDefs.Clear();
            PickupCatalog.pickupDefs.Clear();
            Language.strings.Clear();
            Addressables.ResourceLocator.assets.Clear();
            Util.soundBank.Clear();
            Util.playedSounds.Clear();
            NetworkSoundEventCatalog.events.Clear();
            GenericPickupController.pickupMessages.Clear();
        }
    }

    public sealed class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public GameObject displayPrefab;
    }

    public readonly struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object other) => other is PickupIndex p && p == this;
        public override int GetHashCode() => value;
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            new PickupIndex(itemIndex == ItemIndex.None ? -1 : pickupDefs.FindIndex(p => p.itemIndex == itemIndex));

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) =>
            new PickupIndex(equipmentIndex == EquipmentIndex.None ? -1 : pickupDefs.FindIndex(p => p.equipmentIndex == equipmentIndex));

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) =>
            pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Count ? pickupDefs[pickupIndex.value] : null;
    }

    public static class Language
    {
        internal static readonly Dictionary<(string, string), string> strings = new Dictionary<(string, string), string>();

        // (host) That language's text, else English, else the token.
        public static string GetString(string token, string language) =>
            strings.TryGetValue((language, token), out string text) || strings.TryGetValue(("en", token), out text) ? text : token;
    }
}

namespace RoR2.UI.LogBook
{
    public static class LogBookController
    {
        // The game keeps NoTier items out of its logbook.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool CanSelectItemEntry(ItemDef itemDef) => itemDef.tier != ItemTier.NoTier;

        // (host) The logbook's item entries: each catalog item that CanSelectItemEntry lets in.
        public static List<ItemDef> GetItemEntries() => ContentManager.itemDefs.FindAll(CanSelectItemEntry);
    }
}
