using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    // ===================== 막기훈련 =====================
    // 가드 중에 가까운 몹이 멈칫하면 그 몹에게 돌진해 반격한다.
    // 방패 또는 근접 무기 착용 + 가드 중 + 막기훈련 레벨 > 0일 때만 발동. 회전 베기 중에는 반격을 생략.
    [HarmonyPatch(typeof(Character), "Stagger")]
    public static class Character_Stagger_BlockTraining_Patch
    {
        /// <summary>
        /// Maps each player to their running charge coroutine. An entry is removed when the charge
        /// ends normally or the player dies mid-charge.
        /// </summary>
        private static readonly Dictionary<Player, Coroutine> _activeCharge = new Dictionary<Player, Coroutine>();

        public static void Postfix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return; // 몹 전용
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) return;

                // 가드 중일 때만 반격
                if (!player.IsBlocking()) return;

                // 블록 훈련 사거리: 설정된 최대 거리 안의 몹이 멈칫했을 때만 발동(멀리 있는 몹으로 돌진하는 것을 방지).
                if (Vector3.Distance(player.transform.position, __instance.transform.position) > Defense_Config.BlockTrainingMaxChargeDistanceValue)
                    return;

                // 회전 베기 중에는 가드 패링 반격(돌진)을 생략
                if (SkillEffect.IsWhirlwindActive(player)) return;

                // 막기훈련 스킬 레벨로 판정
                if ((SkillTreeManager.Instance?.GetSkillLevel("defense_Step3_shield") ?? 0) <= 0) return;

                // 방패가 있으면 방패의 막기 힘, 없으면 근접 무기의 막기 힘을 기준으로 한다.
                var leftItem = Traverse.Create(player).Field("m_leftItem")
                    .GetValue<ItemDrop.ItemData>();
                bool shieldEquipped = leftItem != null &&
                    leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

                var currentWeapon = player.GetCurrentWeapon();
                bool weaponEquipped = currentWeapon != null && (
                    currentWeapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                    currentWeapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                    currentWeapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);

                if (!shieldEquipped && !weaponEquipped) return;

                // A shield's block power wins even when a melee weapon is also held.
                float basePower = shieldEquipped
                    ? leftItem.GetBlockPower(0f)
                    : currentWeapon?.GetBlockPower(0f) ?? 0f;
                // With zero block power there is no charge. Otherwise, for example, block power 40
                // at a ratio of 50 gives 20 blunt damage.
                if (basePower <= 0f) return;

                // 반격 피해 = 막기 힘 × 설정 비율(%)
                float damageAmount = basePower * Defense_Config.BlockTrainingParryBlockPowerRatioValue / 100f;

                // Only one charge may run per player. A new stagger stops the running coroutine
                // first, otherwise two loops would write the player's position each frame.
                if (_activeCharge.TryGetValue(player, out var oldCoroutine) && oldCoroutine != null)
                {
                    player.StopCoroutine(oldCoroutine);
                }

                var newCoroutine = player.StartCoroutine(ExecuteCharge(player, __instance, damageAmount));
                // The entry is replaced here because a stopped coroutine never reaches its own
                // Remove call.
                _activeCharge[player] = newCoroutine;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[막기훈련] 패링 반격 오류: {ex.Message}");
            }
        }

        /// <summary>
        /// 돌진 목표점(startPos → endPos)을 경로상의 벽(건축물·지형 등) 앞으로 잘라낸다.
        /// 플레이어 몸체 크기의 캡슐 캐스트로 목표 방향을 스캔하며, 캐릭터(몹·보스·PvP 대상)에 맞으면 막지 않는다.
        /// </summary>
        private static Vector3 ClampChargeEndToObstacle(Vector3 startPos, Vector3 endPos)
        {
            Vector3 dir = endPos - startPos;
            float totalDist = dir.magnitude;
            // Below 0.5 m there is nothing to scan past the cast's own start offset. The cast
            // length subtracts that same offset so the scan ends at endPos.
            if (totalDist < 0.5f) return endPos;
            dir.Normalize();

            // 플레이어 몸체와 비슷한 캡슐 단면(반경 0.35m, 0.4m~1.8m 높이)으로 목표 방향을 긁어 벽을 찾는다
            Vector3 capsuleP1 = startPos + Vector3.up * 0.4f + dir * 0.5f;
            Vector3 capsuleP2 = startPos + Vector3.up * 1.8f + dir * 0.5f;
            float scanDist = Mathf.Max(0f, totalDist - 0.5f);

            int mask = LayerMask.GetMask("piece", "Default", "static_solid");
            if (Physics.CapsuleCast(capsuleP1, capsuleP2, 0.35f, dir, out RaycastHit hit, scanDist, mask))
            {
                // 캐릭터(몹·보스·PvP 대상 등)는 막지 않음
                if (hit.collider.GetComponentInParent<Character>() != null)
                    return endPos;

                // The cast starts 0.5 m ahead of startPos, so the swept capsule touches the wall
                // 0.5 m past the returned point and leaves that much gap. For example,
                // hit.distance 3 stops the charge 3 m out, with contact at 3.5 m.
                float clampedDist = Mathf.Max(0f, 0.5f + hit.distance - 0.5f); // 0.5 = CapsuleCast 시작점 오프셋
                return startPos + dir * clampedDist;
            }
            return endPos;
        }

        private static IEnumerator ExecuteCharge(Player player, Character target, float damage)
        {
            if (player == null || target == null)
            {
                _activeCharge.Remove(player);
                yield break;
            }

            // 돌진 동안 블로킹 애니메이션 상태를 유지한다
            ZSyncAnimation zanim = null;
            try
            {
                zanim = player.GetComponentInChildren<ZSyncAnimation>();
                if (zanim != null) zanim.SetBool("blocking", true);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[막기훈련] 초기화 오류: {ex.Message}"); }

            Vector3 toTarget = target.transform.position - player.transform.position;
            toTarget.y = 0;
            // When the target stands almost on the player, the current facing is kept so the
            // direction never normalizes a zero vector.
            Vector3 dirNorm = toTarget.sqrMagnitude > 0.001f ? toTarget.normalized : player.transform.forward;
            if (toTarget.sqrMagnitude > 0.001f)
                player.transform.rotation = Quaternion.LookRotation(dirNorm);

            // 목표까지 직선거리 (대상 몹 앞 1.5m 간격 유지)
            float rawDist = Mathf.Max(0f, toTarget.magnitude - 1.5f);
            // The charge stops 1.5 m short of the target. A target 6.5 m away gives rawDist 5, and
            // anything within 1.5 m gives 0.
            Vector3 targetPos = player.transform.position + dirNorm * rawDist;
            targetPos.y = player.transform.position.y;

            // 목표 경로상 벽이 있으면 그 앞에서 멈춘다
            targetPos = ClampChargeEndToObstacle(player.transform.position, targetPos);

            // 전체 이동 시간: 20 m/s 기준, 최소 0.05초
            float moveDuration = Mathf.Max(rawDist / 20f, 0.05f);
            // Duration comes from rawDist, not the wall-clamped distance: 5 m takes 0.25 s. A
            // clamped charge covers less ground in that same time.
            float elapsed = 0f;
            Vector3 startPos = player.transform.position;

            // 위치를 직접 옮기면서 Rigidbody도 동기화해 물리 충돌에 밀리지 않게 한다
            Rigidbody rb = Traverse.Create(player).Field("m_body").GetValue<Rigidbody>();
            if (rb == null) rb = player.GetComponent<Rigidbody>();

            // 매 프레임 리플렉션을 피하기 위해 m_currentVel 필드 핸들을 한 번만 캐시
            System.Reflection.FieldInfo velField = typeof(Character).GetField("m_currentVel",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            while (elapsed < moveDuration)
            {
                if (player == null || player.IsDead())
                {
                    _activeCharge.Remove(player);
                    yield break;
                }

                elapsed += Time.deltaTime;
                // t is clamped to 1, so the last frame lands exactly on targetPos. The ease makes
                // t 0.5 move 75% of the way.
                float t = Mathf.Clamp01(elapsed / moveDuration);

                // 감속 보간(EaseOutQuad): f(t) = 1 - (1 - t)^2
                float smoothT = 1f - Mathf.Pow(1f - t, 2f); // 초반 빠르게 → 후반 감속

                // 이동 위치 갱신
                Vector3 newPos = Vector3.Lerp(startPos, targetPos, smoothT);

                // 계단·경사 추종: 새 위치 아래의 지면을 레이캐스트해 높이를 맞춘다.
                int stepMask = LayerMask.GetMask("terrain", "static_solid", "piece");
                // 높은 고도(y > 4000)에서는 위 3m에서 아래로 8m까지 지면을 찾는다.
                if (newPos.y > 4000f)
                {
                    // Ground is snapped 0.1 m above the hit point so the player isn't placed
                    // inside the surface.
                    if (Physics.Raycast(newPos + Vector3.up * 3f, Vector3.down, out RaycastHit down, 8f, stepMask))
                        newPos.y = down.point.y + 0.1f;
                }
                // 그 외에는 머리 위 3m 안에 천장이 없을 때만 위 5m에서 아래로 지면을 찾아 높이를 맞춘다.
                else
                {
                    // If a roof lies within 3 m overhead, ground snapping is skipped so the
                    // downward ray cast from 5 m up doesn't land the player on the roof.
                    bool hasCeiling = Physics.Raycast(
                        newPos + Vector3.up * 0.5f, Vector3.up, 3f, LayerMask.GetMask("piece", "Default", "static_solid", "terrain"));
                    if (!hasCeiling && Physics.Raycast(
                        newPos + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 10f, stepMask))
                    {
                        newPos.y = hit.point.y + 0.1f;
                    }
                }

                // 벽 관통 방지: 이동 단계를 장애물에 맞춰 제한하고 차단 여부를 받는다
                bool stepBlocked;
                // Each step is clamped from the current position, not the charge start, so
                // blocking is checked per frame.
                newPos = MonsterMoveGuard.ClampPlayerStep(player.transform.position, newPos, out _, out stepBlocked);

                // 보호 구역 경계를 넘지 않도록 클램프(평소엔 영향 없음)
                newPos = JaldaRel.SkillTree.RiftCoin.RiftZoneGuard.Clamp(newPos);

                // The transform, rigidbody and internal velocity are all set each frame. Leftover
                // physics velocity would otherwise push the player off the lerped path.
                player.transform.position = newPos;
                if (rb != null)
                {
                    rb.position = newPos;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }

                // 캐시된 필드 핸들로 매 프레임 속도 초기화
                velField?.SetValue(player, Vector3.zero);

                // 이동이 차단된 프레임이면 돌진을 멈춘다
                if (stepBlocked)
                {
                    // Breaking here still runs the damage step below, so the counter hits even
                    // when a wall ends the charge early.
                    break;
                }

                yield return null;
            }

            // 도착 후 잔여 속도 정지
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            try { velField?.SetValue(player, Vector3.zero); } catch { }

            // 패링 대미지 판정
            try
            {
                // The target or player may have died or been destroyed during the charge.
                if (target != null && !target.IsDead() && player != null && !player.IsDead())
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = damage;
                    hit.m_point = target.GetCenterPoint();
                    // The push direction runs from player to target, so the knockback drives the
                    // mob away from the player.
                    hit.m_dir = (target.transform.position - player.transform.position).normalized;
                    hit.m_pushForce = Defense_Config.BlockTrainingPushDistanceValue;
                    hit.SetAttacker(player);
                    target.Damage(hit);

                    // 타격 VFX 재생 (다른 플레이어 동일 표시)
                    JaldaRel.VFX.VFXManager.PlayVFXMultiplayer("vfx_blocked", "", target.GetCenterPoint(), Quaternion.identity, 1f, 1f);
                    SkillEffect.DrawFloatingText(player, L.Get("defense_shield_parry_counter", Mathf.RoundToInt(damage)), Color.cyan);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"[막기훈련] 데미지 처리 오류: {ex.Message}"); }

            // 0.2초 뒤 블로킹 애니메이션 상태를 해제한다
            yield return new WaitForSeconds(0.2f);
            try
            {
                if (zanim != null && player != null && !player.IsDead())
                    zanim.SetBool("blocking", false);
            }
            catch { }
            _activeCharge.Remove(player);
        }
    }

    // ===================== 폭발 화살 =====================
    // 폭발 화살로 표식된 투사체에 부착하는 태그.
    public class ExplosiveQuiverArrowTag : MonoBehaviour
    {
        public ItemDrop.ItemData Weapon;
        public ItemDrop.ItemData Ammo;
        public bool Exploded = false;
    }

    // 발사 1회마다 실행: 본인 플레이어가 폭발 화살 활성 상태로 발사하면 이번 발사의 표식을 허용한다.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    public static class ExplosiveQuiver_FireProjectileBurst_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(Character ___m_character)
        {
            // Tagging is only allowed for the local player's own shots while the skill is active.
            // The tagged flag resets for every burst.
            SkillEffect.ExplosiveQuiverBurstOpen = ___m_character != null && ___m_character == Player.m_localPlayer && SkillEffect.IsExplosiveQuiverActive();
            SkillEffect.ExplosiveQuiverBurstTagged = false;
        }

        // 예외가 나도 플래그를 반드시 내린다(다른 대상의 발사가 표식을 붙이는 경로 차단)
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            // The finalizer runs even if the original method throws, so the flag never stays open
            // into another character's shot.
            SkillEffect.ExplosiveQuiverBurstOpen = false;
        }
    }

    // 발사 1회당 첫 번째 활 투사체에만 폭발 화살 표식을 붙인다.
    [HarmonyPatch(typeof(Projectile), "Setup", new Type[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) })]
    [HarmonyPriority(Priority.Low)]
    public static class ExplosiveQuiver_ProjectileSetup_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            try
            {
                if (!SkillEffect.ExplosiveQuiverBurstOpen) return;
                // 발사 1회당 첫 Setup에만 표식
                if (SkillEffect.ExplosiveQuiverBurstTagged) return;
                // Setup may run for any owner, so the owner is checked again here.
                if (owner == null || owner != Player.m_localPlayer) return;
                if (__instance.m_skill != Skills.SkillType.Bows) return;
                // Arrow-rain projectiles are never tagged, and an already tagged projectile is not
                // tagged twice.
                if (__instance.GetComponent<ArrowRainProjectileTag>() != null) return;
                if (__instance.GetComponent<ExplosiveQuiverArrowTag>() != null) return;

                var tag = __instance.gameObject.AddComponent<ExplosiveQuiverArrowTag>();
                tag.Weapon = item;
                tag.Ammo = ammo;
                // Later projectiles of the same burst, such as multi-shot arrows, stay untagged.
                SkillEffect.ExplosiveQuiverBurstTagged = true;
                JaldaRel.VFX.ExplosiveArrowVFX.AttachTrail(__instance);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[폭발 화살] 태그 부착 오류: {ex.Message}"); }
        }
    }

    // OnHit 시 표식된 투사체면 폭발시킨다(물 또는 충돌체 없음은 제외).
    [HarmonyPatch(typeof(Projectile), "OnHit", new Type[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) })]
    [HarmonyPriority(Priority.Low)]
    public class ExplosiveArrow_ProjectileHit_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
        {
            try
            {
                // The trail is released on every hit, including water and collider-less hits,
                // before those cases return.
                if (__instance.GetComponent<ExplosiveQuiverArrowTag>() != null) JaldaRel.VFX.ExplosiveArrowVFX.ReleaseTrail(__instance);
                if (water || collider == null) return;

                var tag = __instance.GetComponent<ExplosiveQuiverArrowTag>();
                // Exploded stops a second explosion if OnHit fires again for the same projectile.
                if (tag == null || tag.Exploded) return;
                if (__instance.GetComponent<ArrowRainProjectileTag>() != null) return; // 화살비 투사체는 폭발하지 않는다

                // The local player is credited as the source, since only that player's projectiles
                // carry the tag.
                Player player = Player.m_localPlayer;
                if (player == null) return;

                // The flag is set before exploding, so an exception inside the explosion can't
                // cause a retry on a later hit.
                tag.Exploded = true;
                SkillEffect.ExplodeQuiverArrow(player, tag, hitPoint, collider);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[폭발화살] OnHit 패치 오류: {ex.Message}"); }
        }
    }

    // ===================== 단검 전투 =====================
    // 단검 스택 버프 중 공격 스태미나 소모 상한
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class KnifeStackExplosion_AttackStamina_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            try
            {
                if (!KnifeStackExplosion.IsBuffActive(__instance)) return;
                if (!__instance.InAttack()) return;

                // Any single attack cost above 4 is cut to 4 (12 becomes 4). Smaller costs and
                // non-attack stamina use are unchanged.
                if (v > 4f)
                    v = 4f;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// 대미지 적용 전에 단검 전문가 백스탭 판정을 수행합니다.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class MeleeSkills_Dagger_Backstab_Prefix_Patch
    {
        /// <summary>
        /// As a prefix it runs before damage is applied, so backstab changes to the hit take effect
        /// in this same Damage call.
        /// </summary>
        [HarmonyPriority(Priority.Normal)]
        public static void Prefix(Character __instance, HitData hit)
        {
            // 필수: 대상/공격자 null 체크
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsPlayer()) return;
                // Player targets count only in PvP combat.
                if (__instance.IsPlayer() && !SkillEffect.IsPvPCombat(__instance, attacker)) return;

                var player = attacker as Player;
                if (player == null || !SkillEffect.IsUsingDagger(player)) return;
                // Only hits whose skill is Knives or Unarmed are checked.
                if (hit.m_skill != Skills.SkillType.Knives && hit.m_skill != Skills.SkillType.Unarmed) return;

                SkillEffect.CheckKnifeExpertBackstab(player, __instance, hit);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[단검 전문가] 백스탭 Prefix 패치 오류: {ex.Message}"); }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class MeleeSkills_Dagger_Attack_Patch
    {
        /// <summary>
        /// Always returns true, so the patch is always applied. It only logs.
        /// </summary>
        private static bool Prepare()
        {
            Plugin.Log.LogDebug("[안전 장치] 단검 공격 패치 준비 완료");
            return true;
        }

        /// <summary>
        /// 단검 명중 후 연속 타격·전투 대미지·회피·암살 보너스·스택을 처리합니다.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        public static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsPlayer()) return;
                if (__instance.IsPlayer() && !SkillEffect.IsPvPCombat(__instance, attacker)) return;

                var player = attacker as Player;
                if (player == null || !SkillEffect.IsUsingDagger(player)) return;

                // 연속 타격 체인 업데이트
                SkillEffect.UpdateConsecutiveHits(player);

                // The chain is updated first, so the damage check and the streak below already
                // count this hit.
                SkillEffect.CheckKnifeCombatDamage(player, hit);

                // 연속 타격 2회 이상일 때만 회피 판정
                int streak; SkillEffect.consecutiveHits.TryGetValue(player, out streak);
                // A player with no entry reads 0 and gets no evasion roll.
                if (streak >= 2)
                {
                    SkillEffect.CheckStep5AttackEvasion(player);
                }

                Knife_Skill.ApplyKnifeAssassinationBonus(player, __instance);

                // 단검 명중 시 스택 누적
                KnifeStackExplosion.AddStack(player, __instance);
            }
            catch (Exception ex) { Plugin.Log.LogError($"[근접 스킬] 단검 공격 패치 오류: {ex.Message}"); }
        }
    }
}
