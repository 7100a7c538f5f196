/*
 * Builds one rich-text tooltip string for the skill with the defense_shield keys, taking localized
 * labels from L.Get and numbers from Defense_Config, then joining coloured, sized label/value
 * rows.
 */
using JaldaRel.Localization;

namespace JaldaRel.SkillTree
{
    public static class BlockTraining_Tooltip
    {
        public static string GetTooltip()
        {
            // The three Defense_Config values are handed to L.Get with the description key in this
            // fixed order.
            string effect = L.Get("defense_shield_desc",
                Defense_Config.ShieldTrainingBlockPowerBonusValue,
                Defense_Config.BlockTrainingParryBlockPowerRatioValue,
                Defense_Config.BlockTrainingPushDistanceValue);

            int requiredPoints = Defense_Config.DefenseStep3ShieldRequiredPointsValue;

            // The title row is larger (size 22) than the size-16 rows below it.
            string tooltip = "<color=#FFD700><size=22>" + L.Get("defense_shield_name") + "</size></color>\n";
            tooltip += "<color=#90EE90><size=16>" + L.Get("tooltip_description") + ": </size></color>";
            tooltip += "<color=#E0E0E0><size=16>" + effect + "</size></color>\n";
            tooltip += "<color=#FFA500><size=16>" + L.Get("tooltip_cooldown") + ": </size></color>";
            // Cooldown and cost both show the same localized "tooltip_none" text rather than a
            // number.
            tooltip += "<color=#FFDB58><size=16>" + L.Get("tooltip_none") + "</size></color>\n";
            tooltip += "<color=#FFB347><size=16>" + L.Get("tooltip_cost") + ": </size></color>";
            tooltip += "<color=#FFDAB9><size=16>" + L.Get("tooltip_none") + "</size></color>\n";
            tooltip += "<color=#1E90FF><size=16>" + L.Get("tooltip_skill_type") + ": </size></color>";
            tooltip += "<color=#ADFF2F><size=16>" + L.Get("defense_shield_type") + "</size></color>\n";
            tooltip += "<color=#87CEEB><size=16>" + L.Get("tooltip_required_points") + ": </size></color>";
            // The last row gets no trailing newline, and "P" follows the number directly, so a
            // value of 3 renders as "3P".
            tooltip += string.Format("<color=#FF6B6B><size=16>{0}P</size></color>", requiredPoints);

            return tooltip;
        }
    }
}
