/*
 * Lets the local player step through the other party members to pick a target and then draw a
 * guide line toward the chosen one. The selected peer id is shared by both actions and is reset to
 * 0 when no one is left or the target has left the party. Before drawing, a death position or a
 * cached position no older than 8 seconds must exist.
 */
using System;
using UnityEngine;
using JaldaRel.Localization;
using JaldaRel.VFX;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// 파티원 타겟 지정 및 가이드 라인
    /// - 현재 파티원 목록을 순환하며 타겟을 지정
    /// - 선택한 타겟까지 가이드 라인을 띄워 타겟을 쉽게 식별
    /// </summary>
    public static class PartyTargeting
    {
        /// <summary>
        /// 0 means nothing is selected, and the id persists between calls.
        /// </summary>
        private static long s_selectedTargetPeerId = 0;
        private const float PositionStaleSeconds = 8f;
        private const float GuideLineDuration = 10.0f;
        /// <summary>타겟 파티원 순환 지정</summary>
        public static void CycleTarget()
        {
            var members = PartyManager.GetOtherMembers();
            if (members.Count == 0)
            {
                s_selectedTargetPeerId = 0;
                ShowMessage("party_no_members_to_target");
                return;
            }

            // 번호 순 정렬
            members.Sort((a, b) => a.Key.CompareTo(b.Key));

            // Members are sorted by key so the order is stable. FindIndex returns -1 when nothing
            // is selected or the target left, which wraps to the first member. With keys 3, 7, 9
            // and 9 selected, the index goes from 2 to 0, so 3 is chosen next.
            int currentIndex = members.FindIndex(m => m.Key == s_selectedTargetPeerId);
            int nextIndex = (currentIndex + 1) % members.Count;
            s_selectedTargetPeerId = members[nextIndex].Key;

            ShowMessage("party_target_selected", members[nextIndex].Value);
        }

        /// <summary>선택한 타겟까지 가이드 라인 표시</summary>
        public static void ShowGuideLineToSelectedTarget(Player self)
        {
            if (self == null) return;

            if (s_selectedTargetPeerId == 0)
            {
                ShowMessage("party_no_target_selected");
                return;
            }

            // 파티에 여전히 남아 있는지 확인
            bool isInParty = false;
            // The target counts as still present only if it is among the other members, and losing
            // it clears the selection.
            foreach (var kv in PartyManager.GetOtherMembers())
            {
                if (kv.Key == s_selectedTargetPeerId)
                {
                    isInParty = true;
                    break;
                }
            }
            if (!isInParty)
            {
                s_selectedTargetPeerId = 0;
                ShowMessage("party_target_offline");
                return;
            }

            // 파티원의 위치 가져오기
            Vector3 targetPos;
            // A recorded death position counts first. Otherwise the cached position must exist and
            // be no older than 8 seconds, or no line is shown.
            if (!PartyDeathNotice.TryGetDeathPosition(s_selectedTargetPeerId, out targetPos))
            {
                if (!PartyManager.TryGetCachedPosition(s_selectedTargetPeerId, out targetPos, out float age)
                    || age > PositionStaleSeconds)
                {
                    ShowMessage("party_target_position_stale");
                    return;
                }
            }

            PartyGuideLineVFX.Show(self, s_selectedTargetPeerId, GuideLineDuration);
        }

        private static void ShowMessage(string key, string arg = "")
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            // An empty argument uses the key-only lookup, so a message never receives a blank
            // placeholder.
            string text = string.IsNullOrEmpty(arg)
                ? L.Get(key)
                : L.Get(key, arg);
            local.Message(MessageHud.MessageType.Center, text);
        }
    }
}
