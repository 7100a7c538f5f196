using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    // 창 연계 3타 전용 투사체 — 발사 위치에서 15m 지나면 주변 적을 모아(당김) 그 지점에서 서리 폭발.
    public class ComboSpearProjectileTag : MonoBehaviour
    {
        public Player thrower = null;
        public bool processed = false;
        public bool isComboThrow = false;
        public float flightTime = 0f;
        public float frostDamage = 0f;
        private float startTime = 0f;
        private const float BOSS_MULTIPLIER = 2f;
        private Projectile projectile = null;
        private int fxCount = 0;
        private const int MaxFxTargets = 12;

        // 재경직 방지 — 마지막으로 경직을 건 대상 + 유예기간
        private const float RestaggerGuard = 2f;
        private const int StaggerMapCap = 64;
        /// <summary>
        /// Static and shared by every combo throw, so one target's two-second guard holds across
        /// separate throws. It is pruned only once it reaches StaggerMapCap.
        /// </summary>
        private static readonly Dictionary<Character, float> lastStagger = new Dictionary<Character, float>();

        // 활성 연계 투사체
        private static readonly HashSet<ComboSpearProjectileTag> Active = new HashSet<ComboSpearProjectileTag>();

        // ── 모음 폭발(연계 3타 전용) ──
        // 화살이 발사 위치에서 15m 지나면 주변 적을 모음 지점으로 끌어당긴 뒤 그 자리에서
        // 서리 폭발을 일으킨다. 모두 모였으면 즉시, 아니면 마지막 포획 1초 후 폭발한다.
        public static float ExplosionRadius =>
            Mathf.Max(0.5f, SkillTreeConfig.SpearStep2ThrowRangeValue);

        // 발사 위치에서 모음 판정까지의 수평거리
        public const float GatherDistance = 15f;
        public Vector3 origin;
        public Vector3 gatherPoint;
        private bool gatherDone = false;
        private bool passedGather = false;
        private float lastCaptureTime;
        private const int MaxCaptured = 24;

        // 포획 후 끌어당김 유지 시간
        private const float PullHoldMax = 2f;
        private const float GatherPullSpeed = 28f;
        private const float ArriveRadius = 1f;
        private const float GatherBlastDelay = 1f;

        // 관통 적중 대상 / 포획 대상(포획 시각)
        private readonly HashSet<Character> hitTargets = new HashSet<Character>();
        private readonly Dictionary<Character, float> captured = new Dictionary<Character, float>(); // 포획 시각

        /// <summary>
        /// isComboThrow must be set before Start runs, or this throw never joins Active and pulls
        /// nothing.
        /// </summary>
        private void Start()
        {
            projectile = GetComponent<Projectile>();
            startTime = Time.time;
            if (isComboThrow) Active.Add(this);
        }

        private void OnDestroy() { Active.Remove(this); }

        /// <summary>
        /// Runs once per character per physics step. The first throw that already holds the
        /// character, or can newly capture it, pulls it, and the method returns. So a character is
        /// pulled by at most one throw per step.
        /// </summary>
        internal static void ApplyPulls(Character c)
        {
            if (Active.Count == 0 || c == null || c.IsDead()) return;
            foreach (var comboTag in Active)
            {
                if (comboTag == null || comboTag.gatherDone || comboTag.thrower == null)
                    continue;
                if (c == comboTag.thrower) continue; // 투척자 본인은 당기지 않음
                if (comboTag.captured.TryGetValue(c, out float capturedAt))
                {
                    // The entry stays in captured after the hold ends. That keeps this throw from
                    // capturing the same character again.
                    if (Time.time - capturedAt > PullHoldMax)
                        continue; // 홀드 종료 → 다른 활성 화살 확인
                    GatherPull(c, comboTag.gatherPoint);
                    return;
                }
                // 새 포획: 대기 중인 첫 화살이 우선(포획 상한 도달 시 다음 화살로 넘어감)
                if (comboTag.processed || comboTag.captured.Count >= MaxCaptured
                    || !comboTag.IsValidEnemy(c)
                    || !Sword_Skill.IsInWhirlwindRange(c.transform.position,
                        comboTag.transform.position, ExplosionRadius))
                    continue; // 다른 활성 화살의 모음 범위 확인
                // A new capture restarts the GatherBlastDelay countdown checked in FixedUpdate.
                comboTag.captured[c] = Time.time;
                comboTag.lastCaptureTime = Time.time;
                Plugin.Log.LogDebug($"[연공창] 포획 {c.m_name} dist={HorizontalDist(c.transform.position, comboTag.gatherPoint):F1}");
                GatherPull(c, comboTag.gatherPoint);
                return;
            }
        }

        private static float HorizontalDist(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // 모음 지점으로 수평 끌어당김. 목표보다 높이 뜬 대상은 지형까지 하강시키고,
        // 보스는 느리게 당기며 중력 낙하를 유지한다. 플레이어는 수직 속도를 건드리지 않는다.
        private static void GatherPull(Character c, Vector3 gather)
        {
            var rb = c.GetComponent<Rigidbody>();
            if (rb == null) return;
            // 플레이어가 아닌 대상은 끌어당기려면 소유권이 필요하다.
            var nv = c.GetComponent<ZNetView>();
            if (!(c is Player) && nv != null && nv.IsValid() && !nv.IsOwner())
                nv.ClaimOwnership();
            // A claim may not take effect within this step. Until this client owns the character,
            // it is left alone.
            if (!c.IsOwner()) return; // Character.FixedUpdate는 소유자만 물리를 진행

            bool heavy = c.IsBoss() || c.m_faction == Character.Faction.Boss;
            Vector3 pos = c.transform.position;
            var toGather = gather - pos;
            toGather.y = 0f;
            float dist = toGather.magnitude;

            Vector3 horiz = Vector3.zero;
            if (dist > ArriveRadius)
            {
                // 멀수록 빠르게(6~28m/s) + 한 물리 스텝에 모음 지점을 지나치지 않게 클램프
                float speed = Mathf.Clamp(dist * 4f, 6f, GatherPullSpeed);
                speed = Mathf.Min(speed, dist / Mathf.Max(Time.fixedDeltaTime, 0.001f));
                horiz = toGather / dist * speed * (heavy ? 0.3f : 1f);
            }

            float y = Mathf.Min(rb.velocity.y, 0f); // 상승은 막고 낙하는 중력에 맡김
            if (c is Player)
                y = rb.velocity.y; // 플레이어는 지형 추적 하강/착지 보정을 하지 않음
            else if (!heavy && (c.m_flying || pos.y > gather.y + 2.5f)) // 보스는 중력 낙하 유지
            {
                float groundY = gather.y;
                if (ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000))
                    groundY = h;
                // More than 0.5 m above the ground, the target sinks at 10 m/s. Otherwise a flyer
                // hovers and a walker keeps its downward speed.
                y = pos.y > groundY + 0.5f ? -10f : (c.m_flying ? 0f : y);
            } // else: 목표 근처 높이 → 수평만 끌어당김

            var vel = new Vector3(horiz.x, y, horiz.z);
            rb.velocity = vel;
            // Both the rigidbody and the character's own velocity get the pull velocity.
            Sword_Skill.s_currentVelRef(c) = vel;
        }

        // 포획 대상이 모두 도착했거나 홀드가 끝났는가? (도착 수는 arrived)
        private bool AllCapturedSettled(out int arrived)
        {
            arrived = 0;
            bool allSettled = true;
            foreach (var kv in captured)
            {
                var c = kv.Key;
                if (c == null || c.IsDead()) continue;
                // Only horizontal distance counts, so a target standing above or below the gather
                // point still counts as arrived.
                if (HorizontalDist(c.transform.position, gatherPoint) <= ArriveRadius)
                    arrived++;
                else if (Time.time - kv.Value <= PullHoldMax)
                    allSettled = false; // 아직 홀드 중 → 전원 도착 대기
                // else: 홀드 끝 → 모음 지점에 못 닿은 포획자는 두고 폭발
            }
            return allSettled;
        }

        private void GatherBlast()
        {
            if (gatherDone) return;
            // Set first so a later FlushGather or range-end call cannot blast twice.
            gatherDone = true;
            AllCapturedSettled(out int arrived);
            if (captured.Count > 0)
                Plugin.Log.LogDebug($"[연공창] 모음 폭발: 포획 {captured.Count}마리 도착 {arrived}마리");
            // With captured empty and gatherDone set, ApplyPulls skips this throw from now on.
            captured.Clear(); // 끌어당김 종료
            EndExplosion(gatherPoint, keepFlight: true); // 남은 화살은 비행 유지
        }

        // 포획 대상이 남아 있으면 모음 폭발 강제 실행
        public void FlushGather()
        {
            if (captured.Count > 0) GatherBlast();
        }

        private void FixedUpdate()
        {
            // 발사 위치에서 15m 지나면 모음 폭발 판정
            if (!processed && !gatherDone && isComboThrow && thrower != null)
            {
                if (!passedGather)
                {
                    var d = transform.position - origin;
                    d.y = 0f;
                    // Latches once true. Only horizontal distance from origin counts.
                    passedGather = d.sqrMagnitude >= GatherDistance * GatherDistance;
                }
                if (passedGather)
                {
                    if (captured.Count == 0)
                        GatherBlast(); // 포획 없음 → 빈 폭발로 종료
                    else if (AllCapturedSettled(out var arrived)) // 전원 모음 지점 도착
                        GatherBlast();
                    else if (Time.time - lastCaptureTime >= GatherBlastDelay) // 마지막 포획 1초 후
                        GatherBlast();
                }
            }

            // 사거리 소진 → 현재 위치에서 종료 폭발 후 본체 제거
            if (processed || thrower == null || !isComboThrow || flightTime <= 0f) return;
            // flightTime is in seconds since Start. At zero or below, the throw never ends here.
            if (Time.time - startTime < flightTime) return;
            processed = true;
            // Pending captures still get their blast at the gather point before the end blast at
            // the spear's current position.
            if (captured.Count > 0) GatherBlast();
            EndExplosion(transform.position);
            // Removed through ZNetScene so the networked object is destroyed, not just the local
            // copy.
            try { ZNetScene.instance?.Destroy(gameObject); }
            catch (Exception e) { Plugin.Log.LogWarning("[연공창] 사거리 종료 제거 오류: " + e.Message); }
        }

        private bool IsValidEnemy(Character target)
        {
            if (target == null || target == thrower || target.IsDead()) return false;
            // Other players are valid only in PvP combat; creatures are valid unless tamed.
            if (target.IsPlayer() ? !SkillEffect.IsPvPCombat(target, thrower) : target.IsTamed()) return false;
            return true;
        }

        public void OnCharacterPierce(Character target, Vector3 hitPoint)
        {
            try
            {
                // 대상당 1회만 처리
                if (!IsValidEnemy(target) || !hitTargets.Add(target)) return;
                // 투사체 피해 + 연계 피해 보너스(%)
                if (projectile != null)
                {
                    var hd = new HitData();
                    var dmg = projectile.m_damage;
                    if (SkillEffect.spearComboDamageBonus.TryGetValue(thrower, out float bonus) && bonus > 0f)
                        dmg.Modify(1f + bonus / 100f);
                    hd.m_damage = dmg;
                    hd.m_point = hitPoint;
                    hd.m_dir = transform.forward;
                    hd.SetAttacker(thrower);
                    hd.m_skill = Skills.SkillType.Spears;
                    hd.m_ranged = true;
                    target.Damage(hd);
                }
                // 관통/추가 타격 경직 방지: 대상당 2초 유예
                if (!target.IsDead() && !target.IsBoss() && TryMarkStagger(target))
                    target.Stagger(transform.forward);

                // fxCount rises on every valid pierce, so only the first 12 targets get per-target
                // frost effects. Damage is not capped.
                if (fxCount++ < MaxFxTargets) PlayTargetFrost(target, hitPoint);

                // 적중 이펙트(실패 시 기본 이펙트) + 대상 중심 서리 폭발
                Vector3 center = target.GetCenterPoint();
                if (!JaldaRel.VFX.SpearFrostVFX.PlayHit(center, ExplosionRadius))
                {
                    SimpleVFX.Play("hit_01", center, 1.5f);
                    SimpleVFX.Play("flash_star_ellow_purple", center, 2f);
                }
                FrostExplosion(center);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[연공창] 관통 적중 처리 오류: " + e.Message); }
        }

        // 재경직 방지: 대상당 RestaggerGuard 초 유예 + 사망/소멸 대상 정리로 맵 상한 유지
        private static bool TryMarkStagger(Character target)
        {
            float now = Time.time;
            if (lastStagger.TryGetValue(target, out float last) && now - last < RestaggerGuard)
                return false;
            // If no entry is stale, the map keeps growing past the cap.
            if (lastStagger.Count >= StaggerMapCap)
            {
                var stale = new List<Character>();
                foreach (var kv in lastStagger)
                    if (kv.Key == null || kv.Key.IsDead() || now - kv.Value >= RestaggerGuard) stale.Add(kv.Key);
                foreach (var c in stale) lastStagger.Remove(c);
            }
            // Recorded only when a stagger is allowed, so the two-second window runs from the last
            // actual stagger.
            lastStagger[target] = now;
            return true;
        }

        // 대상별 서리 VFX — 대상의 콜라이더에 가장 가까운 표면점(못 찾으면 관통점)에
        // 얼음 조각, 대상을 감싸는 얼음 껍질, 대상 발밑 지면의 서리
        private void PlayTargetFrost(Character target, Vector3 hitPoint)
        {
            Vector3 impact = hitPoint;
            var bounds = new Bounds(target.transform.position, Vector3.zero);
            bool hasCollider = false;
            float best = float.MaxValue;
            foreach (var col in target.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                if (!hasCollider) { bounds = col.bounds; hasCollider = true; }
                else bounds.Encapsulate(col.bounds);
                if (col is MeshCollider mc && !mc.convex) continue; // ClosestPoint는 convex 메쉬만 지원
                Vector3 p = col.ClosestPoint(transform.position);
                float d = (p - transform.position).sqrMagnitude;
                if (d < best) { best = d; impact = p; }
            }
            JaldaRel.VFX.SpearFrostVFX.PlayImpact(impact, transform.forward);

            // 콜라이더 바닥에서 대상을 감싸는 얼음 껍질(크기는 경계에 맞춤)
            Vector3 tp = target.transform.position;
            float bindBottom = hasCollider ? bounds.min.y : tp.y;
            // The shell scales with the larger of half the height and the widest half-extent
            // divided by 0.6, kept within 0.5 to 4. Example: height 2 and half-width 0.3 give
            // max(1, 0.5) = 1.
            float bindScale = hasCollider
                ? Mathf.Clamp(Mathf.Max(bounds.size.y / 2f,
                    Mathf.Max(bounds.extents.x, bounds.extents.z) / 0.6f), 0.5f, 4f)
                : 1f;
            JaldaRel.VFX.SpearFrostVFX.PlayBind(target.transform,
                new Vector3(tp.x, bindBottom, tp.z), bindScale);

            // 발밑 지면 높이를 찾아 지면 서리
            float groundY = tp.y;
            // The ray starts 1 m above the target's position and reaches 6 m down, so ground up to
            // 5 m below is found.
            if (Physics.Raycast(tp + Vector3.up * 1f, Vector3.down, out RaycastHit grip, 6f,
                LayerMask.GetMask("Default", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
                groundY = grip.point.y;
            JaldaRel.VFX.SpearFrostVFX.PlayGround(
                new Vector3(tp.x, groundY, tp.z), ExplosionRadius / 1.5f);
        }

        // 종료 이펙트 + 서리 폭발 — keepFlight는 모음 폭발(투사체 유지)
        public void EndExplosion(Vector3 pos, bool keepFlight = false)
        {
            try
            {
                if (thrower == null || !isComboThrow) return;
                if (!JaldaRel.VFX.SpearFrostVFX.PlayEnd(pos, ExplosionRadius, keepFlight))
                    SimpleVFX.Play("hit_01", pos, 1.5f);
                FrostExplosion(pos);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[연공창] 종료 폭발 오류: " + e.Message); }
        }

        private void FrostExplosion(Vector3 center)
        {
            // With no frost damage set, the effects still play but nothing is damaged.
            if (frostDamage <= 0f) return;

            var colliders = Physics.OverlapSphere(center, ExplosionRadius);
            var hitSet = new HashSet<Character>();
            foreach (var col in colliders)
            {
                if (col == null) continue;
                var character = col.GetComponentInParent<Character>();
                // A character with several colliders is hit once per explosion.
                if (!IsValidEnemy(character) || !hitSet.Add(character)) continue;

                var hit = new HitData();
                // Bosses take double frost damage.
                hit.m_damage.m_frost = frostDamage * (character.IsBoss() ? BOSS_MULTIPLIER : 1f);
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = (character.transform.position - center).normalized;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.SetAttacker(thrower);
                hit.m_skill = Skills.SkillType.Spears;
                JobSkillsUtility.RedirectNullifiedElements(character, hit);
                character.Damage(hit);
            }
        }
    }

    // 모음 지점으로 적 끌어당김 (CustomFixedUpdate 이후 velocity 덮어씀)
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    public static class SpearComboPullPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // An exception is logged here so it does not escape the character's physics update.
            try { ComboSpearProjectileTag.ApplyPulls(__instance); }
            catch (Exception e) { Plugin.Log.LogError("[연공창] 끌어당김 오류: " + e.Message); }
        }
    }
}
