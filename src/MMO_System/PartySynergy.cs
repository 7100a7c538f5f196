/*
 * Adds on-hit bonus effects when the local player strikes a creature while in a party of two or
 * more. A Harmony postfix on Character.Damage passes each qualifying hit to OnLocalPlayerHit. That
 * method picks the leader and the nearest member as a pair, and then fires only the configured
 * SelectedEffect, gated by a per-effect cooldown table. Bind and knockback run on the client that
 * owns the creature and are forwarded by routed RPC otherwise, so Register must run on every
 * client. Healing runs only on the leader's client, and the bonus strike is guarded by a flag so
 * its own Damage call is not handled again.
 */
using JaldaRel.SkillTree;
using JaldaRel.VFX;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// 파티원 시너지 — 리더와 가장 가까운 파티원이 함께 있을 때 적중 시 선택된 효과를 발동
    /// </summary>
    internal static class PartySynergy
    {
        internal const SynergyEffect DefaultEffect = SynergyEffect.Heal;

        internal static SynergyEffect SelectedEffect { get; set; } = SynergyEffect.Heal;

        /// <summary>
        /// True only when the effect is the selected one, the feature is enabled in config and the
        /// party has at least two members, so at most one effect kind can ever fire.
        /// </summary>
        internal static bool IsEffectActive(SynergyEffect e) => e != SynergyEffect.None
            && SkillTreeConfig.PartySynergyEnabledValue && PartyManager.MemberCount >= 2
            && e == SelectedEffect;

        // 후보 선출 — 리더 + 리더에 가장 가까운 파티원
        private const float PositionStaleSeconds = 8f;

        /// <summary>
        /// The partner is the member closest to the leader within the configured range, compared by
        /// squared distance. With range 10 the limit starts at 100, so members at 6 m (36) then 8 m
        /// (64) leave the 6 m member chosen. A member at exactly the range limit still qualifies,
        /// and an equal distance replaces the earlier pick. Both ids stay 0 when the leader's
        /// position is unknown or no member qualifies.
        /// </summary>
        internal static bool TryGetPair(out long leaderId, out long partnerId)
        {
            leaderId = 0;
            partnerId = 0;
            if (!PartyManager.IsInParty || !TryGetPosition(PartyManager.LeaderId, out Vector3 leaderPos))
                return false;

            float bestDist = SkillTreeConfig.PartySynergyRangeValue;
            bestDist *= bestDist;
            foreach (long id in PartyManager.MemberIds)
            {
                if (id == PartyManager.LeaderId || !TryGetPosition(id, out Vector3 pos)) continue;
                float dist = (pos - leaderPos).sqrMagnitude;
                if (dist > bestDist) continue;
                bestDist = dist;
                partnerId = id;
            }
            // No member was within range or had a fresh position, so the pair fails.
            if (partnerId == 0) return false;
            leaderId = PartyManager.LeaderId;
            return true;
        }

        /// <summary>
        /// The local player uses its live transform, while other peers use the cached party
        /// position, which counts only when it is at most 8 seconds old.
        /// </summary>
        private static bool TryGetPosition(long peerId, out Vector3 pos)
        {
            pos = default;
            if (peerId == PartyManager.SelfId)
            {
                Player local = Player.m_localPlayer;
                if (local == null) return false;
                pos = local.transform.position;
                return true;
            }

            if (!PartyManager.TryGetCachedPosition(peerId, out pos, out float age))
                return false;
            return age <= PositionStaleSeconds;
        }

        // ------------------------------------------------------------------
        // 쿨다운 관리 (효과별 독립)

        internal static bool IsReady(SynergyEffect e)
        {
            int i = (int)e;
            // Indexes the cooldown table by the enum's integer value, so values outside the table
            // are never ready. Entries start at 0, so each effect is ready from the start.
            return i >= 0 && i < s_nextReadyAt.Length && Time.time >= s_nextReadyAt[i];
        }

        /// <summary>
        /// Holds, for each effect, the Time.time at which it may fire again, and each effect is
        /// cooled down on its own.
        /// </summary>
        private static readonly float[] s_nextReadyAt = new float[5];

        private static bool CanFire(SynergyEffect e) => IsReady(e) && IsEffectActive(e);

        // ------------------------------------------------------------------
        // 적중 처리 (리더 또는 파트너의 공격에 발동)

        internal static bool TryConsume(SynergyEffect e, float cooldown)
        {
            int i = (int)e;
            if (i < 0 || i >= s_nextReadyAt.Length) return false;
            float now = Time.time;
            if (now < s_nextReadyAt[i]) return false;
            s_nextReadyAt[i] = now + cooldown;
            return true;
        }

        internal static void OnLocalPlayerHit(Player me, Character target, HitData hit)
        {
            bool bindOk = CanFire(SynergyEffect.Bind);
            bool knockbackOk = CanFire(SynergyEffect.Knockback);
            bool bonusOk = CanFire(SynergyEffect.Bonus);
            bool healOk = CanFire(SynergyEffect.Heal);
            // Uses the cheap cooldown and config checks to skip the pair search when no effect can
            // fire.
            if (!bindOk && !knockbackOk && !bonusOk && !healOk) return;
            if (!TryGetPair(out long leaderId, out long partnerId)) return;

            long self = PartyManager.SelfId;
            // Only the two members of the pair trigger effects, and other party members' hits are
            // ignored.
            if (self != leaderId && self != partnerId) return;

            // 힐 — 파티원 공격 적중에 발동, 피해와 대상 판정 없이 독립 계산
            if (healOk) OnHitForHeal();

            // When the boss-immunity setting is on, bosses are spared bind and knockback but not
            // the bonus strike.
            bool bossImmune = target.IsBoss() && SkillTreeConfig.PartySynergyBossImmuneValue;
            Vector3 targetPos = target.transform.position;

            // CanFire has already confirmed readiness, so TryConsume here only records the
            // cooldown. The attacker's position is what knockback later pushes away from.
            if (bindOk && !bossImmune
                && TryConsume(SynergyEffect.Bind, SkillTreeConfig.PartySynergyBindCooldownValue))
            {
                float sec = SkillTreeConfig.PartySynergyBindDurationValue;
                Apply(SynergyEffect.Bind, target, me.transform.position, sec);
                PartySynergyVFX.Play(SynergyEffect.Bind, targetPos, null);
            }

            if (knockbackOk && !bossImmune
                && TryConsume(SynergyEffect.Knockback, SkillTreeConfig.PartySynergyKnockbackCooldownValue))
            {
                Apply(SynergyEffect.Knockback, target, me.transform.position, 0f);
                PartySynergyVFX.Play(SynergyEffect.Knockback, targetPos, null);
            }

            if (bonusOk)
            {
                // The bonus is based on the higher of the local weapon damage and the other
                // member's cached weapon damage. With 50 and 30 at 20 percent, the strike deals
                // 10.
                long otherId = (self == leaderId) ? partnerId : leaderId;
                float otherDmg = GetLocalWeaponDamage();
                float otherDmgC = PartyManager.GetCachedWeaponDamage(otherId);
                float higherDmg = Mathf.Max(otherDmg, otherDmgC);
                float addAmount = higherDmg * SkillTreeConfig.PartySynergyBonusDamagePercentValue / 100f;

                // A bonus below 1 damage is skipped without starting the cooldown.
                if (addAmount >= 1f
                    && TryConsume(SynergyEffect.Bonus, SkillTreeConfig.PartySynergyBonusDamageCooldownValue))
                {
                    ApplyBonusDamage(me, target, addAmount);
                    PartySynergyVFX.Play(SynergyEffect.Bonus, targetPos, null);
                }
            }
        }

        /// <summary>
        /// Prefers the right-hand item and falls back to the left when the right is empty or not a
        /// weapon. It returns 0 when neither hand holds a weapon.
        /// </summary>
        internal static float GetLocalWeaponDamage()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return 0f;
            ItemDrop.ItemData item = local.GetRightItem();
            if (item == null || !item.IsWeapon()) item = local.GetLeftItem();
            if (item == null || !item.IsWeapon()) return 0f;
            return item.GetDamage().GetTotalDamage();
        }

        /// <summary>보너스 데미지 추가 타격 · 본래 타격의 재귀 호출 차단</summary>
        private static bool s_applyingBonus;

        /// <summary>
        /// Deals plain damage with no push or stagger that can be neither blocked nor dodged. The
        /// local player is set as attacker, so the damage postfix would otherwise treat this strike
        /// as a new hit; the flag is cleared in finally even if Damage throws.
        /// </summary>
        private static void ApplyBonusDamage(Player me, Character target, float amount)
        {
            s_applyingBonus = true;
            try
            {
                HitData hit = new HitData();
                hit.m_damage.m_damage = amount;
                hit.m_point = target.transform.position + Vector3.up;
                hit.m_dir = (target.transform.position - me.transform.position).normalized;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = false; // 보너스 타격은 블록 불가
                hit.m_dodgeable = false;
                hit.SetAttacker(me);
                target.Damage(hit);
            }
            finally
            {
                s_applyingBonus = false;
            }
        }

        /// <summary>시전자(적중 클라이언트) 쪽 실행 — 몹 소유자가 아니면 소유자에게 RPC로 전달</summary>
        private static void Apply(SynergyEffect kind, Character target, Vector3 attackerPos, float seconds)
        {
            if (target.IsOwner())
            {
                ApplyOnOwner(kind, target, attackerPos, seconds);
                return;
            }

            ZNetView view = target.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || ZRoutedRpc.instance == null) return;

            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(zdo.m_uid);
            pkg.Write(attackerPos);
            pkg.Write(seconds);
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), ApplyRpcName, pkg);
        }

        internal const string ApplyRpcName = "CST_SynergyApply";

        /// <summary>
        /// Dereferences ZRoutedRpc.instance, so it must be called after that instance exists; a
        /// client that has not registered cannot receive forwarded effects.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(ApplyRpcName, OnApplyReceived);
        }

        private static void OnApplyReceived(long sender, ZPackage pkg)
        {
            try
            {
                // All fields are read before the kind is checked, so a packet is fully consumed in
                // the same order Apply wrote it.
                SynergyEffect kind = (SynergyEffect)pkg.ReadInt();
                ZDOID zid = pkg.ReadZDOID();
                Vector3 attackerPos = pkg.ReadVector3();
                float seconds = pkg.ReadSingle();
                if (kind != SynergyEffect.Bind && kind != SynergyEffect.Knockback) return;
                if (ZNetScene.instance == null) return;

                GameObject go = ZNetScene.instance.FindInstance(zid);
                Character target = go != null ? go.GetComponent<Character>() : null;
                // The receiver checks ownership and state again, because the creature may have
                // died or changed owner while the request was in flight.
                if (target == null || target.IsPlayer() || !target.IsOwner() || target.IsDead()) return;
                ApplyOnOwner(kind, target, attackerPos, seconds);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[PartySynergy] apply rpc failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Bind adds a status effect whose speed modifier of -1 is meant to hold the target still.
        /// </summary>
        private static void ApplyOnOwner(SynergyEffect kind, Character target, Vector3 attackerPos, float seconds)
        {
            if (target == null || target.IsDead()) return;

            if (kind == SynergyEffect.Bind)
            {
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = BindStatusName;
                se.m_name = BindStatusName;
                // Keeps the duration between 0.1 and 10 seconds, so 15 becomes 10 and 0 becomes
                // 0.1.
                se.m_ttl = Mathf.Clamp(seconds, 0.1f, MaxBindSeconds);
                se.m_speedModifier = -1f;
                target.GetSEMan()?.AddStatusEffect(se, true);
            }
            else
            {
                Vector3 pos = target.transform.position;
                Vector3 push = pos - attackerPos;
                push.y = 0f;
                // Pushes only on the horizontal plane. When the attacker stands within 0.01 m of
                // the target, the push goes opposite the target's facing.
                if (push.sqrMagnitude < 0.0001f) push = -target.transform.forward;
                push.Normalize();

                // The 4 m destination is passed through the move guard, and the knockback is
                // skipped if the resolved point is less than 0.1 m away.
                Vector3 dest = JaldaRel.SkillTree.MonsterMoveGuard.ResolveDestination(
                    pos, pos + push * KnockbackDistance, false);
                if ((dest - pos).sqrMagnitude < 0.01f) return;
                if (Plugin.Instance == null) return;
                Plugin.Instance.StartCoroutine(JaldaRel.SkillTree.TankerSkills.PullEnemyRoutine(
                    target, dest, KnockbackSpeed, 0f, false, false));
            }
        }

        private const float KnockbackDistance = 4f;
        private const float KnockbackSpeed = 18f;
        private const float MaxBindSeconds = 10f;
        private const string BindStatusName = "CST_SynergyBind";

        // ------------------------------------------------------------------
        // 힐 — 리더의 적중 시, 범위 안에서 HP 비율이 가장 낮은 파티원의 체력을 회복

        private const float HealThreshold = 0.7f;

        /// <summary>파티원의 공격이 적중할 때 호출 — 리더 클라이언트에서만 힐 처리</summary>
        internal static void OnHitForHeal()
        {
            // Healing is decided only on the leader's client, which searches around its own
            // position.
            if (!PartyManager.IsInParty || PartyManager.LeaderId != PartyManager.SelfId) return;
            if (!CanFire(SynergyEffect.Heal)) return;

            Player self = Player.m_localPlayer;
            if (self == null) return;

            Vector3 selfPos = self.transform.position;
            float range = SkillTreeConfig.PartySynergyRangeValue;
            float rangeSqr = range * range;

            long bestPeerId = 0;
            float bestRatio = HealThreshold;
            float bestMaxHp = 0f;
            Vector3 bestPos = selfPos;

            // 자기
            if (!self.IsDead())
            {
                float max = self.GetMaxHealth();
                if (max > 0f)
                {
                    float ratio = self.GetHealth() / max;
                    // The leader is checked first from live health; later members replace it only
                    // with a strictly lower ratio, so a tie keeps the earlier pick.
                    if (ratio < bestRatio)
                    {
                        bestRatio = ratio;
                        bestPeerId = PartyManager.SelfId;
                        bestMaxHp = max;
                    }
                }
            }

            // 파티원
            foreach (var kv in PartyManager.MemberIds)
            {
                long id = kv;
                if (id == PartyManager.SelfId) continue;
                if (!TryGetPosition(id, out Vector3 pos)) continue;
                if ((pos - selfPos).sqrMagnitude > rangeSqr) continue;

                // Other members are judged from cached health values, and a member outside the
                // range is skipped even when hurt.
                float hp = PartyManager.GetCachedHp(id);
                float maxHp = PartyManager.GetCachedMaxHp(id);
                if (hp <= 0f || maxHp <= 0f) continue; // 사망했거나 정보가 없는 파티원은 제외
                float ratio = hp / maxHp;
                if (ratio >= bestRatio) continue;
                bestRatio = ratio;
                bestPeerId = id;
                bestMaxHp = maxHp;
                bestPos = pos;
            }

            if (bestPeerId == 0) return;

            // The cooldown starts only after a player object is found for the chosen peer. The
            // amount is a share of that member's maximum health, so max 200 at 10 percent heals
            // 20.
            Player target = (bestPeerId == PartyManager.SelfId) ? self : FindPlayerByPeer(bestPeerId);
            if (target == null) return;
            if (!TryConsume(SynergyEffect.Heal, SkillTreeConfig.PartySynergyHealCooldownValue)) return;

            float healAmount = bestMaxHp * SkillTreeConfig.PartySynergyHealPercentValue / 100f;
            target.Heal(healAmount, true);
            PartySynergyVFX.Play(SynergyEffect.Heal, bestPos, target.transform);
        }

        /// <summary>
        /// Matches a player by the peer that owns its ZDO, and returns null when no loaded player
        /// belongs to that peer.
        /// </summary>
        private static Player FindPlayerByPeer(long peerId)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == peerId)
                    return p;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Harmony 훅: 로컬 플레이어의 타격 적중 시 상태 부여

        [HarmonyPatch]
        private static class DamagePatch
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPostfix]
            private static void Postfix(Character __instance, HitData hit)
            {
                Player me = Player.m_localPlayer;
                if (me == null || s_applyingBonus || hit == null || __instance == null) return;
                if (hit.m_attacker != me.GetZDOID()) return;
                if (__instance == me || __instance.IsPlayer() || __instance.IsTamed() || __instance.IsDead()) return;
                try
                {
                    OnLocalPlayerHit(me, __instance, hit);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"[PartySynergy] hit handling failed: {ex.Message}");
                }
            }
        }
    }
}
