// Stand-in for the game's content definitions and the enums and values that src/ names.
using UnityEngine;

namespace RoR2
{
    public sealed class EquipmentDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public float cooldown;
        public bool canDrop, enigmaCompatible, canBeRandomlyTriggered, isLunar, isBoss;
        public ColorCatalog.ColorIndex colorIndex;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public sealed class ItemDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public ItemTag[] tags;
        public bool hidden, canRemove;
        public ItemIndex itemIndex = ItemIndex.None;
        private ItemTier deprecatedTier;

        /// <summary>
        /// This stub only reads and writes deprecatedTier. The game's property goes through the
        /// item's ItemTierDef when one is set.
        /// </summary>
        public ItemTier tier
        {
            get => deprecatedTier;
            set => deprecatedTier = value;
        }
    }

    public sealed class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff, isCooldown, isHidden;
        public Sprite iconSprite;
    }

    public sealed class UnlockableDef : ScriptableObject
    {
    }

    public struct ItemDisplayRule
    {
    }

    public enum ItemTag { Any, Damage, Healing, Utility, CanBeTemporary, OnKillEffect }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }

    public enum ItemIndex { None = -1 }

    public enum EquipmentIndex { None = -1 }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, Equipment }
    }
}
