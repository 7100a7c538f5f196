/*
 * Binds three server-synced float settings for the per-card health, stamina and eitr bonus through
 * SkillTreeConfig.BindServerSync. The *Value properties read each entry through
 * SkillTreeConfig.GetEffectiveValue under the same key. They fall back to 10, 8 and 8 when
 * Initialize has not run yet.
 */
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 균열 코인 카드 보상 Config. 모든 Bind는 여기서만 한다.
    /// </summary>
    public static class RiftCard_Config
    {
        public const string Section = "Rift Card Reward";

        public static ConfigEntry<float> MaxHpBonus;

        public static ConfigEntry<float> MaxStaminaBonus;

        public static ConfigEntry<float> MaxEitrBonus;

        /// <summary>
        /// Before Initialize the entry is null, and the fallback 10 matches the default bound
        /// below.
        /// </summary>
        public static float MaxHpBonusValue => SkillTreeConfig.GetEffectiveValue("RiftCard_MaxHP_Bonus", MaxHpBonus?.Value ?? 10f);

        public static float MaxStaminaBonusValue => SkillTreeConfig.GetEffectiveValue("RiftCard_MaxSP_Bonus", MaxStaminaBonus?.Value ?? 8f);

        public static float MaxEitrBonusValue => SkillTreeConfig.GetEffectiveValue("RiftCard_MaxEitr_Bonus", MaxEitrBonus?.Value ?? 8f);

        public static void Initialize(ConfigFile config)
        {
            // Defaults passed here match the fallbacks in the Value properties above.
            MaxHpBonus = SkillTreeConfig.BindServerSync(
                config,
                Section,
                "RiftCard_MaxHP_Bonus",
                10f,
                SkillTreeConfig.GetConfigDescription("RiftCard_MaxHP_Bonus"),
                3);

            MaxStaminaBonus = SkillTreeConfig.BindServerSync(
                config,
                Section,
                "RiftCard_MaxSP_Bonus",
                8f,
                SkillTreeConfig.GetConfigDescription("RiftCard_MaxSP_Bonus"),
                2);

            MaxEitrBonus = SkillTreeConfig.BindServerSync(
                config,
                Section,
                "RiftCard_MaxEitr_Bonus",
                8f,
                SkillTreeConfig.GetConfigDescription("RiftCard_MaxEitr_Bonus"),
                1);
        }
    }
}
