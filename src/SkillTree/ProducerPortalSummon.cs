/*
 * Sends a skill-portal summon request from a party leader to each online party member over a
 * routed RPC, and shows a summon prompt on each receiving client. The sender and the handler are
 * linked only by the shared RPC name and by the argument order: name, then position. The handler
 * is registered in a postfix to ZNetScene.Awake, which does nothing if ZRoutedRpc.instance is
 * still null at that point.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using JaldaRel.Localization;
using JaldaRel.Gui;
using JaldaRel.MMO_System;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 스킬포탈 파티 소환: 온라인 파티원에게 포탈 위치로의 소환 요청 RPC를 보낸다.
    /// 요청을 받은 파티원에게는 소환 요청 팝업을 표시한다.
    /// </summary>
    public static class ProducerPortalSummon
    {
        /// <summary>
        /// Changing this name on only the sending or only the registering side stops requests from
        /// reaching the handler.
        /// </summary>
        private const string RPC_SUMMON_REQUEST = "CaptainSkillPortal_SummonRequest";

        public static void SendSummonRequest(Player leader, Vector3 portalPos)
        {
            if (leader == null || ZRoutedRpc.instance == null) return;
            var memberIds = CaptainPartyExp.GetOnlinePartyMemberPeerIds(leader);
            // With no online members, the leader sees a yellow notice and no RPC goes out.
            if (memberIds.Count == 0)
            {
                SkillEffect.ShowSkillEffectText(leader, L.Get("skillportal_no_party"), Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            string requesterName = leader.GetPlayerName();
            foreach (var peerId in memberIds)
            {
                // The try is per peer, so one failing send doesn't stop the rest, and the
                // confirmation below still shows even if every send threw.
                try
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RPC_SUMMON_REQUEST, requesterName, portalPos);
                }
                catch (Exception) { }
            }
            SkillEffect.ShowSkillEffectText(leader, L.Get("skillportal_summon_sent"), Color.white, SkillEffect.SkillEffectTextType.Standard);
        }

        private static void OnReceiveSummonRequest(long sender, string requesterName, Vector3 portalPos)
        {
            try
            {
                PartySummonPromptUI.Show(requesterName, portalPos);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[스킬포탈] 소환 요청 팝업 표시 실패: " + ex.Message); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ProducerPortalSummon_ZNetScene_Awake_Patch
        {
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (ZRoutedRpc.instance == null) return;
                    // The type arguments must match the types and order of the values passed to
                    // InvokeRoutedRPC in SendSummonRequest.
                    ZRoutedRpc.instance.Register<string, Vector3>(RPC_SUMMON_REQUEST, new Action<long, string, Vector3>(OnReceiveSummonRequest));
                }
                catch (Exception) { }
            }
        }

    }
}
