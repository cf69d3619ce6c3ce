/*
 * Adds a lunar equipment to the game through BepInEx and R2API. Using it grants a timed buff, and
 * each use may also record a pending stack of a penalty item. Awake binds config, registers
 * localized text built from the config values, creates the buff, equipment and penalty item, then
 * installs Harmony patches and event handlers; the handlers read the static definitions made
 * before them. Pending counts live in a HoneyTracker component on the character's master and
 * become real items on the server when the buff ends or the character dies. While the buff is
 * absent, those items scale stats down per stack. The pickup model is built procedurally or taken
 * from the game's Tonic asset, and a coroutine retries if assets are not ready at load.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace BearHoney
{
    /// <summary>
    /// 「瓶中蜂蜜」—— Risk of Rain 2 自定义装备 MOD
    ///
    /// 中文：瓶中蜂蜜          英文：Bottled Honey
    /// 效果：使用后获得强化增益（伤害、攻速、护甲、最大生命、护盾、回复、移速）；
    ///       每次使用按概率（受幸运影响）记录一层「蜂蜜副作用」，增益结束时发放该物品（Honey Sickness），
    ///       该物品使玩家属性下降并额外承受诅咒。
    /// 图标：assets/ 下的 PNG，内嵌进 DLL 作为资源
    /// 模型：程序化生成的 3D 瓶子，失败时退回尖晶强心剂的瓶子模型
    ///
    /// 说明：
    ///  1. 冷却计时由游戏原生 Equipment 系统管理，属性效果由 BuffDef + R2API 的
    ///     RecalculateStats 钩子实现。
    ///  2. 增益结束、副作用结算由 CharacterBody.onBuffFinalStackLost 监听，服务端发放物品。
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class BearHoneyPlugin : BaseUnityPlugin
    {
        // ----------------------------------------------------------------
        // 基本信息
        // ----------------------------------------------------------------
        public const string PluginGuid    = "com.bearhoney.RoR2";
        public const string PluginName    = "BearHoney";
        public const string PluginVersion = "1.0.4";

        // 本地化 token
        private const string EquipNameToken  = "BEARHONEY_EQUIP_NAME";
        /// <summary>
        /// These tokens are passed to the equipment definition and registered in RegisterLanguage
        /// for both the default language and zh-CN.
        /// </summary>
        private const string EquipPickupToken= "BEARHONEY_EQUIP_PICKUP";
        private const string EquipDescToken  = "BEARHONEY_EQUIP_DESC";
        private const string EquipLoreToken  = "BEARHONEY_EQUIP_LORE";
        /// <summary>
        /// The Aff tokens belong to the penalty item made in CreateAfflictionItem.
        /// </summary>
        private const string AffNameToken    = "BEARHONEY_AFF_NAME";
        private const string AffPickupToken  = "BEARHONEY_AFF_PICKUP";
        private const string AffDescToken    = "BEARHONEY_AFF_DESC";
        private const string AffLoreToken    = "BEARHONEY_AFF_LORE";

        // 内部标识
        private const string EquipmentName = "BearHoney";
        private const string AfflictionName= "BearHoneyAffliction";
        private const string BuffName      = "bdBearHoney";
        /// <summary>
        /// Both patch classes in Awake are applied under this one Harmony instance ID.
        /// </summary>
        private const string HarmonyId     = "com.bearhoney.RoR2.harmony";

        // 官方「尖晶强心剂」的拾取模型路径
        private static readonly string[] TonicPrefabAddresses = new[]
        {
            "RoR2/Base/Tonic/PickupTonic.prefab",
            "RoR2/Base/Equipment/Tonic/PickupTonic.prefab",
        };

        // 材质模板：从这些官方拾取模型中取第一个可用的材质，
        // 作为生成模型的材质模板
        private static readonly string[] MaterialTemplateAddresses = new[]
        {
            "RoR2/Base/Fruit/PickupFruit.prefab",
            "RoR2/Base/Medkit/PickupMedkit.prefab",
            "RoR2/Base/Equipment/Fruit/PickupFruit.prefab",
        };

        // 使用音效：和尖晶强心剂共用的声音。
        // 若事件不在 NetworkSoundEventCatalog 中，则在本地 PostEvent 兜底。
        public const string TonicUseSound = "Play_item_use_tonic";

        // ----------------------------------------------------------------
        // 资源
        // ----------------------------------------------------------------
        private static readonly ConditionalWeakTable<CharacterBody, StrongBox<float>> ShieldBonusCache
            = new ConditionalWeakTable<CharacterBody, StrongBox<float>>();

        /// <summary>
        /// Set during Awake; the stat hook, Activate and SettlePending test these with Unity's
        /// implicit bool before use, so a missing definition makes those paths return early.
        /// </summary>
        public static EquipmentDef HoneyEquipment;
        public static BuffDef HoneyBuff;
        public static ItemDef HoneyAffliction;

        // ----------------------------------------------------------------
        // 配置
        // ----------------------------------------------------------------
        public static ConfigEntry<float> CfgCooldown;
        /// <summary>
        /// Buff duration and the stat values are read again on each use or recalculation, while the
        /// cooldown and the description numbers are captured once at load.
        /// </summary>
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
        /// <summary>
        /// ResolvePickupModel and Awake treat a null custom-model entry as off but a null fallback
        /// entry as on.
        /// </summary>
        public static ConfigEntry<bool>  CfgUseCustomModel;
        public static ConfigEntry<bool>  CfgUseTonicModelFallback;

        // ----------------------------------------------------------------
        // 初始化
        // ----------------------------------------------------------------
        private void Awake()
        {
            // Binding must come first: RegisterLanguage formats the description from config values
            // and CreateEquipment reads the cooldown.
            BindConfig();
            RegisterLanguage();

            // Names are manifest resource names in this assembly; a missing or undecodable image
            // yields null and the definition is created without an icon.
            Sprite honeyIcon = LoadEmbeddedSprite("BearHoney.assets.texHoneyIcon.png");
            Sprite buffIcon  = LoadEmbeddedSprite("BearHoney.assets.texBuffIcon.png");
            Sprite affIcon   = LoadEmbeddedSprite("BearHoney.assets.texAfflictionIcon.png");

            // The buff is created before anything that can activate it, since Activate returns
            // false while HoneyBuff is unset.
            CreateBuff(buffIcon);
            CreateEquipment(honeyIcon);

            // 拾取模型若在此时尚未就绪，改在协程中重试加载，就绪后再替换
            bool wantsCustom = CfgUseCustomModel != null && CfgUseCustomModel.Value;
            // The fallback is taken as enabled when its entry is missing, matching
            // ResolvePickupModel.
            bool wantsFallback = CfgUseTonicModelFallback == null || CfgUseTonicModelFallback.Value;
            // CreateEquipment has already tried to resolve a model synchronously; the coroutine
            // only runs if that attempt gave nothing and some model source is enabled.
            if ((!HoneyEquipment || !HoneyEquipment.pickupModelPrefab) && (wantsCustom || wantsFallback))
            {
                StartCoroutine(LoadPickupModelRoutine());
            }

            CreateAfflictionItem(affIcon);

            // 补丁放在装备、BuffDef 和副作用物品创建完成之后
            Harmony harmony = new Harmony(HarmonyId);
            try
            {
                // A failure here is logged as an error and loading continues without this patch.
                harmony.PatchAll(typeof(PerformEquipmentActionPatch));
                Logger.LogInfo("已注册装备激活补丁（EquipmentSlot.PerformEquipmentAction）。");
            }
            catch (Exception e)
            {
                Logger.LogError("装备激活补丁注册失败，装备将无法生效：" + e);
            }
            try
            {
                // This patch is independent of the first; its failure is only a warning.
                harmony.PatchAll(typeof(LogBookFilterPatch));
            }
            catch (Exception e)
            {
                Logger.LogWarning("图鉴过滤补丁注册失败（副作用物品仍由 NoTier 排除）：" + e);
            }

            // The stat hook runs on every stat recalculation for every body; the buff-end and
            // death handlers both settle pending penalty stacks.
            RecalculateStatsAPI.GetStatCoefficients += ApplyStatHooks;
            CharacterBody.onBuffFinalStackLost += OnBuffFinalStackLost;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;

            // Writes the bound entries, with defaults for any new ones, to the config file.
            Config.Save();
            Logger.LogInfo($"「瓶中蜂蜜」加载完成：冷却 {CfgCooldown.Value}s，持续 {CfgBuffDuration.Value}s，" +
                           $"伤害 x{CfgDamageMult.Value}，攻速 x{CfgAttackSpeedMult.Value}，" +
                           $"护甲 +{CfgArmorBonus.Value}，最大生命 x{CfgHealthMult.Value}，" +
                           $"护盾 x{CfgShieldMult.Value}（不在描述中显示），" +
                           $"回复 x{CfgRegenMult.Value}，移速 x{CfgMoveSpeedMult.Value}，" +
                           $"副作用几率 {CfgAfflictionChance.Value * 100f}%，自定义模型={CfgUseCustomModel.Value}");
        }

        private void OnDestroy()
        {
            // Removes the same three handlers that Awake added.
            RecalculateStatsAPI.GetStatCoefficients -= ApplyStatHooks;
            CharacterBody.onBuffFinalStackLost -= OnBuffFinalStackLost;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
        }

        // ----------------------------------------------------------------
        // 配置绑定
        // ----------------------------------------------------------------
        private void BindConfig()
        {
            // AcceptableValueRange makes BepInEx clamp file values into range, so the cooldown
            // stays between 0.5 and 600 seconds.
            CfgCooldown = Config.Bind("General", "Cooldown", 45f,
                new ConfigDescription("装备冷却时间（秒）。默认 45。",
                    new AcceptableValueRange<float>(0.5f, 600f)));
            CfgBuffDuration = Config.Bind("General", "BuffDuration", 20f,
                new ConfigDescription("激活后增益持续时间（秒）。默认 20。",
                    new AcceptableValueRange<float>(0.1f, 600f)));

            CfgUseCustomModel = Config.Bind("General", "UseCustomModel", true,
                "使用 MOD 自带的程序化 3D 拾取模型（不透明瓶身 + 蜂巢刻纹 + 瓶口蜂蜜）。" +
                "关掉则退回尖晶强心剂的瓶子模型。");
            CfgUseTonicModelFallback = Config.Bind("General", "UseTonicModelFallback", true,
                "自定义模型生成失败时，是否退回使用尖晶强心剂的瓶子模型。");

            // Applied with *= in ApplyStatHooks, so 1 means no change; the description shows
            // (value − 1) × 100, e.g. 1.3 shows +30%.
            CfgDamageMult = Config.Bind("BuffStats", "DamageMultiplier", 1.3f,
                new ConfigDescription("伤害倍率。1.3 = 伤害 +30%。",
                    new AcceptableValueRange<float>(0f, 100f)));
            CfgAttackSpeedMult = Config.Bind("BuffStats", "AttackSpeedMultiplier", 1.2f,
                new ConfigDescription("攻击速度倍率。1.2 = 攻速 +20%。",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Armor is the one additive stat: the value is added to armorAdd, not multiplied.
            CfgArmorBonus = Config.Bind("BuffStats", "ArmorBonus", 10f,
                new ConfigDescription("固定护甲加成。默认 +10。",
                    new AcceptableValueRange<float>(-1000f, 1000f)));
            CfgHealthMult = Config.Bind("BuffStats", "MaxHealthMultiplier", 1.15f,
                new ConfigDescription("最大生命值倍率。1.15 = +15%。",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Applied through ApplyShieldBonus; neither description string includes it.
            CfgShieldMult = Config.Bind("BuffStats", "ShieldMultiplier", 1.15f,
                new ConfigDescription("护盾倍率。1.15 = +15%。该属性生效，但不会写进道具描述。",
                    new AcceptableValueRange<float>(0f, 100f)));
            CfgRegenMult = Config.Bind("BuffStats", "RegenMultiplier", 1.5f,
                new ConfigDescription("被动生命回复倍率。1.5 = +50%。",
                    new AcceptableValueRange<float>(0f, 100f)));
            CfgMoveSpeedMult = Config.Bind("BuffStats", "MoveSpeedMultiplier", 1.2f,
                new ConfigDescription("移动速度倍率。1.2 = +20%。",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Clamped to 0–1 here and again in Activate before the roll.
            CfgAfflictionChance = Config.Bind("Affliction", "AfflictionChance", 0.2f,
                new ConfigDescription("增益结束后获得「蜂蜜副作用」的概率。0.2 = 20%。",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Applied as value^stacks: at 0.95 with 3 stacks the factor is about 0.857.
            CfgAfflictionStatMult = Config.Bind("Affliction", "AfflictionStatMultiplier", 0.95f,
                new ConfigDescription("每层副作用对 伤害/攻速/移速/回复 的倍率。0.95 = 每层 -5%。",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            // Added to baseCurseAdd once per stack, so 3 stacks at 0.1 add 0.3.
            CfgAfflictionCursePerStack = Config.Bind("Affliction", "AfflictionCursePerStack", 0.1f,
                new ConfigDescription("每层副作用额外增加的诅咒（影响最大生命）。0.1 = 每层 +10%。",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        // ----------------------------------------------------------------
        // BuffDef
        // ----------------------------------------------------------------
        private void CreateBuff(Sprite buffIcon)
        {
            HoneyBuff = ScriptableObject.CreateInstance<BuffDef>();
            HoneyBuff.name = BuffName;
            HoneyBuff.buffColor = new Color(0.96f, 0.72f, 0.26f); // 蜂蜜琥珀色
            // Non-stacking, so the body holds at most one stack of this buff and
            // onBuffFinalStackLost marks the end of the effect.
            HoneyBuff.canStack = false;
            HoneyBuff.isDebuff = false;
            HoneyBuff.isCooldown = false;
            HoneyBuff.isHidden = false;
            HoneyBuff.iconSprite = buffIcon;
            // Registered through R2API's content pack rather than created only in memory.
            ContentAddition.AddBuffDef(HoneyBuff);
        }

        // ----------------------------------------------------------------
        // 装备
        // ----------------------------------------------------------------
        private void CreateEquipment(Sprite icon)
        {
            EquipmentDef def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = EquipmentName;
            def.nameToken = EquipNameToken;
            def.pickupToken = EquipPickupToken;
            def.descriptionToken = EquipDescToken;
            def.loreToken = EquipLoreToken;
            // The cooldown is captured from config once, when the definition is built.
            def.cooldown = CfgCooldown.Value;
            def.canDrop = true;
            def.enigmaCompatible = false;
            def.canBeRandomlyTriggered = false;
            // Lunar flag and LunarItem color together; enigma and random triggering are disabled
            // above.
            def.isLunar = true;
            def.isBoss = false;
            def.colorIndex = ColorCatalog.ColorIndex.LunarItem;
            def.pickupIconSprite = icon;
            // Synchronous attempt; null here leaves Awake to start the retry coroutine.
            def.pickupModelPrefab = ResolvePickupModel();

            // Null display rules means no item display on character models.
            CustomEquipment ce = new CustomEquipment(def, (ItemDisplayRule[])null);
            // ItemAPI.Add returns false on rejection; HoneyEquipment is still assigned below so
            // other code has a reference.
            if (!ItemAPI.Add(ce))
            {
                Logger.LogError("装备注册失败：ItemAPI 拒绝了 BearHoney");
            }
            HoneyEquipment = def;
        }

        // ----------------------------------------------------------------
        // 副作用物品（Honey Sickness）
        // ----------------------------------------------------------------
        private void CreateAfflictionItem(Sprite icon)
        {
            ItemTag[] tags = { ItemTag.CanBeTemporary, ItemTag.OnKillEffect };

            // Created with no pickup model and ItemTier.NoTier; the item is only ever handed out
            // by SettlePending.
            CustomItem ci = new CustomItem(
                AfflictionName,
                AffNameToken,
                AffDescToken,
                AffLoreToken,
                AffPickupToken,
                icon,
                null, // 无拾取模型
                tags,
                ItemTier.NoTier,
                false,
                false,
                null,
                (ItemDisplayRule[])null
            );

            // The ItemDef reference is taken before Add, so HoneyAffliction is set even if
            // registration is rejected.
            HoneyAffliction = ci.ItemDef;
            if (!ItemAPI.Add(ci))
            {
                Logger.LogError("副作用物品注册失败：ItemAPI 拒绝了 BearHoneyAffliction");
            }

            // 再用反射把字段精准设为 NoTier
            ForceNoTier(HoneyAffliction);
        }

        /// <summary>反射把物品的 deprecatedTier 精准设为 NoTier</summary>
        private static void ForceNoTier(ItemDef def)
        {
            if (def == null) return;
            try
            {
                // deprecatedTier is a private instance field reached by reflection; if it is not
                // found, fi is null and nothing is written.
                FieldInfo fi = typeof(ItemDef).GetField("deprecatedTier",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                fi?.SetValue(def, ItemTier.NoTier);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[BearHoney] 设置 NoTier 失败：" + e.Message);
            }

            // 验证：若仍不是 NoTier，打一条醒目的日志方便定位
            if (def.tier != ItemTier.NoTier)
            {
                // The tier is read back after the write, so this warning appears whether the field
                // was missing or the write threw.
                UnityEngine.Debug.LogWarning("[BearHoney] 副作用物品品质不是 NoTier（当前 "
                    + def.tier + "），可能仍会出现在图鉴中。");
            }
        }

        // ----------------------------------------------------------------
        // 本地化
        // ----------------------------------------------------------------
        private void RegisterLanguage()
        {
            // Percentages for the text are derived from multipliers: 1.3 becomes 30, 1.15 becomes
            // 15.
            float dmgPct = (CfgDamageMult.Value - 1f) * 100f;
            float atkPct = (CfgAttackSpeedMult.Value - 1f) * 100f;
            float hpPct  = (CfgHealthMult.Value - 1f) * 100f;
            float regPct = (CfgRegenMult.Value - 1f) * 100f;
            float spdPct = (CfgMoveSpeedMult.Value - 1f) * 100f;
            // Inverted because the penalty multiplier is below 1: 0.95 becomes 5, shown as a
            // reduction.
            float afflPct= (1f - CfgAfflictionStatMult.Value) * 100f;
            // 0.2 becomes 20 for display; the roll itself uses the raw value.
            float chance = CfgAfflictionChance.Value * 100f;

            // === 装备拾取文本 ===
            string enPickup = "Immediately gain a small boost to all stats. <color=#FF7F7F>When it ends, may leave a debuff that reduces all stats.</color>";
            string zhPickup = "立即获得小幅全属性加成。<color=#FF7F7F>效果结束后有几率产生所有属性降低的副作用。</color>";

            // === 装备描述 ===
            string enDesc =
                "Drink the bottled honey to gain a burst of power for " + Fmt(CfgBuffDuration.Value) + " seconds. " +
                $"Increase <style=cIsDamage>damage</style> by <style=cIsDamage>+{Fmt(dmgPct)}%</style>, " +
                $"<style=cIsDamage>attack speed</style> by <style=cIsDamage>+{Fmt(atkPct)}%</style>, " +
                $"<style=cIsDamage>armor</style> by <style=cIsDamage>+{Fmt(CfgArmorBonus.Value)}</style>, " +
                $"<style=cIsHealing>maximum health</style> by <style=cIsHealing>+{Fmt(hpPct)}%</style>, " +
                $"<style=cIsHealing>health regeneration</style> by <style=cIsHealing>+{Fmt(regPct)}%</style>, " +
                $"and <style=cIsUtility>movement speed</style> by <style=cIsUtility>+{Fmt(spdPct)}%</style>.\n\n" +
                $"When the effect ends, gain <style=cIsHealth>Honey Sickness</style> with a <style=cIsHealth>{Fmt(chance)}%</style> chance, " +
                $"reducing your damage, attack speed, movement speed and regeneration by <style=cIsHealth>{Fmt(afflPct)}%</style>" +
                $"<style=cStack> (per stack)</style>.";

            // Neither description mentions the shield multiplier, which still applies in
            // ApplyStatHooks.
            string zhDesc =
                "饮下瓶中蜂蜜，立即获得属性强化，持续 " + Fmt(CfgBuffDuration.Value) + " 秒。" +
                $"<style=cIsDamage>伤害</style>提高<style=cIsDamage>+{Fmt(dmgPct)}%</style>，" +
                $"<style=cIsDamage>攻击速度</style>提高<style=cIsDamage>+{Fmt(atkPct)}%</style>，" +
                $"<style=cIsDamage>护甲</style>提高<style=cIsDamage>+{Fmt(CfgArmorBonus.Value)}</style>，" +
                $"<style=cIsHealing>最大生命值</style>提高<style=cIsHealing>+{Fmt(hpPct)}%</style>，" +
                $"<style=cIsHealing>生命再生</style>提高<style=cIsHealing>+{Fmt(regPct)}%</style>，" +
                $"<style=cIsUtility>移动速度</style>提高<style=cIsUtility>+{Fmt(spdPct)}%</style>。\n\n" +
                $"效果结束时，有<style=cIsHealth>{Fmt(chance)}%</style>的几率获得<style=cIsHealth>蜂蜜副作用</style>，" +
                $"使你的伤害、攻速、移速与再生降低<style=cIsHealth>{Fmt(afflPct)}%</style><style=cStack>（每层 -{Fmt(afflPct)}%）</style>。";

            // === 副作用描述 ===
            string enAffl = $"Reduce damage, attack speed, movement speed and health regeneration by <style=cIsHealth>{Fmt(afflPct)}%</style><style=cStack> per stack</style>, and add <style=cIsHealth>+{Fmt(CfgAfflictionCursePerStack.Value * 100f)}%</style> curse (lower maximum health).";
            // Curse per stack is shown as a percentage, e.g. 0.1 shows +10%.
            string zhAffl = $"伤害、攻击速度、移动速度与生命再生降低<style=cIsHealth>-{Fmt(afflPct)}%</style><style=cStack>（每层 -{Fmt(afflPct)}%）</style>，并额外承受<style=cIsHealth>+{Fmt(CfgAfflictionCursePerStack.Value * 100f)}%</style>诅咒（降低最大生命值）。";

            // === 英文 ===
            LanguageAPI.Add(EquipNameToken, "Bottled Honey");
            // Calls without a language argument register the base text; the same tokens are
            // registered again for zh-CN below.
            LanguageAPI.Add(EquipPickupToken, enPickup);
            LanguageAPI.Add(EquipDescToken, enDesc);
            LanguageAPI.Add(EquipLoreToken,
                "\"The sweet comes with the sting. Remember that, when you lick the lid.\"\n\n— the Beekeeper");

            LanguageAPI.Add(AffNameToken, "Honey Sickness");
            // The text matches the hook: penalty stacks only apply while the buff is absent.
            LanguageAPI.Add(AffPickupToken, "<color=#FFB84D>Weakens you while Bottled Honey is not active.</color>");
            LanguageAPI.Add(AffDescToken, enAffl);
            LanguageAPI.Add(AffLoreToken, "\"Borrowed sweetness is always paid back with interest.\"");

            // === 简体中文 ===
            LanguageAPI.Add(EquipNameToken, "瓶中蜂蜜", "zh-CN");
            LanguageAPI.Add(EquipPickupToken, zhPickup, "zh-CN");
            LanguageAPI.Add(EquipDescToken, zhDesc, "zh-CN");
            LanguageAPI.Add(EquipLoreToken, "“甜美的代价——当你尝到蜂蜜的甜，也别忘了蜂针的刺。”\n\n——养蜂人", "zh-CN");

            LanguageAPI.Add(AffNameToken, "蜂蜜副作用", "zh-CN");
            LanguageAPI.Add(AffPickupToken, "<color=#FFB84D>不在瓶中蜂蜜状态时，削弱你的全部属性。</color>", "zh-CN");
            LanguageAPI.Add(AffDescToken, zhAffl, "zh-CN");
            LanguageAPI.Add(AffLoreToken, "“赊来的甜，终究要连本带利地还。”", "zh-CN");
        }

        /// <summary>数值格式化：去掉无意义的小数（如 30.0 → 30，1.0 → 1，去掉尾随 0）</summary>
        private static string Fmt(float v)
        {
            // 整数直接显示整数
            if (Math.Abs(v - Mathf.Round(v)) < 0.001f)
            {
                // Values within 0.001 of an integer print as that integer, so 29.9996 prints 30;
                // otherwise "0.##" keeps up to two decimals, so 0.333 prints 0.33, using the
                // current culture's separator.
                return Mathf.RoundToInt(v).ToString();
            }
            // 否则保留最多 2 位小数，并去掉尾随的 0
            return v.ToString("0.##");
        }

        // ----------------------------------------------------------------
        // 属性钩子
        // ----------------------------------------------------------------
        private static void ApplyStatHooks(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Called by R2API for every body on every recalculation, so it returns early on a
            // destroyed body.
            if (!body) return;

            bool hasBuff = HoneyBuff && body.HasBuff(HoneyBuff);
            if (!hasBuff)
            {
                // Dropping the shield record whenever the buff is absent means the next buff
                // starts from a clean base shield.
                ShieldBonusCache.Remove(body);
            }

            if (hasBuff)
            {
                // These multiply R2API's total multipliers, so they compound with other mods'
                // multipliers rather than replace them.
                args.damageTotalMult       *= CfgDamageMult.Value;
                args.attackSpeedTotalMult  *= CfgAttackSpeedMult.Value;
                args.moveSpeedTotalMult    *= CfgMoveSpeedMult.Value;
                args.regenTotalMult        *= CfgRegenMult.Value;
                args.healthTotalMult       *= CfgHealthMult.Value;
                args.armorAdd              += CfgArmorBonus.Value;

                // 护盾倍率按角色当前护盾基础值计算，
                // 并用记账值扣除已算进去的份额，避免下一次重算再次放大
                ApplyShieldBonus(body, args);
            }
            else
            {
                // 增益结束：副作用让所有属性下降
                // Before the item catalog assigns an index, no stacks can be counted and no
                // penalty applies.
                if (HoneyAffliction && body.inventory && HoneyAffliction.itemIndex != ItemIndex.None)
                {
                    // Stacks are counted only outside the buff, so penalty items have no effect
                    // while the buff is active.
                    int stacks = body.inventory.GetItemCountEffective(HoneyAffliction);
                    if (stacks > 0)
                    {
                        // Compound per stack: 0.95 with 4 stacks gives about 0.815, i.e. roughly
                        // 18.5% lower.
                        float factor = Mathf.Pow(CfgAfflictionStatMult.Value, stacks);
                        args.damageTotalMult      *= factor;
                        args.attackSpeedTotalMult *= factor;
                        args.moveSpeedTotalMult   *= factor;
                        args.regenTotalMult       *= factor;
                        // 副作用：额外诅咒
                        args.baseCurseAdd         += CfgAfflictionCursePerStack.Value * stacks;
                    }
                }
            }
        }

        /// <summary>护盾倍率的修正应用：
        /// 先算出当前护盾基础值（扣除上一轮已加的份额）× (mult − 1)，再加回去；
        /// 护盾基础值为 0 时不加</summary>
        private static void ApplyShieldBonus(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // A missing entry counts as 1; the 1.0001 tolerance treats values at or near 1 as no
            // bonus.
            float mult = CfgShieldMult != null ? CfgShieldMult.Value : 1f;
            if (mult <= 1.0001f)
            {
                ShieldBonusCache.Remove(body);
                return;
            }

            float previousBonus = 0f;
            // Keyed weakly by body, so entries for destroyed bodies can be collected without
            // explicit removal.
            if (ShieldBonusCache.TryGetValue(body, out StrongBox<float> previous))
            {
                previousBonus = previous.Value;
            }

            // maxShield still includes the bonus added last time, so it is subtracted first: with
            // a base of 100 and mult 1.15, pass one adds 15 (max 115); pass two sees 115 − 15 =
            // 100 and adds 15 again instead of 17.25.
            float baseShield = body.maxShield - previousBonus;
            // No shield, or all of it came from this bonus: the record is dropped and nothing is
            // added.
            if (baseShield <= 0.0001f)
            {
                // 护盾基础值为 0：不补充
                ShieldBonusCache.Remove(body);
                return;
            }

            float bonus = baseShield * (mult - 1f);
            args.baseShieldAdd += bonus;

            // The existing box is updated in place because ConditionalWeakTable.Add throws on a
            // key that is already present.
            if (previous != null)
            {
                previous.Value = bonus;
            }
            else
            {
                ShieldBonusCache.Add(body, new StrongBox<float>(bonus));
            }
        }

        // ----------------------------------------------------------------
        // 激活逻辑（由补丁调用）
        // ----------------------------------------------------------------
        /// <summary>
        /// 服务端激活：加上增益、播放音效，并按概率（受幸运影响）记录一层待结算的副作用。
        /// </summary>
        internal static bool Activate(EquipmentSlot slot)
        {
            // Runs only on the server; false means nothing was applied, true means the buff was
            // added.
            if (!NetworkServer.active || !slot) return false;

            CharacterBody body = slot.characterBody;
            // No effect while the inventory reports equipment as disabled.
            if (!body || !body.inventory || body.inventory.GetEquipmentDisabled() || !HoneyBuff) return false;

            // Duration is read from config on each use, unlike the cooldown.
            body.AddTimedBuff(HoneyBuff, CfgBuffDuration.Value);
            PlayTonicUseSound(body);

            // 概率基础值 + 幸运调整后的实际概率（仅用于日志）
            float baseChance = Mathf.Clamp01(CfgAfflictionChance.Value);
            float baseChancePercent = baseChance * 100f;

            // 角色幸运（master.luck，无 master 时为 0）
            float luck = body.master ? body.master.luck : 0f;
            // Computed only for the log lines below; the roll is made by Util.CheckRoll.
            float effectiveChancePercent = GetEffectiveChancePercent(baseChance, luck);

            // itemIndex stays None until the item catalog assigns one, and no stack is recorded
            // then. The roll is inverted: at 20% base it rolls 80 for avoiding the penalty, so
            // luck that favors a CheckRoll success favors avoiding it.
            bool affItemReady = HoneyAffliction && HoneyAffliction.itemIndex != ItemIndex.None;

            // 以「未命中」的概率投一次，幸运由 Util.CheckRoll 处理
            bool afflictionHit = affItemReady
                && !Util.CheckRoll(100f - baseChancePercent, body.master);

            if (!affItemReady)
            {
                UnityEngine.Debug.LogWarning("[BearHoney] 副作用物品尚未就绪（itemIndex=None），本次不记录层数。");
            }
            else if (afflictionHit)
            {
                // The count lives on the master, not the body; EnsureTracker returns null for a
                // masterless body, so no stack is recorded for it.
                HoneyTracker tracker = EnsureTracker(body);
                if (tracker)
                {
                    // Uses before settlement add up, and all pending stacks are granted together.
                    tracker.pendingCount++;
                    UnityEngine.Debug.Log("[BearHoney] 本次使用命中副作用"
                        + "（基础 " + baseChancePercent.ToString("0.##") + "%，"
                        + "运气 " + luck.ToString("0.##") + " → 实际 " + effectiveChancePercent.ToString("0.##") + "%），"
                        + $"待结算 {tracker.pendingCount} 层。");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[BearHoney] 命中副作用，但无法在 master 上创建记录组件，本次已丢弃。");
                }
            }
            else
            {
                UnityEngine.Debug.Log("[BearHoney] 本次使用未触发副作用"
                    + "（基础 " + baseChancePercent.ToString("0.##") + "%，"
                    + "运气 " + luck.ToString("0.##") + " → 实际 " + effectiveChancePercent.ToString("0.##") + "%）。");
            }

            // True even when no penalty was rolled, since the buff was applied.
            return true;
        }

        // ----------------------------------------------------------------
        // 使用音效
        // ----------------------------------------------------------------
        private static bool _soundFailureLogged;

        /// <summary>幸运修正后的「命中副作用」百分概率。
        /// k = ceil(|luck|) + 1；正幸运：p^k；否则：1 - (1-p)^k</summary>
        internal static float GetEffectiveChancePercent(float baseChance, float luck)
        {
            // k = ceil(|luck|) + 1; with p = 0.2: luck 1 gives k = 2 and 0.2² = 4%, luck 0 gives 1
            // − 0.8 = 20%, luck −1 gives 1 − 0.8² = 36%; luck 0.5 also gives k = 2.
            float p = Mathf.Clamp01(baseChance);
            int k = Mathf.CeilToInt(Mathf.Abs(luck)) + 1;
            float finalChance = luck > 0f
                ? Mathf.Pow(p, k)
                : 1f - Mathf.Pow(1f - p, k);
            return finalChance * 100f;
        }

        /// <summary>
        /// 事件已在 NetworkSoundEventCatalog 中时由服务端发给客户端，
        /// 否则本地兜底 PostEvent
        /// </summary>
        private static void PlayTonicUseSound(CharacterBody body)
        {
            if (!body) return;

            // Looked up by event name on each use; Invalid means the event is not registered in
            // the network catalog.
            NetworkSoundEventIndex idx = NetworkSoundEventCatalog.FindNetworkSoundEventIndex(TonicUseSound);
            if (idx != NetworkSoundEventIndex.Invalid && body.networkIdentity)
            {
                // The server emits the sound for the body's network identity, which reaches
                // clients as well.
                EntitySoundManager.EmitSoundServer(idx, body.networkIdentity);
                return;
            }

            // Local fallback; a return of 0 means the event did not post, and the static flag
            // limits the warning to once.
            if (Util.PlaySound(TonicUseSound, body.gameObject) == 0u && !_soundFailureLogged)
            {
                _soundFailureLogged = true;
                UnityEngine.Debug.LogWarning("[BearHoney] 使用音效 " + TonicUseSound + " 未能播放："
                    + "事件未注册进 NetworkSoundEventCatalog，且本地 PostEvent 返回 0。");
            }
        }

        // ----------------------------------------------------------------
        // Buff 结束监听：结算副作用
        // ----------------------------------------------------------------
        private static void OnBuffFinalStackLost(CharacterBody body, BuffDef buffDef)
        {
            // Fires for every buff on every body, so only this buff on the server continues.
            if (buffDef != HoneyBuff || !NetworkServer.active) return;
            SettlePending(body, "增益结束");
        }

        /// <summary>
        /// 将记录的待结算层数发放为真正的副作用物品。
        /// 先取出层数并销毁记录组件再给物品，
        /// 避免异常时记录残留导致重复结算。
        /// </summary>
        private static void SettlePending(CharacterBody body, string reason)
        {
            // Also reached from the death handler; without a HoneyAffliction definition there is
            // nothing to grant.
            if (!body || !NetworkServer.active || !HoneyAffliction) return;

            HoneyTracker tracker = GetTracker(body);
            if (!tracker) return;

            // A tracker with nothing pending is removed so it does not stay on the master.
            if (tracker.pendingCount <= 0)
            {
                Object.Destroy(tracker);
                return;
            }

            int count = tracker.pendingCount;
            // Object.Destroy removes the component only at the end of the frame, so zeroing the
            // count first makes a second settlement in the same frame see 0 and only destroy.
            tracker.pendingCount = 0;
            Object.Destroy(tracker);

            Inventory inv = body.inventory;
            // The tracker is already gone at this point, so returning here discards the count with
            // only a warning.
            if (!inv || HoneyAffliction.itemIndex == ItemIndex.None)
            {
                UnityEngine.Debug.LogWarning("[BearHoney] 副作用无法结算（" + reason + "）：inventory 或 ItemIndex 不可用。");
                return;
            }

            // Granted as permanent stacks in one call with the whole pending count.
            inv.GiveItemPermanent(HoneyAffliction, count);

            // 拾取通知
            try
            {
                PickupIndex pickup = PickupCatalog.FindPickupIndex(HoneyAffliction.itemIndex);
                if (body.master && pickup != PickupIndex.none)
                {
                    // The count is passed so the pickup notification shows how many stacks were
                    // gained.
                    GenericPickupController.SendPickupMessage(body.master, new UniquePickup { pickupIndex = pickup }, count);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[BearHoney] 发送副作用拾取通知失败：" + e.Message);
            }

            // Reports the stacks just granted and the inventory's effective total afterwards.
            UnityEngine.Debug.Log($"[BearHoney] {reason}，发放副作用 {count} 层，当前共 "
                + inv.GetItemCountEffective(HoneyAffliction) + " 层。");
        }

        /// <summary>角色死亡时结算待触发的副作用</summary>
        private static void OnCharacterDeathServer(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victimBody) return;
            // If the buff ending and the death both settle in the same frame, the zeroed count
            // makes the later call only destroy the tracker.
            SettlePending(report.victimBody, "角色死亡");
        }

        /// <summary>获取记录组件（通过 master 身上查找）</summary>
        private static HoneyTracker GetTracker(CharacterBody body)
        {
            if (!body || !body.master) return null;
            // Returns null when the body has no master or no tracker was ever added.
            return body.master.GetComponent<HoneyTracker>();
        }

        /// <summary>获取或创建记录组件（挂在 master 上）</summary>
        private static HoneyTracker EnsureTracker(CharacterBody body)
        {
            if (!body || !body.master) return null;
            HoneyTracker t = body.master.GetComponent<HoneyTracker>();
            // Added on first use, so a master carries at most one tracker through this path.
            if (!t) t = body.master.gameObject.AddComponent<HoneyTracker>();
            return t;
        }

        // ================================================================
        // 3D 拾取模型
        // ================================================================
        /// <summary>拾取模型优先级：
        /// 1) 自定义程序化模型（默认）
        /// 2) 退回尖晶强心剂的瓶子模型</summary>
        private static GameObject ResolvePickupModel()
        {
            // The custom model is tried first when enabled; the Tonic model is used only when the
            // custom one is off or fails and the fallback is enabled.
            if (CfgUseCustomModel != null && CfgUseCustomModel.Value)
            {
                GameObject custom = TryBuildCustomModel();
                if (custom) return custom;
            }
            if (CfgUseTonicModelFallback == null || CfgUseTonicModelFallback.Value)
            {
                return TryLoadDisplayPrefab();
            }
            return null;
        }

        /// <summary>程序化生成的 3D 拾取模型缓存</summary>
        private static GameObject _customModel;
        private static bool _builtModelLogged;
        /// <summary>
        /// Set when a build fails, which stops later attempts; a missing material template does not
        /// set it, so the coroutine can keep retrying until the template loads.
        /// </summary>
        private static bool _customModelFailed;
        private static Material _templateMaterial;

        private static GameObject TryBuildCustomModel()
        {
            // Cached after the first success, so every call returns the same object.
            if (_customModel) return _customModel;
            if (_customModelFailed) return null;

            try
            {
                Material template = LoadMaterialTemplate();
                if (!template)
                {
                    // 没有材质模板时不生成模型
                    return null;
                }

                // Built on the template material loaded above.
                _customModel = HoneyBottleModel.Create(template);
                if (_customModel)
                {
                    if (!_builtModelLogged)
                    {
                        _builtModelLogged = true;
                        UnityEngine.Debug.Log("[BearHoney] 已生成自定义 3D 拾取模型（切面瓶身 + 六边形浮雕 + 六棱晶体塞 + 瓶口蜂蜜）。");
                    }
                    return _customModel;
                }

                _customModelFailed = true;
                UnityEngine.Debug.LogWarning("[BearHoney] 自定义模型构建失败，退回原生瓶子模型。");
            }
            catch (Exception e)
            {
                _customModelFailed = true;
                _customModel = null;
                UnityEngine.Debug.LogWarning("[BearHoney] 自定义模型生成失败：" + e);
            }
            // Null after a caught exception, since _customModel was cleared.
            return _customModel;
        }

        private static Material LoadMaterialTemplate()
        {
            // Cached after the first success; failures are retried on the next call.
            if (_templateMaterial) return _templateMaterial;

            try
            {
                // Stops at the first address whose prefab yields a material.
                for (int i = 0; i < MaterialTemplateAddresses.Length && !_templateMaterial; i++)
                {
                    GameObject tpl = null;
                    try
                    {
                        // WaitForCompletion blocks until the Addressables load finishes.
                        tpl = Addressables.LoadAssetAsync<GameObject>(MaterialTemplateAddresses[i]).WaitForCompletion();
                    }
                    catch
                    {
                        // An exception ends the whole search, so the remaining addresses are
                        // skipped on this call.
                        break;
                    }
                    if (!tpl) continue;

                    // Uses the first MeshRenderer found in the prefab's children and its shared
                    // material.
                    MeshRenderer mr = tpl.GetComponentInChildren<MeshRenderer>();
                    if (mr && mr.sharedMaterial)
                    {
                        _templateMaterial = mr.sharedMaterial;
                        UnityEngine.Debug.Log("[BearHoney] 材质模板：" + _templateMaterial.name + "，shader=" + _templateMaterial.shader.name + "，来源=" + MaterialTemplateAddresses[i]);
                    }
                }
            }
            catch
            {
                // 忽略
            }

            // Null when no address produced a material; any exception is swallowed.
            return _templateMaterial;
        }

        private static GameObject _tonicPrefab;

        private static GameObject TryLoadDisplayPrefab()
        {
            // Cached after the first successful load.
            if (_tonicPrefab) return _tonicPrefab;

            // 通过资产地址获取游戏内置的「尖晶强心剂」拾取模型
            for (int i = 0; i < TonicPrefabAddresses.Length; i++)
            {
                try
                {
                    // Each address is tried in order; an exception ends the search and returns
                    // null.
                    GameObject p = Addressables.LoadAssetAsync<GameObject>(TonicPrefabAddresses[i]).WaitForCompletion();
                    if (p)
                    {
                        _tonicPrefab = p;
                        return p;
                    }
                }
                catch
                {
                    // 某些情况下 Addressables 还不可用
                    return null;
                }
            }
            return null;
        }

        // ----------------------------------------------------------------
        // 拾取模型与效果的解耦加载
        // ----------------------------------------------------------------
        /// <summary>资源加载在早期不一定就绪：用协程定时重试，
        /// 拿到模型后再替换装备的拾取模型与拾取物的显示模型。</summary>
        private IEnumerator LoadPickupModelRoutine()
        {
            GameObject prefab = null;
            // Up to 240 attempts half a second apart, about two minutes, before giving up.
            for (int attempt = 0; attempt < 240; attempt++)
            {
                // ResolvePickupModel rechecks both config flags on every attempt.
                prefab = ResolvePickupModel();
                if (prefab) break;
                yield return new WaitForSeconds(0.5f);
            }

            if (!prefab)
            {
                Logger.LogWarning("未能准备拾取模型，装备落地时将不可见（属性效果不受影响）。");
                yield break;
            }

            if (!HoneyEquipment) yield break;

            // Replaces the definition's model; the pickup catalog entry may already hold the old
            // one.
            HoneyEquipment.pickupModelPrefab = prefab;

            // 同步更新 PickupDef 的显示模型
            try
            {
                // Throws or finds nothing if the catalog is not ready; either way the step is
                // skipped.
                PickupDef pickupDef = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(HoneyEquipment.equipmentIndex));
                if (pickupDef != null) pickupDef.displayPrefab = prefab;
            }
            catch { /* 忽略：非关键路径 */ }

            // Comparing with the cached custom model tells which source was used.
            Logger.LogInfo(prefab == _customModel
                ? "拾取模型：使用自定义 3D 瓶身模型。"
                : "拾取模型：退回尖晶强心剂的瓶子模型。");
        }

        // ----------------------------------------------------------------
        // 资源加载
        // ----------------------------------------------------------------
        private Sprite LoadEmbeddedSprite(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Null when no resource has this name; the stream is then never opened.
            Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Logger.LogWarning("找不到内嵌资源：" + resourceName);
                return null;
            }
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    // A 2×2 placeholder; LoadImage resizes the texture to the decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // ImageConversion.LoadImage 会在失败时返回 false
                    if (!ImageConversion.LoadImage(tex, ms.ToArray()))
                    {
                        Logger.LogWarning("PNG 解码失败：" + resourceName);
                        return null;
                    }
                    // Pivot at the center with 100 pixels per unit, covering the whole texture.
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                         new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("加载图标失败 " + resourceName + "：" + e.Message);
                return null;
            }
            finally
            {
                // The stream is disposed on every path after the null check, including decode
                // failures and exceptions.
                stream.Dispose();
            }
        }
    }
}
