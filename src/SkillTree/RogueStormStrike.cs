/*
 * Implements a dagger-only active skill. TryCast checks the player, spends stamina and sets the
 * cooldown, then starts StormCoroutine. The coroutine snapshots config into a StormParams value
 * and runs the cast-time pull and area hit. Each frame it then moves every vortex along PathCore's
 * outward, hold and return path and damages targets inside it. Launch and return offsets come from
 * a seeded shuffle keyed on the cast's position, yaw and count, so equal StormParams give equal
 * timings. The static set active holds players with a running storm and blocks a second cast until
 * the coroutine's finally block or Cleanup removes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using JaldaRel.Gui;
using JaldaRel.VFX;
using JaldaRel.Localization;

namespace JaldaRel.SkillTree
{
    //"단검전문가" 하위의 액티브 궁극기(회오리 베기). HUD 슬롯 [JUDGE] 를 사용한다.
    //단검 전용: 단검을 들고 있을 때만 발동된다.

    /// <summary>단검전문가 > 폭풍일격.</summary>
    public static class RogueStormStrike
    {
        /// <summary>
        /// SkillId keys the skill-tree node, the HasSkill check and the cooldown lookup; HudSlotKey
        /// is only passed when the cooldown is set.
        /// </summary>
        public const string SkillId = "rogue_storm_strike";
        public const string IconName = "rogue_storm_strike";
        public const string HudSlotKey = "JUDGE";

        /// <summary>시간차 단위(0.02s). 저장값(정수)에 곱해 회오리별 출발/복귀 시간차로 환산한다.</summary>
        public const float StaggerUnit = 0.02f;
        /// <summary>
        /// Launch stagger cap: 100 units × 0.02 s = 2.0 s, so a configured 3.0 s launch stagger is
        /// clamped to 2.0 s.
        /// </summary>
        public const int StaggerMaxUnits = 100;
        //복귀 시간차 최대치(최대 3초)
        public const int ReturnStaggerMaxUnits = 150;

        //궤적 흔들림 반경/회전 배율·발동 지연의 최대치(저장값, 정수 단위)
        public const int SwirlRadiusMaxUnits = 50;
        /// <summary>
        /// Swirl rate is stored in 0.05 steps (value × 20), so 60 units caps it at 3.0 loops per
        /// second; swirl radius is stored in 0.1 m steps, so 50 units caps it at 5.0 m.
        /// </summary>
        public const int SwirlRateMaxUnits = 60;
        /// <summary>
        /// Start delay is stored in 0.1 s steps, so 63 units allows at most 6.3 s before the first
        /// vortex launches.
        /// </summary>
        public const int StartDelayMaxUnits = 63;
        //외곽 감속 구간 — 발사 시간의 마지막 25% 동안 출력 속도가 0까지 일정 감속한다
        private const float OutboundDecelFraction = 0.25f;
        //궤적 흔들림 페이드인 시간(진폭 0 → 최대 진폭까지 보간)
        private const float SwirlEaseTime = 0.5f;
        //궤적 흔들림 수직 진폭(m)
        private const float SwirlHeightAmp = 0.3f;
        //치명타 FX 최소 간격(연사 방지)
        private const float CritFxMinInterval = 0.5f;

        /// <summary>
        /// Holds only the animation source; a failed lookup leaves it null, so the search repeats
        /// on the next cast.
        /// </summary>
        private static Attack s_polearmSecondaryCache = null;
        /// <summary>
        /// Set after the first missing-animation warning so that warning is logged once while this
        /// static lives.
        /// </summary>
        private static bool s_spinWarned = false;

        /// <summary>
        /// 시전 시 주변 즉발 광역(%).
        /// 반경 안·높이 허용 이내인 살아있는 공격대상에게 주무기 기본공격으로 피해.
        /// </summary>
        private static void ApplyCastAoe(Player player, HitData.DamageTypes weaponDamage, float radius)
        {
            // The configured percent becomes a multiplier (150 → 1.5); zero or negative skips the
            // instant area hit entirely.
            float aoeP = RogueStormStrike_Config.AoeDamagePercentValue / 100f;
            if (aoeP <= 0f) return;
            // Reuses the pull height setting as an upper cutoff only: targets more than pullH
            // above the caster's feet are skipped, targets below are kept.
            float pullH = RogueStormStrike_Config.PullHeightValue;
            Vector3 playerPos = player.transform.position;
            var hits = new List<Character>();
            int nearAlly = 0, outRange = 0, heightEx = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!IsStormTarget(c))
                {
                    // Non-targets within radius + 3 m are counted for the log line only; they
                    // never take damage.
                    if (c != null && !c.IsDead() && Vector3.Distance(c.transform.position, playerPos) <= radius + 3f) nearAlly++;
                    continue;
                }
                Vector3 cp = c.transform.position;
                float dx = cp.x - playerPos.x, dz = cp.z - playerPos.z;
                // The target's own radius extends the reach: with a 5 m area, a monster of radius
                // 1 m standing 5.8 m away is still hit.
                float reach = radius + c.GetRadius();
                if (dx * dx + dz * dz > reach * reach) { outRange++; continue; }
                if (cp.y - playerPos.y > pullH) { heightEx++; continue; }
                hits.Add(c);
            }
            Plugin.Log.LogInfo($"[폭풍일격] 시전 광역 - 반경 {radius:F1}m, 적중 {hits.Count}, 범위밖 {outRange}, 높이제외 {heightEx}, 대상아님(근처) {nearAlly}");
            foreach (var t in hits)
            {
                // Measured from the caster's position, so the hit direction points away from the
                // player.
                var hitData = BuildHit(player, t, weaponDamage, aoeP, playerPos);
                t.Damage(hitData);
                PlayHitFx(hitData.m_point);
            }
        }
        /// <summary>진폭 비율: 0.5초 동안 0→1, 스무스스텝(3t²-2t³)</summary>
        private static float SwirlAmpRatio(StormParams p, float t)
        {
            // Smoothstep over 0.5 s: t = 0.25 gives u = 0.5 and ratio 0.5, and any t of 0.5 or
            // more gives 1.
            float u = Mathf.Clamp01(t / SwirlEaseTime);
            return u * u * (3f - 2f * u);
        }
        /// <summary>XZ 내부 좌표(원점 기준)</summary>
        public static Vector2 PathOffsetXZ(StormParams p, int idx, float t, float returnDelay, out bool returning) =>
            PathCore(p, idx, t, returnDelay, out returning, out _, out _);

        /// <summary>공통 경로 계산. 반환값 = 원점 기준 XZ 오프셋, ampRatio/phase = 궤적 흔들림 진폭 비율/위상</summary>
        private static Vector2 PathCore(StormParams p, int idx, float t, float returnDelay, out bool returning, out float ampRatio, out float phase)
        {
            // Vortices are spread evenly around the caster's facing: count 4 and yaw 30° give 30°,
            // 120°, 210° and 300°; Max guards against a count of zero.
            float baseAngle = p.yawDeg + idx * (360f / Mathf.Max(1, p.count));
            float outT = p.OutboundTime;
            float retStart = outT + returnDelay;  //개체별 시간차 반영된 복귀 시작
            // Clamping keeps times past a vortex's lifetime at its end point (back at the origin)
            // instead of extrapolating.
            t = Mathf.Clamp(t, 0f, p.TimelineLength(returnDelay));

            float dist;
            float extraSpin = 0f;
            ampRatio = SwirlAmpRatio(p, t);
            if (t <= outT)
            {
                //초기 속도로 직진한 뒤 마지막 감속 구간에서 0까지 일정 감속
                returning = false;
                // decelStart is the length of the deceleration phase (a quarter of outT), and td
                // is the time at which that phase begins.
                float decelStart = OutboundDecelFraction * outT;
                float td = outT - decelStart;
                // Example: range 20 m, speed 10 m/s gives outT ≈ 2.286 s and td ≈ 1.714 s, so
                // 17.14 m is covered at td. The decel term then adds 10×(0.571 − 0.571²/1.143) ≈
                // 2.86 m, landing exactly on 20 m at outT.
                if (t <= td) dist = p.speed * t;
                else { float tt = t - td; dist = p.speed * td + p.speed * (tt - tt * tt / (2f * decelStart)); }
            }
            else if (t <= retStart) { returning = false; dist = p.range; }
            else
            {
                // Between outT and retStart the vortex holds at full range; from retStart it comes
                // back over returnDuration.
                returning = true;
                //귀환: 복귀 구간 전체에 걸쳐 스무스스텝으로 원점까지 돌아온다
                float u = Mathf.Clamp01((t - retStart) / Mathf.Max(0.01f, p.returnDuration));
                float q = u * u * (3f - 2f * u);
                dist = p.range * (1f - q);
                // At q = 0.5 the vortex is halfway in and turned a further 270° around the origin,
                // so returning vortices spiral inward; at q = 1 the distance is zero, so the spin
                // no longer moves it.
                extraSpin = 540f * q;  //귀환하며 회전량을 더한다
                //진폭은 복귀 시작 시점의 값에서 원점 도달 시 0까지 줄어든다
                ampRatio = SwirlAmpRatio(p, retStart) * (1f - q);
            }

            // Sin for X and cos for Z puts angle 0 on +Z and grows clockwise seen from above,
            // matching the yaw read from eulerAngles.y.
            float dir = (baseAngle + extraSpin) * Mathf.Deg2Rad;
            //XZ 내부 좌표(원점 기준): sin=X, cos=Z
            var tangent = new Vector2(Mathf.Sin(dir), Mathf.Cos(dir));
            var outward = tangent * dist;

            //궤적 흔들림: 진행 방향 기준 수직 + 접선 방향 변조
            //개체별·시전별 결정적 위상
            float seed = (idx * 137.5f + (uint)StaggerSeed(p) % 60u) * Mathf.Deg2Rad;
            // The phase starts at an index offset (137.5° apart) plus a per-cast 0–59° value from
            // StaggerSeed, then advances swirlRate full turns per second; rate 1.0 makes one loop
            // each second.
            phase = seed + 2f * Mathf.PI * p.swirlRate * t;
            float amp = p.swirlRadius * ampRatio;
            // A zero swirl radius or a zero amplitude ratio leaves the straight path untouched.
            if (amp > 0.0001f)
            {
                var perp = new Vector2(tangent.y, -tangent.x);  //진행 방향 기준 90° 시계방향 수직
                // The sine term along the perpendicular and the cosine term along the tangent
                // together trace a circle of radius amp around the base point.
                outward += perp * (Mathf.Sin(phase) * amp) + tangent * (Mathf.Cos(phase) * amp);
            }
            return outward;
        }

        /// <summary>
        /// 회오리의 월드 좌표.
        /// XZ: 원점 + 경로 오프셋(궤적 흔들림 포함)
        /// Y: 지면 높이 + 궤적 흔들림 수직 진폭(±0.3m, 페이드인 진폭 적용)
        /// </summary>
        public static Vector3 GetWorldPosition(StormParams p, int idx, float t, float returnDelay, out bool returning)
        {
            // One PathCore call supplies the offset, fade and phase, so the horizontal loop and
            // the vertical bob stay in step.
            Vector2 outward = PathCore(p, idx, t, returnDelay, out returning, out float ampRatio, out float phase);
            var center = new Vector3(p.origin.x + outward.x, p.origin.y, p.origin.z + outward.y);
            // Height comes from PaladinJudgmentFx.SampleGroundY, given the cast height plus 2 m
            // and the cast height itself; the result replaces the origin's Y.
            center.y = JaldaRel.VFX.PaladinJudgmentFx.SampleGroundY(center,
                p.origin.y + 2f, p.origin.y);
            // The bob uses the same phase as the horizontal loop and reaches ±0.3 m only when
            // fully faded in.
            if (p.swirlRadius > 0.0001f)
                center.y += SwirlHeightAmp * ampRatio * Mathf.Sin(phase);  //페이드인 진폭 적용
            return center;
        }

        /// <summary>
        /// Dead players, a missing skill, an active storm, mounting or teleporting all return
        /// silently; only the wrong-weapon, cooldown and stamina failures show text.
        /// </summary>
        public static void TryCast(Player player)
        {
            try
            {
                if (player == null || player.IsDead()) return;
                if (SkillTreeManager.Instance == null) return;
                if (SkillTreeManager.Instance.GetSkillLevel("Rogue") <= 0 ||
                    !SkillEffect.HasSkill(SkillId)) return;
                // StormCoroutine adds the player to active on its first step, which Unity runs
                // inside StartCoroutine, so a second press is rejected at once.
                if (active.Contains(player)) return;
                //탑승 등 구속 중이거나 텔레포트 중이면 시전 불가
                if (player.IsAttached() || player.IsTeleporting()) return;
                //단검 전용 — 단검을 들고 있어야만 발동
                if (!WeaponHelper.IsUsingDagger(player))
                {
                    SkillEffect.ShowSkillEffectText(player, L.Get("rogue_storm_strike_weapon_required"),
                        Color.red, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }
                float rem = ActiveSkillCooldownRegistry.GetSkillCooldownRemaining(SkillId);
                if (rem > 0f)
                {
                    SkillEffect.ShowSkillEffectText(player, L.Get("cooldown_remaining", $"{rem:F0}"),
                        Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                    return;
                }
                float cost = RogueStormStrike_Config.StaminaCostValue;
                if (player.GetStamina() < cost)
                {
                    SkillEffect.ShowSkillEffectText(player, L.Get("stamina_insufficient_short"), Color.yellow,
                        SkillEffect.SkillEffectTextType.Standard);
                    return;
                }

                // Stamina and cooldown are committed here, before any storm logic runs.
                player.UseStamina(cost);
                ActiveSkillCooldownRegistry.SetCooldownForSkill(HudSlotKey, SkillId,
                    RogueStormStrike_Config.CooldownValue);
                player.StartCoroutine(StormCoroutine(player));
            }
            catch (Exception ex)
            {
                // Any exception during checks or start-up is logged and not rethrown.
                Plugin.Log.LogError($"[폭풍일격] 발동 오류: {ex.Message}");
            }
        }

        private static IEnumerator StormCoroutine(Player player)
        {
            // Added before the try so normal ends, player death and the early weapon exit all
            // reach the finally below.
            active.Add(player);
            try
            {
                var weapon = player.GetCurrentWeapon();
                if (weapon?.m_shared == null) yield break;
                HitData.DamageTypes weaponDamage = weapon.GetDamage();
                // Config is quantized once into p, so config changes during a storm do not alter
                // it; a max range of 12.34 becomes 123 units, i.e. 12.3 m.
                var p = new StormParams
                {
                    origin = player.transform.position,
                    yawDeg = player.transform.eulerAngles.y,
                    count = RogueStormStrike_Config.CountValue,
                    range = StormParams.QuantizeRangeUnits(RogueStormStrike_Config.MaxRangeValue) / 10f,
                    speed = StormParams.QuantizeSpeedUnits(RogueStormStrike_Config.OutboundSpeedValue) / 10f,
                    returnDuration = RogueStormStrike_Config.ReturnDurationValue,
                    launchStagger = StormParams.QuantizeStagger(RogueStormStrike_Config.LaunchStaggerValue),
                    returnStagger = StormParams.QuantizeReturnStagger(RogueStormStrike_Config.ReturnStaggerValue),
                    swirlRadius = StormParams.QuantizeSwirlRadiusUnits(RogueStormStrike_Config.SwirlRadiusValue) / 10f,
                    swirlRate = StormParams.QuantizeSwirlRateUnits(RogueStormStrike_Config.SwirlSpeedValue) / 20f,
                    aoeRadius = StormParams.QuantizeAoeRadiusUnits(RogueStormStrike_Config.AoeRadiusValue) / 10f,
                    startDelay = StormParams.UnitsToStartDelay(StormParams.QuantizeStartDelayUnits(RogueStormStrike_Config.StartDelayValue))
                };
                // Per-vortex launch and return offsets, indexed by vortex number and computed once
                // per cast.
                float[] delays = LaunchDelays(p);
                float[] returnDelays = ReturnDelays(p);

                PlaySpinAnimation(player);
                StormStrikeVFX.PlayCastSound(p.origin);
                StormStrikeVFX.PlayStorm(p);
                // The pull and the cast-area damage run once, before the first frame of vortex
                // movement.
                if (RogueStormStrike_Config.PullEnabledValue) PullAirborneMonsters(player, weaponDamage);
                ApplyCastAoe(player, weaponDamage, p.aoeRadius);

                float pct = RogueStormStrike_Config.DamagePercentValue / 100f;
                float interval = RogueStormStrike_Config.HitIntervalValue;
                bool returnDamage = RogueStormStrike_Config.ReturnDamageEnabledValue;
                // Maps each (vortex, target) pair to the earliest time that pair may hit again.
                var nextHit = new Dictionary<long, float>();
                float start = Time.time;
                float total = p.TotalTime;
                int hitCount = 0;
                // Starting at MaxValue lets the end log print "none" when no near miss was
                // recorded.
                float missMargin = float.MaxValue;
                float missDy = 0f;
                string missName = "-";
                int totalVortices = Mathf.Max(1, p.count);

                while (true)
                {
                    // Yields first, so vortex hits start on the frame after the cast.
                    yield return null;
                    if (player == null || player.IsDead()) yield break;
                    float t = Time.time - start;
                    // TotalTime covers the largest possible launch and return offsets, so every
                    // vortex has finished its timeline before the loop exits.
                    if (t > total) break;

                    var chars = Character.GetAllCharacters();
                    for (int i = 0; i < totalVortices; i++)
                    {
                        float local = t - delays[i];
                        // Skips vortices not yet launched (local < 0) or already back at the
                        // origin.
                        if (local < 0f || local > p.TimelineLength(returnDelays[i])) continue;
                        Vector3 pos = GetWorldPosition(p, i, local, returnDelays[i], out bool returning);
                        // With return damage off, returning vortices are excluded from hit checks.
                        if (returning && !returnDamage) continue;
                        foreach (var c in chars)
                        {
                            if (!IsStormTarget(c)) continue;
                            if (!IsInVortex(c, pos))
                            {
                                //가장 아깝게 빗나간 대상 기록(로그용)
                                Vector3 cp0 = c.transform.position;
                                // Horizontal gap beyond the combined vortex and body radius; only
                                // the smallest gap is kept for the log.
                                float hd = Mathf.Sqrt((cp0.x - pos.x) * (cp0.x - pos.x) + (cp0.z - pos.z) * (cp0.z - pos.z))
                                    - (HitRadius + c.GetRadius());
                                if (hd < missMargin)
                                {
                                    missMargin = hd;
                                    missDy = c.GetCenterPoint().y - pos.y;
                                    missName = c.name;
                                }
                                continue;
                            }
                            //회오리별·대상별 타격 간격
                            long key = ((long)i << 32) | (uint)c.GetInstanceID();
                            // A pair hits on first contact and then only after interval seconds;
                            // each vortex tracks the same target separately.
                            if (nextHit.TryGetValue(key, out float allowed) && Time.time < allowed) continue;
                            nextHit[key] = Time.time + interval;
                            ApplyHit(player, c, weaponDamage, pct, pos);
                            hitCount++;
                        }
                    }
                }
                Plugin.Log.LogInfo($"[폭풍일격] 종료 - 회오리 {totalVortices}개, 타격 {hitCount}회, 최근접 빗나감: {missName} 수평여유 {(missMargin == float.MaxValue ? "없음" : missMargin.ToString("F1"))}m 높이차 {missDy:F1}m");
            }
            finally
            {
                if (player != null) active.Remove(player);
            }
        }

        /// <summary>폴암 회전 모션 캐시(secondaryAttack) — 폴암 후보를 순서대로 탐색</summary>
        private static Attack GetCachedPolearmSecondary()
        {
            if (s_polearmSecondaryCache != null) return s_polearmSecondaryCache;
            // Tried in this order; the first whose secondary attack has a non-empty animation name
            // is cached.
            var candidates = new[] { "AtgeirBlackmetal", "AtgeirHimminAfl", "AtgeirKrom", "AtgeirBronze" };
            foreach (var name in candidates)
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(name);
                var sec = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
                if (sec != null && !string.IsNullOrEmpty(sec.m_attackAnimation))
                {
                    s_polearmSecondaryCache = sec;
                    Plugin.Log.LogInfo($"[폭풍일격] 폴암 모션 캐시: {name} -> {sec.m_attackAnimation}");
                    return sec;
                }
            }
            return null;  //캐시 실패 (모션 없이 진행)
        }

        private static void PlaySpinAnimation(Player player)
        {
            try
            {
                //폴암 secondaryAttack 트리거(멀티히트면 첫 타 인덱스)
                Attack sec = GetCachedPolearmSecondary();
                var zsa = player.GetComponentInChildren<ZSyncAnimation>();
                if (sec == null || zsa == null)
                {
                    if (!s_spinWarned)
                    {
                        s_spinWarned = true;
                        Plugin.Log.LogWarning("[폭풍일격] 폴암 회전 모션을 찾지 못해 모션 없이 진행합니다.");
                    }
                    return;
                }

                // Chain levels above 1, or two or more random animations, select the first indexed
                // variant by appending "0" to the animation name.
                string anim = (sec.m_attackChainLevels <= 1 && sec.m_attackRandomAnimations < 2)
                    ? sec.m_attackAnimation
                    : sec.m_attackAnimation + "0"; //멀티히트면 첫 타 인덱스
                zsa.SetTrigger(anim);              //모션만 재생(피해는 회오리 적중 시 처리)
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭풍일격] 회전 모션 실패: {ex.Message}");
            }
        }

        private static bool IsStormTarget(Character c)
        {
            if (c == null || c.IsDead()) return false;
            //플레이어는 PvP 전투 상대일 때만 대상
            if (c is Player) return SkillEffect.IsPvPCombat(c, Player.m_localPlayer);
            // Non-player characters count when IsMonsterFaction accepts them or when their faction
            // is Boss.
            return JobSkillsUtility.IsMonsterFaction(c, 0f) || c.m_faction == Character.Faction.Boss;
        }

        //회오리 수직 원통 판정: 몸 중심이 발보다 높으면 그만큼 위쪽 끝으로 판정
        private static bool IsInVortex(Character c, Vector3 vortexPos)
        {
            Vector3 cp = c.transform.position;
            float dx = cp.x - vortexPos.x;
            float dz = cp.z - vortexPos.z;
            float reach = HitRadius + c.GetRadius();
            if (dx * dx + dz * dz > reach * reach) return false;            //수평 반경(몸통 반경 포함)
            float feetY = cp.y;
            float centerY = c.GetCenterPoint().y;
            // The feet are mirrored through the body centre to estimate the top: feet at 10 and
            // centre at 11 give 12; Max keeps it no lower than the feet.
            float footY = Mathf.Max(feetY, 2f * centerY - feetY);
            return footY >= vortexPos.y - 0.5f && feetY <= vortexPos.y + VortexBodyHeight;  //수직 범위(아래 0.5m·위 3.5m)
        }

        private static HitData BuildHit(Player player, Character target, HitData.DamageTypes weaponDamage, float pct, Vector3 fromPos)
        {
            // Flattened to XZ; when the target stands on the source point, the caster's forward
            // replaces a zero vector.
            Vector3 dir = target.transform.position - fromPos;
            dir.y = 0f;
            dir = dir.sqrMagnitude < 0.0001f ? player.transform.forward : dir.normalized;
            var hit = new HitData();
            hit.m_damage = weaponDamage;
            // Scales every damage type by pct, e.g. 1.5 multiplies each by 1.5.
            hit.m_damage.Modify(pct);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = dir;
            hit.m_attacker = player.GetZDOID();
            hit.SetAttacker(player);
            // Hits credit the Knives skill and cannot be blocked or dodged.
            hit.m_skill = Skills.SkillType.Knives;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            return hit;
        }

        private static void ApplyHit(Player player, Character target, HitData.DamageTypes weaponDamage, float pct, Vector3 vortexPos)
        {
            var hitData = BuildHit(player, target, weaponDamage, pct, vortexPos);
            target.Damage(hitData);
            PlayHitFx(hitData.m_point);
        }

        private static void PlayHitFx(Vector3 point)
        {
            StormStrikeVFX.PlayHit(point);
            // Hit FX plays on every hit, but the crit burst shares one static timestamp across all
            // storms, so it plays at most once per 0.5 s.
            if (Time.time - s_lastCritFxTime < CritFxMinInterval) return;
            s_lastCritFxTime = Time.time;
            RogueFogVFX.PlayCritBurst(point);
        }

        /// <summary>지면 Y 찾기(지형·정적 구조물·건설물 대상 Raycast, 실패 시 폴백 높이)</summary>
        private static float GetGroundY(Vector3 p, float fallbackY)
        {
            // Casts 80 m straight down from the point itself, so ground above the point is not
            // found; the 0.1 m lift places the result just above the surface hit.
            if (Physics.Raycast(new Vector3(p.x, p.y, p.z), Vector3.down, out RaycastHit hit, 80f,
                LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                return hit.point.y + 0.1f;
            return fallbackY;
        }

        /// <summary>반경 내 공중 몬스터를 끌어내린다(보스·플레이어 제외)</summary>
        private static void PullAirborneMonsters(Player player, HitData.DamageTypes weaponDamage)
        {
            float r = RogueStormStrike_Config.PullRadiusValue;
            float h = RogueStormStrike_Config.PullHeightValue;
            Vector3 pos = player.transform.position;
            var targets = new List<Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                // Players and bosses are never pulled, even when they are valid storm targets.
                if (!IsStormTarget(c) || c is Player || c.IsBoss() || c.m_faction == Character.Faction.Boss) continue;
                Vector3 cp = c.transform.position;
                float dx = cp.x - pos.x, dz = cp.z - pos.z;
                if (dx * dx + dz * dz > r * r) continue;
                float rel = cp.y - pos.y;                             //시전자 높이 대비 상대 높이
                if (rel > h) continue;                                //너무 높이 떠 있으면 제외
                // With no ground hit, the fallback is the target's own height, the gap becomes
                // zero and the target is skipped.
                float ground = GetGroundY(cp, cp.y);
                if (cp.y - ground <= SpiralTurns) continue;           //지면에서 1.5m 초과 떨어진 경우만 끌어내림
                targets.Add(c);
            }
            // Each target gets its own coroutine on the player, so pulls run in parallel and do
            // not depend on StormCoroutine continuing.
            foreach (Character t in targets) player.StartCoroutine(PullDownRoutine(player, t, weaponDamage));
        }

        /// <summary>대상을 지면까지 끌어내린 뒤 피해·비틀거림을 주고 일정 시간 지면에 고정한다</summary>
        private static IEnumerator PullDownRoutine(Player player, Character target, HitData.DamageTypes weaponDamage)
        {
            if (target == null || target.IsDead()) yield break;
            var nview = target.GetComponent<ZNetView>();
            // Ownership is requested first; the IsOwner check below decides whether this client
            // moves the target or only damages it.
            if (nview != null && nview.IsValid() && !nview.IsOwner())
                nview.ClaimOwnership();
            Vector3 start = target.transform.position;
            float groundY = GetGroundY(start, start.y);
            float pct = RogueStormStrike_Config.PullDamagePercentValue / 100f;
            Vector3 flatDir = start - player.transform.position; flatDir.y = 0f;
            flatDir = flatDir.sqrMagnitude < 0.0001f ? player.transform.forward : flatDir.normalized;

            if (!target.IsOwner())  //소유권이 없으면 피해만 준다
            {
                if (player != null)
                    target.Damage(BuildHit(player, target, weaponDamage, pct, player.transform.position));
                yield break;
            }

            var body = target.GetComponent<Rigidbody>();
            //지면까지 가속하며 보간해 내린다
            float fall = Mathf.Max(0f, start.y - groundY);
            // Duration adds 0.01 s per metre of fall, clamped between 0.3 s and 0.5 s: a 10 m fall
            // takes 0.4 s, and 20 m or more takes 0.5 s.
            float duration = Mathf.Clamp(SwirlHeightAmp + fall * 0.01f, SwirlHeightAmp, 0.5f);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Stops if the target dies or ownership moves away mid-fall.
                if (target == null || target.IsDead() || !target.IsOwner()) yield break;
                elapsed += Time.deltaTime;
                float linear = Mathf.Clamp01(elapsed / duration);
                // Squared progress starts slow and speeds up, so the target accelerates toward the
                // ground.
                float ease = linear * linear;
                float y = start.y - fall * ease;
                target.transform.position = new Vector3(start.x, y, start.z);
                PinMotion(target, body, y);
                yield return null;
            }
            if (target == null || target.IsDead()) yield break;
            // The landing writes the ground height once more; damage, the slam sound and the
            // stagger happen only here.
            target.transform.position = new Vector3(start.x, groundY, start.z);
            PinMotion(target, body, groundY);
            StormStrikeVFX.PlaySlamSound(target.transform.position);
            if (player != null)
            {
                var hitData = BuildHit(player, target, weaponDamage, pct, player.transform.position);
                target.Damage(hitData);
                PlayHitFx(hitData.m_point);
            }
            // The stagger direction is horizontal, from the caster toward the target's start
            // point.
            target.Stagger(flatDir);
            float hold = RogueStormStrike_Config.PullStaggerSecondsValue;
            float until = Time.time + hold;
            // For PullStaggerSecondsValue seconds the target is pushed back down whenever it rises
            // more than 5 cm above groundY.
            while (Time.time < until)
            {
                if (target == null || target.IsDead() || !target.IsOwner()) yield break;
                Vector3 p = target.transform.position;
                if (p.y > groundY + 0.05f)
                    target.transform.position = new Vector3(p.x, groundY, p.z);
                PinMotion(target, body, groundY);
                yield return null;
            }
        }

        private static void PinMotion(Character c, Rigidbody body, float y)
        {
            // Zeroes the rigidbody velocity and, by reflection, clears m_currentVel and sets
            // m_maxAirAltitude to y; a missing field or a failed set is ignored.
            if (body != null) body.velocity = Vector3.zero;
            try { CurrentVelField?.SetValue(c, Vector3.zero); } catch { }
            try { MaxAirAltitudeField?.SetValue(c, y); } catch { }
        }

        /// <summary>플레이어 사망/로그아웃 등 중단 시 호출</summary>
        public static void Cleanup(Player player)
        {
            if (player == null) return;
            // Lets the player cast again; a StormCoroutine still running is not stopped here.
            active.Remove(player);
        }

        /// <summary>직업>단검전문가 하위의 액티브 궁극기(SkillNode 등록)</summary>
        public static void RegisterNode()
        {
            var m = SkillTreeManager.Instance;
            if (m == null) return;
            // RequiredPointsResolver reads config each time it is called; ApplyEffect is empty
            // because casting checks HasSkill instead.
            m.AddSkill(new SkillNode
            {
                Id = SkillId,
                NameKey = "rogue_storm_strike_name",
                DescriptionKey = null,
                Description = RogueStormStrike_Tooltip.GetTooltip(),
                RequiredPointsResolver = () => RogueStormStrike_Config.RequiredPointsValue,
                MaxLevel = 1,
                Tier = 8,
                Position = new Vector2(470, 490),
                Category = "직업",
                IconName = IconName,
                IconNameLocked = IconName,
                IconNameUnlocked = IconName,
                Prerequisites = new List<string> { "Rogue" },
                NextNodes = new List<string>(),
                ApplyEffect = (lv) => { }
            });
        }

        private static int StaggerSeed(StormParams p)
        {
            // Mixes origin X and Z and yaw (each rounded to hundredths) with count by repeated xor
            // and multiply with wraparound, so the same spot, facing and count give the same seed.
            int h = unchecked((int)2166136261);
            h = (h ^ Mathf.RoundToInt(p.origin.x * 100)) * 16777619;
            h = (h ^ Mathf.RoundToInt(p.origin.z * 100)) * 16777619;
            h = (h ^ Mathf.RoundToInt(p.yawDeg * 100)) * 16777619;
            h = (h ^ p.count) * 16777619;
            return h;
        }
        private static uint NextRand(ref uint s)
        {
            // Three shift-xor steps; a zero state would stay zero, which StaggerDelays guards
            // against.
            s = unchecked(s ^ (s << 13));
            s = s ^ (s >> 17);
            s = unchecked(s ^ (s << 5));
            return s;
        }
        /// <summary>회오리별 출발 지연(초) 배열 — 시간차 배정에 전체 발동 지연을 더한다. 시전별로 결정적(로컬 난수, UnityEngine.Random 미사용)</summary>
        public static float[] LaunchDelays(StormParams p)
        {
            // Stagger spreads only the launches; startDelay is then added to every vortex, so with
            // a 0.5 s start delay no vortex launches before 0.5 s.
            float[] d = StaggerDelays(p, p.launchStagger, 0, Mathf.Max(1, p.count));
            if (p.startDelay > 0f)
            {
                for (int i = 0; i < d.Length; i++) d[i] += p.startDelay;
            }
            return d;
        }
        /// <summary>
        /// Same shuffle as the launch delays but salted with ReturnSalt, so the return order is
        /// drawn separately from the launch order.
        /// </summary>
        public static float[] ReturnDelays(StormParams p) =>
            StaggerDelays(p, p.returnStagger, ReturnSalt, Mathf.Max(1, p.count));
        private static float[] StaggerDelays(StormParams p, float stagger, uint salt, int n)
        {
            n = Mathf.Max(1, n);
            var d = new float[n];
            // A stagger of zero or a single vortex gives all-zero offsets.
            if (stagger <= 0.0001f || n == 1) return d;
            //시전별 결정적 시드(위치·시향·개수)
            uint s = unchecked((uint)StaggerSeed(p));
            if (salt != 0) s = unchecked((s ^ salt) * 2654435761u);
            if (s == 0u) s = 2654435769u;
            // Four warm-up draws before the shuffle.
            for (int w = 0; w < 4; w++) NextRand(ref s);
            //슬롯(시간순 위치) → 회오리 인덱스를 Fisher-Yates 퍼뮤테이션으로 재배정
            var perm = new int[n];
            for (int i = 0; i < n; i++) perm[i] = i;
            for (int i = n - 1; i > 0; i--)
            {
                // After the shuffle, perm[rank] names the vortex that gets time slot rank.
                int j = (int)(NextRand(ref s) % (uint)(i + 1));
                int tmp = perm[i]; perm[i] = perm[j]; perm[j] = tmp;
            }
            // Slots are evenly spaced: 5 vortices with a 1.0 s stagger give 0, 0.25, 0.5, 0.75 and
            // 1.0 s, each shifted by up to ±0.0625 s.
            float step = stagger / (n - 1);
            for (int rank = 0; rank < n; rank++)
            {
                //슬롯 지터는 간격의 ±1/4 이내 — 0~stagger 범위는 Clamp로 유지
                float jitter = (((NextRand(ref s) & 0xFFFFu) / 65535f) - 0.5f) * step * 0.5f;
                // The clamp keeps the first slot from going negative and the last from passing
                // stagger.
                d[perm[rank]] = Mathf.Clamp(rank * step + jitter, 0f, stagger);
            }
            return d;
        }

        /// <summary>
        /// Players whose storm coroutine is running; checked by TryCast and emptied by the
        /// coroutine's finally block or by Cleanup.
        /// </summary>
        private static readonly HashSet<Player> active = new();
        private const float HitRadius = 2.3f; //회오리 1개의 고정 수평 판정 반경
        private const float VortexBodyHeight = 3.5f; //회오리 수직 판정 높이
        /// <summary>
        /// Salt that separates the return-delay seed from the launch-delay seed.
        /// </summary>
        private const uint ReturnSalt = 0x5BD1E995u;
        /// <summary>
        /// Used only as the minimum height, in metres, above the ground that a monster needs to be
        /// pulled.
        /// </summary>
        private const float SpiralTurns = 1.5f;
        /// <summary>
        /// Starting at -10 means the first crit burst is never held back by the interval.
        /// </summary>
        private static float s_lastCritFxTime = -10f;
        /// <summary>
        /// Looked up once when the class initializes; null if Character has no such field, which
        /// PinMotion tolerates.
        /// </summary>
        private static readonly FieldInfo CurrentVelField =
            typeof(Character).GetField("m_currentVel", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo MaxAirAltitudeField =
            typeof(Character).GetField("m_maxAirAltitude", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// One cast's quantized settings; the path, delay and timing methods take it as their
        /// input.
        /// </summary>
        public struct StormParams
        {
            public Vector3 origin;
            public float yawDeg;          //시전 방향(도 단위)
            public int count;             //회오리 개수(360° 등분)
            public float range;           //사거리(m)
            public float speed;           //발사 출력 속도(m/s)
            public float returnDuration;  //복귀 지속 시간(초)
            public float launchStagger;   //출발 시간차(초)
            public float returnStagger;   //복귀 시간차(초, 0~3)
            public float swirlRadius;     //궤적 흔들림 최대 반경(m)
            public float swirlRate;       //궤적 흔들림 회전 배율
            public float aoeRadius;       //폭풍일격 시전 시 주변 즉발 광역 반경(m)
            public float startDelay;      //회오리 전체 발동 지연(초, 0~6.3초, 단위 0.1초)

            /// <summary>
            /// Rounds to 0.02 s steps and clamps: 0.1 s gives 5 units, and anything above 2.0 s
            /// gives 100 units.
            /// </summary>
            public static int QuantizeUnits(float stagger) =>
                Mathf.Clamp(Mathf.RoundToInt(stagger / StaggerUnit), 0, StaggerMaxUnits);
            public static float UnitsToStagger(int units) => units * StaggerUnit;
            public static float QuantizeStagger(float stagger) => UnitsToStagger(QuantizeUnits(stagger));
            //복귀 시간차(최대 3초)
            public static int QuantizeReturnUnits(float stagger) =>
                Mathf.Clamp(Mathf.RoundToInt(stagger / StaggerUnit), 0, ReturnStaggerMaxUnits);
            public static float QuantizeReturnStagger(float stagger) => UnitsToStagger(QuantizeReturnUnits(stagger));
            //저장값: 정수 단위(속도·흔들림 반경 0.1 단위, 회전 배율 0.05 단위)
            public static int QuantizeSpeedUnits(float speed) =>
                Mathf.Clamp(Mathf.RoundToInt(speed * 10f), 10, 800);            //0.1m 단위(UI 0.1~80.0), m/s
            public static int QuantizeSwirlRadiusUnits(float r) =>
                Mathf.Clamp(Mathf.RoundToInt(r * 10f), 0, SwirlRadiusMaxUnits);
            /// <summary>
            /// Rate 1.0 is stored as 20 units and divided by 20 again when the cast builds
            /// StormParams.
            /// </summary>
            public static int QuantizeSwirlRateUnits(float r) =>
                Mathf.Clamp(Mathf.RoundToInt(r * 20f), 0, SwirlRateMaxUnits);

            //발사 시간 — 마지막 감속 구간을 반영한 평균 속도 기준
            public float OutboundTime => range / (Mathf.Max(0.01f, speed) * (1f - OutboundDecelFraction / 2f));
            public float BaseTime => OutboundTime + returnDuration;
            //회오리 1개의 수명(발사 + 복귀 시간차 + 복귀)
            public float TimelineLength(float returnDelay) => OutboundTime + returnDelay + returnDuration;
            /// <summary>
            /// Example: range 20 m, speed 10 m/s, return 1 s and no delays give about 2.286 + 1 ≈
            /// 3.29 s.
            /// </summary>
            public float TotalTime => BaseTime + startDelay + launchStagger + returnStagger; //startDelay: 회오리 전체 발동 지연
            //발동 지연/범위 보간 단위
            public static int QuantizeStartDelayUnits(float s) =>
                Mathf.Clamp(Mathf.RoundToInt(s * 10f), 0, StartDelayMaxUnits);
            public static float UnitsToStartDelay(int units) => units / 10f;
            public static int QuantizeAoeRadiusUnits(float r) =>
                Mathf.Clamp(Mathf.RoundToInt(r * 10f), 10, 200);
            public static int QuantizeRangeUnits(float r) =>
                Mathf.Clamp(Mathf.RoundToInt(r * 10f), 10, 1000);                //0.1m 단위(UI 0.1~100.0)
        }
    }

    /// <summary>폭풍일격 HUD 아이콘(embedded 리소스 사용)</summary>
    public static class RogueStormStrikeIcon
    {
        private const string ResourceName = "JaldaRel.asset.Resources.rogue_storm_strike.png";

        /// <summary>
        /// Passes the embedded PNG's resource path to ActiveSkillHUD.GetEmbeddedHudSprite.
        /// </summary>
        public static Sprite GetSprite() => ActiveSkillHUD.GetEmbeddedHudSprite(ResourceName);
    }
}
