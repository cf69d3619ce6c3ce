/*
 * Uses the honey equipment through a created player's equipment slot and checks the buff, the use
 * sound's network or local path, the refused uses, and the buff's stat changes. It also checks how
 * pending stacks become Honey Sickness when the buff ends or the holder dies. A HoneyTracker on
 * the master counts a pending stack per use and is gone once the stacks are settled. The
 * AfflictionChance in the config text decides whether a pending stack is given: these tests use 1
 * to give it and 0 to withhold it.
 */
using BearHoney;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace BearHoney.Tests
{
    public class UseTests
    {
        private const string ChanceOne = "[Affliction]\nAfflictionChance = 1\n";
        private const string ChanceZero = "[Affliction]\nAfflictionChance = 0\n";

        [Fact]
        public void UsingItAddsTheBuffPlaysTheSoundAndRecordsAStackUntilTheCooldownEnds()
        {
            Host.Load("[General]\nCooldown = 5\nBuffDuration = 3\n" + ChanceOne);
            // The sound has to be in the sound bank to be recorded as played locally.
            Util.soundBank.Add(BearHoneyPlugin.TonicUseSound);
            EquipmentSlot slot = Player.Create();
            CharacterBody body = slot.characterBody;

            Assert.True(slot.ExecuteIfReady());
            Assert.True(body.HasBuff(BearHoneyPlugin.HoneyBuff));
            Assert.Equal(new[] { BearHoneyPlugin.TonicUseSound }, Util.playedSounds);
            Assert.Equal(1, body.master.GetComponent<HoneyTracker>().pendingCount);
            // A second use during the cooldown is refused.
            Assert.False(slot.ExecuteIfReady());

            // Buff 3 s, cooldown 5 s. At 2.9 s both still run. After 2.2 s more (5.1 s in total)
            // both have ended, so the buff is gone and a new use succeeds.
            Time.Simulate(2.9f);
            Assert.True(body.HasBuff(BearHoneyPlugin.HoneyBuff));
            Assert.False(slot.ExecuteIfReady());
            Time.Simulate(2.2f);
            Assert.False(body.HasBuff(BearHoneyPlugin.HoneyBuff));
            Assert.True(slot.ExecuteIfReady());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheSoundGoesOverTheNetworkWhenTheCatalogHoldsItElseItPlaysLocally(bool inCatalog)
        {
            Host.Load(ChanceZero);
            // A sound registered in the network catalog and one in the local sound bank end up
            // recorded the same way.
            if (inCatalog) NetworkSoundEventCatalog.Register(BearHoneyPlugin.TonicUseSound);
            else Util.soundBank.Add(BearHoneyPlugin.TonicUseSound);

            Assert.True(Player.Create().ExecuteIfReady());
            Assert.Equal(new[] { BearHoneyPlugin.TonicUseSound }, Util.playedSounds);
        }

        [Theory]
        [InlineData("client")]
        [InlineData("disabled")]
        [InlineData("no inventory")]
        public void AUseOnAClientWithTheEquipmentDisabledOrWithNoInventoryChangesNothing(string refusal)
        {
            Host.Load(ChanceOne);
            Util.soundBank.Add(BearHoneyPlugin.TonicUseSound);
            EquipmentSlot slot = Player.Create();
            CharacterBody body = slot.characterBody;
            // Each case blocks the use a different way: the server is not active, the equipment is
            // disabled, or the inventory is destroyed.
            if (refusal == "client") NetworkServer.active = false;
            if (refusal == "disabled") body.inventory.equipmentDisabled = true;
            if (refusal == "no inventory") Object.Destroy(body.inventory);

            Assert.False(slot.ExecuteIfReady());
            Assert.False(body.HasBuff(BearHoneyPlugin.HoneyBuff));
            Assert.Empty(Util.playedSounds);
            // A refused use creates no tracker at all.
            Assert.Null(body.master.GetComponent<HoneyTracker>());
        }

        [Fact]
        public void TheBuffCarriesTheConfiguredStatsAndAShieldBonusThatDoesNotCompound()
        {
            Host.Load(ChanceZero);
            EquipmentSlot slot = Player.Create();
            CharacterBody body = slot.characterBody;

            slot.ExecuteIfReady();
            // Recalculating twice shows that the shield bonus is set afresh each time rather than
            // added again.
            body.RecalculateStats();
            body.RecalculateStats();

            // Expected values: damage 12×1.3 = 15.6, move 7×1.2 = 8.4, regen 2.5×1.5 = 3.75, max
            // health 110×1.15 = 126.5, armor 20→30, shield 100→115.
            Assert.Equal(12f * 1.3f, body.damage, 3);
            Assert.Equal(1.2f, body.attackSpeed, 3);
            Assert.Equal(7f * 1.2f, body.moveSpeed, 3);
            Assert.Equal(2.5f * 1.5f, body.regen, 3);
            Assert.Equal(110f * 1.15f, body.maxHealth, 3);
            Assert.Equal(30f, body.armor, 3);
            Assert.Equal(115f, body.maxShield, 3);

            // Once the buff has ended, the base damage, armor and shield return.
            Time.Simulate(21f);
            Assert.Equal(12f, body.damage, 3);
            Assert.Equal(20f, body.armor, 3);
            Assert.Equal(100f, body.maxShield, 3);
        }

        [Theory]
        [InlineData(1f, 1)]
        [InlineData(0f, 0)]
        public void WhenTheBuffEndsThePendingStacksBecomeHoneySickness(float chance, int given)
        {
            // The chance is spliced into the config text, so 1 gives the stack and 0 withholds it.
            Host.Load("[Affliction]\nAfflictionChance = " + chance + "\n");
            CharacterBody body = Player.Create().characterBody;
            body.GetComponent<EquipmentSlot>().ExecuteIfReady();

            Time.Simulate(21f);

            Assert.Equal(given, body.inventory.GetItemCountEffective(BearHoneyPlugin.HoneyAffliction));
            // Each stack that is given shows one pickup message.
            Assert.Equal(given, GenericPickupController.pickupMessages.Count);
            Assert.Null(body.master.GetComponent<HoneyTracker>());
        }

        [Fact]
        public void ADeathGivesThePendingStacksAndTheBuffsEndGivesNothingMore()
        {
            Host.Load(ChanceOne);
            CharacterBody body = Player.Create().characterBody;
            body.GetComponent<EquipmentSlot>().ExecuteIfReady();

            // A death settles the pending stack at once, so the buff's later end finds nothing
            // left to give: still one stack and one message.
            GlobalEventManager.OnCharacterDeath(new DamageReport(body));
            Assert.Equal(1, body.inventory.GetItemCountEffective(BearHoneyPlugin.HoneyAffliction));
            Time.Simulate(21f);
            Assert.Equal(1, body.inventory.GetItemCountEffective(BearHoneyPlugin.HoneyAffliction));
            Assert.Single(GenericPickupController.pickupMessages);
        }

        [Fact]
        public void HoneySicknessCompoundsPerStackAndAddsCurseOutsideTheBuffOnly()
        {
            Host.Load(ChanceZero);
            EquipmentSlot slot = Player.Create();
            CharacterBody body = slot.characterBody;

            // Three stacks compound: 0.95³ = 0.857375, applied to damage, attack speed, move speed
            // and regen. The curse reduces max health to 110/1.3 ≈ 84.6.
            body.inventory.GiveItemPermanent(BearHoneyPlugin.HoneyAffliction, 3);
            Assert.Equal(12f * 0.857375f, body.damage, 3);
            Assert.Equal(0.857375f, body.attackSpeed, 3);
            Assert.Equal(7f * 0.857375f, body.moveSpeed, 3);
            Assert.Equal(2.5f * 0.857375f, body.regen, 3);
            Assert.Equal(110f / 1.3f, body.maxHealth, 3);

            // While the buff is active, its values apply and neither the sickness penalties nor
            // the curse show.
            slot.ExecuteIfReady();
            Assert.Equal(12f * 1.3f, body.damage, 3);
            Assert.Equal(110f * 1.15f, body.maxHealth, 3);
        }
    }
}
