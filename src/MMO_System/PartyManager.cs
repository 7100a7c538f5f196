using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// The local peer's party as the peers tell it through the routed RPC
    /// <c>JaldaRel_PartyState(long leaderId, string members)</c>, members being
    /// "peerId:name;peerId:name" with the leader among them.
    /// </summary>
    public static class PartyManager
    {
        internal const string PartyStateRpc = "JaldaRel_PartyState";

        // Every member, self and the leader included, in the order the last state gave them.
        private static readonly List<KeyValuePair<long, string>> s_members = new List<KeyValuePair<long, string>>();
        private static ZRoutedRpc s_registeredOn;

        /// <summary>Raised on the main thread when the membership or the leader changes.</summary>
        public static event Action OnPartyChanged;

        /// <summary>The local peer's id (the ZNet UID), in the id space of the member keys.</summary>
        public static long SelfId => ZNet.GetUID();

        public static bool IsInParty { get; private set; }

        /// <summary>The leader's peer id; 0 outside a party.</summary>
        public static long LeaderId { get; private set; }

        /// <summary>The members other than self, peer id -> display name: a new list on each call.</summary>
        public static List<KeyValuePair<long, string>> GetOtherMembers()
        {
            long self = SelfId;
            return s_members.FindAll(m => m.Key != self);
        }

        /// <summary>Replaces the membership. A state that leaves this peer out means it has no party.</summary>
        private static void RPC_PartyState(long sender, long leaderId, string members)
        {
            List<KeyValuePair<long, string>> parsed = Parse(members);
            bool inParty = parsed.Exists(m => m.Key == SelfId);
            s_members.Clear();
            if (inParty) s_members.AddRange(parsed);
            IsInParty = inParty;
            LeaderId = inParty ? leaderId : 0L;
            RaiseChanged();
        }

        private static List<KeyValuePair<long, string>> Parse(string members)
        {
            var list = new List<KeyValuePair<long, string>>();
            foreach (string entry in (members ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                if (colon <= 0 || !long.TryParse(entry.Substring(0, colon), out long id))
                {
                    Plugin.Log.LogWarning($"[Party] bad member entry '{entry}' skipped");
                    continue;
                }
                if (list.Exists(m => m.Key == id)) continue;
                list.Add(new KeyValuePair<long, string>(id, entry.Substring(colon + 1)));
            }
            return list;
        }

        private static void RaiseChanged()
        {
            try
            {
                OnPartyChanged?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Party] OnPartyChanged handler failed: {e.Message}");
            }
        }

        /// <summary>A new session: no party yet, and the state RPC registered on its ZRoutedRpc.</summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Patch_ZNet_Awake_RegisterPartyStateRpc
        {
            private static void Postfix()
            {
                if (IsInParty)
                {
                    s_members.Clear();
                    IsInParty = false;
                    LeaderId = 0L;
                    RaiseChanged();
                }
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || rpc == s_registeredOn) return;
                try
                {
                    rpc.Register<long, string>(PartyStateRpc, RPC_PartyState);
                    s_registeredOn = rpc;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Party] {PartyStateRpc} registration failed: {e.Message}");
                }
            }
        }
    }
}
