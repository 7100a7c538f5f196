/*
 * Binds five server-synced Defense Tree settings for shield and block training. Each Value
 * property reads its entry, or a hard-coded default when the entry is null, through
 * SkillTreeConfig.GetEffectiveValue under the same key. Initialize binds them in order inside one
 * try, so a failure partway leaves the earlier entries bound and the later ones null, and each
 * null entry then reports its default.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    public static class Defense_Config
    {
        private const string Section = "Defense Tree";

        public static ConfigEntry<float> ShieldTrainingBlockPowerBonus;

        public static ConfigEntry<float> BlockTrainingParryBlockPowerRatio;

        public static ConfigEntry<float> BlockTrainingPushDistance;

        /// <summary>
        /// Bound as an int, but its Value property passes it through GetEffectiveValue and back to
        /// an int with Mathf.RoundToInt, so an effective 2.6 becomes 3 points.
        /// </summary>
        public static ConfigEntry<int> DefenseStep3ShieldRequiredPoints;

        public static ConfigEntry<float> BlockTrainingMaxChargeDistance;

        /// <summary>Block power that Block Training adds, as its tooltip shows it.</summary>
        public static float ShieldTrainingBlockPowerBonusValue => SkillTreeConfig.GetEffectiveValue("Defense_ShieldTraining_BlockPowerBonus", ShieldTrainingBlockPowerBonus?.Value ?? 10f);

        /// <summary>Counter-charge damage in percent of the block power.</summary>
        public static float BlockTrainingParryBlockPowerRatioValue => SkillTreeConfig.GetEffectiveValue("Defense_BlockTraining_ParryRatio", BlockTrainingParryBlockPowerRatio?.Value ?? 50f);

        /// <summary>Push force of the counter-charge hit.</summary>
        public static float BlockTrainingPushDistanceValue => SkillTreeConfig.GetEffectiveValue("Defense_BlockTraining_PushForce", BlockTrainingPushDistance?.Value ?? 20f);

        /// <summary>Points that the Block Training node needs.</summary>
        public static int DefenseStep3ShieldRequiredPointsValue => Mathf.RoundToInt(SkillTreeConfig.GetEffectiveValue("Defense_Step3_Shield_RequiredPoints", DefenseStep3ShieldRequiredPoints?.Value ?? 2));

        /// <summary>Metres within which a staggered enemy is charged.</summary>
        public static float BlockTrainingMaxChargeDistanceValue => SkillTreeConfig.GetEffectiveValue("Defense_BlockTraining_MaxChargeDistance", BlockTrainingMaxChargeDistance?.Value ?? 8f);

        /// <summary>
        /// Each key string appears three times: in the binding, in its description lookup and in
        /// its Value property. Renaming one means renaming all three.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            try
            {
                // The defaults given here repeat the fallbacks in the Value properties (10, 50,
                // 20, 2, 8). Keep them equal so an unbound entry reports the same value as a
                // freshly bound one.
                ShieldTrainingBlockPowerBonus = SkillTreeConfig.BindServerSync(config, Section, "Defense_ShieldTraining_BlockPowerBonus", 10f, SkillTreeConfig.GetConfigDescription("Defense_ShieldTraining_BlockPowerBonus"), -60);
                BlockTrainingParryBlockPowerRatio = SkillTreeConfig.BindServerSync(config, Section, "Defense_BlockTraining_ParryRatio", 50f, SkillTreeConfig.GetConfigDescription("Defense_BlockTraining_ParryRatio"), -61);
                BlockTrainingPushDistance = SkillTreeConfig.BindServerSync(config, Section, "Defense_BlockTraining_PushForce", 20f, SkillTreeConfig.GetConfigDescription("Defense_BlockTraining_PushForce"), -62);
                DefenseStep3ShieldRequiredPoints = SkillTreeConfig.BindServerSync(config, Section, "Defense_Step3_Shield_RequiredPoints", 2, SkillTreeConfig.GetConfigDescription("Defense_Step3_Shield_RequiredPoints"), -63);
                BlockTrainingMaxChargeDistance = SkillTreeConfig.BindServerSync(config, Section, "Defense_BlockTraining_MaxChargeDistance", 8f, SkillTreeConfig.GetConfigDescription("Defense_BlockTraining_MaxChargeDistance"), -64);
            }
            catch (Exception e) { Plugin.Log.LogError($"[Defense_Config] init failed: {e.Message}"); }
        }
    }
}
