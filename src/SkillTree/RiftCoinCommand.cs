/*
 * Adds the rcoin and r2coin console commands for testing rift coins. rcoin with only a tier or
 * keyword acts on the local player directly, while rcoin followed by a player name, or rcoin list,
 * goes through RiftCoinAdmin's server relay. r2coin always drops a two-player pair locally.
 * Registration runs from the start screen's Awake and is guarded so the commands are added once.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 리프트 코인 테스트 커맨드. FejdStartup에서 등록해 시작 화면 콘솔에서도 보임
    /// </summary>
    public class RiftCoinConsoleCommand : ConsoleCommand
    {
        /// <summary>
        /// Index plus one is the number a user types: 1 is meadows, 8 is deepnorth.
        /// </summary>
        private static readonly string[] TierByNumber = {
            "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth"
        };

        private static string ResolveTier(string token)
        {
            int n;
            // Numbers outside 1 to 8, such as 9, are returned unchanged and treated as a tier
            // name.
            if (int.TryParse(token, out n) && n >= 1 && n <= TierByNumber.Length) return TierByNumber[n - 1];
            return token; // 숫자가 아니면 그대로 - Run()의 keyword 기본값 처리가 뒤이어 받음
        }

        public override string Name => "rcoin";
        public override string Help => "Rift coin test: rcoin [tier|1-8] [name] | rcoin reset [name] | rcoin info [name] | rcoin list  (name/list: admin only; 1=meadows 2=blackforest 3=swamp 4=mountain 5=plains 6=mistlands 7=ashlands 8=deepnorth; default: meadows)";
        public override bool IsCheat => true;

        public override List<string> CommandOptionList()
        {
            return new List<string>
            {
                "reset", "info",
                "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth",
                "meadows_duo", "blackforest_duo", "swamp_duo", "meadows_duosp"
            };
        }

        public override void Run(string[] args)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) { Console.instance.Print("rcoin: no local player"); return; }

                // Lowercased so keywords and tier names match regardless of case; the player name
                // after it keeps its case.
                string first = (args != null && args.Length > 0) ? args[0].ToLowerInvariant() : "";
                // reset or info with extra words sends the rest, joined by spaces, as the target
                // name to the server.
                if ((first == "reset" || first == "info") && args.Length > 1)
                {
                    RiftCoinAdmin.Send(first, string.Join(" ", args, 1, args.Length - 1));
                    return;
                }
                if (first == "list") { RiftCoinAdmin.Send("list", ""); return; }
                // Any other first word followed by a name becomes a remote drop, e.g. "rcoin 3
                // Some Name" sends drop:swamp for that player.
                if (first != "reset" && first != "info" && args != null && args.Length > 1)
                {
                    RiftCoinAdmin.Send("drop:" + ResolveTier(first), string.Join(" ", args, 1, args.Length - 1));
                    return;
                }

                // Without a target name everything runs locally, with no server admin check.
                string keyword = ResolveTier(first);
                switch (keyword)
                {
                    case "reset":
                        RiftCoinPoints.ResetForTest(player);
                        Console.instance.Print("rcoin: claimed flags (all tiers) and coin points cleared");
                        break;
                    case "info":
                        Console.instance.Print("rcoin: claimedTiers=["
                            + string.Join(", ", RiftCoinPoints.GetClaimedTiers(player))
                            + "], coinPoints=" + RiftCoinPoints.GetPermanentPoints(player)
                            + ", totalPoints=" + SkillTreeManager.Instance?.GetTotalMaxPoints()
                            + ", " + RiftCardBonus.Describe(player));
                        break;
                    default:
                        // An empty first argument means meadows.
                        string tier = string.IsNullOrEmpty(keyword) ? "meadows" : keyword;
                        Vector3 pos = player.transform.position + player.transform.forward * 4f;
                        bool duo = RiftCardBonus.IsDuoTier(tier);
                        // Duo tiers drop a two-player pair using the base tier without its
                        // four-character suffix, e.g. swamp_duo becomes swamp.
                        bool dropped = duo
                            ? RiftCoinReward.TryDropDuoPair(pos, tier.Substring(0, tier.Length - "_duo".Length), player.GetPlayerID(), 2)
                            : RiftCoinReward.TryDrop(pos, tier, player.GetPlayerID());
                        Console.instance.Print(dropped
                            ? "rcoin: coin dropped (tier=" + tier + ")"
                            : "rcoin: not dropped (tier '" + tier + "' already claimed or a coin is active) - use 'rcoin reset'");
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged with only their message; nothing is printed to the console.
                Plugin.Log.LogError($"[RiftCoin] rcoin 명령 실패: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 2인 드롭 콘솔 - r2coin [tier]
    /// </summary>
    public class RiftCoin2ConsoleCommand : ConsoleCommand
    {
        public override string Name => "r2coin";
        public override string Help => "Rift 2-player coin test: r2coin [tier]  (tier default: meadows; use 'rcoin reset' to clear claimed flags)";
        public override bool IsCheat => true;

        public override List<string> CommandOptionList()
        {
            return new List<string> { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth" };
        }

        public override void Run(string[] args)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) { Console.instance.Print("r2coin: no local player"); return; }

                // A missing or empty argument gives meadows; a _duo suffix is stripped because
                // this command always drops a pair.
                string tier = (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0])) ? args[0].ToLowerInvariant() : "meadows";
                if (RiftCardBonus.IsDuoTier(tier)) tier = tier.Substring(0, tier.Length - "_duo".Length);
                Vector3 pos = player.transform.position + player.transform.forward * 4f;
                bool dropped = RiftCoinReward.TryDropDuoPair(pos, tier, player.GetPlayerID(), 2);
                Console.instance.Print(dropped
                    ? "r2coin: 2-player coins dropped (skill point + card, tier=" + tier + ")"
                    : "r2coin: not dropped (tier '" + tier + "' already claimed or coins are active) - use 'rcoin reset'");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[RiftCoin] r2coin 명령 실패: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    public static class RiftCoinCommandRegister
    {
        private static bool _registered;
        private static void Postfix()
        {
            // Stops a second registration when FejdStartup.Awake runs again; the flag is set only
            // after both adds succeed, so a failed attempt is retried on the next Awake.
            if (_registered) return;
            try
            {
                CommandManager.Instance.AddConsoleCommand(new RiftCoinConsoleCommand());
                CommandManager.Instance.AddConsoleCommand(new RiftCoin2ConsoleCommand());
                _registered = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[RiftCoin] rcoin 커맨드 등록 실패: {ex.Message}");
            }
        }
    }
}
