// Stand-in for R2API, the game's modding library: it registers content for the game's catalogs,
// adds language tokens and lets a plug-in change a body's stats when they are recalculated.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddBuffDef(BuffDef buffDef) => ContentManager.Register(ContentManager.buffDefs, buffDef);
    }

    public static class ItemAPI
    {
        public static bool Add(CustomEquipment equipment) => ContentManager.Register(ContentManager.equipmentDefs, equipment.EquipmentDef);

        public static bool Add(CustomItem item) => ContentManager.Register(ContentManager.itemDefs, item.ItemDef);
    }

    public sealed class CustomEquipment
    {
        public CustomEquipment(EquipmentDef equipmentDef, ItemDisplayRule[] itemDisplayRules)
        {
            EquipmentDef = equipmentDef;
        }

        public EquipmentDef EquipmentDef { get; }
    }

    public sealed class CustomItem
    {
        /// <summary>
        /// The unlockable and the display rules are dropped here, as they are in CustomEquipment;
        /// R2API keeps the display rules and sets the unlockable on the ItemDef.
        /// </summary>
        public CustomItem(string name, string nameToken, string descriptionToken, string loreToken, string pickupToken,
            Sprite pickupIconSprite, GameObject pickupModelPrefab, ItemTag[] tags, ItemTier tier, bool hidden,
            bool canRemove, UnlockableDef unlockableDef, ItemDisplayRule[] itemDisplayRules)
        {
            ItemDef = ScriptableObject.CreateInstance<ItemDef>();
            ItemDef.name = name;
            ItemDef.nameToken = nameToken;
            ItemDef.descriptionToken = descriptionToken;
            ItemDef.loreToken = loreToken;
            ItemDef.pickupToken = pickupToken;
            ItemDef.pickupIconSprite = pickupIconSprite;
            ItemDef.pickupModelPrefab = pickupModelPrefab;
            ItemDef.tags = tags;
            ItemDef.tier = tier;
            ItemDef.hidden = hidden;
            ItemDef.canRemove = canRemove;
        }

        public ItemDef ItemDef { get; }
    }

    public static class LanguageAPI
    {
        public static void Add(string token, string text) => Add(token, text, "en");

        public static void Add(string token, string text, string language) => Language.strings[(language, token)] = text;
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        public sealed class StatHookEventArgs
        {
            public float damageTotalMult = 1f;
            public float attackSpeedTotalMult = 1f;
            public float moveSpeedTotalMult = 1f;
            public float regenTotalMult = 1f;
            public float healthTotalMult = 1f;
            public float armorAdd;
            public float baseShieldAdd;
            public float baseCurseAdd;
        }

        internal static StatHookEventArgs Raise(CharacterBody body)
        {
            StatHookEventArgs args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
