using System;
using BepInEx.Configuration;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Producer_Config
    {
        private const string Section = "Producer Job Skills";

        public static ConfigEntry<float> EnchantChanceBase;
        public static ConfigEntry<float> EnchantChancePerLevel;
        public static ConfigEntry<float> SkillPortalSummonTimeout;

        /// <summary>Seconds a party member has to answer the skill portal's summon.</summary>
        public static float ProducerSkillPortal_SummonTimeoutValue => SkillTreeConfig.GetEffectiveValue("ProducerSkillPortal_SummonTimeout", SkillPortalSummonTimeout?.Value ?? 30f);

        /// <summary>
        /// Percent chance (0..100) that an item a Producer takes from the Frost Foundry is enchanted:
        /// the base at level 1, plus the per-level value for each level up to 5; 0 without the job.
        /// </summary>
        public static float GetEnchantChance(int producerLevel)
        {
            if (producerLevel <= 0) return 0f;
            float baseChance = SkillTreeConfig.GetEffectiveValue("Producer_EnchantChance_Base", EnchantChanceBase?.Value ?? 10f);
            float perLevel = SkillTreeConfig.GetEffectiveValue("Producer_EnchantChance_PerLevel", EnchantChancePerLevel?.Value ?? 5f);
            int level = Mathf.Min(producerLevel, ProducerCrafting.MaxProducerLevel);
            return Mathf.Clamp(baseChance + perLevel * (level - 1), 0f, 100f);
        }

        public static void Initialize(ConfigFile config)
        {
            try
            {
                EnchantChanceBase = SkillTreeConfig.BindServerSync(config, Section, "Producer_EnchantChance_Base", 10f, SkillTreeConfig.GetConfigDescription("Producer_EnchantChance_Base"), -51);
                EnchantChancePerLevel = SkillTreeConfig.BindServerSync(config, Section, "Producer_EnchantChance_PerLevel", 5f, SkillTreeConfig.GetConfigDescription("Producer_EnchantChance_PerLevel"), -52);
                SkillPortalSummonTimeout = SkillTreeConfig.BindServerSync(config, Section, "ProducerSkillPortal_SummonTimeout", 30f, SkillTreeConfig.GetConfigDescription("ProducerSkillPortal_SummonTimeout"), -53);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Producer_Config] init failed: {e.Message}"); }
        }
    }
}
