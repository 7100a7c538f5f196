using System;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using JaldaRel.Mods;
using AnimationSpeedManager;
using JaldaRel.SkillTree;

namespace JaldaRel
{
    // Lazy call of BlacksmithingBridge.Initialize at the FejdStartup.Awake point.
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class BSE_LateInit_Patch
    {
        private static void Postfix() => BlacksmithingBridge.Initialize();
    }

    // Jotunn Command registration. Registers the skillconfig console command once, at the FejdStartup.Awake point.
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class SkillConfigCommandRegister
    {
        private static bool _registered;

        private static void Postfix()
        {
            // FejdStartup.Awake can run again whenever the start scene reloads, so this flag keeps
            // the command from being added twice.
            if (_registered) return;

            try
            {
                CommandManager.Instance.AddConsoleCommand(new SkillConfigConsoleCommand());
                // Set only after a successful add, so a failed registration is tried again on the
                // next Awake.
                _registered = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Jotunn] skillconfig 커맨드 등록 실패: " + ex.Message);
            }
        }
    }

    // Lazy call of MarketplaceBridge.Initialize at the FejdStartup.Awake point.
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class Marketplace_LateInit_Patch
    {
        private static void Postfix() => MarketplaceBridge.Initialize();
    }

    // When the local player dies, clean up skill state and stop all plugin-side coroutines.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class Player_OnDeath_StopPluginCoroutines_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Deaths of remote players are ignored, and Plugin.Instance is needed for the
            // coroutine stop below.
            if (__instance == Player.m_localPlayer && Plugin.Instance != null)
            {
                // Skip while the Berserker passive invincibility or the Paladin Undying effect is active.
                if (BerserkerSkills.IsPassiveInvincibilityActive(__instance))
                    return;
                if (PaladinUndying.IsInvulnerable(__instance))
                    return;

                // Each cleanup has its own try, so one failure neither skips the others nor
                // prevents StopAllCoroutines.
                try { TankerSkills.CleanupTankerOnDeath(__instance); } catch (Exception) { }

                try { JobSkills.CleanupAllJobSkillsOnDeath(__instance); } catch (Exception) { }

                // Reset the warning states immediately in the local death callback.
                try
                {
                    ImprovedMoveSpeedPatch.ClearWarningState(__instance);
                    AttackSpeedHandler_Game_Awake_Patch.ClearAttackSpeedWarningState(__instance);
                }
                catch (Exception)
                {
                }

                // Stops only coroutines started on the Plugin behaviour, not those running on
                // other components such as DodgeLeanComponent.
                Plugin.Instance.StopAllCoroutines();
            }
        }
    }
}
