/*
 * Binds the Mage job's single server-synced setting, the fire-rain impact radius, and exposes it
 * through SkillTreeConfig.GetEffectiveValue. Before Initialize runs, or if binding throws, the
 * entry is null and the value falls back to 3 metres.
 */
using System;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    public static class Mage_Config
    {
        private const string Section = "Mage Job Skills";

        public static ConfigEntry<float> MageFireRainImpactRadius;

        /// <summary>Radius in metres of a fire-rain meteor impact.</summary>
        public static float MageFireRainImpactRadiusValue => SkillTreeConfig.GetEffectiveValue("Mage_FireRain_ImpactRadius", MageFireRainImpactRadius?.Value ?? 3f);

        /// <summary>
        /// Failures are logged, not rethrown.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            try
            {
                MageFireRainImpactRadius = SkillTreeConfig.BindServerSync(config, Section, "Mage_FireRain_ImpactRadius", 3f, SkillTreeConfig.GetConfigDescription("Mage_FireRain_ImpactRadius"), -90);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Mage_Config] init failed: {e.Message}"); }
        }
    }
}
