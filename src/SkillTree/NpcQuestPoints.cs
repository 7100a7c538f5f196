/*
 * Keeps a player's permanent quest skill points as a decimal string in the player's custom data
 * under PointsKey. GetPermanentPoints reads them, and Grant adds to them and then calls
 * RiftCoinPoints.SaveNow.
 */
namespace JaldaRel.SkillTree
{
    using System;

    public static class NpcQuestPoints
    {
        public const string PointsKey = "JaldaRel_NpcQuestPoints";

        public static int GetPermanentPoints(Player player)
        {
            try
            {
                if (player == null || player.m_customData == null)
                    return 0;
                // Missing, non-numeric or negative stored values read as 0, and any exception is
                // logged and also yields 0.
                if (player.m_customData.TryGetValue(PointsKey, out string stored) && int.TryParse(stored, out int points))
                    return Math.Max(0, points);
                return 0;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[NpcQuestPoints] 영구 포인트 읽기 실패: " + ex.Message);
                return 0;
            }
        }

        internal static bool Grant(Player player, int amount)
        {
            try
            {
                if (player == null || player.m_customData == null || amount <= 0)
                    return false;
                // The new total is the clamped current value plus amount, so a stored negative
                // value resets to 0 first. A non-positive amount writes nothing and returns false.
                player.m_customData[PointsKey] = (GetPermanentPoints(player) + amount).ToString();
                Plugin.Log.LogInfo(string.Format("[NpcQuestPoints] 스킬포인트 +{0} 지급: {1} (영구 합계 {2})", amount, player.GetPlayerName(), GetPermanentPoints(player)));
                RiftCoinPoints.SaveNow();
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[NpcQuestPoints] 포인트 지급 실패: " + ex.Message);
                return false;
            }
        }
    }
}
