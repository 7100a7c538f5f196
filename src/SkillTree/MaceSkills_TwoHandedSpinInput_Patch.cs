/*
 * Lets a player holding a two-handed mace trigger a secondary (spin) attack with middle click or
 * the SecondaryAttack button, once the mace_Step3_branch_guard skill is active. It runs after each
 * Player.Update. It stores the spin time per player in MaceSkills.s_lastSpinTime, forces
 * StartAttack as a secondary attack, and plays the cached polearm secondary's start effect. It
 * only does this when the weapon has no secondary attack of its own.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 양손 둔기 회전: 스킬 활성 시 마우스 휠 클릭 또는 ZInput "SecondaryAttack"으로 StartAttack(true) 강제 호출
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class MaceSkills_TwoHandedSpinInput_Patch
    {
        /// <summary>
        /// The two-handed-mace check is cached per weapon object and recomputed only when the
        /// equipped weapon reference changes.
        /// </summary>
        static ItemDrop.ItemData _cachedWeapon;
        static bool _cachedIsTwoHandedMace;
        static void Postfix(Player __instance)
        {
            try
            {
                // Update runs for every Player, but only the local player's input should act.
                if (__instance != Player.m_localPlayer) return;
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (weapon?.m_shared == null) return;
                if (weapon != _cachedWeapon)
                {
                    _cachedWeapon = weapon;
                    _cachedIsTwoHandedMace = WeaponHelper.IsUsingTwoHandedMace(__instance);
                }
                if (!_cachedIsTwoHandedMace) return;
                if (!SkillBonusCalculator.IsSkillActive("mace_Step3_branch_guard")) return;

                bool middleClick = Input.GetMouseButtonDown(2);
                bool secondaryButton = ZInput.GetButtonDown("SecondaryAttack");
                if (!middleClick && !secondaryButton) return;

                Attack sec = weapon.m_shared.m_secondaryAttack;
                // A weapon with its own secondary attack keeps its normal behaviour.
                if (sec != null && sec.m_attackType != Attack.AttackType.None) return;
                if (MaceSkills_SpinAnimation_Patch.GetCachedPolearmSecondary() == null) return;

                // The time is stored before the attack starts.
                MaceSkills.s_lastSpinTime[__instance] = Time.time;
                __instance.StartAttack(null, true);
                Plugin.Log.LogDebug("[양손 둔기 회전] StartAttack(true) 강제 호출");

                var poleSec = MaceSkills_SpinAnimation_Patch.GetCachedPolearmSecondary();
                if (poleSec == null) return;
                poleSec.m_startEffect?.Create(
                    __instance.transform.position,
                    __instance.transform.rotation,
                    __instance.transform,
                    1f, -1, default);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[MaceSkills_TwoHandedSpinInput_Patch] 오류: {ex.Message}");
            }
        }
    }
}
