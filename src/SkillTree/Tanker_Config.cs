/*
 * Holds the five Tanker skill settings. Initialize binds each one as a server-synced float entry
 * under a single section, and the matching Value properties read it back through
 * SkillTreeConfig.GetEffectiveValue under the same key. Until Initialize has set an entry, or if
 * binding threw first, its property falls back to the built-in default written beside it, which
 * matches the default given to the binding.
 */
using System;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree
{
    public static class Tanker_Config
    {
        private const string Section = "Tanker Job Skills";

        /// <summary>
        /// Null until Initialize binds them, so read the Value properties below rather than these
        /// entries directly.
        /// </summary>
        public static ConfigEntry<float> TankerPassiveDamageReduction;
        public static ConfigEntry<float> TankerGuardRedirectPercent;
        public static ConfigEntry<float> TankerGuardAttenuation;
        public static ConfigEntry<float> TankerGuardDuration;
        public static ConfigEntry<float> TankerTauntDamageReduction;

        /// <summary>Percent cut from every hit a Tanker takes.</summary>
        public static float TankerPassiveDamageReductionValue => SkillTreeConfig.GetEffectiveValue("Tanker_Passive_DamageReduction", TankerPassiveDamageReduction?.Value ?? 15f);

        /// <summary>Percent of a guarded member's hit that goes to the Tanker.</summary>
        public static float TankerGuardRedirectPercentValue => SkillTreeConfig.GetEffectiveValue("Tanker_Guard_RedirectPercent", TankerGuardRedirectPercent?.Value ?? 50f);

        /// <summary>Percent by which the redirected share shrinks on its way to the Tanker.</summary>
        public static float TankerGuardAttenuationValue => SkillTreeConfig.GetEffectiveValue("Tanker_Guard_Attenuation", TankerGuardAttenuation?.Value ?? 20f);

        /// <summary>Seconds a guard link lasts.</summary>
        public static float TankerGuardDurationValue => SkillTreeConfig.GetEffectiveValue("Tanker_Guard_Duration", TankerGuardDuration?.Value ?? 30f);

        /// <summary>Percent cut from guarded damage while the Tanker's taunt is on.</summary>
        public static float TankerTauntDamageReductionValue => SkillTreeConfig.GetEffectiveValue("Tanker_Taunt_DamageReduction", TankerTauntDamageReduction?.Value ?? 30f);

        /// <summary>
        /// Must run before the settings are read as configured values. If a binding throws part
        /// way, the entries after it stay null and their properties keep using the defaults.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            try
            {
                // Each key string here is also the name passed to GetEffectiveValue and
                // GetConfigDescription, so renaming a key means changing it in all three places.
                TankerPassiveDamageReduction = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Passive_DamageReduction", 15f, SkillTreeConfig.GetConfigDescription("Tanker_Passive_DamageReduction"), -50);
                TankerGuardRedirectPercent = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Guard_RedirectPercent", 50f, SkillTreeConfig.GetConfigDescription("Tanker_Guard_RedirectPercent"), -51);
                TankerGuardAttenuation = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Guard_Attenuation", 20f, SkillTreeConfig.GetConfigDescription("Tanker_Guard_Attenuation"), -52);
                TankerGuardDuration = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Guard_Duration", 30f, SkillTreeConfig.GetConfigDescription("Tanker_Guard_Duration"), -53);
                TankerTauntDamageReduction = SkillTreeConfig.BindServerSync(config, Section, "Tanker_Taunt_DamageReduction", 30f, SkillTreeConfig.GetConfigDescription("Tanker_Taunt_DamageReduction"), -54);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Tanker_Config] init failed: {e.Message}"); }
        }
    }
}
