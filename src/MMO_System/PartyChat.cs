/*
 * Sends party chat by printing the line in the sender's own chat first and then routing it by RPC
 * to each other party member, whose handler prints it the same way. The receiving handler is
 * registered in a ZNet.Awake postfix, once per ZRoutedRpc instance.
 */
using JaldaRel.Localization;
using HarmonyLib;
using UnityEngine;

// Privé-groepschat: alleen spelers in dezelfde party.

namespace JaldaRel.MMO_System
{
    [HarmonyPatch]
    internal static class PartyChat
    {
        private const string RPC_CHAT_MSG = "CST_Party_ChatMsg";
        private const string ChatColorHex = "#8ec9ff"; // licht blauw voor party chat

        /// <summary>
        /// Holds the instance the handler was registered on. A repeated Awake on the same instance
        /// is skipped, and a new instance is registered again.
        /// </summary>
        private static ZRoutedRpc s_registeredOn;

        // -------------------------------------------------------------
        // Versturen
        // -------------------------------------------------------------
        internal static void SendPartyMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            // Outside a party, or without routed RPC, the message is dropped completely and is not
            // even shown locally.
            if (!PartyManager.IsInParty || ZRoutedRpc.instance == null) return;

            // Without a local player the name is empty, but the message is still shown and sent.
            string senderName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

            // Eerst lokaal weergeven, daarna naar elk ander groepslid.
            PrintLocal(senderName, message);
            foreach (var kvp in PartyManager.GetOtherMembers())
                ZRoutedRpc.instance.InvokeRoutedRPC(kvp.Key, RPC_CHAT_MSG, senderName, message);
        }

        private static void RPC_ReceiveChatMsg(long sender, string playerName, string message)
        {
            // Shows the name carried in the payload.
            PrintLocal(playerName, message);
        }

        private static void PrintLocal(string playerName, string message)
        {
            if (Chat.instance == null) return;
            // Only the prefix and the name are coloured. The message text after the colon keeps
            // the default chat colour.
            Chat.instance.AddString($"<color={ChatColorHex}>{L.Get("party_chat_prefix")} {playerName}</color>: {message}");
            Chat.instance.m_hideTimer = 0f; // chat zichtbaar tot timeout
        }

        // -------------------------------------------------------------
        // RPC: chatbericht (string,string)
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Patch_ZNet_Awake_RegisterChatRpc
        {
            private static void Postfix()
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null || rpc == s_registeredOn) return;
                s_registeredOn  = rpc;
                // These generic types must match the two string arguments that SendPartyMessage
                // passes to InvokeRoutedRPC.
                rpc.Register<string, string>(RPC_CHAT_MSG, RPC_ReceiveChatMsg);
            }
        }
    }
}
