/*
 * Lets an admin act on another online player's rift coin state from the console: drop a coin tier,
 * clear their claimed flags and points, or read their status. The server checks that the sender is
 * the host or an admin, finds the target by name and forwards the sub-command with the requester's
 * peer ID. The target client runs it against its own local player and routes the result text
 * straight back to the requester's console.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 다른 플레이어에게 코인 테스트/유저별 리셋 RPC.
    /// [admin] 전용 - 강제/리셋 경로는 전부 관리자만 호출 가능.
    /// 경로: 관리자 콘솔(requester) -[relay]-> 서버 -> 대상 클라 실행 -> [reply] -> 요청자 콘솔 Print
    /// </summary>
    public static class RiftCoinAdmin
    {
        /// <summary>
        /// Each side registers all three names and routes by them, so they must match on every
        /// client and the server.
        /// </summary>
        private const string RelayRpc = "CST_RiftCoinAdminRelay";
        private const string RequestRpc = "CST_RiftCoinAdmin";
        private const string ReplyRpc = "CST_RiftCoinAdminReply";

        internal static void Register()
        {
            // The null-conditional calls register nothing if ZRoutedRpc.instance does not exist
            // yet.
            ZRoutedRpc.instance?.Register<string>(RelayRpc, OnRelay);
            ZRoutedRpc.instance?.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance?.Register<string>(ReplyRpc, OnReply);
        }

        /// <summary>payload = "tier|name" 또는 "list". 전부 서버 릴레이 경유(대상 host 클라 호환).</summary>
        internal static void Send(string sub, string name)
        {
            // Always sent to the server peer, even from the host. For example Send("drop:swamp",
            // "Some Name") sends "drop:swamp|Some Name", and "list" sends "list|".
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                RelayRpc, sub + "|" + name);
        }

        // ==== SERVER: 관리자 권한 검증 + 대상 해석 ====
        private static void OnRelay(long sender, string payload)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A sender equal to the server peer ID is the host itself and counts as admin; other
            // senders are checked by their socket host name against the server's admin list.
            bool sessionAdmin = sender == ZRoutedRpc.instance.GetServerPeerID();
            if (!sessionAdmin)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                sessionAdmin = peer != null && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
            }
            if (!sessionAdmin)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, "rcoin: denied (admin only)");
                return;
            }
            // Payloads without a bar are dropped with no reply; the name is everything after the
            // first bar, so it may contain spaces.
            int bar = payload.IndexOf('|');
            if (bar < 0) return;
            string sub = payload.Substring(0, bar), name = payload.Substring(bar + 1);

            if (sub == "list")
            {
                // Each online player is asked for info and replies to the requester separately, so
                // the console gets one line per player in arrival order.
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    ZRoutedRpc.instance.InvokeRoutedRPC(info.m_characterID.UserID,
                        RequestRpc, "info|" + sender);
                return;
            }
            ZNet.PlayerInfo target = null;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (string.Equals(info.m_name, name, System.StringComparison.OrdinalIgnoreCase))
                {
                    target = info;
                    break;
                }
            if (target == null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc,
                    "rcoin: player '" + name + "' not found (must be online)");
                return;
            }
            // A zero user ID leaves nothing to route to, so the request is refused with a reason
            // instead of being sent.
            if (target.m_characterID.UserID == 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc,
                    "rcoin: player '" + name + "' has no character right now (dead or loading)");
                return;
            }
            // Forwards "sub|requesterPeerID" so the target can reply to the requester directly.
            ZRoutedRpc.instance.InvokeRoutedRPC(target.m_characterID.UserID,
                RequestRpc, sub + "|" + sender);
        }

        // ==== TARGET CLIENT: 로컬 플레이어 유저 상태 정비 ====
        private static void OnRequest(long sender, string payload)
        {
            // Accepted only when routed from the server, where the admin check ran.
            if (sender != ZRoutedRpc.instance.GetServerPeerID()) return; // 서버만 신뢰
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int bar = payload.IndexOf('|');
            long reqPeer;
            // A missing bar or a non-numeric requester ID ends the request without any reply.
            if (bar < 0 || !long.TryParse(payload.Substring(bar + 1), out reqPeer)) return;
            string result = Execute(payload.Substring(0, bar), player);
            ZRoutedRpc.instance.InvokeRoutedRPC(reqPeer, ReplyRpc, result);
        }

        // ==== REQUESTER CLIENT: 결과 콘솔 출력 ====
        private static void OnReply(long sender, string text)
        {
            if (Console.instance != null) Console.instance.Print(text);
        }

        /// <summary>
        /// Any sub-command that is neither drop nor reset, such as info, falls through to the
        /// status line at the end.
        /// </summary>
        private static string Execute(string sub, Player player)
        {
            string name = player.GetPlayerName();
            if (sub.StartsWith("drop:", System.StringComparison.Ordinal))
            {
                string tier = sub.Substring("drop:".Length);
                Vector3 pos = player.transform.position + player.transform.forward * 4f;
                if (RiftCardBonus.IsDuoTier(tier))
                {
                    // Strips the four-character duo suffix, so swamp_duo becomes swamp.
                    string baseTier = tier.Substring(0, tier.Length - "_duo".Length);
                    return RiftCoinReward.TryDropDuoPair(pos, baseTier, player.GetPlayerID(), 2)
                        ? "rcoin: [" + name + "] 2-player coins dropped (tier=" + baseTier + ")"
                        : "rcoin: [" + name + "] not dropped (tier=" + baseTier + " already claimed or coins active)";
                }
                // These checks run first so the reply can say which condition blocked the drop.
                if (RiftCoinPoints.HasClaimed(player, tier))
                    return "rcoin: [" + name + "] tier '" + tier + "' already claimed - not spawned";
                if (RiftCoinReward.IsDropActive)
                    return "rcoin: [" + name + "] a previous coin is still on the ground - not spawned";
                bool ok = RiftCoinReward.TryDrop(pos, tier, player.GetPlayerID());
                return "rcoin: [" + name + "] " + (ok ? "coin dropped (tier=" + tier + ")" : "not dropped (tier=" + tier + ")");
            }
            if (sub == "reset")
            {
                RiftCoinPoints.ResetForTest(player);
                return "rcoin: [" + name + "] claimed flags (all tiers) and coin points cleared";
            }
            return "rcoin: [" + name + "] claimedTiers=["
                + string.Join(", ", RiftCoinPoints.GetClaimedTiers(player))
                + "], coinPoints=" + RiftCoinPoints.GetPermanentPoints(player)
                + ", " + RiftCardBonus.Describe(player);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class RiftCoinAdminRegister
    {
        private static void Postfix() => RiftCoinAdmin.Register();
    }
}
