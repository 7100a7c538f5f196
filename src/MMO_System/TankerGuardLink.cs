/*
 * Links the local player to one other party member for a timed guard, either as the tanker who
 * absorbs damage or as the protected member who sends it. Activate picks a target with
 * ResolveTarget, stores a local end time and sends a start RPC, and the receiver records the
 * sender as its guardian. While that link is live, the damage prefix calls IsProtectedActive and
 * SendRedirectedDamage, and the tanker's RPC_GuardDamage re-checks its own state before lowering
 * health. Tick clears expired sides from the local player's Update, while stop RPCs, death and
 * party changes clear them early. Every state change ends with RaiseChanged so listeners can
 * refresh.
 */
using System;
using System.Collections.Generic;
using JaldaRel.Localization;
using JaldaRel.SkillTree;
using JaldaRel.VFX;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.MMO_System
{
    /// <summary>
    ///  Tanker <-> Protegido "Proteção da Guarda", em cima do PartyManager.
    ///
    ///  O Tanker escolhe um membro da party e ativa a proteção por N segundos.
    ///  Enquanto ativa, o Protegido redireciona uma porcentagem do dano que ele
    ///  receberia para o Tanker, usando RPCs próprios do mod e os multiplicadores
    ///  de defesa do Tanker.
    /// </summary>
    public static class TankerGuardLink
    {
        /// <summary>
        /// Value reported by LocalRole; if both sides are active at once, Tanker is reported.
        /// </summary>
        public enum Role { None, Tanker, Protected }

        /// <summary>
        /// Each peer registers these names in the ZNet.Awake postfix, and a routed call is only
        /// handled by a peer that registered the same name.
        /// </summary>
        private const string RPC_START = "CST_GuardStart";
        private const string RPC_STOP = "CST_GuardStop";
        private const string RPC_DAMAGE = "CST_GuardDamage";

        /// <summary>
        /// Upper bound applied both when the tanker picks a duration and when a start RPC arrives,
        /// so a peer cannot be guarded longer than this.
        /// </summary>
        private const float MaxDurationSeconds = 300f;
        /// <summary>
        /// Redirection stops below this HP percent: the protected side checks the tanker's cached
        /// HP before sending, and RPC_GuardDamage checks the tanker's real health before applying.
        /// </summary>
        public const float GuardPauseHpPercent = 30f;
        /// <summary>
        /// Seconds after s_tankerEnd during which redirected damage still lands. Example: with the
        /// end at 100s, a hit arriving at 101.5s is applied and one arriving at 102s is dropped.
        /// </summary>
        private const float DamageLatencyGrace = 2f;

        // ======================================================
        //  Estado — por peer. Nunca confiar no lado do Protegido
        //  cegamente: RPC_GuardDamage re-checa o estado localmente.
        // ======================================================
        private static long s_tankerTargetPeer;
        /// <summary>
        /// Local Time.time when the tanker side expires; each peer uses its own clock, so only the
        /// duration travels over the wire.
        /// </summary>
        private static float s_tankerEnd;
        private static float s_tankerTotal;

        /// <summary>
        /// Peer of the tanker currently guarding us; nonzero means the protected side has been set
        /// up.
        /// </summary>
        private static long s_guardianPeer;
        private static float s_protectedEnd;
        private static float s_protectedTotal;

        /// <summary>
        /// Tanker's preferred target; it persists across activations and OnPartyChangedHandler
        /// clears it once that peer leaves the party.
        /// </summary>
        private static long s_manualTarget;

        /// <summary>
        /// ZRoutedRpc instance the handlers were registered on, so a later ZNet.Awake with the same
        /// instance does not register twice while a new instance gets registered.
        /// </summary>
        private static ZRoutedRpc s_registeredOn;
        /// <summary>
        /// Keeps the party-change subscription to a single handler even if the RPCs are registered
        /// on several instances.
        /// </summary>
        private static bool s_subscribed;

        private static bool s_guardDisabled;

        public static event Action OnGuardChanged;

        // ======================================================
        //  Papel do jogador local
        // ======================================================
        public static bool IsLocalTanker
        {
            // When SkillTreeManager.Instance is null the lifted comparison is false, so the player
            // counts as not a tanker.
            get { return SkillTreeManager.Instance?.GetSkillLevel("Tanker") >= 1; }
        }

        // ======================================================
        //  Alvo escolhido (estado do Tanker; persiste entre ativações)
        // ======================================================
        public static long ManualTargetPeerId { get { return s_manualTarget; } }

        /// <summary>Toggle local: quando ativo, o Tanker não ativa a Proteção da Guarda e a atual é encerrada. Default false (off); reseta no restart.</summary>
        public static bool GuardDisabled { get { return s_guardDisabled; } }

        /// <summary>
        /// Disabling while the tanker side is active calls Deactivate(true), which also clears any
        /// protected side and notifies both peers.
        /// </summary>
        public static void SetGuardDisabled(bool disabled)
        {
            if (s_guardDisabled == disabled) return;
            s_guardDisabled = disabled;
            if (disabled && s_tankerTargetPeer != 0)
                Deactivate(true);
            RaiseChanged();
        }

        /// <summary>
        /// Setting the same peer again raises no event.
        /// </summary>
        public static void SetManualTarget(long peerId)
        {
            if (s_manualTarget == peerId) return;
            s_manualTarget = peerId;
            RaiseChanged();
        }

        /// <summary>
        /// Prefers the manual target if it is still a member with nonzero cached HP; otherwise
        /// ranks Mage 0, Archer 1 and any other job 2, taking the lowest rank and then the lowest
        /// HP percent. Example: an Archer at 40% and a Mage at 90% give the Mage. Returns 0 outside
        /// a party or when no member qualifies.
        /// </summary>
        public static long ResolveTarget(Player self)
        {
            if (!PartyManager.IsInParty) return 0;

            List<KeyValuePair<long, string>> others = PartyManager.GetOtherMembers();

            if (s_manualTarget != 0 && IsAliveMember(others, s_manualTarget))
                return s_manualTarget;

            long best = 0;
            int bestClass = int.MaxValue;
            float bestHp = float.MaxValue;
            foreach (KeyValuePair<long, string> member in others)
            {
                // Members whose cached HP is exactly 0 are never picked.
                if (PartyManager.GetCachedHp(member.Key) == 0f) continue;
                string job = PartyManager.GetCachedJobId(member.Key);
                int classRank = string.Equals(job, "Mage", StringComparison.OrdinalIgnoreCase) ? 0
                              : string.Equals(job, "Archer", StringComparison.OrdinalIgnoreCase) ? 1
                              : 2;
                float hp = PartyManager.GetCachedHpPercent(member.Key);
                // A negative percent is read as 100, so a member of the same rank with a known low
                // HP is preferred.
                if (hp < 0f) hp = 100f;
                if (classRank < bestClass || (classRank == bestClass && hp < bestHp))
                {
                    best = member.Key;
                    bestClass = classRank;
                    bestHp = hp;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns an empty string when the peer is not among the other members.
        /// </summary>
        public static string GetPeerName(long peerId)
        {
            foreach (KeyValuePair<long, string> m in PartyManager.GetOtherMembers())
                if (m.Key == peerId) return m.Value ?? "";
            return "";
        }

        // ======================================================
        //  Estado visual / HUD
        // ======================================================
        public static Role LocalRole
        {
            // Derived from time rather than from the peer fields alone, so a side reads as None as
            // soon as it expires, even before Tick clears it.
            get
            {
                float now = Time.time;
                if (s_tankerTargetPeer != 0 && now < s_tankerEnd) return Role.Tanker;
                if (s_guardianPeer != 0 && now < s_protectedEnd) return Role.Protected;
                return Role.None;
            }
        }

        public static float RemainingSeconds
        {
            get
            {
                switch (LocalRole)
                {
                    // Clamped so a late frame never shows a negative remainder.
                    case Role.Tanker:    return Mathf.Max(0f, s_tankerEnd - Time.time);
                    case Role.Protected: return Mathf.Max(0f, s_protectedEnd - Time.time);
                }
                return 0f;
            }
        }

        public static float TotalSeconds
        {
            get
            {
                switch (LocalRole)
                {
                    case Role.Tanker:    return s_tankerTotal;
                    case Role.Protected: return s_protectedTotal;
                }
                return 0f;
            }
        }

        public static long OtherPeerId
        {
            get
            {
                switch (LocalRole)
                {
                    case Role.Tanker:    return s_tankerTargetPeer;
                    case Role.Protected: return s_guardianPeer;
                }
                return 0;
            }
        }

        public static string OtherName
        {
            get
            {
                return LocalRole == Role.None ? "" : GetPeerName(OtherPeerId);
            }
        }

        // ======================================================
        //  Ativação / parada
        // ======================================================
        public static void Activate(Player tanker)
        {
            try
            {
                // Only the local player can start a guard; other Player instances are ignored.
                if (tanker == null || tanker != Player.m_localPlayer) return;
                if (s_guardDisabled) return;
                ZRoutedRpc z = ZRoutedRpc.instance;

                // With no ZRoutedRpc the target is forced to 0, which shows the no-target message
                // and keeps z from being used while null.
                long targetPeer = z == null ? 0 : ResolveTarget(tanker);
                if (targetPeer == 0)
                {
                    tanker.Message(MessageHud.MessageType.Center, L.Get("tanker_guard_no_target"), 0, null);
                    return;
                }

                // Switching to a different target first tells the old one to stop; re-activating
                // on the same target only resends start, which resets its end time.
                if (s_tankerTargetPeer != 0 && s_tankerTargetPeer != targetPeer)
                    z.InvokeRoutedRPC(s_tankerTargetPeer, RPC_STOP);

                // Config value is clamped to 1..MaxDurationSeconds; the receiver caps it again.
                float duration = Mathf.Clamp(Tanker_Config.TankerGuardDurationValue, 1f, MaxDurationSeconds);

                s_tankerTargetPeer = targetPeer;
                s_tankerTotal = duration;
                s_tankerEnd = Time.time + duration;

                // The receiver ignores this unless we are in its party list.
                z.InvokeRoutedRPC(targetPeer, RPC_START, duration);

                TankerGuardVFX.StartAndBroadcast(targetPeer, duration);

                tanker.Message(MessageHud.MessageType.Center, L.Get("tanker_guard_started", GetPeerName(targetPeer)), 0, null);

                RaiseChanged();
                Plugin.Log.LogDebug($"[Tanker Guard] start target={targetPeer} duration={duration}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Tanker Guard] Activate failed: {e.Message}");
            }
        }

        /// <summary>
        /// Clears both sides at once; with notify set, each linked peer gets a stop RPC. Nothing is
        /// shown or raised when neither side was active.
        /// </summary>
        public static void Deactivate(bool notify)
        {
            bool wasActive = false;

            ZRoutedRpc z = ZRoutedRpc.instance;
            if (s_tankerTargetPeer != 0)
            {
                wasActive = true;
                TankerGuardVFX.StopAndBroadcast();
                if (notify && z != null) z.InvokeRoutedRPC(s_tankerTargetPeer, RPC_STOP);
                s_tankerTargetPeer = 0;
                s_tankerEnd = 0f;
            }

            if (s_guardianPeer != 0)
            {
                wasActive = true;
                TankerGuardVFX.PlayStop(s_guardianPeer);
                if (notify && z != null) z.InvokeRoutedRPC(s_guardianPeer, RPC_STOP);
                s_guardianPeer = 0;
                s_protectedEnd = 0f;
            }

            if (!wasActive) return;
            ShowEnded();
            RaiseChanged();
        }

        // ======================================================
        //  API para o patch de dano (proxy RPC)
        // ======================================================
        internal static bool IsProtectedActive(out long tankerPeer)
        {
            // The out value is filled even when the method returns false.
            tankerPeer = s_guardianPeer;
            if (s_guardianPeer == 0 || Time.time >= s_protectedEnd) return false;
            // if I'm the tanker of my own active shield, don't redirect to myself —
            // mutual Tanker<->Protected in the same frame would loop redirects.
            if (s_tankerTargetPeer != 0 && Time.time < s_tankerEnd) return false;
            return true;
        }

        /// <summary>
        /// Returns false when no RPC was sent, including when the tanker is no longer a party
        /// member, and the damage prefix then leaves the hit unchanged.
        /// </summary>
        internal static bool SendRedirectedDamage(long tankerPeer, float amount)
        {
            ZRoutedRpc z = ZRoutedRpc.instance;
            if (z == null || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return false;
            // target must still be in my party — if it flipped mid-flight, drop the redirect
            bool found = false;
            foreach (KeyValuePair<long, string> m in PartyManager.GetOtherMembers())
                if (m.Key == tankerPeer) { found = true; break; }
            if (!found) return false;
            z.InvokeRoutedRPC(tankerPeer, RPC_DAMAGE, amount);
            return true;
        }

        // ======================================================
        //  Handlers RPC (executados no peer que recebe)
        // ======================================================
        private static void RPC_GuardStart(long sender, float duration)
        {
            // Only a current party member may start a guard on us, and the duration is capped to
            // MaxDurationSeconds.
            if (!IsPartyOther(sender)) return;
            if (float.IsNaN(duration) || duration <= 0f) return;
            duration = Mathf.Min(duration, MaxDurationSeconds);

            ZRoutedRpc z = ZRoutedRpc.instance;
            // A new guardian replaces the old one, which is told to stop so it does not keep
            // treating us as its target.
            if (s_guardianPeer != 0 && s_guardianPeer != sender && z != null)
                z.InvokeRoutedRPC(s_guardianPeer, RPC_STOP);

            s_guardianPeer = sender;
            s_protectedTotal = duration;
            s_protectedEnd = Time.time + duration;

            RaiseChanged();
        }

        /// <summary>
        /// The sender may be either our guardian or our target, so each side is cleared only when
        /// its stored peer matches the sender.
        /// </summary>
        private static void RPC_GuardStop(long sender)
        {
            bool wasActive = false;

            if (s_guardianPeer != 0 && s_guardianPeer == sender)
            {
                TankerGuardVFX.PlayStop(sender);
                s_guardianPeer = 0;
                s_protectedEnd = 0f;
                wasActive = true;
            }

            if (s_tankerTargetPeer != 0 && s_tankerTargetPeer == sender)
            {
                TankerGuardVFX.StopAndBroadcast();
                s_tankerTargetPeer = 0;
                s_tankerEnd = 0f;
                wasActive = true;
            }

            if (!wasActive) return;
            ShowEnded();
            RaiseChanged();
        }

        /// <summary>
        /// Runs on the tanker; damage is accepted only from the current target, so stale or foreign
        /// senders change nothing.
        /// </summary>
        private static void RPC_GuardDamage(long sender, float amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || s_tankerTargetPeer == 0) return;
            if (sender != s_tankerTargetPeer) return;

            // never reactivate a stale in-flight hit after the guard expires
            if (Time.time >= s_tankerEnd + DamageLatencyGrace) return;

            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;

            // No damage is taken while dead, teleporting, in a cutscene or debug flying.
            if (p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.IsDebugFlying())
                return;
            // Below the pause threshold the hit is dropped here and not returned to the protected
            // player. Example: 0.25 health gives 25, which is under 30, so nothing is applied.
            if (p.GetHealthPercentage() * 100f < GuardPauseHpPercent)
                return;

            // The redirected amount is treated as blunt damage and reduced by the tanker's own
            // body armor before any skill reduction.
            HitData.DamageTypes types = new HitData.DamageTypes { m_blunt = amount };
            types.ApplyArmor(p.GetBodyArmor());
            amount = types.GetTotalDamage();

            // the Tanker's own damage reduction applies while it is active
            if (TankerSkills.IsTankerDamageReductionActive(p))
                amount *= 1f - Mathf.Clamp01(Tanker_Config.TankerTauntDamageReductionValue / 100f);

            // just apply the already-resolved damage, capped at max health
            if (amount <= 0f) return;
            float maxHealth = p.GetMaxHealth();
            // Caps the damage at max health.
            if (amount > maxHealth) amount = maxHealth;
            float next = p.GetHealth() - amount;
            // God or ghost mode keeps the tanker at 1 HP instead of reaching zero.
            if (next <= 0f && (p.InGodMode() || p.InGhostMode())) next = 1f;
            p.SetHealth(next);

            try
            {
                if (DamageText.instance != null)
                    DamageText.instance.ShowText(HitData.DamageModifier.None, p.GetCenterPoint(), amount, true);
            }
            catch (Exception) { /* visual only */ }
        }

        // ======================================================
        //  Validações locais
        // ======================================================
        private static bool IsPartyOther(long peerId)
        {
            // Requires being in a party, so every peer fails this check when we are solo.
            if (!PartyManager.IsInParty) return false;
            foreach (KeyValuePair<long, string> m in PartyManager.GetOtherMembers())
                if (m.Key == peerId) return true;
            return false;
        }

        private static bool IsAliveMember(List<KeyValuePair<long, string>> others, long peerId)
        {
            // A match counts only when its cached HP is not exactly 0.
            foreach (KeyValuePair<long, string> m in others)
                if (m.Key == peerId) return PartyManager.GetCachedHp(peerId) != 0f;
            return false;
        }

        private static void ShowEnded()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.Center, L.Get("tanker_guard_ended"), 0, null);
        }

        private static void RaiseChanged()
        {
            // Handler exceptions are logged rather than thrown, so the state change that raised
            // the event is never interrupted.
            try { var h = OnGuardChanged; if (h != null) h(); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Tanker Guard] OnGuardChanged handler error: {e.Message}");
            }
        }

        // ======================================================
        //  PartyManager.OnPartyChanged — chamado pela main thread
        // ======================================================
        private static void OnPartyChangedHandler()
        {
            // Clears the manual target and any side whose peer left the party; no stop RPC is sent
            // to the departed peer.
            bool changed = false;

            if (s_manualTarget != 0 && !IsPartyOther(s_manualTarget))
            {
                s_manualTarget = 0;
                changed = true;
            }

            bool tankerGone = s_tankerTargetPeer != 0 && !IsPartyOther(s_tankerTargetPeer);
            bool guardianGone = s_guardianPeer != 0 && !IsPartyOther(s_guardianPeer);

            if (tankerGone || guardianGone)
            {
                if (tankerGone)
                {
                    TankerGuardVFX.StopAndBroadcast();
                    s_tankerTargetPeer = 0;
                    s_tankerEnd = 0f;
                }
                if (guardianGone)
                {
                    TankerGuardVFX.PlayStop(s_guardianPeer);
                    s_guardianPeer = 0;
                    s_protectedEnd = 0f;
                }
                ShowEnded();
                changed = true;
            }

            if (changed) RaiseChanged();
        }

        // ======================================================
        //  Tick de expiração — chamado de Player.Update (main thread)
        // ======================================================
        private static void Tick()
        {
            float now = Time.time;
            bool changed = false;

            ZRoutedRpc z = ZRoutedRpc.instance;
            // An expired tanker side tells its target to stop, so the protected peer does not rely
            // only on its own timer.
            if (s_tankerTargetPeer != 0 && now >= s_tankerEnd)
            {
                TankerGuardVFX.StopAndBroadcast();
                if (z != null) z.InvokeRoutedRPC(s_tankerTargetPeer, RPC_STOP);
                s_tankerTargetPeer = 0;
                changed = true;
            }

            // The protected side is cleared locally with no RPC, since its tanker's own Tick sends
            // the stop.
            if (s_guardianPeer != 0 && now >= s_protectedEnd)
            {
                TankerGuardVFX.PlayStop(s_guardianPeer);
                s_guardianPeer = 0;
                changed = true;
            }

            if (!changed) return;
            ShowEnded();
            RaiseChanged();
        }

        // ======================================================
        //  Harmony — registrar RPCs depois que o ZRoutedRpc existir.
        //  Em ZNet.Awake o ZRoutedRpc já está criado.
        // ======================================================
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Patch_ZNet_Awake_RegisterGuardRpc
        {
            private static void Postfix()
            {
                ZRoutedRpc z = ZRoutedRpc.instance;
                if (z == null || z == s_registeredOn) return;
                s_registeredOn = z;

                // Parameter types must match the calls: start and damage carry one float, stop
                // carries none.
                z.Register<float>(RPC_START, RPC_GuardStart);
                z.Register(RPC_STOP, RPC_GuardStop);
                z.Register<float>(RPC_DAMAGE, RPC_GuardDamage);

                if (!s_subscribed)
                {
                    s_subscribed = true;
                    PartyManager.OnPartyChanged += OnPartyChangedHandler;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Patch_Player_Update_GuardTick
        {
            private static void Postfix(Player __instance)
            {
                // Skips the identity check on every Update when no guard is linked.
                if (s_tankerTargetPeer == 0 && s_guardianPeer == 0) return;
                if (__instance != Player.m_localPlayer) return;
                Tick();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Patch_Player_OnDeath_Guard
        {
            private static void Postfix(Player __instance)
            {
                // Death of the local player ends both sides and notifies both peers.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                Deactivate(true);
            }
        }
    }
}
