/*
 * Binds the Attack Tree's one server-synced setting and exposes its effective value through
 * SkillTreeConfig.GetEffectiveValue under the same key. Before Initialize runs, or if binding
 * throws, the entry stays null and the value falls back to 30 percent.
 */
using System;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    public static class Attack_Config
    {
        private const string Section = "Attack Tree";

        public static ConfigEntry<float> AtkOpenerStaminaReduction;

        /// <summary>Percent cut from stamina costs while the Opener is active.</summary>
        public static float AtkOpenerStaminaReductionValue => SkillTreeConfig.GetEffectiveValue("Attack_Opener_StaminaReduction", AtkOpenerStaminaReduction?.Value ?? 30f);

        /// <summary>
        /// An exception is logged with its message only and is not rethrown.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            try
            {
                AtkOpenerStaminaReduction = SkillTreeConfig.BindServerSync(config, Section, "Attack_Opener_StaminaReduction", 30f, SkillTreeConfig.GetConfigDescription("Attack_Opener_StaminaReduction"), -70);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Attack_Config] init failed: {e.Message}"); }
        }
    }
}
