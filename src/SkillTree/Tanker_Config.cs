using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    public static class Tanker_Config
    {
        private const string Section = "Tanker Job Skills";

        public static ConfigEntry<float> TankerPassiveDamageReduction;

        /// <summary>Percent cut from every hit a Tanker takes.</summary>
        public static float TankerPassiveDamageReductionValue => SkillTreeConfig.GetEffectiveValue("Tanker_Passive_DamageReduction", TankerPassiveDamageReduction?.Value ?? 15f);

        public static void Initialize(ConfigFile config)
        {
            try
            {
                TankerPassiveDamageReduction = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Passive_DamageReduction", 15f, SkillTreeConfig.GetConfigDescription("Tanker_Passive_DamageReduction"), -50);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Tanker_Config] init failed: {e.Message}"); }
        }

        public static void AppendSyncData(Dictionary<string, float> d)
        {
            d["Tanker_Passive_DamageReduction"] = TankerPassiveDamageReduction?.Value ?? 15f;
        }
    }
}
