/*
 * Binds the three Staff Tree entries of the Healer Mode heal through
 * SkillTreeConfig.BindServerSync, so the server sends their values to clients. The properties read
 * them through GetEffectiveValue, which prefers a value that arrived from the server, and any
 * change to an entry rewrites the Healer Mode tooltip.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Staff_Config
    {
        private const string Section = "Staff Tree";

        public static ConfigEntry<float> StaffHealEitrCost;

        public static ConfigEntry<float> StaffHealRange;

        public static ConfigEntry<int> StaffHealRequiredPoints;

        /// <summary>Eitr that the staff heal costs.</summary>
        public static float StaffHealEitrCostValue => SkillTreeConfig.GetEffectiveValue("Staff_Heal_EitrCost", StaffHealEitrCost?.Value ?? 30f);

        /// <summary>Metres the staff heal reaches.</summary>
        public static float StaffHealRangeValue => SkillTreeConfig.GetEffectiveValue("Staff_Heal_Range", StaffHealRange?.Value ?? 20f);

        /// <summary>Points that the Healer Mode node needs.</summary>
        public static int StaffHealRequiredPointsValue => Mathf.RoundToInt(SkillTreeConfig.GetEffectiveValue("Staff_Heal_RequiredPoints", StaffHealRequiredPoints?.Value ?? 3));

        /// <summary>
        /// An exception while binding is logged and stops the bindings that follow, which leaves
        /// those entries null so their properties use the fallbacks 30, 20 and 3.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            try
            {
                // The properties look values up under these same key strings, so renaming a key
                // here requires renaming it there too.
                StaffHealEitrCost = SkillTreeConfig.BindServerSync(config, Section, "Staff_Heal_EitrCost", 30f, SkillTreeConfig.GetConfigDescription("Staff_Heal_EitrCost"), -80);
                StaffHealRange = SkillTreeConfig.BindServerSync(config, Section, "Staff_Heal_Range", 20f, SkillTreeConfig.GetConfigDescription("Staff_Heal_Range"), -81);
                StaffHealRequiredPoints = SkillTreeConfig.BindServerSync(config, Section, "Staff_Heal_RequiredPoints", 3, SkillTreeConfig.GetConfigDescription("Staff_Heal_RequiredPoints"), -82);
                // These handlers run alongside the sync handler that BindServerSync already
                // attached.
                StaffHealEitrCost.SettingChanged += (s, a) => HealerMode_Tooltip.UpdateHealerModeTooltip();
                StaffHealRange.SettingChanged += (s, a) => HealerMode_Tooltip.UpdateHealerModeTooltip();
                StaffHealRequiredPoints.SettingChanged += (s, a) => HealerMode_Tooltip.UpdateHealerModeTooltip();
            }
            catch (Exception e) { Plugin.Log.LogError($"[Staff_Config] init failed: {e.Message}"); }
        }
    }
}
