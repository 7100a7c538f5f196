using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// The local peer's party as the peers tell it through the routed RPC
    /// <c>JaldaRel_PartyState(long leaderId, string members)</c>, members being
    /// "peerId:name;peerId:name" with the leader among them; and the members' vitals, which each
    /// member sends the others every second through <c>JaldaRel_PartyVitals(string)</c>.
    /// </summary>
    public static class PartyManager
    {
        internal const string PartyStateRpc = "JaldaRel_PartyState";
        internal const string VitalsRpc = "JaldaRel_PartyVitals";
        internal const int ColorCount = 8;

        // A member's last vitals: hp;maxHp;stamina;maxStamina;eitr;maxEitr;x;y;z;jobId;level;weaponDamage.
        private sealed class Vitals
        {
            public float Hp, MaxHp, WeaponDamage;
            public Vector3 Position;
            public string JobId;
            public int Level;
            public float ReceivedAt;
        }

        private static readonly Dictionary<long, Vitals> s_vitals = new Dictionary<long, Vitals>();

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

        /// <summary>Members, self included; 0 outside a party.</summary>
        public static int MemberCount => s_members.Count;

        /// <summary>Every member's peer id, self and the leader included.</summary>
        public static IEnumerable<long> MemberIds => s_members.ConvertAll(m => m.Key);

        /// <summary>Two players who are both in the local peer's party.</summary>
        public static bool AreInSameParty(Player a, Player b)
        {
            return IsInParty && a != null && b != null && IsMember(a.GetOwner()) && IsMember(b.GetOwner());
        }

        private static bool IsMember(long peerId) => s_members.Exists(m => m.Key == peerId);

        private static void DropNonMemberVitals()
        {
            foreach (long id in new List<long>(s_vitals.Keys))
                if (!IsMember(id)) s_vitals.Remove(id);
        }

        /// <summary>The members other than self, peer id -> display name: a new list on each call.</summary>
        public static List<KeyValuePair<long, string>> GetOtherMembers()
        {
            long self = SelfId;
            return s_members.FindAll(m => m.Key != self);
        }

        /// <summary>Members whose peer left the world leave the party; the last one alone has none.</summary>
        public static void CheckMembersOnline()
        {
            if (!IsInParty || ZNet.instance == null) return;
            long self = SelfId;
            int removed = s_members.RemoveAll(m => m.Key != self && ZNet.instance.GetPeer(m.Key) == null);
            if (removed == 0) return;
            DropNonMemberVitals();
            if (s_members.Count < 2)
            {
                s_members.Clear();
                IsInParty = false;
                LeaderId = 0L;
            }
            else if (!IsMember(LeaderId))
            {
                LeaderId = s_members[0].Key;
            }
            RaiseChanged();
        }

        /// <summary>Sends the local player's vitals, job, level and weapon damage to the other members.</summary>
        public static void BroadcastMyVitals(float hp, float maxHp, float stamina, float maxStamina, float eitr, float maxEitr, Vector3 pos, string jobId, int level)
        {
            if (!IsInParty || ZRoutedRpc.instance == null) return;
            string payload = string.Join(";", new[]
            {
                F(hp), F(maxHp), F(stamina), F(maxStamina), F(eitr), F(maxEitr), F(pos.x), F(pos.y), F(pos.z),
                (jobId ?? "").Replace(";", ""), level.ToString(CultureInfo.InvariantCulture), F(PartySynergy.GetLocalWeaponDamage())
            });
            foreach (KeyValuePair<long, string> member in GetOtherMembers())
                ZRoutedRpc.instance.InvokeRoutedRPC(member.Key, VitalsRpc, payload);
        }

        private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

        private static void RPC_Vitals(long sender, string payload)
        {
            if (!IsInParty || !IsMember(sender) || sender == SelfId) return;
            string[] f = (payload ?? "").Split(';');
            if (f.Length < 12) return;
            float P(int i) => float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            var vitals = new Vitals
            {
                Hp = P(0),
                MaxHp = P(1),
                Position = new Vector3(P(6), P(7), P(8)),
                JobId = f[9].Length > 0 ? f[9] : null,
                Level = int.TryParse(f[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) ? level : 0,
                WeaponDamage = P(11),
                ReceivedAt = Time.time
            };
            s_vitals[sender] = vitals;
            PartyDeathNotice.OnVitalsReceived(sender, vitals.Hp);
        }

        /// <summary>A member's last known health: -1 when unknown, 0 when dead.</summary>
        public static float GetCachedHp(long peerId) => s_vitals.TryGetValue(peerId, out Vitals v) ? Mathf.Max(0f, v.Hp) : -1f;

        /// <summary>A member's last known max health; 0 or less when unknown.</summary>
        public static float GetCachedMaxHp(long peerId) => s_vitals.TryGetValue(peerId, out Vitals v) ? v.MaxHp : -1f;

        /// <summary>A member's health in percent (0..100); negative when unknown.</summary>
        public static float GetCachedHpPercent(long peerId)
        {
            if (!s_vitals.TryGetValue(peerId, out Vitals v) || v.MaxHp <= 0f) return -1f;
            return Mathf.Clamp(v.Hp / v.MaxHp * 100f, 0f, 100f);
        }

        /// <summary>A member's level; 0 when unknown.</summary>
        public static int GetCachedLevel(long peerId) => s_vitals.TryGetValue(peerId, out Vitals v) ? v.Level : 0;

        /// <summary>A member's job id; null when unknown.</summary>
        public static string GetCachedJobId(long peerId) => s_vitals.TryGetValue(peerId, out Vitals v) ? v.JobId : null;

        public static float GetCachedWeaponDamage(long peerId) => s_vitals.TryGetValue(peerId, out Vitals v) ? v.WeaponDamage : 0f;

        /// <summary>A member's last reported position and how many seconds ago it came.</summary>
        public static bool TryGetCachedPosition(long peerId, out Vector3 pos, out float ageSeconds)
        {
            if (s_vitals.TryGetValue(peerId, out Vitals v))
            {
                pos = v.Position;
                ageSeconds = Time.time - v.ReceivedAt;
                return true;
            }
            pos = Vector3.zero;
            ageSeconds = float.MaxValue;
            return false;
        }

        /// <summary>The party's colour (0..ColorCount-1, from its leader) for each of its members.</summary>
        public static bool TryGetPublicPartyColorIndex(long peerId, out int colorIndex)
        {
            colorIndex = IsInParty && IsMember(peerId) ? (int)((ulong)LeaderId % ColorCount) : -1;
            return colorIndex >= 0;
        }

        /// <summary>A party message to the local player, in the centre of the screen.</summary>
        public static void ShowLocalNotice(string key, string arg)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, L.Get(key, arg));
        }

        /// <summary>Replaces the membership. A state that leaves this peer out means it has no party.</summary>
        private static void RPC_PartyState(long sender, long leaderId, string members)
        {
            List<KeyValuePair<long, string>> parsed = Parse(members);
            bool inParty = parsed.Exists(m => m.Key == SelfId);
            s_members.Clear();
            if (inParty) s_members.AddRange(parsed);
            DropNonMemberVitals();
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
                    Plugin.Log.LogWarning($"[Party] 잘못된 파티원 항목 '{entry}' 건너뜀");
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
                Plugin.Log.LogWarning($"[Party] OnPartyChanged 처리 실패: {e.Message}");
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
                    s_vitals.Clear();
                    IsInParty = false;
                    LeaderId = 0L;
                    RaiseChanged();
                }
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null || rpc == s_registeredOn) return;
                try
                {
                    rpc.Register<long, string>(PartyStateRpc, RPC_PartyState);
                    rpc.Register<string>(VitalsRpc, RPC_Vitals);
                    s_registeredOn = rpc;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Party] RPC 등록 실패: {e.Message}");
                }
            }
        }
    }
}
