/*
 * Adds rift-coin card bonuses to the local player's maximum health, stamina and eitr, stored as
 * strings in Player.m_customData. Grant records a card once per tier id and raises three per-kind
 * counters: a card count, a count of cards with a stored value, and the sum of those values.
 * GetBonus prices cards beyond the stored count at the current config amount and adds the stored
 * sum. A Harmony postfix on GetTotalFoodValue then adds the result to the totals.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 균열 코인 카드 보상 — HP/Stamina/Eitr 최대치가 기존 스킬트리 보너스에 "덧셈 합산"된다.
    /// </summary>
    public static class RiftCardBonus
    {
        /// <summary>카드 획득 수(int)를 저장하는 customData 키 접두사. 최종 키 = 접두사 + kind 이름.</summary>
        public const string KeyPrefix = "JaldaRel_RiftCard_";

        /// <summary>카드 누적 효과량(double)을 저장하는 customData 키 접두사. 최종 키 = 접두사 + kind 이름.</summary>
        public const string SumKeyPrefix = "JaldaRel_RiftCardSum_";

        /// <summary>
        /// Key prefix for the number of cards whose value is already included in the SumKeyPrefix
        /// total.
        /// </summary>
        public const string NewKeyPrefix = "JaldaRel_RiftCardNew_";

        public const string DuoSuffix = "_duo";
        public const string DuoSpSuffix = "_duosp";

        /// <summary>
        /// Ordinal suffix test; e.g. "t1_duo" is true, while "t1_duosp" does not end in "_duo" and
        /// is false.
        /// </summary>
        public static bool IsDuoTier(string tierId)
            => !string.IsNullOrEmpty(tierId) && tierId.EndsWith(DuoSuffix, StringComparison.Ordinal);

        /// <summary>카드 1장의 효과량.</summary>
        public static float ValuePerCard(RiftCardKind kind)
        {
            switch (kind)
            {
                case RiftCardKind.Hp:
                    return RiftCard_Config.MaxHpBonusValue;
                case RiftCardKind.Stamina:
                    return RiftCard_Config.MaxStaminaBonusValue;
                // Any kind other than Hp and Stamina uses the eitr amount.
                default:
                    return RiftCard_Config.MaxEitrBonusValue;
            }
        }

        /// <summary>해당 플레이어의 카드 획득 수. customData가 없거나 파싱 실패면 0.</summary>
        public static int GetCount(Player player, RiftCardKind kind)
        {
            if (player == null || player.m_customData == null)
                return 0;
            if (player.m_customData.TryGetValue(KeyPrefix + kind, out var raw)
                && int.TryParse(raw, out var parsed))
                return Math.Max(0, parsed);
            return 0;
        }

        /// <summary>
        /// 해당 플레이어의 카드 보너스 합 = (획득 수 - 누적 기록된 수) × 카드당 효과량 + 누적 효과량.
        /// </summary>
        public static float GetBonus(Player player, RiftCardKind kind)
        {
            // Cards without a recorded value are priced at the current config value; e.g. 5 cards,
            // 3 recorded, sum 24, HP value 10 gives 2 × 10 + 24 = 44. Clamped, so a recorded count
            // above the card count adds nothing.
            var artifactCount = Math.Max(0, GetCount(player, kind) - GetFixedCount(player, kind));
            return artifactCount * ValuePerCard(kind) + GetFixedSum(player, kind);
        }

        /// <summary>효과량이 누적 기록된 카드 수. customData가 없거나 파싱 실패면 0.</summary>
        private static int GetFixedCount(Player player, RiftCardKind kind)
        {
            if (player == null || player.m_customData == null)
                return 0;
            if (player.m_customData.TryGetValue(NewKeyPrefix + kind, out var raw)
                && int.TryParse(raw, out var parsed))
                return Math.Max(0, parsed);
            return 0;
        }

        /// <summary>해당 플레이어의 누적 효과량 합. customData가 없거나 파싱 실패면 0.</summary>
        private static float GetFixedSum(Player player, RiftCardKind kind)
        {
            if (player == null || player.m_customData == null)
                return 0f;
            if (player.m_customData.TryGetValue(SumKeyPrefix + kind, out var raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return 0f;
        }

        /// <summary>
        /// 카드 보상 지급 — tier id마다 1회만 지급된다.
        /// </summary>
        internal static bool Grant(Player player, string tierId, RiftCardKind kind, float value)
        {
            try
            {
                if (player == null || player.m_customData == null || string.IsNullOrEmpty(tierId)
                    || RiftCoinPoints.HasClaimed(player, tierId))
                    return false;

                // The claim marker for this tier is written before the counters, under its own
                // prefix.
                player.m_customData["JaldaRel_RiftCoinClaimed_" + tierId] = "1";

                var key = KeyPrefix + kind;
                var count = GetCount(player, kind) + 1;
                player.m_customData[key] = count.ToString();

                var newKey = NewKeyPrefix + kind;
                // The recorded count and the sum both rise by one card, so the new card is priced
                // by its passed value, not by the config value.
                player.m_customData[newKey] = (GetFixedCount(player, kind) + 1).ToString();
                var sumKey = SumKeyPrefix + kind;
                player.m_customData[sumKey] = (GetFixedSum(player, kind) + value).ToString("R", CultureInfo.InvariantCulture);
                Plugin.Log.LogInfo($"[RiftCard] 카드 확정: {player.GetPlayerName()} tier={tierId} kind={kind} value={value:0.##} (누적 {count}장)");

                RiftCoinPoints.SaveNow();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[RiftCard] 카드 지급 실패: {e.Message}");
                return false;
            }
        }

        /// <summary>카드 정보만 전부 리셋한다.</summary>
        internal static void ResetForTest(Player player)
        {
            if (player == null || player.m_customData == null) return;
            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw. Claim markers do not match these prefixes and are kept.
            var remove = new System.Collections.Generic.List<string>();
            foreach (var key in player.m_customData.Keys)
                if (key.StartsWith(KeyPrefix, StringComparison.Ordinal) || key.StartsWith(SumKeyPrefix, StringComparison.Ordinal) || key.StartsWith(NewKeyPrefix, StringComparison.Ordinal))
                    remove.Add(key);
            foreach (var key in remove)
                player.m_customData.Remove(key);
        }

        /// <summary>카드 보너스 진단 텍스트.</summary>
        internal static string Describe(Player player)
        {
            return $"cards HP x{GetCount(player, RiftCardKind.Hp)} (+{GetBonus(player, RiftCardKind.Hp):0.##}), "
                + $"SP x{GetCount(player, RiftCardKind.Stamina)} (+{GetBonus(player, RiftCardKind.Stamina):0.##}), "
                + $"Eitr x{GetCount(player, RiftCardKind.Eitr)} (+{GetBonus(player, RiftCardKind.Eitr):0.##})";
        }
    }

    /// <summary>
    /// Adds the card bonuses to the hp, stamina and eitr values GetTotalFoodValue produces.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class RiftCard_Player_GetTotalFoodValue_Patch
    {
        /// <summary>가산 패치 — 다른 Postfix 이후 마지막으로 실행된다.</summary>
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Other players' values pass through unchanged.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            hp += RiftCardBonus.GetBonus(__instance, RiftCardKind.Hp);
            stamina += RiftCardBonus.GetBonus(__instance, RiftCardKind.Stamina);
            eitr += RiftCardBonus.GetBonus(__instance, RiftCardKind.Eitr);
        }
    }
}
