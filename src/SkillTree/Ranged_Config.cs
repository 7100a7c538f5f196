/*
 * Binds one server-synced integer setting in the "Ranged Tree" config section and exposes its
 * effective value as an int.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Ranged_Config
    {
        public static ConfigEntry<int> RangedRootRequiredPoints = null!;

        /// <summary>
        /// Before Initialize the entry is null, so 2 is used. The result always goes through
        /// SkillTreeConfig.GetEffectiveValue and is truncated to int.
        /// </summary>
        public static int RangedRootRequiredPointsValue => (int)SkillTreeConfig.GetEffectiveValue("ranged_root_required_points", RangedRootRequiredPoints?.Value ?? 2);

        public static void Initialize(ConfigFile config)
        {
            const string s = "Ranged Tree";
            RangedRootRequiredPoints = SkillTreeConfig.BindServerSync(config, s, "Tier0_RangedExpert_RequiredPoints", 2,
                SkillTreeConfig.GetConfigDescription("Tier0_RangedExpert_RequiredPoints"), order: 60);
            Plugin.Log.LogDebug("[Ranged_Config] Ranged Expert tree config initialized");
        }

    }
}
