/*
 * Cuts the local player's stamina cost while the attack-tree opener skill is learned and its
 * opener window is active, and defines WeaponBonuses, a plain value container of flat, percent,
 * chance and flag bonuses. The Harmony prefix scales the stamina amount before Player.UseStamina
 * spends it. WeaponBonuses.HasAny reports whether any of its tracked bonuses is meaningfully set.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Reflection.Emit;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    public static class AttackTree_OpenerStaminaReduction_Patch
    {
        /// <summary>
        /// v is passed by ref, so scaling it here changes the amount UseStamina actually spends.
        /// </summary>
        private static void Prefix(Player __instance, ref float v)
        {
            try
            {
                // With no manager instance the level falls back to 0, so the cost is left
                // unchanged.
                int level = SkillTreeManager.Instance?.GetSkillLevel("atk_opener") ?? 0;
                if (level <= 0) return;

                if (!AttackTreeTracker.IsOpenerActive(__instance)) return;

                // Example: a reduction value of 30 gives v * 0.7, so a 10-stamina cost becomes 7.
                v *= 1f - Attack_Config.AtkOpenerStaminaReductionValue / 100f;
            }
            catch (Exception) { }
        }
    }

    public struct WeaponBonuses
    {
        public float FlatPierce;
        public float FlatSlash;
        public float FlatBlunt;
        public float FlatAllPhysical;
        public float FlatAllElemental;
        public float MoveSpeed;
        public float PctPhysical;
        public float PctElemental;
        public float AttackSpeed;
        public float CritChance;
        public float CritDamage;
        public float RapidFireChance;
        public float RapidFireLv2Chance;
        public float MultishotLv1Chance;
        public float MultishotLv1Arrows;
        public float MultishotLv2Chance;
        public float MultishotLv2Arrows;
        public bool HasMeleeExpert;
        public bool HasRangedExpert;
        public bool HasRiposte;
        public bool HasHeavyStrike;
        public float BlockPower;
        public float FlatFire;
        public float FlatFrost;
        public float FlatLightning;
        public float SpinAttackBonus;
        public bool HasPolearmBoost;
        public float PolearmBoostFixed;
        public bool HasSuppressAttack;
        public float SuppressAttackPct;
        public float HeroStrikeChance;
        public bool HasSpearThrow;
        public float SpearThrowBonus;
        public float ProducerEnchantPct;
        public float ProducerEnchantSpd;

        /// <summary>
        /// Only the fields listed below are checked: the arrow counts, the four melee and ranged
        /// flags, PolearmBoostFixed, SuppressAttackPct, SpearThrowBonus and ProducerEnchantPct do
        /// not count.
        /// </summary>
        public bool HasAny()
        {
            // The 0.01 threshold treats tiny and negative values as unset, so a struct holding
            // only 0.005 crit chance reports false.
            return FlatPierce > 0.01f || FlatSlash > 0.01f || FlatBlunt > 0.01f || FlatAllPhysical > 0.01f
                || FlatAllElemental > 0.01f || MoveSpeed > 0.01f || PctPhysical > 0.01f || PctElemental > 0.01f
                || AttackSpeed > 0.01f || CritChance > 0.01f || CritDamage > 0.01f
                || RapidFireChance > 0.01f || RapidFireLv2Chance > 0.01f
                || MultishotLv1Chance > 0.01f || MultishotLv2Chance > 0.01f
                || BlockPower > 0.01f || FlatFire > 0.01f || FlatFrost > 0.01f || FlatLightning > 0.01f
                || SpinAttackBonus > 0.01f || HasPolearmBoost || HasSuppressAttack || HeroStrikeChance > 0.01f || HasSpearThrow
                || ProducerEnchantSpd > 0.01f;
        }
    }
}
