/*
 * Builds the rich-text tooltip for the staff_Step6_heal skill and writes it into that skill's
 * node. GetHealerModeTooltip reads the current level from SkillTreeManager. It pulls per-level
 * heal, cooldown and lightning numbers from SkillEffect and flat values from Staff_Config, then
 * stacks colored lines. These end with the next level's trophy cost and a preview row for every
 * higher level. UpdateHealerModeTooltip stores the result as the node's Description, and
 * GetHealLevelItemText only supplies the trophy text.
 */
using System;
using System.Linq;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 힐러모드(staff_Step6_heal) 스킬 툴팁 생성 로직
    /// </summary>
    public static class HealerMode_Tooltip
    {
        /// <summary>
        /// 힐러모드 스킬의 동적 툴팁을 생성
        /// </summary>
        public static string GetHealerModeTooltip()
        {
            Plugin.Log.LogDebug("[힐러모드 툴팁] GetHealerModeTooltip() 호출됨");
            
            try
            {
                // A missing manager counts as level 0, the same as an unlearned skill.
                int currentLevel = SkillTreeManager.Instance?.GetSkillLevel("staff_Step6_heal") ?? 0;
                // Level 0 has no stats of its own, so an unlearned skill shows level 1's numbers
                // as a preview, while learned levels show their own.
                int displayLevel = currentLevel == 0 ? 1 : currentLevel;
                // Capped at 7, the top level: level 0 gives 1, level 3 gives 4, and level 7 stays
                // 7.
                int nextLevel = Math.Min(currentLevel + 1, 7);

                float healPercent = SkillEffect.GetStaffHealPercentForLevel(displayLevel);
                float cooldown = SkillEffect.GetStaffHealCooldownForLevel(displayLevel);
                float lightningDamagePercent = SkillEffect.GetLightningDamagePercent(displayLevel);
                // Eitr cost, range and point cost are flat config values that do not change with
                // level.
                float eitrCost = Staff_Config.StaffHealEitrCostValue;
                float range = Staff_Config.StaffHealRangeValue;
                int requiredPoints = Staff_Config.StaffHealRequiredPointsValue;

                // UI 표준 시트 정렬에 맞춰 문구 구성
                string tooltip = "<color=#FFD700><size=22>" + JaldaRel.Localization.L.Get("staff_skill_heal") + "</size></color>\n";
                // The (int) casts drop fractions, so a heal of 12.9 percent shows as 12 here,
                // while the cooldown line further down formats with F0, which rounds.
                tooltip += $"<color=#E0E0E0><size=16>Lv{displayLevel} : {JaldaRel.Localization.L.Get("healer_lv_stat", (int) healPercent, (int) cooldown)}</size></color>\n";
                tooltip += $"<color=#FFFF00><size=16>⚡ {JaldaRel.Localization.L.Get("staff_heal_lightning_desc", (int) lightningDamagePercent)}</size></color>\n";
                tooltip += $"<color=#87CEEB><size=16>{JaldaRel.Localization.L.Get("tooltip_range")}: </size></color>";
                tooltip += $"<color=#B0E0E6><size=16>{range:F0}m</size></color>\n";
                tooltip += $"<color=#FFB347><size=16>{JaldaRel.Localization.L.Get("tooltip_cost")}: </size></color>";
                tooltip += $"<color=#FFDAB9><size=16>{JaldaRel.Localization.L.Get("stat_eitr")} {eitrCost:F0}</size></color>\n";
                tooltip += $"<color=#FF1493><size=16>{JaldaRel.Localization.L.Get("tooltip_skill_type")}: </size></color>";
                // The key name comes from the HotKeyH binding, with "H" passed as the fallback
                // label.
                tooltip += $"<color=#00FFFF><size=16>{JaldaRel.Localization.L.Get("skill_type_active_key", JaldaRel.SkillTree.SkillTreeConfig.GetHotKeyDisplayName(JaldaRel.SkillTree.SkillTreeConfig.HotKeyH, "H"))}</size></color>\n";
                tooltip += $"<color=#FFA500><size=16>{JaldaRel.Localization.L.Get("tooltip_cooldown")}: </size></color>";
                tooltip += $"<color=#FFDB58><size=16>{cooldown:F0}{JaldaRel.Localization.L.Get("unit_seconds")}</size></color>\n";
                tooltip += $"<color=#98FB98><size=16>{JaldaRel.Localization.L.Get("tooltip_requirements")}: </size></color>";
                tooltip += $"<color=#00FF00><size=16>{JaldaRel.Localization.L.Get("requirement_staff_wand")}</size></color>\n";
                tooltip += $"<color=#F0E68C><size=16>{JaldaRel.Localization.L.Get("tooltip_notice")}: </size></color>";
                tooltip += $"<color=#FFE4B5><size=16>{JaldaRel.Localization.L.Get("healer_self_heal_excluded")}</size></color>\n";
                tooltip += $"<color=#87CEEB><size=16>{JaldaRel.Localization.L.Get("tooltip_required_points")}: </size></color>";
                tooltip += $"<color=#FF6B6B><size=16>{requiredPoints}</size></color>\n";
                
                // 다음 레벨 정보 (최대 레벨이 아닌 경우)
                if (currentLevel < 7)
                {
                    // Shown only below level 7: at level 0 this names the level 1 unlock cost, and
                    // at level 3 the level 4 cost.
                    tooltip += $"<color=#FFA500><size=16>{JaldaRel.Localization.L.Get("staff_heal_next_level_req", nextLevel)}: </size></color>";
                    tooltip += $"<color=#FF6B6B><size=16>{GetHealLevelItemText(nextLevel)}</size></color>\n";
                }
                else
                {
                    // At level 7 the requirement line is replaced by a max-level notice.
                    tooltip += $"<color=#FFD700><size=16>{JaldaRel.Localization.L.Get("staff_heal_max_level")}</size></color>\n";
                }
                
                // 레벨별 효과 비교 (현재 레벨부터 최고 레벨까지)
                if (displayLevel < 7)
                {
                    // Rows run from displayLevel+1 through 7, so level 0 or 1 lists Lv2 to Lv7 and
                    // level 6 lists only Lv7. Level 7 skips this whole block, divider included.
                    tooltip += "<color=#808080><size=14>────────────────────────────────────</size></color>\n";
                    for (int i = displayLevel + 1; i <= 7; i++)
                    {
                        float iHealPercent = SkillEffect.GetStaffHealPercentForLevel(i);
                        float iCooldown = SkillEffect.GetStaffHealCooldownForLevel(i);
                        float iLightningDamagePercent = SkillEffect.GetLightningDamagePercent(i);
                        
                        // Preview rows append the lightning percent with a bare "%" rather than
                        // the localized lightning sentence used on the current-level line.
                        tooltip += $"<color=#808080><size=14>Lv{i} : {JaldaRel.Localization.L.Get("healer_lv_stat", (int) iHealPercent, (int) iCooldown)} ⚡{(int) iLightningDamagePercent}%</size></color>\n";
                    }
                }

                // 마지막 줄바꿈을 제거해 과도한 하단 여백을 방지
                return tooltip.TrimEnd('\n');
            }
            catch (Exception ex)
            {
                // Any exception from the stat getters or localization is logged, and a localized
                // error text is returned instead of letting it propagate.
                Plugin.Log.LogError($"[힐러모드 툴팁] 툴팁 생성 실패: {ex.Message}");
                return JaldaRel.Localization.L.Get("tooltip_generation_error");
            }
        }

        /// <summary>
        /// Maps a target level to the names of two trophies needed to reach it, as display text
        /// only, since nothing here checks the inventory. Levels outside 1 to 7 return an empty
        /// string.
        /// </summary>
        private static string GetHealLevelItemText(int targetLevel)
        {
            switch (targetLevel)
            {
                case 1:
                    string specialItemText1 = "";
                    // Only level 1 can add the special-item note, and only when the manager exists
                    // and reports a configured prefab requirement for this skill.
                    if (SkillTreeManager.Instance != null && SkillTreeManager.Instance.HasConfiguredPrefabRequirement("staff_Step6_heal"))
                    {
                        specialItemText1 = $" + {JaldaRel.Localization.L.Get("special_item_required_tooltip")}";
                    }
                    return $"{JaldaRel.Localization.L.Get("item_trophy_eikthyr")} x1 + {JaldaRel.Localization.L.Get("item_trophy_boar")} x1" + specialItemText1;
                    
                case 2:
                    return $"{JaldaRel.Localization.L.Get("item_trophy_elder")} x1 + {JaldaRel.Localization.L.Get("item_trophy_troll")} x1";
                    
                case 3:
                    return $"{JaldaRel.Localization.L.Get("item_trophy_bonemass")} x1 + {JaldaRel.Localization.L.Get("item_trophy_abomination")} x1";
                    
                case 4:
                    return $"{JaldaRel.Localization.L.Get("item_trophy_dragonqueen")} x1 + {JaldaRel.Localization.L.Get("item_trophy_sgolem")} x1";
                    
                case 5:
                    return $"{JaldaRel.Localization.L.Get("item_trophy_goblinking")} x1 + {JaldaRel.Localization.L.Get("item_trophy_goblinshaman")} x1";
                    
                case 6:
                    return $"{JaldaRel.Localization.L.Get("item_trophy_seekerqueen")} x1 + {JaldaRel.Localization.L.Get("item_trophy_gjall")} x1";
                    
                case 7:
                    return $"{JaldaRel.Localization.L.Get("item_trophy_fader")} x1 + {JaldaRel.Localization.L.Get("item_trophy_fallenvalkyrie")} x1";
                    
                default:
                    return "";
            }
        }

        /// <summary>
        /// 힐러모드 스킬 툴팁 업데이트
        /// </summary>
        public static void UpdateHealerModeTooltip()
        {
            // GetHealerModeTooltip catches its own errors, so a failure there still reaches
            // Description as the error text. This catch covers the node lookup and the assignment.
            try
            {
                if (SkillTreeManager.Instance?.SkillNodes != null && 
                    SkillTreeManager.Instance.SkillNodes.ContainsKey("staff_Step6_heal"))
                {
                    var healerNode = SkillTreeManager.Instance.SkillNodes["staff_Step6_heal"];
                    healerNode.Description = GetHealerModeTooltip();
                }
                else
                {
                    // Without the node nothing is updated, and this warning is the only trace.
                    Plugin.Log.LogWarning("[힐러모드 툴팁] staff_Step6_heal 스킬 노드를 찾을 수 없음");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[힐러모드 툴팁] 업데이트 실패: {ex.Message}");
            }
        }
    }
}
