// Stand-in for the game's characters: a player's master (luck), body (stats and timed buffs),
// inventory and equipment slot, and the server's death event. The host sets them up.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public sealed class CharacterMaster : MonoBehaviour
    {
        public float luck;
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        private readonly List<(BuffDef buff, float timeLeft)> timedBuffs = new List<(BuffDef, float)>();
        private CharacterMaster _master;

        public static event Action<CharacterBody, BuffDef> onBuffFinalStackLost;

        public float baseDamage, baseAttackSpeed, baseMoveSpeed, baseRegen, baseMaxHealth, baseArmor, baseMaxShield;
        public float damage, attackSpeed, moveSpeed, regen, maxHealth, armor, maxShield;

        // (host) The body's master; its Inventory is the body's, and a change to it recalculates the stats.
        public CharacterMaster master
        {
            get => _master;
            set
            {
                _master = value;
                if (inventory) inventory.onInventoryChanged += RecalculateStats;
            }
        }

        public Inventory inventory => _master ? _master.GetComponent<Inventory>() : null;

        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();

        public bool HasBuff(BuffDef buffDef) => timedBuffs.Exists(b => b.buff == buffDef);

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            int held = timedBuffs.FindIndex(b => b.buff == buffDef);
            if (held >= 0 && !buffDef.canStack) timedBuffs[held] = (buffDef, duration);
            else timedBuffs.Add((buffDef, duration));
            RecalculateStats();
        }

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                BuffDef buff = timedBuffs[i].buff;
                timedBuffs[i] = (buff, timedBuffs[i].timeLeft - Time.fixedDeltaTime);
                if (timedBuffs[i].timeLeft > 0f) continue;
                timedBuffs.RemoveAt(i);
                RecalculateStats();
                if (!HasBuff(buff)) onBuffFinalStackLost?.Invoke(this, buff);
            }
        }

        public void RecalculateStats()
        {
            // Only the base values and the RecalculateStatsAPI hooks feed the stats in this stub.
            // The game's RecalculateStats also applies level scaling, items and buffs.
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.Raise(this);
            damage = baseDamage * args.damageTotalMult;
            attackSpeed = baseAttackSpeed * args.attackSpeedTotalMult;
            moveSpeed = baseMoveSpeed * args.moveSpeedTotalMult;
            regen = baseRegen * args.regenTotalMult;
            armor = baseArmor + args.armorAdd;
            maxShield = baseMaxShield + args.baseShieldAdd;
            maxHealth = baseMaxHealth * args.healthTotalMult / (1f + args.baseCurseAdd);
        }
    }

    public sealed class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        internal event Action onInventoryChanged;

        // (host) The equipment held, and whether it is disabled.
        public EquipmentDef currentEquipment;
        public bool equipmentDisabled;

        public bool GetEquipmentDisabled() => equipmentDisabled;

        public void GiveItemPermanent(ItemDef itemDef, int count)
        {
            items[itemDef] = GetItemCountEffective(itemDef) + count;
            onInventoryChanged?.Invoke();
        }

        public int GetItemCountEffective(ItemDef itemDef) => items.TryGetValue(itemDef, out int count) ? count : 0;
    }

    public sealed class EquipmentSlot : MonoBehaviour
    {
        private float cooldownLeft;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        // (host) Uses the current equipment unless its cooldown runs; a use that succeeds starts it.
        public bool ExecuteIfReady()
        {
            EquipmentDef equipmentDef = characterBody && characterBody.inventory ? characterBody.inventory.currentEquipment : null;
            if (cooldownLeft > 0f || !equipmentDef || !PerformEquipmentAction(equipmentDef)) return false;
            cooldownLeft = equipmentDef.cooldown;
            return true;
        }

        // The game holds no equipment of its own here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PerformEquipmentAction(EquipmentDef equipmentDef) => false;

        private void FixedUpdate() => cooldownLeft -= Time.fixedDeltaTime;
    }

    public sealed class DamageReport
    {
        public DamageReport(CharacterBody victimBody)
        {
            this.victimBody = victimBody;
        }

        public readonly CharacterBody victimBody;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathServer;

        // (host) A body's death, which the server announces.
        public static void OnCharacterDeath(DamageReport damageReport)
        {
            if (NetworkServer.active) onCharacterDeathServer?.Invoke(damageReport);
        }
    }
}
