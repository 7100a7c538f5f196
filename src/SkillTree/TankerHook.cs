/*
 * Runs a hook active skill. On cast it checks cooldown, stamina and a target picked from the
 * camera view. After a short windup it broadcasts a routed RPC carrying the target's ZDOID, a
 * destination and a packed vector of mode, pull speed and chain duration. Each receiving peer near
 * the target plays hook or chain effects. In enemy mode, the peer owning the target checks the
 * values, pulls the target along an arc or a straight line, roots it and broadcasts a bind RPC.
 * Against bosses the mode is self: after the hook's flight time the caster moves toward the boss,
 * stopping short of walls. Roots live in a static map keyed by instance ID, and IsRooted expires
 * entries when it reads them.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using JaldaRel.Localization;
using UnityEngine;
using System;
using System.Reflection;

namespace JaldaRel.SkillTree
{
    public static class TankerHook
    {
        public const string SkillId = "tanker_hook";
        public const string IconName = "tank_hook";
        public const string HudSlotKey = "HOOK";
        /// <summary>
        /// Name of the routed RPC sent by Send. Its payload is the target ZDOID, the destination
        /// and a Vector3 of (mode, speed, chain duration), the same order OnReceive takes.
        /// </summary>
        public const string RpcName = "CST_TankerHook";
        public const string BindRpcName = "CST_TankerHookBind";
        /// <summary>
        /// Radius of the sphere swept from the camera in the first targeting pass of
        /// FindHookTarget.
        /// </summary>
        const float AimSphereRadius = 0.6f;
        /// <summary>
        /// Angle in degrees between the view ray and a character's center that the aim-assist pass
        /// will still accept.
        /// </summary>
        const float AimAssistAngle = 12f;
        /// <summary>
        /// Used by GetFlyTime; for example a 21 m gap gives 0.5 s of hook flight.
        /// </summary>
        const float HookFlySpeed = 42f;  // 갈고리 비행속도(m/s)
        const float StandOffFromCaster = 1.5f;  // 몬스터를 시전자에게서 이 거리 남긴 앞에서 세움
        const float BossStandOff = 1f;  // 보스는 플레이어가 이만큼 앞에서 멈춤
        /// <summary>
        /// Upper bound in seconds on SelfPullRoutine, so long dashes are sped up rather than
        /// lengthened.
        /// </summary>
        const float SelfPullTimeout = 2f;
        /// <summary>
        /// Radius around the target inside which the local player sees the hook effects in
        /// OnReceive.
        /// </summary>
        const float ReceiveMaxDistance = 90f;

        /// <summary>
        /// Modes travel as floats inside the RPC vector, so every check compares against ModeEnemy
        /// + 0.5 instead of testing equality.
        /// </summary>
        const float ModeEnemy = 0f;           // RPC data.x: 몬스터를 내 앞까지 끌어옴
        const float ModeSelf = 1f;            // RPC data.x: 나를 target 으로 일정 속도로 돌진
        const float ThrowWindup = 0.25f;      // 보내기 전 살짝 지연

        const float PullJumpHeight = 3f;      // 플레이어 끌림 중 아치 높이
        static readonly int PieceLayer = LayerMask.NameToLayer("piece");  // 차단 판정용 건축물 레이어
        /// <summary>
        /// Layers probed by reachability raycasts and arc sweeps; IsHookBlocker then filters the
        /// hits.
        /// </summary>
        static readonly int HookBlockMask = LayerMask.GetMask("piece", "Default", "static_solid", "blocker");
        const float PullPlayerTimeout = 3f;     // 플레이어 끌림 최대 시간

        const float HookIgnoreObstacleHeight = 2.5f;  // 건축물이 아닌 장애물은 이 높이보다 낮으면 무시
        // ── 아치 차단 판정(몬스터 끌림) ── 포물선 위 0.9m 지점을 구간마다 스윕
        const int ArcSampleCount = 12;
        /// <summary>
        /// Sphere radius shared by the arc segment sweeps, the straight-line sweep for flying
        /// targets and the self-pull wall check.
        /// </summary>
        const float ArcCastRadius = 0.4f;
        const float PullCeilingHeadroom = 2f;
        /// <summary>
        /// Checks run in order: dead, skill owned, cooldown, stamina, attached or teleporting, then
        /// target. Stamina and cooldown are only charged after a target is found, so a miss costs
        /// nothing. The RPC is sent later by the DelayedSend coroutine.
        /// </summary>
        public static void TryCastHook(Player player)
        {
            if (player == null || player.IsDead()) return;
            if (!SkillEffect.HasSkill(SkillId)) return;
            float cd = ActiveSkillCooldownRegistry.GetSkillCooldownRemaining(SkillId);
            if (cd > 0f)
            {
                // The remaining cooldown is shown rounded to whole seconds by the F0 format.
                SkillEffect.ShowSkillEffectText(player, L.Get("cooldown_remaining", string.Format("{0:F0}", cd)),
                    Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            float staminaCost = Hook_Config.StaminaCostValue;
            if (player.GetStamina() < staminaCost)
            {
                SkillEffect.ShowSkillEffectText(player, L.Get("stamina_insufficient_short", new object[0]),
                    Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            if (player.IsAttached() || player.IsTeleporting()) return;

            Character target = FindHookTarget(player, Hook_Config.RangeValue);
            if (target == null)
            {
                SkillEffect.ShowSkillEffectText(player, L.Get("tanker_hook_no_target", new object[0]),
                    Color.yellow, SkillEffect.SkillEffectTextType.Standard);
                return;
            }
            player.UseStamina(staminaCost);
            // The cooldown is registered under both the HUD slot key and the skill ID.
            ActiveSkillCooldownRegistry.SetCooldownForSkill(HudSlotKey, SkillId, Hook_Config.CooldownValue);
            SkillEffect.ShowSkillEffectText(player, L.Get("tanker_hook_name", new object[0]),
                Color.white, SkillEffect.SkillEffectTextType.Standard);
            PlayThrowMotion(player);

            // A floor of 1 m/s keeps every later division by speed finite; OnReceive applies the
            // same floor to the value it receives.
            float pullSpeed = Mathf.Max(1f, Hook_Config.PullSpeedValue);
            Vector3 origin = player.transform.position;
            // Only the horizontal direction is kept. If the target is almost straight above or
            // below, the player's forward vector is used instead, so Normalize never works on a
            // zero vector.
            Vector3 dir = target.transform.position - origin; dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = player.transform.forward;
            dir.Normalize();
            try
            {
                if (target.IsBoss())
                {
                    // 보스: 시전자가 보스 쪽으로 날아가 1m 앞에서 멈춤
                    Vector3 bossPos = target.transform.position;
                    // Stand point behind the boss radius plus 1 m along the cast direction; for a
                    // boss of radius 2 this is 3 m short of its position, at the boss's height.
                    Vector3 standDest = bossPos - dir * (target.GetRadius() + BossStandOff);
                    standDest.y = bossPos.y;
                    // ResolveSelfPullEnd limits the dash to two seconds of travel and stops 0.5 m
                    // before any wall it meets.
                    Vector3 resolvedDest = ResolveSelfPullEnd(origin, standDest, pullSpeed); // 가는 길에 벽이 있으면 벽 앞에서 멈춤
                    float flyTime = GetFlyTime(Vector3.Distance(player.GetCenterPoint(), target.GetCenterPoint()));
                    // Chain duration is travel time plus hook flight plus 0.15 s, kept within 0.2
                    // to 1.8 s. For example, 10 m at 20 m/s with a 10 m hook gives 0.5 + 0.24 +
                    // 0.15 ≈ 0.89 s. It is sent as data.z and used by receivers only for the chain
                    // and hook effects.
                    float chain = Mathf.Clamp(Vector3.Distance(origin, resolvedDest) / pullSpeed + flyTime + 0.15f, 0.2f, 1.8f);
                    if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(DelayedSend(player, target, resolvedDest, ModeSelf, pullSpeed, chain, flyTime));
                }
                else
                {
                    // 일반 몬스터: 시전자 앞(StandOffFromCaster + 반경)까지 끌어옴
                    Vector3 dest = origin + dir * (StandOffFromCaster + target.GetRadius());
                    if (target.IsFlying()) dest.y = player.GetCenterPoint().y;  // 날아다니는 몹은 시전자 몸통 높이로
                    // For monsters the chain time uses the distance from caster to target, not to
                    // the destination.
                    float start = Vector3.Distance(origin, target.transform.position);
                    float flyTime = GetFlyTime(Vector3.Distance(player.GetCenterPoint(), target.GetCenterPoint()));
                    float chain = Mathf.Clamp(start / pullSpeed + flyTime + 0.15f, 0.2f, 1.8f);
                    if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(DelayedSend(player, target, dest, ModeEnemy, pullSpeed, chain, flyTime));
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[TankerHook] cast failed: " + ex.Message); }
        }

        // 시전 시 던지기 모션 재생. 공격 중이면 생략.
        static void PlayThrowMotion(Player player)
        {
            try
            {
                // No throw trigger is set while the player is attacking.
                if (player.InAttack()) return;
                player.GetComponentInChildren<ZSyncAnimation>()?.SetTrigger("spear_throw");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[TankerHook] throw motion failed: " + ex.Message); }
        }

        /// <summary>
        /// Waits ThrowWindup, then rechecks caster and target, because either may have died or been
        /// destroyed during the wait.
        /// </summary>
        static IEnumerator DelayedSend(Player player, Character target, Vector3 dest, float mode, float speed, float chainDuration, float flyTime)
        {
            yield return new WaitForSeconds(ThrowWindup);
            if (player == null || player.IsDead() || target == null) yield break;
            // 끌어올 몬스터는 시전자가 소유권을 가져옴
            if (mode < ModeEnemy + 0.5f && !(target is Player))
            {
                ZNetView targetView = target.GetComponent<ZNetView>();
                if (targetView != null && targetView.IsValid() && !targetView.IsOwner()) targetView.ClaimOwnership();
            }
            Send(target, dest, mode, speed, chainDuration);
            // 자기 던짐은 위치 적용을 비행이 끝난 직후로 지연
            if (mode >= ModeEnemy + 0.5f) yield return DelayedSelfPull(player, dest, speed, flyTime);
        }

        static void Send(Character target, Vector3 dest, float mode, float speed, float chainDuration)
        {
            if (ZRoutedRpc.instance == null) return;
            // Receiver 0L routes the RPC to every peer. The third vector packs mode into x, speed
            // into y and chain duration into z.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { target.GetZDOID(), dest, new Vector3(mode, speed, chainDuration) });
        }

        /// <summary>
        /// Two passes, both requiring IsReachable. First, a sphere cast along the camera view
        /// returns the nearest valid character it touches. Otherwise, all characters are scanned
        /// and the one with the smallest angle to the view ray under AimAssistAngle is chosen. Null
        /// means no target.
        /// </summary>
        static Character FindHookTarget(Player player, float range)
        {
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponentInChildren<Camera>() : null;
            if (cam == null) cam = Camera.main;
            if (cam == null) return null;

            int mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            Transform tr = cam.transform;
            // The cast starts at the camera, so the camera-to-player distance plus 2 m is added;
            // the real range limit is applied later in IsReachable.
            float checkDist = range + Vector3.Distance(tr.position, player.transform.position) + 2f;

            // 시선 방향 스피어캐스트 — 가까운 순으로 첫 유효 대상
            RaycastHit[] hits = Physics.SphereCastAll(tr.position, AimSphereRadius, tr.forward, checkDist, mask, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                // SphereCastAll returns hits unordered, so they are sorted by ascending distance
                // and the first valid one is taken.
                System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    // The collider may belong to a child object, so the Character is looked up
                    // through parents.
                    Character c = hit.collider.GetComponentInParent<Character>();
                    if (c == null || c == player) continue;
                    if (IsValidHookTarget(c, player) && IsReachable(c, player, range)) return c;
                }
            }

            // 자동 조준 — 시선에서 AimAssistAngle 이내이며 크로스헤어에 가장 가까운 대상
            Character best = null;
            float bestAngle = AimAssistAngle;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player) continue;
                if (!IsValidHookTarget(c, player)) continue;
                float angle = Vector3.Angle(tr.forward, c.GetCenterPoint() - tr.position);
                // bestAngle tightens with each accepted character, so later candidates must be
                // closer to the crosshair to replace the current best.
                if (angle >= bestAngle) continue;
                // 여기서도 닿지 않는 건 탈락
                if (!IsReachable(c, player, range)) continue;
                best = c;
                bestAngle = angle;
            }
            return best;
        }

        // 걸 수 있는 대상 — 몬스터 진영·길들지 않은 보스, 플레이어는 PvP 상대만
        static bool IsValidHookTarget(Character c, Player player)
        {
            if (c.IsDead()) return false;
            // Players qualify only when SkillEffect.IsPvPCombat says so. Other characters qualify
            // if they are in a monster faction, or are untamed boss-faction characters.
            return c.IsPlayer() ? SkillEffect.IsPvPCombat(c, player) : JobSkillsUtility.IsMonsterFaction(c, Time.time) || (c.GetFaction() == Character.Faction.Boss && !c.IsTamed());
        }

        // 차단물 — 캐릭터 제외, 건축물(piece)은 항상, 그 외는 높이 HookIgnoreObstacleHeight 이상만
        static bool IsHookBlocker(Collider col)
        {
            if (col == null) return false;
            // Character colliders never block, so a target's own body or other creatures do not
            // stop the hook.
            if (col.GetComponentInParent<Character>() != null) return false;
            if (col.gameObject.layer == PieceLayer) return true;
            // Uses the world-space bounds height; for example a 1 m rock is ignored while a 3 m
            // cliff face blocks.
            return col.bounds.size.y >= HookIgnoreObstacleHeight;
        }

        // 수평 사거리(range + 반경) 안이고 시전자 몸통→대상 몸통 직선에 차단물이 없을 때만
        static bool IsReachable(Character c, Player player, float range)
        {
            Vector3 flat = c.transform.position - player.transform.position;
            flat.y = 0f;
            // Horizontal distance is compared with range plus the target radius; with range 15 and
            // radius 1, a target 16 m away still qualifies.
            if (flat.magnitude > range + c.GetRadius()) return false;
            Vector3 from = player.GetCenterPoint();
            Vector3 to = c.GetCenterPoint();
            Vector3 d = to - from;
            float len = d.magnitude;
            // When the two centers nearly coincide there is no line to test, so the target counts
            // as reachable.
            if (len < 0.01f) return true;
            // Every hit along the center-to-center ray is checked, so a blocker behind a small
            // ignored obstacle is still found.
            foreach (RaycastHit h in Physics.RaycastAll(from, d / len, len, HookBlockMask, QueryTriggerInteraction.Ignore))
                if (IsHookBlocker(h.collider)) return false;
            return true;
        }

        // from→dir 방향으로 SphereCast 로 구간 스윕 — 맞은 차단 콜라이더 중 가장 가까운 히트 거리(from 기준), 없으면 -1
        static float FirstBlockerDistance(Vector3 from, Vector3 dir, float maxDist)
        {
            // Returns -1 when nothing blocks. Colliders already overlapping the starting sphere
            // report distance 0 in Unity, so they count as blocking at once.
            float best = -1f;
            RaycastHit[] segHits = Physics.SphereCastAll(from, ArcCastRadius, dir, maxDist, HookBlockMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in segHits)
            {
                if (!IsHookBlocker(h.collider)) continue;
                if (best < 0f || h.distance < best) best = h.distance;
            }
            return best;
        }

        /// <summary>
        /// Casts down from 5 m above the point over 10 m, so ground within 5 m above or below is
        /// found. It returns that height plus 0.1 m, or the original y when nothing is hit.
        /// </summary>
        static float GetGroundY(Vector3 dest)
            =>  Physics.Raycast(dest + Vector3.up * 5f, Vector3.down, out RaycastHit gh, 10f, LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore)
                ? gh.point.y + 0.1f : dest.y;

        // 아치 높이 — 최대 dist/4, 머리 위에 천장이 있으면 낮춤
        static float GetArcHeight(Vector3 startPos, float dist)
        {
            // For example, an 8 m pull gives a 2 m arc. A ceiling found by the upward probe lowers
            // it to the hit distance minus 2 m, so a ceiling 3 m above the probe leaves a 1 m arc,
            // and 2 m or less leaves none.
            float arcHeight = dist / 4f;
            if (Physics.Raycast(startPos + Vector3.up * 0.5f, Vector3.up, out RaycastHit origHit, arcHeight + 2f, LayerMask.GetMask("piece", "Default", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
                arcHeight = Mathf.Clamp(origHit.distance - 2f, 0f, dist / 4f);
            return arcHeight;
        }

        // 포물선 경로(0.9m 위)를 구간마다 스윕 — 막히면 벽 앞 지점을 stopPos 로
        static bool TryFindArcBlock(Vector3 startPos, Vector3 dest, float groundY, float arcHeight, out Vector3 stopPos)
        {
            // Walks 12 samples of the same parabola HookPullRoutine follows, lifted 0.9 m, and
            // sweeps each segment. At the first blocked segment the stop point is 0.5 m before the
            // hit, at the start height. If that point is not ahead horizontally, the stop point is
            // the start itself, and the caller then finds a distance under 0.05 m and does not
            // move.
            stopPos = startPos;
            Vector3 prev = startPos + Vector3.up * 0.9f;
            for (int s = 1; s <= ArcSampleCount; s++)
            {
                float t2 = (float)s / ArcSampleCount;
                Vector3 pt = Vector3.Lerp(startPos, dest, t2);
                // The term 4·h·t·(1−t) is zero at both ends and equals h at t = 0.5, so the arc
                // peaks at arcHeight midway on top of the straight height blend.
                pt.y = Mathf.Lerp(startPos.y, groundY, t2) + 4f * arcHeight * t2 * (1f - t2) + 0.9f;
                Vector3 seg = pt - prev;
                float sLen = seg.magnitude;
                if (sLen > 0.001f && FirstBlockerDistance(prev, seg / sLen, sLen) >= 0f)
                {
                    Vector3 hitPoint = prev + (seg / sLen) * Mathf.Max(0f, FirstBlockerDistance(prev, seg / sLen, sLen) - 0.5f);
                    Vector3 pullDir = dest - startPos; pullDir.y = 0f;
                    Vector3 toHit = hitPoint - startPos; toHit.y = 0f;
                    // 전진 방향이면 벽 앞에서 멈춤, 아니면 시작점 그대로
                    stopPos = Vector3.Dot(toHit, pullDir) > 0f ? new Vector3(hitPoint.x, startPos.y, hitPoint.z) : startPos;
                    return true;
                }
                prev = pt;
            }
            return false;
        }

        // 갈고리 비행 시간
        static float GetFlyTime(float dist)
        {
            // For example, 10 m gives about 0.24 s. Any distance beyond about 23 m gives the 0.55
            // s ceiling, and very short ones give 0.05 s.
            return Mathf.Clamp(dist / HookFlySpeed, 0.05f, 0.55f);
        }

        // 자기 던짐 도착점 보정 — 전방 SphereCast 로 벽까지의 거리를 재서 벽 앞 0.5m 에서 멈춘다.
        static Vector3 ResolveSelfPullEnd(Vector3 start, Vector3 desired, float speed)
        {
            Vector3 toDesired = desired - start;
            // Travel is capped at two seconds' worth at the pull speed; the direction keeps its
            // vertical part toward the boss's height.
            float maxDist = Mathf.Min(toDesired.magnitude, speed * 2f);
            if (maxDist < 0.01f) return start;
            Vector3 dir = toDesired.normalized;
            int mask = LayerMask.GetMask("static_solid", "Default", "Default_small", "piece", "terrain");
            // A single sphere cast from 0.8 m up is used, with triggers included here. Only its
            // first hit is examined: if that hit belongs to a character, the full capped distance
            // is kept.
            if (Physics.SphereCast(start + Vector3.up * 0.8f, ArcCastRadius, dir, out RaycastHit hit, maxDist, mask, QueryTriggerInteraction.Collide)
                && hit.collider.GetComponentInParent<Character>() == null)
                maxDist = Mathf.Max(0f, hit.distance - 0.5f);
            return start + dir * maxDist;
        }

        // 자기 던짐 — 비행 시간만큼 지연 후 이동
        static IEnumerator DelayedSelfPull(Player player, Vector3 endPos, float speed, float delay)
        {
            // The delay equals the hook flight time, so the caster starts moving once the hook has
            // reached the boss.
            yield return new WaitForSeconds(delay);
            if (player == null || player.IsDead()) yield break;
            yield return SelfPullRoutine(player, endPos, speed);
        }

        /// <summary>
        /// Runs on the target's owner after the flight delay. Players get a destination resolved by
        /// MonsterMoveGuard or TankerSkills and an arc pull, with no hop when wet. Flying or wet
        /// monsters move in a straight line, and other monsters follow an arc. Afterwards the
        /// target is rooted locally and the bind is broadcast.
        /// </summary>
        static IEnumerator DelayedPull(Character target, Vector3 dest, float speed, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (target == null || target.IsDead()) yield break;

            // 물 속/수면 판정
            bool wet = target.InLiquid() || Floating.GetLiquidLevel(dest, 1f, LiquidType.All) > dest.y + 0.1f;

            // 대상 종류로 끌림 방식 구분
            if (target is Player fp)
            {
                Vector3 playerDest  = target.IsFlying() || wet ? MonsterMoveGuard.ResolveFlyingDestination(target.transform.position, dest) : TankerSkills.ResolvePullDestination(target.transform.position, dest, true);
                yield return PullPlayerRoutine(fp, playerDest, speed, wet ? 0f : PullJumpHeight);
            }
            else if (target.IsFlying() || wet) yield return HookPullFlyingRoutine(target, dest, speed);
            else yield return HookPullRoutine(target, dest, speed);

            // 끌림 후 바인드 적용 및 전파
            ApplyRoot(target, RootDuration);
            SendBind(target);
        }

        // 끌림 성공 몹 바인드 전파 — 소유자 → 전 피어
        static void SendBind(Character target)
        {
            // Broadcasts the target ZDOID and RootDuration to every peer so each can show the bind
            // effect.
            if (target == null || target.IsDead() || ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, BindRpcName, new object[] { target.GetZDOID(), RootDuration }); }
            catch (Exception ex) { Plugin.Log.LogWarning("[TankerHook] bind send failed: " + ex.Message); }
        }

        // 바인드 수신 — 근처 클라에서 바인드 VFX 재생
        public static void OnReceiveBind(long sender, ZDOID targetId, float duration)
        {
            try
            {
                // The bind effect is skipped entirely when HookVFX is unavailable, unlike the hook
                // RPC, which has a fallback.
                if (ZNetScene.instance == null || !JaldaRel.VFX.HookVFX.Available) return;
                GameObject targetGo = ZNetScene.instance.FindInstance(targetId);
                Character target = targetGo != null ? targetGo.GetComponent<Character>() : null;
                if (target == null || target.IsDead()) return;
                Player localP = Player.m_localPlayer;
                // 90 m is compared in squared form to avoid a square root.
                if (localP == null || (localP.transform.position - target.transform.position).sqrMagnitude > 90f * 90f) return;
                JaldaRel.VFX.HookBindVFX.Play(target, duration);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[TankerHook] bind receive failed: " + ex.Message); }
        }

        // ── 지상 몬스터 포물선 끌림 ──
        static IEnumerator HookPullRoutine(Character enemy, Vector3 dest, float speed)
        {
            if (enemy == null) yield break;
            // Recomputes the destination, ground and arc height when TryFindArcBlock reports a
            // wall. It then sets the position each frame from elapsed time rather than adding
            // steps, so the path does not depend on frame rate. At the end it snaps to ground
            // height and clears velocities.
            Vector3 startPos = enemy.transform.position;
            Vector3 flat = dest - startPos; flat.y = 0f;
            float dist = flat.magnitude;
            // Pulls shorter than 5 cm are skipped, which also avoids dividing by a near-zero
            // duration.
            if (dist < 0.05f) yield break;
            float groundY = GetGroundY(dest);
            float arcHeight = GetArcHeight(startPos, dist);
            // 끌림 경로에 벽이 호 위를 막고 있으면 목적지를 벽 50cm 앞으로 단축
            if (TryFindArcBlock(startPos, dest, groundY, arcHeight, out Vector3 stopPos))
            {
                dest = new Vector3(stopPos.x, dest.y, stopPos.z);
                flat = dest - startPos; flat.y = 0f;
                dist = flat.magnitude;
                if (dist < 0.05f) yield break;
                groundY = GetGroundY(dest);
                arcHeight = GetArcHeight(startPos, dist);
                Plugin.Log.LogDebug($"[TankerHook] 아치 경로 차단 -> 목적지 단축 D {dist:F1}m");
            }
            Rigidbody body = enemy.GetComponent<Rigidbody>();
            float duration = dist / speed;
            float timeout = duration + 1f;
            float elapsed = 0f;
            Plugin.Log.LogDebug($"[TankerHook] 당김 시작 {startPos} -> {dest} (D {dist:F1}m, 아치 {arcHeight:F1}m)");
            while (enemy != null && !enemy.IsDead() && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);  // 경과시간으로 위치를 직접 계산
                Vector3 pos = Vector3.Lerp(startPos, dest, t);
                pos.y = Mathf.Lerp(startPos.y, groundY, t) + 4f * arcHeight * t * (1f - t);  // 포물선
                // Velocity is zeroed before every write so the physics body does not push against
                // the scripted position.
                if (body != null) body.velocity = Vector3.zero;
                enemy.transform.position = pos;
                // The maximum air altitude field is kept at the current height on each frame, so
                // the arc's peak is not remembered as a fall height.
                try { MaxAirAltitudeField?.SetValue(enemy, pos.y); } catch { }
                enemy.SetLookDir(flat.normalized, 0f);
                if (t >= 1f) break;
                yield return null;
            }
            if (enemy == null || enemy.IsDead()) yield break;
            // Lands on the ground height found for the destination, not on the arc's last computed
            // point.
            Vector3 landPos = new Vector3(dest.x, groundY, dest.z);
            enemy.transform.position = landPos;
            if (body != null) body.velocity = Vector3.zero;
            // The movement velocity field is cleared too, so the monster does not carry the pull's
            // motion after landing.
            try { CurrentVelField?.SetValue(enemy, Vector3.zero); } catch { }
            try { MaxAirAltitudeField?.SetValue(enemy, landPos.y); } catch { }
            Plugin.Log.LogDebug($"[TankerHook] 당김 종료 {landPos}");
        }

        static IEnumerator HookPullFlyingRoutine(Character enemy, Vector3 dest, float speed)
        {
            if (enemy == null) yield break;
            // 비행·수중 몹은 직선 이동 — 경로의 벽 앞에서 멈춤
            Vector3 origin = enemy.transform.position;
            Vector3 toDest = dest - origin;
            float toLen = toDest.magnitude;
            // The is-pattern only binds the returned float. The destination is pulled back to 0.5
            // m before the first blocker on the straight line, or to the origin if the blocker is
            // that close.
            if (toLen > 0.01f && FirstBlockerDistance(origin, toDest / toLen, toLen) is float bHit && bHit >= 0f)
                dest = origin + (toDest / toLen) * Mathf.Max(0f, bHit - 0.5f);
            Rigidbody body = enemy.GetComponent<Rigidbody>();
            // Time limit is the straight travel time plus one second, so the loop cannot run
            // forever if the target cannot reach the point.
            float timeout = Vector3.Distance(enemy.transform.position, dest) / speed + 1f;
            float elapsed = 0f;
            while (enemy != null && !enemy.IsDead() && elapsed < timeout)
            {
                Vector3 current = enemy.transform.position;
                // Arrival threshold is 0.1 m, since 0.01 is a squared distance.
                if ((dest - current).sqrMagnitude <= 0.01f) break;  // 도착
                // MoveTowards advances at most speed × deltaTime each frame, so the speed is
                // constant and never overshoots.
                Vector3 next = Vector3.MoveTowards(current, dest, speed * Time.deltaTime);
                if (body != null) body.velocity = Vector3.zero;
                enemy.transform.position = next;
                Vector3 lookDir = dest - next;
                lookDir.y = 0f;
                if (lookDir.sqrMagnitude > 0.01f) enemy.SetLookDir(lookDir.normalized, 0f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            if (enemy != null && body != null) body.velocity = Vector3.zero;
        }

        // ── 플레이어 대상 끌림 — 아치를 그리며 이동, 고정·텔레포트·사망 시 중단 ──
        static IEnumerator PullPlayerRoutine(Player target, Vector3 dest, float speed, float jumpHeight)
        {
            if (target == null) yield break;
            Vector3 startPos = target.transform.position;
            Vector3 flatOffset = dest - startPos; flatOffset.y = 0f;
            float dist = flatOffset.magnitude;
            if (dist < 0.05f) yield break;
            // The Rigidbody is read from the private m_body field through Traverse, falling back
            // to GetComponent.
            Rigidbody rb = Traverse.Create(target).Field("m_body").GetValue<Rigidbody>();
            if (rb == null) rb = target.GetComponent<Rigidbody>();
            // Duration is capped at PullPlayerTimeout; for example 30 m at 8 m/s would take 3.75 s
            // but is done in 3 s at a higher speed.
            float duration = Mathf.Min(dist / speed, PullPlayerTimeout);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // The pull stops early, leaving the player where they are, if the target dies,
                // attaches to something or starts teleporting.
                if (target == null || target.IsDead() || target.IsAttached() || target.IsTeleporting()) yield break;
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector3 pos = Vector3.Lerp(startPos, dest, t);
                // The hop is added on top of the straight height blend between start and
                // destination, not above the ground.
                pos.y += 4f * jumpHeight * t * (1f - t);
                pos = JaldaRel.SkillTree.RiftCoin.RiftZoneGuard.Clamp(pos);
                ApplyPlayerPosition(target, rb, pos);
                try { MaxAirAltitudeField?.SetValue(target, pos.y); } catch { }
                yield return null;
            }
            if (target == null || target.IsDead() || target.IsAttached() || target.IsTeleporting()) yield break;
            Vector3 finalPos = JaldaRel.SkillTree.RiftCoin.RiftZoneGuard.Clamp(dest);
            ApplyPlayerPosition(target, rb, finalPos);
            // After the final placement the owner writes the position into the ZDO directly, so
            // other peers get the end position.
            ZNetView nview = Traverse.Create(target).Field("m_nview").GetValue<ZNetView>();
            if (nview != null && nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                if (zdo != null) zdo.SetPosition(finalPos);
            }
            try { MaxAirAltitudeField?.SetValue(target, finalPos.y); } catch { }
        }

        // 자기 던짐 — 일정 속도로 끝점까지 이동
        static IEnumerator SelfPullRoutine(Player player, Vector3 endPos, float speed)
        {
            // Moves the caster in a straight line at constant speed, capped at SelfPullTimeout.
            // Each step is clamped by RiftZoneGuard, the final position is applied again and
            // written to the ZDO.
            if (player == null) yield break;
            Vector3 startPos = player.transform.position;
            float dist = Vector3.Distance(startPos, endPos);
            if (dist < 0.05f) yield break;
            Rigidbody rb = Traverse.Create(player).Field("m_body").GetValue<Rigidbody>();
            if (rb == null) rb = player.GetComponent<Rigidbody>();
            float duration = Mathf.Min(dist / speed, SelfPullTimeout);
            float elapsed = 0f;
            Vector3 finalPos = startPos;
            while (elapsed < duration)
            {
                if (player == null || player.IsDead()) yield break;
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // The interpolated point is clamped by RiftZoneGuard before each step.
                Vector3 pos = JaldaRel.SkillTree.RiftCoin.RiftZoneGuard.Clamp(Vector3.Lerp(startPos, endPos, t));
                ApplyPlayerPosition(player, rb, pos);
                finalPos = pos;
                yield return null;
            }
            if (player == null || player.IsDead()) yield break;
            finalPos = JaldaRel.SkillTree.RiftCoin.RiftZoneGuard.Clamp(endPos);
            ApplyPlayerPosition(player, rb, finalPos);
            ZNetView nview = Traverse.Create(player).Field("m_nview").GetValue<ZNetView>();
            if (nview != null && nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                if (zdo != null) zdo.SetPosition(finalPos);
            }
            try { MaxAirAltitudeField?.SetValue(player, finalPos.y); } catch { }
        }

        // 한 스텝 이동 — MonsterMoveGuard 로 제한한 뒤 위치·속도 적용
        static void ApplyPlayerPosition(Player player, Rigidbody rb, Vector3 pos)
        {
            // ClampPlayerStep limits the move relative to the current position, so a single step
            // can end short of the requested point.
            pos = MonsterMoveGuard.ClampPlayerStep(player.transform.position, pos, out _, out _);
            player.transform.position = pos;
            if (rb != null)
            {
                // Transform and Rigidbody positions are both set, and linear and angular velocity
                // are zeroed, so physics does not carry the player off the scripted path.
                rb.position = pos;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            CurrentVelField?.SetValue(player, Vector3.zero);
        }

        // RPC 수신 — 근처면 갈고리 VFX, 대상 소유자면 몬스터 끌림 시작
        public static void OnReceive(long sender, ZDOID targetId, Vector3 dest, Vector3 data)
        {
            // Every peer runs this. It finds the sender's player by matching the peer ID to a
            // player owner, and works out the hook flight time. It plays effects if the local
            // player is close enough. Only the target's owner, in enemy mode, goes on to check the
            // payload and start DelayedPull.
            try
            {
                if (ZNetScene.instance == null) return;
                GameObject targetGo = ZNetScene.instance.FindInstance(targetId);
                Character t = targetGo != null ? targetGo.GetComponent<Character>() : null;
                if (t == null) return;
                bool selfMode = data.x >= ModeEnemy + 0.5f;
                Player sender2 = null;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null && p.GetOwner() == sender) { sender2 = p; break; }
                }
                // Without the sender's player, the flight distance is estimated as
                // target-to-destination plus 1.5 m, because the destination sits that far in front
                // of the caster.
                float end = sender2 != null ? GetFlyTime(Vector3.Distance(sender2.GetCenterPoint(), t.GetCenterPoint())) : GetFlyTime(Vector3.Distance(dest, t.transform.position) + StandOffFromCaster);
                Player localP = Player.m_localPlayer;
                if (localP != null && (localP.transform.position - t.transform.position).sqrMagnitude <= ReceiveMaxDistance * ReceiveMaxDistance)
                {
                    if (JaldaRel.VFX.HookVFX.Available)
                    {
                        // A false result from HookVFX.Play means it could not run, so the chain
                        // effect is used instead.
                        if (sender2 != null && !JaldaRel.VFX.HookVFX.Play(sender2, t, end, data.z, selfMode))
                            JaldaRel.VFX.HookChainVFX.Spawn(sender2, t, data.z);
                    }
                    else
                    {
                        if (sender2 != null) JaldaRel.VFX.HookChainVFX.Spawn(sender2, t, data.z);
                        JaldaRel.VFX.VFXManager.PlayVFXAtPosition("vfx_sledge_hit", t.GetCenterPoint(), 5f, 1f);
                        JaldaRel.VFX.VFXManager.PlayVFXAtPosition("sfx_metal_blocked", t.GetCenterPoint(), 5f, 1f);
                    }
                }
                // Self-mode movement is run by the caster in DelayedSend, so receivers only play
                // effects for it.
                if (selfMode || t.IsDead()) return;
                if (!t.IsOwner()) return;
                // 끌림 값 검증 — 유한한 좌표·속도, 속도는 시전 측과 같이 최소 1, 목적지는 대상의 갈고리 사거리 안
                if (!IsFiniteVector(dest) || float.IsNaN(data.y) || float.IsInfinity(data.y)) return;
                float pullSpeed = Mathf.Max(1f, data.y);
                Vector3 flatToDest = dest - t.transform.position; flatToDest.y = 0f;
                // With range 15 and target radius 1, any destination more than 18.5 m away
                // horizontally is rejected.
                if (flatToDest.magnitude > Hook_Config.RangeValue + StandOffFromCaster + t.GetRadius() * 2f) return;
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(DelayedPull(t, dest, pullSpeed, end));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[TankerHook] receive failed: " + ex.Message); }
        }

        static bool IsFiniteVector(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        // Character.m_currentVel
        static readonly FieldInfo CurrentVelField = typeof(Character).GetField("m_currentVel", BindingFlags.NonPublic | BindingFlags.Instance);

        // Character.m_maxAirAltitude
        static readonly FieldInfo MaxAirAltitudeField = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.NonPublic | BindingFlags.Instance);

        // 바인드 만료 시각 (인스턴스 ID 별)
        static readonly Dictionary<int, float> RootedUntil = new Dictionary<int, float>();
        /// <summary>
        /// Root time in seconds, used both for the local root and for the duration sent with the
        /// bind RPC.
        /// </summary>
        const float RootDuration = 3f;

        /// <summary>
        /// Entries are keyed by Unity instance ID and exist only on the client that applied the
        /// root. Expired entries are removed when queried, and the empty-map check returns early
        /// without a lookup.
        /// </summary>
        internal static bool IsRooted(Character c)
        {
            if (c == null || RootedUntil.Count == 0) return false;
            int key = c.GetInstanceID();
            if (!RootedUntil.TryGetValue(key, out float until)) return false;
            if (Time.time < until) return true;
            RootedUntil.Remove(key);
            return false;
        }

        internal static void ApplyRoot(Character target, float duration = RootDuration)
        {
            if (target == null || target.IsDead()) return;
            // Assignment overwrites any earlier expiry, so a second hook restarts the root rather
            // than adding time.
            RootedUntil[target.GetInstanceID()] = Time.time + duration;
        }

        /// <summary>
        /// Adds a single-level tier-8 node that requires the Tanker node. The tooltip text is built
        /// once here, while the required points are read through the resolver each time they are
        /// needed. ApplyEffect does nothing; the skill works through TryCastHook checking HasSkill.
        /// </summary>
        public static void RegisterHookNode()
        {
            SkillTreeManager mgr = SkillTreeManager.Instance;
            if (mgr == null) return;
            mgr.AddSkill(new SkillNode
            {
                Id = SkillId, NameKey = "tanker_hook_name", DescriptionKey = null, Description = Hook_Tooltip.GetHookTooltip(), RequiredPointsResolver = () => Hook_Config.RequiredPointsValue,
                MaxLevel = 1, Tier = 8, Position = new Vector2(650f, 180f),
                Category = "직업", IconName = IconName, IconNameLocked = IconName, IconNameUnlocked = IconName,
                Prerequisites = new System.Collections.Generic.List<string> { "Tanker" }, NextNodes = new System.Collections.Generic.List<string>(),
                ApplyEffect = (int lv) => { }
            });
        }
    }
}
