/*
 * Renders the Tanker hook skill's tooltip from Hook_Config's effective values and stores it on the
 * "tanker_hook" skill node. Hook_Config's change handlers call UpdateHookTooltip, which stores the
 * text, while GetHookTooltip only builds the string.
 */
using System;

namespace JaldaRel.SkillTree
{
    public static class Hook_Tooltip
    {
        public static string GetHookTooltip()
        {
            float range = Hook_Config.RangeValue;
            float stamina = Hook_Config.StaminaCostValue;
            float cooldown = Hook_Config.CooldownValue;
            int requiredPoints = Hook_Config.RequiredPointsValue;

            string tooltip = "<color=#FFD700><size=22>" + JaldaRel.Localization.L.Get("tanker_hook_name") + "</size></color>\n";
            tooltip += "<color=#E0E0E0><size=16>" + JaldaRel.Localization.L.Get("tanker_hook_desc") + "</size></color>\n";
            tooltip += $"<color=#87CEEB><size=16>{JaldaRel.Localization.L.Get("tooltip_range")}: </size></color>";
            // The 0.# format drops a zero decimal: 20 prints as "20m", 12.5 as "12.5m", and 12.56
            // rounds to "12.6m".
            tooltip += $"<color=#B0E0E6><size=16>{range:0.#}m</size></color>\n";
            tooltip += $"<color=#FFB347><size=16>{JaldaRel.Localization.L.Get("tooltip_cost")}: </size></color>";
            // Stamina here and the cooldown further down are truncated by the int cast, so a 10.9
            // second cooldown reads as 10.
            tooltip += $"<color=#FFDAB9><size=16>{JaldaRel.Localization.L.Get("stat_stamina")} {(int)stamina}</size></color>\n";
            tooltip += $"<color=#1E90FF><size=16>{JaldaRel.Localization.L.Get("tooltip_skill_type")}: </size></color>";
            // The key label falls back to "CapsLock", matching Hook_Config's default binding.
            tooltip += $"<color=#ADFF2F><size=16>{JaldaRel.Localization.L.Get("skill_type_active_key", JaldaRel.SkillTree.SkillTreeConfig.GetHotKeyDisplayName(Hook_Config.HotKeyHook, "CapsLock"))}</size></color>\n";
            tooltip += $"<color=#FFA500><size=16>{JaldaRel.Localization.L.Get("tooltip_cooldown")}: </size></color>";
            tooltip += $"<color=#FFDB58><size=16>{(int)cooldown}{JaldaRel.Localization.L.Get("unit_seconds")}</size></color>\n";
            tooltip += $"<color=#98FB98><size=16>{JaldaRel.Localization.L.Get("tooltip_requirements")}: </size></color>";
            tooltip += $"<color=#00FF00><size=16>{JaldaRel.Localization.L.Get("requirement_job_tanker")}</size></color>\n";
            tooltip += $"<color=#F0E68C><size=16>{JaldaRel.Localization.L.Get("tooltip_notice")}: </size></color>";
            tooltip += $"<color=#FFE4B5><size=16>{JaldaRel.Localization.L.Get("tanker_hook_notice")}</size></color>\n";
            tooltip += $"<color=#87CEEB><size=16>{JaldaRel.Localization.L.Get("tooltip_required_points")}: </size></color>";
            // Point cost gets a "P" suffix, unlike the healer tooltip, which prints the bare
            // number.
            tooltip += $"<color=#FF6B6B><size=16>{requiredPoints}P</size></color>\n";

            // 마지막 줄바꿈을 제거해 과도한 하단 여백을 방지
            return tooltip.TrimEnd('\n');
        }

        /// <summary>
        /// Fails silently: a missing manager or node skips the update, and any exception, including
        /// one thrown while building the tooltip, is swallowed with no log.
        /// </summary>
        public static void UpdateHookTooltip()
        {
            try
            {
                var manager = SkillTreeManager.Instance;
                if (manager?.SkillNodes != null && manager.SkillNodes.ContainsKey("tanker_hook"))
                    manager.SkillNodes["tanker_hook"].Description = GetHookTooltip();
            }
            catch (Exception) { }
        }
    }
}
