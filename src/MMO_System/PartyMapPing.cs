using System;
using System.Collections.Generic;
using JaldaRel.SkillTree;
using JaldaRel.VFX;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.MMO_System;

/// <summary>
/// 파티원 간 미니맵 ping 핀 동기화.
///
/// 수정키를 누른 채 ping 하면 `Chat.SendPing` Prefix 에서 로컬 핀을 만들고
/// **파티원에게만** ping 좌표를 RPC로 공유하며, 바닐라 ping 전파는 막는다.
/// 수정키를 누르지 않으면 바닐라 ping 동작 그대로.
///
/// ── RPC 등록 ──
/// ZNet.Awake 시점의 현재 ZRoutedRpc 인스턴스에 핸들러를 등록한다.
/// 같은 인스턴스에는 한 번만 등록한다.
/// </summary>
[HarmonyPatch]
internal static class PartyMapPing
{
    private const string RPC_PING_SHARE = "CST_Party_PingShare";
    private const string RPC_PING_REMOVE = "CST_Party_PingRemove";

    /// <summary>pingId → 로컬에 생성한 핀(파티 ping 핀만 추적)</summary>
    private static readonly Dictionary<string, Minimap.PinData> s_activePings = new Dictionary<string, Minimap.PinData>();
    /// <summary>pingId → 자동 제거 예정 시각(Time.time)</summary>
    private static readonly Dictionary<string, float> s_expireAt = new Dictionary<string, float>();

    /// <summary>이번에 핀을 등록한 ZRoutedRpc 인스턴스(인스턴스 교체 감지용).</summary>
    private static ZRoutedRpc s_registeredOn;

    /// <summary>
    /// ZNet.Awake 시 현재 ZRoutedRpc에 핸들러 등록.
    /// 이미 이 인스턴스에 등록됐으면 건너뜀.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class Patch_ZNet_Awake_RegisterPingRpcs
    {
        private static void Postfix()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            // ZNet.Awake can run more than once. Registering only when ZRoutedRpc.instance is a
            // different object gives each instance one handler per RPC name, and a fresh instance
            // gets both handlers again.
            if (routed == null || routed == s_registeredOn) return;
            s_registeredOn = routed;
            routed.Register<Vector3, string>(RPC_PING_SHARE, RPC_ReceivePingShare);
            routed.Register<string>(RPC_PING_REMOVE, RPC_ReceivePingRemove);
        }
    }

    // ──────────────────────────── RPC 핸들러 ────────────────────────────

    private static void RPC_ReceivePingShare(long sender, Vector3 pos, string pingId)
    {
        // A repeated id is ignored, so it never adds a second pin and never pushes the expiry time
        // later.
        if (s_activePings.ContainsKey(pingId)) return; // 중복 수신 방지
        AddLocalPin(pos, pingId);
    }

    private static void RPC_ReceivePingRemove(long sender, string pingId)
    {
        // Both dictionaries are cleared before RemovePin. The RemovePin postfix then finds no id,
        // and the flag is a second guard against sending the removal back out.
        if (!s_activePings.TryGetValue(pingId, out Minimap.PinData pin)) return;
        s_activePings.Remove(pingId);
        s_expireAt.Remove(pingId);
        if (Minimap.instance != null && pin != null)
        {
            s_suppressRemoveBroadcast = true; // 수신한 제거는 재전파하지 않음
            try { Minimap.instance.RemovePin(pin); }
            finally { s_suppressRemoveBroadcast = false; }
        }
    }

    // ──────────────────────────── 핀 생성/제거 ────────────────────────────

    private static void AddLocalPin(Vector3 pos, string pingId)
    {
        // 핑 신호(녹색 기둥)
        PartyPingBeaconVFX.Play(pos);
        if (Minimap.instance == null) return;
        Minimap.PinData pin = Minimap.instance.AddPin(pos, Minimap.PinType.Ping, "", false, false, 0L, default);
        if (pin == null) return;

        s_activePings[pingId] = pin;
        // The value is clamped to at least 1 second, so 0 or a negative setting still expires. For
        // example, a setting of 30 at Time.time 100 expires at 130.
        float sec = SkillTreeConfig.PartyMapPingAutoRemoveSecondsValue; // 최소 1초
        s_expireAt[pingId] = Time.time + Mathf.Max(1f, sec);
    }

    /// <summary>만료 시각이 지난 파티 ping 핀을 제거한다(제거는 재전파하지 않음).</summary>
    internal static void ExpireOldPings()
    {
        // This runs before the empty check, so death notices still expire when there are no party
        // pings.
        PartyDeathNotice.ExpireOld();
        if (s_activePings.Count == 0) return;

        float now = Time.time;
        // Expired ids are collected first, because removing from s_expireAt while enumerating it
        // would throw.
        List<string> expired = null;
        foreach (KeyValuePair<string, float> kv in s_expireAt)
            if (kv.Value <= now) (expired ?? (expired = new List<string>())).Add(kv.Key);
        if (expired == null) return;

        foreach (string pingId in expired)
        {
            if (!s_activePings.TryGetValue(pingId, out Minimap.PinData pin)) continue;
            s_activePings.Remove(pingId);
            s_expireAt.Remove(pingId);
            if (Minimap.instance != null && pin != null)
            {
                s_suppressRemoveBroadcast = true;
                try { Minimap.instance.RemovePin(pin); }
                finally { s_suppressRemoveBroadcast = false; }
            }
        }
    }

    private static bool s_suppressRemoveBroadcast;

    // ──────────────────────────── RPC sender ────────────────────────────

    /// <summary>
    /// Chat.SendPing Prefix: 파티 중이고 수정키를 누른 경우 파티원에게만 ping 좌표를 전파한다.
    /// 송신자는 로컬 핀만 만들고 바닐라 ping 전파는 실행하지 않는다 → 파티원에게만 핀이 보임.
    /// </summary>
    [HarmonyPatch(typeof(Chat), nameof(Chat.SendPing))]
    private static class Patch_Chat_SendPing
    {
        private static bool Prefix(Vector3 position)
        {
            if (!SkillTreeConfig.PartyMapPingShareEnabledValue) return true;
            if (!PartyManager.IsInParty) return true; // 비파티면 바닐라 동작 그대로
            // 바인딩된 수정키를 누른 경우에만 파티원에게 공유. 평소엔 바닐라 ping 그대로.
            // 미구성(null)이면 바닐라 동작.
            if (SkillTreeConfig.PartyMapPingModifierKey == null) return true;
            if (!SkillTreeConfig.PartyMapPingModifierKey.Value.IsPressed()) return true;

            // The "N" format gives 32 hex characters with no hyphens. Every member stores this
            // same id, so a later remove RPC matches their pin.
            string pingId = Guid.NewGuid().ToString("N");
            AddLocalPin(position, pingId);

            // The sender already made its own pin above. Only other members are sent the share, so
            // the sender never receives it back.
            foreach (KeyValuePair<long, string> kv in PartyManager.GetOtherMembers())
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, RPC_PING_SHARE, position, pingId);

            // Returning false skips the original SendPing, so the ping is not broadcast the
            // vanilla way.
            return false; // 바닐라 Ping 전파는 실행하지 않음
        }
    }

    // ──────────────────────────── 파티 핀 전용 색상 ────────────────────────────

    /// <summary>
    /// 파티 핑 핀의 아이콘(m_iconElement) 색을 매 프레임 단일 파랑으로 고정.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    private static class Patch_Minimap_UpdatePins
    {
        private static void Postfix()
        {
            if (s_activePings.Count == 0) return;
            // This is the same blue as the fallback colour in PartyMinimapMarkers.
            Color blue = new Color(0.25f, 0.55f, 1f, 1f);
            foreach (Minimap.PinData pin in s_activePings.Values)
            {
                // This runs after every UpdatePins call, so it overrides whatever colour
                // UpdatePins set on the icon.
                if (pin?.m_iconElement != null) pin.m_iconElement.color = blue;
            }
        }
    }

    // ──────────────────────────── 제거 전파 ────────────────────────────

    /// <summary>
    /// Minimap.RemovePin Postfix — ping 핀 제거를 파티원에게 전파.
    /// s_suppressRemoveBroadcast=true 면 수신/만료에 의한 로컬 제거(재전파 X).
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new Type[] { typeof(Minimap.PinData) })]
    private static class Patch_Minimap_RemovePin
    {
        private static void Postfix(Minimap.PinData pin)
        {
            if (s_suppressRemoveBroadcast || pin == null) return;

            string removedId = null;
            // There is no reverse map from pin to id, so this is a linear search over tracked
            // pings.
            foreach (KeyValuePair<string, Minimap.PinData> kv in s_activePings)
            {
                if (kv.Value == pin) { removedId = kv.Key; break; }
            }
            // Pins not tracked here, including vanilla pings, are removed without being broadcast.
            if (removedId == null) return;

            s_activePings.Remove(removedId);
            s_expireAt.Remove(removedId);

            foreach (KeyValuePair<long, string> kv in PartyManager.GetOtherMembers())
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, RPC_PING_REMOVE, removedId);
        }
    }
}
