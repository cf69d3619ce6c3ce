/*
 * Checks what loading the plugin sets up: the config file with its defaults and clamped values,
 * the three icon sprites, the affliction item's place in the pickup catalog and logbook, the two
 * Harmony patches, and that destroying the plugin stops its event handlers. Each test starts from
 * Host.Load, optionally given config text, and then reads the plugin's static definitions.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI.LogBook;
using UnityEngine;
using Xunit;

namespace BearHoney.Tests
{
    public class LoadTests
    {
        [Fact]
        public void FirstLoadWritesTheConfigFileWithItsDefaults()
        {
            Host.Load();

            // The first load writes every default to the file. So the file already holds each key,
            // although the test passed no config text.
            string text = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("[General]", text);
            Assert.Contains("Cooldown = 45", text);
            Assert.Contains("DamageMultiplier = 1.3", text);
            Assert.Contains("AfflictionChance = 0.2", text);
            Assert.Contains("UseCustomModel = True", text);
        }

        [Fact]
        public void AnEditedConfigIsReadBackClampedAndShownInTheDescription()
        {
            // Cooldown 9999 is above the cap, so it reads back as 600 and the file is rewritten
            // with 600. DamageMultiplier 1.5 shows in the description as +50%, since (1.5 - 1) ×
            // 100 = 50.
            Host.Load("[General]\nCooldown = 9999\n[BuffStats]\nDamageMultiplier = 1.5\n");

            Assert.Equal(600f, BearHoneyPlugin.HoneyEquipment.cooldown);
            string description = Language.GetString(BearHoneyPlugin.HoneyEquipment.descriptionToken, "en");
            Assert.Contains("by <style=cIsDamage>+50%</style>", description);
            Assert.Contains("Cooldown = 600", File.ReadAllText(Host.ConfigFile));
        }

        [Fact]
        public void TheThreeIconsLoadAsSpritesOfThePngsSize()
        {
            Host.Load();

            foreach (Sprite icon in new[] { BearHoneyPlugin.HoneyEquipment.pickupIconSprite, BearHoneyPlugin.HoneyBuff.iconSprite, BearHoneyPlugin.HoneyAffliction.pickupIconSprite })
            {
                // Sprite's implicit bool conversion is false for a null or destroyed sprite, so
                // this catches an icon that failed to load.
                Assert.True(icon);
                Assert.Equal(64, icon.texture.width);
                Assert.Equal(64f, icon.rect.height);
            }
        }

        [Fact]
        public void HoneySicknessIsNoTierAndInTheCatalogButNotInTheLogbook()
        {
            Host.Load();

            ItemDef sickness = BearHoneyPlugin.HoneyAffliction;
            Assert.Equal(ItemTier.NoTier, sickness.tier);
            // The item has a pickup index even though it has no tier, yet it must stay out of the
            // logbook entries.
            Assert.NotEqual(PickupIndex.none, PickupCatalog.FindPickupIndex(sickness.itemIndex));
            Assert.DoesNotContain(sickness, LogBookController.GetItemEntries());
        }

        [Fact]
        public void BothHarmonyPatchesAreApplied()
        {
            Host.Load();

            // Both instance and static members, public or not, are searched, because the patched
            // game methods need not be public.
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Patches action = Harmony.GetPatchInfo(typeof(EquipmentSlot).GetMethod("PerformEquipmentAction", any));
            Patches logbook = Harmony.GetPatchInfo(typeof(LogBookController).GetMethod("CanSelectItemEntry", any));
            // The owner id identifies the plugin's own Harmony instance, so patches from any other
            // owner don't satisfy this.
            Assert.Contains(action.Prefixes, p => p.owner == "com.bearhoney.RoR2.harmony");
            Assert.Contains(logbook.Postfixes, p => p.owner == "com.bearhoney.RoR2.harmony");
        }

        [Fact]
        public void DestroyingThePluginUnsubscribesItsThreeHandlers()
        {
            BearHoneyPlugin plugin = Host.Load("[Affliction]\nAfflictionChance = 1\n");
            EquipmentSlot slot = Player.Create();
            CharacterBody body = slot.characterBody;
            // With chance 1 this first use shows the handlers were live: the buff lifts base
            // damage 12 to 15.6 and records one pending stack.
            Assert.True(slot.ExecuteIfReady());
            Assert.Equal(12f * 1.3f, body.damage, 3);

            // After the plugin is destroyed, a stat recalculation, a death and the buff's timed
            // end all run with none of its handlers attached.
            Object.Destroy(plugin);
            body.RecalculateStats();
            GlobalEventManager.OnCharacterDeath(new DamageReport(body));
            Time.Simulate(25f);

            // Damage falls back to the base 12, no sickness is given, and the pending count stays
            // at 1 because nothing consumed it.
            Assert.Equal(12f, body.damage);
            Assert.Equal(0, body.inventory.GetItemCountEffective(BearHoneyPlugin.HoneyAffliction));
            Assert.Equal(1, body.master.GetComponent<HoneyTracker>().pendingCount);
        }
    }
}
