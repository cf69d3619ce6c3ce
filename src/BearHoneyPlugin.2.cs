/*
 * Registers a lunar equipment, its timed buff and an untiered, stacking penalty item through
 * R2API, and applies their effects through the stat hook, game events and Harmony patches. Awake
 * binds config first, because the language text, the equipment cooldown and the stat hooks all
 * read those entries; it then builds the defs, may start a coroutine that keeps trying to attach a
 * pickup model, and subscribes the handlers. Activating the equipment on the server grants the
 * buff and rolls once for the penalty, storing a hit as a pending count on a HoneyTracker
 * component on the character's master. When the buff's last stack is lost or the character dies,
 * that count becomes permanent stacks of the penalty item, whose stat cut applies only while the
 * buff is absent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BearHoney
{
    /// <summary>
    /// The BepInDependency attributes make BepInEx load the listed R2API modules before this
    /// plugin, so ItemAPI, LanguageAPI, ContentAddition and RecalculateStatsAPI are usable inside
    /// Awake.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api")]
    [BepInDependency("com.bepis.r2api.items")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    public sealed class BearHoneyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.bearhoney.RoR2";
        public const string PluginName = "BearHoney";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Language keys shared by RegisterLanguage and the two defs; a token and its def must use
        /// the same string or the game shows the raw key.
        /// </summary>
        private const string EquipNameToken = "CANNEDHONEY_EQUIP_NAME";
        private const string EquipPickupToken = "CANNEDHONEY_EQUIP_PICKUP";
        private const string EquipDescToken = "CANNEDHONEY_EQUIP_DESC";
        private const string EquipLoreToken = "CANNEDHONEY_EQUIP_LORE";
        private const string AffNameToken = "CANNEDHONEY_AFF_NAME";
        private const string AffPickupToken = "CANNEDHONEY_AFF_PICKUP";
        private const string AffDescToken = "CANNEDHONEY_AFF_DESC";
        private const string AffLoreToken = "CANNEDHONEY_AFF_LORE";

        private const string EquipmentName = "BearHoney";
        private const string AfflictionName = "BearHoneyAffliction";
        private const string BuffName = "bdBearHoney";
        private const string HarmonyId = "com.bearhoney.RoR2.harmony";

        // 尖晶强心剂的「使用」音效。
        public const string TonicUseSound = "Play_item_use_tonic";

        /// <summary>
        /// Set once in Awake and read by the static hooks and handlers; they stay null until Awake
        /// has run, which is why the hooks test them before use.
        /// </summary>
        public static EquipmentDef HoneyEquipment;
        public static BuffDef HoneyBuff;
        public static ItemDef HoneyAffliction;

        /// <summary>
        /// Bound in BindConfig. The stat hook reads .Value on every recalculation, so those numbers
        /// track the live config, while the cooldown and the description strings are read once at
        /// startup.
        /// </summary>
        public static ConfigEntry<float> CfgCooldown;
        public static ConfigEntry<float> CfgBuffDuration;
        public static ConfigEntry<float> CfgDamageMult;
        public static ConfigEntry<float> CfgAttackSpeedMult;
        public static ConfigEntry<float> CfgArmorBonus;
        public static ConfigEntry<float> CfgHealthMult;
        public static ConfigEntry<float> CfgShieldMult;
        public static ConfigEntry<float> CfgRegenMult;
        public static ConfigEntry<float> CfgMoveSpeedMult;
        public static ConfigEntry<float> CfgAfflictionChance;
        public static ConfigEntry<float> CfgAfflictionStatMult;
        public static ConfigEntry<float> CfgAfflictionCursePerStack;
        public static ConfigEntry<bool> CfgUseCustomModel;
        public static ConfigEntry<bool> CfgUseTonicModelFallback;

        // 模型缓存：首次生成后复用，避免重复构建网格。
        private static GameObject _customModel;
        /// <summary>
        /// Cached result of the first Tonic prefab that loads; later calls to TryLoadDisplayPrefab
        /// return it without touching Addressables again.
        /// </summary>
        private static GameObject _tonicPrefab;
        /// <summary>
        /// Shared material of the first template prefab found; HoneyBottleModel.Create receives it
        /// each time a custom model build is attempted.
        /// </summary>
        private static Material _templateMaterial;
        /// <summary>
        /// One-shot flags so the model-built message and the sound-failure warning are each logged
        /// at most once per session.
        /// </summary>
        private static bool _builtModelLogged;
        private static bool _soundFailureLogged;

        // 候选地址：先尝试「果实 / 急救包」——它们是不透明食物，
        // 瓶身会被明确着色。尖晶强心剂是半透明玻璃药瓶，留作兜底。
        private static readonly string[] TonicPrefabAddresses = new[]
        {
            "RoR2/Base/Tonic/PickupTonic.prefab",
            "RoR2/Base/Equipment/Tonic/PickupTonic.prefab",
        };
        /// <summary>
        /// Tried in array order; the first address whose prefab has a MeshRenderer with a shared
        /// material supplies the template, and later entries are not loaded.
        /// </summary>
        private static readonly string[] MaterialTemplateAddresses = new[]
        {
            "RoR2/Base/Fruit/PickupFruit.prefab",
            "RoR2/Base/Medkit/PickupMedkit.prefab",
            "RoR2/Base/Equipment/Fruit/PickupFruit.prefab",
        };

        // 缓存已注入的护盾加成，避免整层护盾被倍率反复叠乘导致数值失控。
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<float>> ShieldBonusCache =
            new ConditionalWeakTable<CharacterBody, StrongBox<float>>();

        /// <summary>
        /// Order matters: BindConfig must come before RegisterLanguage, CreateEquipment and the
        /// hook subscriptions, since each of them reads the config entries.
        /// </summary>
        private void Awake()
        {
            BindConfig();
            RegisterLanguage();

            var equipIcon = LoadEmbeddedSprite("BearHoney.assets.texHoneyIcon.png");
            var buffIcon = LoadEmbeddedSprite("BearHoney.assets.texBuffIcon.png");
            var affIcon = LoadEmbeddedSprite("BearHoney.assets.texAfflictionIcon.png");

            // CreateEquipment assigns HoneyEquipment, which the model check just below and the
            // coroutine depend on, so it has to run before them.
            CreateBuff(buffIcon);
            CreateEquipment(equipIcon);

            // 当请求自定义模型时，若尚未成功生成则继续走后台加载，以便应用 3D 模型；
            // 仅在确实可用模型时跳过加载协程。
            bool needModel = CfgUseCustomModel != null && CfgUseCustomModel.Value;
            // The coroutine starts when no def exists, when the def came out without a model, or
            // when a custom model is wanted but was not built synchronously (for example, the
            // template material was not yet loadable).
            if (!HoneyEquipment || !HoneyEquipment.pickupModelPrefab || (needModel && _customModel == null))
            {
                StartCoroutine(LoadPickupModelRoutine());
            }

            CreateAfflictionItem(affIcon);

            try
            {
                // Patching is wrapped in try so that a failed patch logs an error while the stat
                // hook and event handlers below are still registered.
                var harmony = new Harmony(HarmonyId);
                // 装备激活直接执行；副作用层数改在增益 BuffDef 到期时结算（见 OnBuffFinalStackLost）。
                harmony.PatchAll(typeof(PerformEquipmentActionPatch));
                harmony.PatchAll(typeof(LogBookFilterPatch));
                Logger.LogInfo("已注册装备激活补丁与图鉴过滤补丁。");
            }
            catch (Exception ex)
            {
                Logger.LogError("装备激活补丁注册失败，装备将无法生效：" + ex);
            }

            // Each subscription here is removed again in OnDestroy, so the handlers do not stay
            // attached to the static game events.
            RecalculateStatsAPI.GetStatCoefficients += ApplyStatHooks;
            CharacterBody.onBuffFinalStackLost += OnBuffFinalStackLost;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            // Saving writes every bound entry, defaults included, to the config file.
            Config.Save();
            Logger.LogInfo(
                $"「瓶中蜂蜜」加载完成：冷却 {CfgCooldown.Value}s，持续 {CfgBuffDuration.Value}s，" +
                $"伤害 x{CfgDamageMult.Value}，攻速 x{CfgAttackSpeedMult.Value}，" +
                $"护甲 +{CfgArmorBonus.Value}，最大生命 x{CfgHealthMult.Value}，护盾 x{CfgShieldMult.Value}（不在描述中显示），回复 x{CfgRegenMult.Value}，移速 x{CfgMoveSpeedMult.Value}，" +
                $"副作用几率 {CfgAfflictionChance.Value * 100f}%，自定义模型={CfgUseCustomModel.Value}");
        }

        /// <summary>
        /// Detaches the same three static handlers Awake added.
        /// </summary>
        private void OnDestroy()
        {
            RecalculateStatsAPI.GetStatCoefficients -= ApplyStatHooks;
            CharacterBody.onBuffFinalStackLost -= OnBuffFinalStackLost;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
        }

        private void BindConfig()
        {
            // AcceptableValueRange keeps each value inside its bounds, so, for example, the
            // cooldown cannot go below 0.5 seconds and the affliction chance stays within 0 to 1.
            CfgCooldown = Config.Bind("General", "Cooldown", 45.0f,
                new ConfigDescription("装备冷却时间（秒）。默认 45。", new AcceptableValueRange<float>(0.5f, 600f)));
            CfgBuffDuration = Config.Bind("General", "BuffDuration", 20.0f,
                new ConfigDescription("激活后增益持续时间（秒）。默认 20。", new AcceptableValueRange<float>(0.1f, 600f)));
            CfgUseCustomModel = Config.Bind("General", "UseCustomModel", true,
                "使用 MOD 自带的程序化 3D 拾取模型（不透明瓶身 + 蜂巢刻纹 + 瓶口蜂蜜）。关掉则退回尖晶强心剂的瓶子模型。");
            CfgUseTonicModelFallback = Config.Bind("General", "UseTonicModelFallback", true,
                "自定义模型生成失败时，是否退回使用尖晶强心剂的瓶子模型。");

            CfgDamageMult = Config.Bind("BuffStats", "DamageMultiplier", 1.3f,
                new ConfigDescription("伤害倍率。1.3 = 伤害 +30%。", new AcceptableValueRange<float>(0f, 100f)));
            CfgAttackSpeedMult = Config.Bind("BuffStats", "AttackSpeedMultiplier", 1.2f,
                new ConfigDescription("攻击速度倍率。1.2 = 攻速 +20%。", new AcceptableValueRange<float>(0f, 100f)));
            CfgArmorBonus = Config.Bind("BuffStats", "ArmorBonus", 10.0f,
                new ConfigDescription("固定护甲加成。默认 +10。", new AcceptableValueRange<float>(-1000f, 1000f)));
            CfgHealthMult = Config.Bind("BuffStats", "MaxHealthMultiplier", 1.15f,
                new ConfigDescription("最大生命值倍率。1.15 = +15%。", new AcceptableValueRange<float>(0f, 100f)));
            CfgShieldMult = Config.Bind("BuffStats", "ShieldMultiplier", 1.15f,
                new ConfigDescription("护盾倍率。1.15 = +15%。该属性生效，但不会写进道具描述。", new AcceptableValueRange<float>(0f, 100f)));
            CfgRegenMult = Config.Bind("BuffStats", "RegenMultiplier", 1.5f,
                new ConfigDescription("被动生命回复倍率。1.5 = +50%。", new AcceptableValueRange<float>(0f, 100f)));
            CfgMoveSpeedMult = Config.Bind("BuffStats", "MoveSpeedMultiplier", 1.2f,
                new ConfigDescription("移动速度倍率。1.2 = +20%。", new AcceptableValueRange<float>(0f, 100f)));

            CfgAfflictionChance = Config.Bind("Affliction", "AfflictionChance", 0.2f,
                new ConfigDescription("增益结束后获得「蜂蜜副作用」的概率。0.2 = 20%。",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Applied as a power of the stack count in ApplyStatHooks, so values below 1 weaken
            // and values above 1 would strengthen; the 0.01 floor keeps the result from reaching
            // zero.
            CfgAfflictionStatMult = Config.Bind("Affliction", "AfflictionStatMultiplier", 0.95f,
                new ConfigDescription("每层副作用对 伤害/攻速/移速/回复 的倍率。0.95 = 每层 -5%。",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            CfgAfflictionCursePerStack = Config.Bind("Affliction", "AfflictionCursePerStack", 0.1f,
                new ConfigDescription("每层副作用额外增加的诅咒（影响最大生命）。0.1 = 每层 +10%。",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        // ------------------------------------------------------------------ 注册

        private void CreateBuff(Sprite buffIcon)
        {
            // The buff does not stack, so its presence is a plain yes or no for ApplyStatHooks;
            // its end fires onBuffFinalStackLost, which triggers settlement.
            HoneyBuff = ScriptableObject.CreateInstance<BuffDef>();
            HoneyBuff.name = BuffName;
            HoneyBuff.buffColor = new Color(0.96f, 0.72f, 0.26f);
            HoneyBuff.canStack = false;
            HoneyBuff.isDebuff = false;
            HoneyBuff.isCooldown = false;
            HoneyBuff.isHidden = false;
            HoneyBuff.iconSprite = buffIcon;

            ContentAddition.AddBuffDef(HoneyBuff);
        }

        private void CreateEquipment(Sprite icon)
        {
            // 冷却值由配置项提供；改配置需重启方生效。
            var def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = EquipmentName;
            def.nameToken = EquipNameToken;
            def.pickupToken = EquipPickupToken;
            def.descriptionToken = EquipDescToken;
            def.loreToken = EquipLoreToken;
            // Read once here, so editing Cooldown in the config only takes effect on the next
            // launch.
            def.cooldown = CfgCooldown.Value;
            def.canDrop = true;
            def.enigmaCompatible = false;
            def.canBeRandomlyTriggered = false;
            def.isLunar = true;
            def.isBoss = false;
            def.colorIndex = ColorCatalog.ColorIndex.LunarItem;

            def.pickupIconSprite = icon;
            // May return null if no model can be made yet; Awake then starts the coroutine, which
            // fills pickupModelPrefab in later.
            def.pickupModelPrefab = ResolvePickupModel();

            // 始终通过 R2API 注册（无自定义效果处理器），确保装备目录里有条目；
            // 效果在 PerformEquipmentAction 补丁里实现。
            if (!ItemAPI.Add(new CustomEquipment(def, (ItemDisplayRule[])null)))
            {
                Logger.LogError("装备注册失败：ItemAPI 拒绝了 " + EquipmentName);
            }

            // Assigned even when ItemAPI rejects the def, so later code can still reference it.
            HoneyEquipment = def;
        }

        private void CreateAfflictionItem(Sprite icon)
        {
            // Tags passed as given to the CustomItem below.
            var tags = new[] { (ItemTag)25, ItemTag.OnKillEffect };

            var customItem = new CustomItem(
                AfflictionName,
                AffNameToken,
                AffDescToken,
                AffLoreToken,
                AffPickupToken,
                icon,
                null,
                tags,
                ItemTier.NoTier,
                false,
                false,
                null,
                (ItemDisplayRule[])null);

            // The ItemDef is taken before ItemAPI.Add so the tier can be forced at registration
            // time; its itemIndex stays ItemIndex.None until the catalog assigns one, which the
            // hooks check for.
            HoneyAffliction = customItem.ItemDef;
            ForceNoTier(HoneyAffliction);
            if (!ItemAPI.Add(customItem))
            {
                Logger.LogError("副作用物品注册失败：ItemAPI 拒绝了 " + AfflictionName);
            }
        }

        // 强制把副作用物品改为 NoTier 品质。ItemDef.tier 返回
        // deprecatedTier，所以必须写这个字段。
        private static void ForceNoTier(ItemDef def)
        {
            // A null def would make the reflective write and the tier check below throw, so it
            // returns early.
            if (def == null)
            {
                return;
            }
            try
            {
                FieldInfo field = typeof(ItemDef).GetField("deprecatedTier",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // If the field is not found, GetField returns null and the ?. skips the write; the
                // check below then reports the tier still seen.
                field?.SetValue(def, ItemTier.NoTier);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BearHoney] 设置 NoTier 失败：" + ex.Message);
            }

            if (def.tier != ItemTier.NoTier)
            {
                Debug.LogWarning("[BearHoney] 副作用物品品质不是 NoTier（当前 " + def.tier +
                                 "），可能仍会出现在图鉴中。");
            }
        }

        private void RegisterLanguage()
        {
            // Each multiplier becomes a signed percentage, for example 1.3 gives (1.3 - 1) × 100 =
            // 30 and 0.95 for the affliction gives (1 - 0.95) × 100 = 5.
            float damage = (CfgDamageMult.Value - 1f) * 100f;
            float atkSpd = (CfgAttackSpeedMult.Value - 1f) * 100f;
            float health = (CfgHealthMult.Value - 1f) * 100f;
            float regen = (CfgRegenMult.Value - 1f) * 100f;
            float move = (CfgMoveSpeedMult.Value - 1f) * 100f;
            float affStat = (1f - CfgAfflictionStatMult.Value) * 100f;
            float chance = CfgAfflictionChance.Value * 100f;

            // Each string is built once from the current config, so later config changes affect
            // the stats but not the shown text. Shield and the curse are left out of the equipment
            // text, while the affliction text mentions the curse.
            string equipPickup =
                "立即获得小幅全属性加成。<color=#FF7F7F>效果结束后有几率产生所有属性降低的副作用。</color>";
            string equipDesc =
                "饮下瓶中蜂蜜，立即获得属性强化，持续 " + Fmt(CfgBuffDuration.Value) +
                " 秒。<style=cIsDamage>伤害</style>提高<style=cIsDamage>+" + Fmt(damage) +
                "%</style>，<style=cIsDamage>攻击速度</style>提高<style=cIsDamage>+" + Fmt(atkSpd) +
                "%</style>，<style=cIsDamage>护甲</style>提高<style=cIsDamage>+" + Fmt(CfgArmorBonus.Value) +
                "</style>，<style=cIsHealing>最大生命值</style>提高<style=cIsHealing>+" +
                Fmt(health) + "%</style>，<style=cIsHealing>生命再生</style>提高<style=cIsHealing>+" +
                Fmt(regen) + "%</style>，<style=cIsUtility>移动速度</style>提高<style=cIsUtility>+" +
                Fmt(move) + "%</style>。\n\n" +
                "效果结束时，有<style=cIsHealth>" + Fmt(chance) +
                "%</style>的几率获得<style=cIsHealth>蜂蜜副作用</style>，使你的伤害、攻速、移速与再生降低<style=cIsHealth>" +
                Fmt(affStat) + "%</style><style=cStack>（每层 -" + Fmt(affStat) + "%）</style>。";
            string affDesc =
                "伤害、攻击速度、移动速度与生命再生降低<style=cIsHealth>-" + Fmt(affStat) +
                "%</style><style=cStack>（每层 -" + Fmt(affStat) + "%）</style>，并额外承受<style=cIsHealth>+" +
                Fmt(CfgAfflictionCursePerStack.Value * 100f) + "%</style>诅咒（降低最大生命值）。";

            string equipPickupEn =
                "Immediately gain a small boost to all stats. <color=#FF7F7F>When it ends, may leave a debuff that reduces all stats.</color>";
            string equipDescEn =
                "Drink the bottled honey to gain a burst of power for " + Fmt(CfgBuffDuration.Value) + " seconds. " +
                "Increase <style=cIsDamage>damage</style> by <style=cIsDamage>+" + Fmt(damage) + "%</style>, " +
                "<style=cIsDamage>attack speed</style> by <style=cIsDamage>+" + Fmt(atkSpd) + "%</style>, " +
                "<style=cIsDamage>armor</style> by <style=cIsDamage>+" + Fmt(CfgArmorBonus.Value) + "</style>, " +
                "<style=cIsHealing>maximum health</style> by <style=cIsHealing>+" + Fmt(health) + "%</style>, " +
                "<style=cIsHealing>health regeneration</style> by <style=cIsHealing>+" + Fmt(regen) + "%</style>, " +
                "and <style=cIsUtility>movement speed</style> by <style=cIsUtility>+" + Fmt(move) + "%</style>.\n\n" +
                "When the effect ends, gain <style=cIsHealth>Honey Sickness</style> with a <style=cIsHealth>" + Fmt(chance) +
                "%</style> chance, reducing your damage, attack speed, movement speed and regeneration by <style=cIsHealth>" +
                Fmt(affStat) + "%</style><style=cStack> (per stack)</style>.";
            string affDescEn =
                "Reduce damage, attack speed, movement speed and health regeneration by <style=cIsHealth>" + Fmt(affStat) +
                "%</style><style=cStack> per stack</style>, and add <style=cIsHealth>+" +
                Fmt(CfgAfflictionCursePerStack.Value * 100f) + "%</style> curse (lower maximum health).";

            // Each token gets a call without a language and a call with "zh-CN"; LanguageAPI uses
            // the first as the general text and the second for Simplified Chinese.
            LanguageAPI.Add(EquipNameToken, "Bottled Honey");
            LanguageAPI.Add(EquipNameToken, "瓶中蜂蜜", "zh-CN");
            LanguageAPI.Add(EquipPickupToken, equipPickupEn);
            LanguageAPI.Add(EquipPickupToken, equipPickup, "zh-CN");
            LanguageAPI.Add(EquipDescToken, equipDescEn);
            LanguageAPI.Add(EquipDescToken, equipDesc, "zh-CN");
            LanguageAPI.Add(EquipLoreToken, "\"The sweet comes with the sting. Remember that, when you lick the lid.\"\n\n— the Beekeeper");
            LanguageAPI.Add(EquipLoreToken, "“甜美的代价——当你尝到蜂蜜的甜，也别忘了蜂针的刺。”\n\n——养蜂人", "zh-CN");
            LanguageAPI.Add(AffNameToken, "Honey Sickness");
            LanguageAPI.Add(AffNameToken, "蜂蜜副作用", "zh-CN");
            LanguageAPI.Add(AffPickupToken, "<color=#FFB84D>Weakens you while Bottled Honey is not active.</color>");
            LanguageAPI.Add(AffPickupToken, "<color=#FFB84D>不在瓶中蜂蜜状态时，削弱你的全部属性。</color>", "zh-CN");
            LanguageAPI.Add(AffDescToken, affDescEn);
            LanguageAPI.Add(AffDescToken, affDesc, "zh-CN");
            LanguageAPI.Add(AffLoreToken, "\"Borrowed sweetness is always paid back with interest.\"");
            LanguageAPI.Add(AffLoreToken, "“赊来的甜，终究要连本带利地还。”", "zh-CN");
        }

        // 接近整数时显示整数，否则最多保留两位小数。
        private static string Fmt(float v)
        {
            // The 0.001 tolerance absorbs float error, so (1.15 - 1) × 100, which is not exactly
            // 15 in float, prints "15"; a value like 7.5 falls to the "0.##" format and prints
            // "7.5".
            return Math.Abs(v - Mathf.Round(v)) < 0.001f
                ? Mathf.RoundToInt(v).ToString()
                : v.ToString("0.##");
        }

        // ------------------------------------------------------------------ 属性钩子

        private static void ApplyStatHooks(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // RecalculateStatsAPI calls this for every body on each stat recalculation, so it must
            // be cheap and must not assume the body still exists.
            if (!body)
            {
                return;
            }

            bool hasBuff = HoneyBuff && body.HasBuff(HoneyBuff);
            if (!hasBuff)
            {
                // Dropping the cache once the buff is gone means the next buff starts with a
                // previous bonus of 0, instead of subtracting a bonus that is no longer in
                // maxShield.
                ShieldBonusCache.Remove(body);
            }

            if (hasBuff)
            {
                // Total multipliers stack multiplicatively with other sources: with the default
                // 1.3, a body already at 1.5 total damage ends at 1.95.
                args.damageTotalMult *= CfgDamageMult.Value;
                args.attackSpeedTotalMult *= CfgAttackSpeedMult.Value;
                args.moveSpeedTotalMult *= CfgMoveSpeedMult.Value;
                args.regenTotalMult *= CfgRegenMult.Value;
                args.healthTotalMult *= CfgHealthMult.Value;
                args.armorAdd += CfgArmorBonus.Value;

                // 护盾加成生效，但不进入描述中的显示数值。
                ApplyShieldBonus(body, args);
                // Returning here means the affliction penalty is skipped while the buff is active,
                // which is the "while Bottled Honey is not active" condition in the pickup text.
                return;
            }

            // 不在增益状态时，按副作用层数削弱属性并增加诅咒。
            if (!HoneyAffliction || !body.inventory || HoneyAffliction.itemIndex == ItemIndex.None)
            {
                return;
            }

            int stacks = body.inventory.GetItemCountEffective(HoneyAffliction);
            if (stacks <= 0)
            {
                return;
            }

            // Penalties compound per stack: with the defaults, 3 stacks give 0.95³ ≈ 0.857 (about
            // -14.3%) for each of the four stats, plus 0.1 × 3 = 0.3 base curse.
            float mult = Mathf.Pow(CfgAfflictionStatMult.Value, stacks);
            args.damageTotalMult *= mult;
            args.attackSpeedTotalMult *= mult;
            args.moveSpeedTotalMult *= mult;
            args.regenTotalMult *= mult;
            args.baseCurseAdd += CfgAfflictionCursePerStack.Value * stacks;
        }

        // 按护盾基准动态叠加护盾加成，并缓存已注入的部分，
        // 以避免重算调用时护盾被重复叠乘。
        private static void ApplyShieldBonus(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // A null entry or a multiplier at or below 1 (with a small tolerance) adds nothing and
            // clears any cached amount, so shield is never reduced by this path.
            float multiplier = CfgShieldMult != null ? CfgShieldMult.Value : 1f;
            if (multiplier <= 1.0001f)
            {
                ShieldBonusCache.Remove(body);
                return;
            }

            float previousBonus = 0f;
            if (ShieldBonusCache.TryGetValue(body, out StrongBox<float> cacheBox))
            {
                previousBonus = cacheBox.Value;
            }

            // 减掉上一轮缓存的那部分，就能拿到真正的护盾基准。
            float baseShield = body.maxShield - previousBonus;
            // A body with no shield of its own gets no bonus and no cache entry, so a zero base
            // never gets multiplied.
            if (baseShield <= 0.0001f)
            {
                ShieldBonusCache.Remove(body);
                return;
            }

            float newBonus = baseShield * (multiplier - 1f);
            args.baseShieldAdd += newBonus;

            // TryGetValue left cacheBox null when there was no entry, so this either updates the
            // existing box in place or adds a new one.
            if (cacheBox != null)
            {
                cacheBox.Value = newBonus;
            }
            else
            {
                ShieldBonusCache.Add(body, new StrongBox<float>(newBonus));
            }
        }

        // ------------------------------------------------------------------ 副作用判定

        // 按运气把基础几率换算为实际几率（百分比）：运气越高，几率越低。
        internal static float GetEffectiveChancePercent(float baseChance, float luck)
        {
            // Worked values for a base of 0.2: luck 0 gives exponent 1 and 1 - 0.8 = 20%; luck 1
            // gives exponent 2 and 0.2² = 4%; luck -1 gives exponent 2 and 1 - 0.8² = 36%. Any
            // fractional luck rounds its magnitude up, so 0.5 acts like 1.
            float clamped = Mathf.Clamp01(baseChance);
            int exponent = Mathf.CeilToInt(Mathf.Abs(luck)) + 1;
            float effective = luck > 0f
                ? Mathf.Pow(clamped, exponent)
                : 1f - Mathf.Pow(1f - clamped, exponent);
            return effective * 100f;
        }

        // ------------------------------------------------------------------ 行为

        internal static bool Activate(EquipmentSlot slot)
        {
            // Every branch that returns false leaves the body unchanged; only the path that grants
            // the buff returns true.
            if (!NetworkServer.active || !slot)
            {
                return false;
            }

            CharacterBody body = slot.characterBody;
            if (!body || !body.inventory || body.inventory.GetEquipmentDisabled() || !HoneyBuff)
            {
                return false;
            }

            // The buff is granted before the roll, so a missing or failed affliction setup never
            // withholds the buff itself.
            body.AddTimedBuff(HoneyBuff, CfgBuffDuration.Value);
            PlayTonicUseSound(body);

            // 概率判定与释放增益解耦，并计入运气。
            float baseChance = Mathf.Clamp01(CfgAfflictionChance.Value);
            float baseChancePercent = baseChance * 100f;
            float luck = body.master ? body.master.luck : 0f;
            // The effective percent only feeds the log messages below; the roll itself is made by
            // Util.CheckRoll.
            float effectiveChancePercent = GetEffectiveChancePercent(baseChance, luck);
            bool afflictionReady = HoneyAffliction && HoneyAffliction.itemIndex != ItemIndex.None;

            // The roll succeeds with chance 100 - base percent and the affliction is counted when
            // it fails, so with the master's luck applied, higher luck makes the affliction less
            // likely. The roll is skipped entirely when the item has no index.
            bool rolled = afflictionReady && !Util.CheckRoll(100f - baseChancePercent, body.master);
            if (!afflictionReady)
            {
                Debug.LogWarning("[BearHoney] 副作用物品尚未就绪（itemIndex=None），本次不记录层数。");
            }
            else if (rolled)
            {
                // 在使用瞬间先 roll，命中则登记待结算 1 层，增益结束时再发放。
                HoneyTracker tracker = EnsureTracker(body);
                if (tracker)
                {
                    // Hits accumulate, so two uses that both hit before settlement grant two
                    // stacks at once when the buff ends.
                    tracker.pendingCount += 1;
                    Debug.Log("[BearHoney] 本次使用命中副作用（基础 " +
                              baseChancePercent.ToString("0.##") + "%，运气 " +
                              luck.ToString("0.##") + " → 实际 " +
                              effectiveChancePercent.ToString("0.##") +
                              "%），待结算 " + tracker.pendingCount + " 层。");
                }
                else
                {
                    Debug.LogWarning("[BearHoney] 命中副作用，但无法在 master 上创建记录组件，本次已丢弃。");
                }
            }
            else
            {
                Debug.Log("[BearHoney] 本次使用未触发副作用（基础 " +
                          baseChancePercent.ToString("0.##") + "%，运气 " +
                          luck.ToString("0.##") + " → 实际 " +
                          effectiveChancePercent.ToString("0.##") + "%）。");
            }
            return true;
        }

        // 播放尖晶强心剂的「使用」音效：先查网络音效目录，
        // 查不到再退回本地播放；本地播放失败时只记录一次警告。
        private static void PlayTonicUseSound(CharacterBody body)
        {
            if (!body)
            {
                return;
            }

            // Emitting through EntitySoundManager on the server goes through the networked sound
            // event; the local Util.PlaySound path is used only when the event is not in the
            // catalog or the body has no network identity.
            NetworkSoundEventIndex idx = NetworkSoundEventCatalog.FindNetworkSoundEventIndex(TonicUseSound);
            if (idx != NetworkSoundEventIndex.Invalid && body.networkIdentity)
            {
                EntitySoundManager.EmitSoundServer(idx, body.networkIdentity);
            }
            else if (Util.PlaySound(TonicUseSound, body.gameObject) == 0u)
            {
                if (!_soundFailureLogged)
                {
                    _soundFailureLogged = true;
                    Debug.LogWarning("[BearHoney] 使用音效 " + TonicUseSound +
                        " 未能播放：事件未注册进 NetworkSoundEventCatalog，且本地 PostEvent 返回 0。");
                }
            }
        }

        // 增益结束后，若有待结算层数则发放副作用物品。
        private static void OnBuffFinalStackLost(CharacterBody body, BuffDef buffDef)
        {
            // Fires for every buff on every body, so anything other than this buff's final stack,
            // or a client call, is ignored.
            if (buffDef != HoneyBuff || !NetworkServer.active)
            {
                return;
            }
            SettlePending(body, "增益结束");
        }

        // 统一发放副作用（增益结束 / 角色死亡共用）。
        private static void SettlePending(CharacterBody body, string reason)
        {
            // Runs only on the server, where inventories are changed; clients return before
            // touching the tracker.
            if (!body || !NetworkServer.active || !HoneyAffliction)
            {
                return;
            }

            HoneyTracker tracker = GetTracker(body);
            if (!tracker)
            {
                return;
            }

            // A tracker with nothing pending is destroyed so that a later use starts from a fresh
            // component.
            if (tracker.pendingCount <= 0)
            {
                // 记录组件存了但没有待结算层数，清理掉以免残留。
                UnityEngine.Object.Destroy(tracker);
                return;
            }

            int pending = tracker.pendingCount;
            // Object.Destroy only takes effect at the end of the frame, so zeroing the count first
            // stops a second settlement in the same frame (buff end plus death) from granting the
            // stacks twice.
            tracker.pendingCount = 0;
            UnityEngine.Object.Destroy(tracker);

            Inventory inventory = body.inventory;
            // The tracker is already gone at this point, so when the inventory or index is missing
            // the pending stacks are not carried over; only a warning is logged.
            if (!inventory || HoneyAffliction.itemIndex == ItemIndex.None)
            {
                Debug.LogWarning("[BearHoney] 副作用无法结算（" + reason + "）：inventory 或 ItemIndex 不可用。");
                return;
            }

            inventory.GiveItemPermanent(HoneyAffliction, pending);
            // The notification is best-effort; the stacks have already been given, so an exception
            // here is only logged and does not undo the grant.
            try
            {
                PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(HoneyAffliction.itemIndex);
                if (body.master && pickupIndex != PickupIndex.none)
                {
                    GenericPickupController.SendPickupMessage(body.master,
                        new UniquePickup { pickupIndex = pickupIndex }, pending);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BearHoney] 发送副作用拾取通知失败：" + ex.Message);
            }

            Debug.Log("[BearHoney] " + reason + "，发放副作用 " + pending + " 层，当前共 " +
                      inventory.GetItemCountEffective(HoneyAffliction) + " 层。");
        }

        private static void OnCharacterDeathServer(DamageReport report)
        {
            // Death settles the pending count right away, since the buff's final-stack event may
            // not come for a body that has died.
            if (!NetworkServer.active || report == null || !report.victimBody)
            {
                return;
            }
            SettlePending(report.victimBody, "角色死亡");
        }

        private static HoneyTracker GetTracker(CharacterBody body)
        {
            // The tracker sits on the master rather than the body, so a pending count is found
            // through whichever body the master currently controls.
            return body && body.master ? body.master.GetComponent<HoneyTracker>() : null;
        }

        private static HoneyTracker EnsureTracker(CharacterBody body)
        {
            if (!body || !body.master)
            {
                return null;
            }
            HoneyTracker tracker = body.master.GetComponent<HoneyTracker>();
            if (!tracker)
            {
                // Added only on first need; EnsureTracker returns null when the body has no
                // master, and Activate then discards that hit.
                tracker = body.master.gameObject.AddComponent<HoneyTracker>();
            }
            return tracker;
        }

        // ------------------------------------------------------------------ 模型

        // 优先使用自带的 3D 模型；失败则按配置退回游戏模型，否则返回 null。
        private static GameObject ResolvePickupModel()
        {
            // The custom model is tried first when enabled; a failed build falls through to the
            // Tonic fallback instead of returning null right away.
            if (CfgUseCustomModel != null && CfgUseCustomModel.Value)
            {
                GameObject custom = TryBuildCustomModel();
                if (custom)
                {
                    return custom;
                }
            }

            // A null entry is treated as enabled, so the fallback is used if config was never
            // bound.
            if (CfgUseTonicModelFallback == null || CfgUseTonicModelFallback.Value)
            {
                return TryLoadDisplayPrefab();
            }
            return null;
        }

        private static GameObject TryBuildCustomModel()
        {
            // Cached after the first successful build, so each caller shares one model instance.
            if (_customModel)
            {
                return _customModel;
            }
            try
            {
                // Without a template material no build is attempted; the next call tries again,
                // because nothing is cached on failure.
                Material template = LoadMaterialTemplate();
                if (!template)
                {
                    return null;
                }
                _customModel = HoneyBottleModel.Create(template);
                if (_customModel && !_builtModelLogged)
                {
                    _builtModelLogged = true;
                    Debug.Log("[BearHoney] 已生成自定义 3D 拾取模型（切面瓶身 + 六边形浮雕 + 六棱晶体塞 + 瓶口蜂蜜）。");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[BearHoney] 自定义模型生成失败：" + ex);
                // Cleared so a half-built or failed result is never returned and the next call
                // rebuilds from scratch.
                _customModel = null;
            }
            return _customModel;
        }

        // 尝试取一个不透明的游戏材质作为模板（克隆后各自换色）。
        private static Material LoadMaterialTemplate()
        {
            if (_templateMaterial)
            {
                return _templateMaterial;
            }
            try
            {
                for (int i = 0; i < MaterialTemplateAddresses.Length; i++)
                {
                    // Stops as soon as an earlier address has supplied a material.
                    if (_templateMaterial)
                    {
                        break;
                    }

                    GameObject go = null;
                    try
                    {
                        // WaitForCompletion blocks until the asset is loaded, so this runs
                        // synchronously on the calling thread.
                        go = Addressables
                            .LoadAssetAsync<GameObject>(MaterialTemplateAddresses[i])
                            .WaitForCompletion();
                    }
                    catch
                    {
                        // 加载出错时停止尝试其余地址。
                        break;
                    }

                    if (go)
                    {
                        MeshRenderer mr = go.GetComponentInChildren<MeshRenderer>();
                        if (mr && mr.sharedMaterial)
                        {
                            _templateMaterial = mr.sharedMaterial;
                            Debug.Log($"[BearHoney] 材质模板：{_templateMaterial.name}，shader={_templateMaterial.shader.name}，来源={MaterialTemplateAddresses[i]}");
                        }
                    }
                }
            }
            catch
            {
                // 没有可用模板时返回 null。
            }
            return _templateMaterial;
        }

        private static GameObject TryLoadDisplayPrefab()
        {
            if (_tonicPrefab)
            {
                return _tonicPrefab;
            }

            // The first address that yields a non-null prefab wins; if one throws, the search ends
            // with null and nothing is cached, so a later call starts over.
            for (int i = 0; i < TonicPrefabAddresses.Length; i++)
            {
                try
                {
                    GameObject go = Addressables
                        .LoadAssetAsync<GameObject>(TonicPrefabAddresses[i])
                        .WaitForCompletion();
                    if (go)
                    {
                        _tonicPrefab = go;
                        return go;
                    }
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        // 后台重试加载拾取模型：创建时游戏资源可能尚未就绪，随后更新
        // EquipmentDef 与对应的 PickupDef.displayPrefab，以免显示空白。
        private System.Collections.IEnumerator LoadPickupModelRoutine()
        {
            GameObject prefab = null;
            // A requested custom model keeps the retry going past a fallback until it is built.
            bool needModel = CfgUseCustomModel != null && CfgUseCustomModel.Value;
            // At most 240 tries half a second apart, about two minutes. When a custom model is
            // wanted but keeps failing, the loop runs to the end even though a fallback prefab was
            // found, and that fallback is applied afterwards.
            for (int i = 0; i < 240 && (!prefab || (needModel && !_customModel)); i++)
            {
                prefab = ResolvePickupModel();
                if (!prefab || (needModel && !_customModel))
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }

            if (!prefab)
            {
                Logger.LogWarning("未能准备拾取模型，装备落地时将不可见（属性效果不受影响）。");
                yield break;
            }

            if (HoneyEquipment)
            {
                HoneyEquipment.pickupModelPrefab = prefab;
            }
            if (HoneyEquipment)
            {
                try
                {
                    // The catalog's PickupDef holds its own displayPrefab, so setting the def
                    // field alone would not change dropped pickups created from the catalog.
                    // Errors here, such as a catalog not yet built, are ignored and only the def
                    // field is updated.
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(HoneyEquipment.equipmentIndex));
                    if (pickupDef != null)
                    {
                        pickupDef.displayPrefab = prefab;
                    }
                }
                catch
                {
                }

                // Compared by reference: only the cached custom model counts as custom, and any
                // other prefab means the Tonic fallback was used.
                Logger.LogInfo(prefab == _customModel
                    ? "拾取模型：使用自定义 3D 瓶身模型。"
                    : "拾取模型：退回尖晶强心剂的瓶子模型。");
            }
        }

        // ------------------------------------------------------------------ 图标

        // 从嵌入资源加载图标；失败返回 null。
        private Sprite LoadEmbeddedSprite(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            // Manifest resource names combine the root namespace with the folder path joined by
            // dots, which is the form passed in from Awake; an unknown name yields a null stream.
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Logger.LogWarning("找不到内嵌资源：" + resourceName);
                    return null;
                }
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // The 2×2 size is a placeholder; LoadImage resizes the texture to the
                        // PNG's real dimensions while decoding.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        tex.filterMode = FilterMode.Bilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        if (!ImageConversion.LoadImage(tex, ms.ToArray()))
                        {
                            Logger.LogWarning("PNG 解码失败：" + resourceName);
                            return null;
                        }
                        // The sprite covers the whole texture with a centered pivot at 100 pixels
                        // per unit.
                        return Sprite.Create(tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f, 0,
                            SpriteMeshType.FullRect);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("加载图标失败 " + resourceName + "：" + ex.Message);
                    return null;
                }
                finally
                {
                    stream.Close();
                }
            }
        }
    }
}
