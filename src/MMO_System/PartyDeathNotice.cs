/*
 * When the local player dies, their name and position go by RPC to each other party member. The
 * receiver drops a death pin on the minimap, shows a notice and a chat line, and stores a record
 * keyed by the sender's peer id. Records leave the shared dictionary only through RemoveDeath,
 * which also removes the pin. That happens on a newer death from the same peer, in ExpireOld, in
 * OnVitalsReceived with HP above zero after the ignore window, or after a party change. ExpireOld
 * and OnVitalsReceived are driven from outside.
 */
using System.Collections.Generic;
using JaldaRel.Localization;
using JaldaRel.SkillTree;
using HarmonyLib;
using UnityEngine;

// Dood van groepslid: ping op de minimap + chatmelding.
// De ping verdwijnt na de ingestelde tijd, bij een levensupdate met HP>0
// (vanaf 3 s na de melding), of als het groepslid niet meer in onze party zit.

namespace JaldaRel.MMO_System
{
    [HarmonyPatch]
    internal static class PartyDeathNotice
    {
        private const string RPC_DEATH = "CSTP2_Death";
        private const string ChatColorHex = "#ff8e8e";
        /// <summary>
        /// For example, with a notice at t=100, a vitals update at t=102 keeps the pin and one at
        /// t=103 removes it, because 103−100 is not below 3.
        /// </summary>
        private const float ReviveIgnoreSeconds = 3f;

        // Per peerId. Eén pin per groepslid.
        private static readonly Dictionary<long, DeathRecord> s_deaths = new Dictionary<long, DeathRecord>();

        private static ZRoutedRpc s_registeredOn;
        /// <summary>
        /// Kept separate from s_registeredOn so that a new ZRoutedRpc instance re-registers the RPC
        /// without adding PruneNonMembers to OnPartyChanged a second time.
        /// </summary>
        private static bool s_subscribed;

        private static void RPC_ReceiveDeath(long sender, string playerName, Vector3 pos)
        {
            // The name from the current party list takes priority. The payload name is used only
            // when the list entry is empty.
            string knownName = null;
            foreach (var kvp in PartyManager.GetOtherMembers())
                if (kvp.Key == sender) { knownName = kvp.Value; break; }
            if (knownName == null) return; // afzender is geen groepslid (meer)

            string display = string.IsNullOrEmpty(knownName) ? playerName : knownName;

            // Oude ping voor dit peer vervangen.
            RemoveDeath(sender);

            var rec = new DeathRecord
            {
                Pos        = pos,
                ReceivedAt = Time.time,
                ExpireAt   = Time.time + Mathf.Max(1f, SkillTreeConfig.PartyMapPingAutoRemoveSecondsValue)
            };

            // Without a minimap the record is still stored with a null pin, so TryGetDeathPosition
            // keeps working and RemoveDeath skips pin removal.
            if (Minimap.instance != null)
                rec.Pin = Minimap.instance.AddPin(pos, Minimap.PinType.Death, "", false, false);

            s_deaths[sender] = rec;

            PartyManager.ShowLocalNotice("party_member_died", display);
            if (Chat.instance != null)
            {
                Chat.instance.AddString($"<color={ChatColorHex}>{L.Get("party_chat_prefix")} {L.Get("party_member_died", display)}</color>");
                Chat.instance.m_hideTimer = 0f;
            }
        }

        // Levensupdate van groepslid.
        internal static void OnVitalsReceived(long peerId, float hp)
        {
            if (s_deaths.Count == 0) return;
            if (hp <= 0f) return;
            if (!s_deaths.TryGetValue(peerId, out var rec)) return;
            // Na respawn stuurt het groepslid HP>0 → ping opruimen na korte respawn-window.
            if (Time.time - rec.ReceivedAt < ReviveIgnoreSeconds) return;
            RemoveDeath(peerId);
        }

        internal static bool TryGetDeathPosition(long peerId, out Vector3 pos)
        {
            if (s_deaths.TryGetValue(peerId, out var rec)) { pos = rec.Pos; return true; }
            pos = default;
            return false;
        }

        internal static void ExpireOld()
        {
            if (s_deaths.Count == 0) return;
            float now = Time.time;
            // Keys are collected first because removing from the dictionary while enumerating it
            // throws. The list is only allocated when something has actually expired.
            List<long> remove = null;
            foreach (var kvp in s_deaths)
                if (kvp.Value.ExpireAt <= now)
                    (remove ?? (remove = new List<long>())).Add(kvp.Key);
            if (remove == null) return;
            foreach (long k in remove) RemoveDeath(k);
        }

        /// <summary>
        /// Runs on every OnPartyChanged event and removes records whose peer is no longer among the
        /// other members.
        /// </summary>
        private static void PruneNonMembers()
        {
            if (s_deaths.Count == 0) return;
            // The member list is fetched once and scanned linearly for each stored record.
            var members = PartyManager.GetOtherMembers();
            List<long> remove = null;
            foreach (long id in s_deaths.Keys)
            {
                bool isMember = false;
                foreach (var kvp in members)
                    if (kvp.Key == id) { isMember = true; break; }
                if (!isMember) (remove ?? (remove = new List<long>())).Add(id);
            }
            if (remove == null) return;
            foreach (long k in remove) RemoveDeath(k);
        }

        private static void RemoveDeath(long peerId)
        {
            if (!s_deaths.TryGetValue(peerId, out var rec)) return;
            s_deaths.Remove(peerId);
            // Pin is null when no minimap existed at the moment the notice arrived.
            if (rec.Pin != null && Minimap.instance != null)
                Minimap.instance.RemovePin(rec.Pin);
        }

        // -------------------------------------------------------------
        // RPC: doodmelding (string,vector3)
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Patch_ZNet_Awake_RegisterDeathRpc
        {
            private static void Postfix()
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null || rpc == s_registeredOn) return;
                s_registeredOn  = rpc;
                rpc.Register<string, Vector3>(RPC_DEATH, RPC_ReceiveDeath);
                if (!s_subscribed)
                {
                    s_subscribed = true;
                    PartyManager.OnPartyChanged += PruneNonMembers;
                }
            }
        }

        // -------------------------------------------------------------
        // Lokale dood → melding naar alle groepsleden.
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Patch_Player_OnDeath
        {
            private static void Postfix(Player __instance)
            {
                // The postfix runs for every Player, so only the local player's own death is
                // broadcast.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (!PartyManager.IsInParty || ZRoutedRpc.instance == null) return;

                string name = __instance.GetPlayerName();
                Vector3 pos = __instance.transform.position;
                foreach (var kvp in PartyManager.GetOtherMembers())
                    ZRoutedRpc.instance.InvokeRoutedRPC(kvp.Key, RPC_DEATH, name, pos);
            }
        }

        /// <summary>
        /// This is a struct, so TryGetValue returns a copy. That works because a record is never
        /// changed after it is stored.
        /// </summary>
        private struct DeathRecord
        {
            public Vector3 Pos;
            public float ExpireAt;
            public float ReceivedAt;
            public Minimap.PinData Pin;
        }
    }
}
