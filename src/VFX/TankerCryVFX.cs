/*
 * Loads a set of effect prefabs from an embedded asset bundle, spawns them for the tanker cry
 * skill, and mirrors each spawn to other clients through one routed RPC. The Play, StartReflect,
 * UpdateReflectCharge and EndReflect entry points spawn locally first and then call Broadcast with
 * a kind code, a position and a Vector3 of packed data. OnReceive on other clients unpacks that
 * data and calls the same spawn helpers. Ground effects (burst, pulse, pull hit) go through
 * SpawnGround and are destroyed after a fixed lifetime. Marks and reflect charges are long-lived
 * objects driven by TankerCryFollower, which follows its target, expires at EndTime and removes
 * itself from the static Marks, FixedMarks or Reflects registry through Unregister when destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using JaldaRel.SkillTree;

namespace JaldaRel.VFX
{
    /// <summary>
    /// 탱커 함성 연출 — 땅에서 퍼지는 파동(Tank_CryBurst), 지속 중 바닥에 흐르는
    /// 파동(Tank_CryPulse), 도발 표식(Tank_TauntMark), 방패 반사(Tank_ReflectCharge),
    /// 끌어오기(Tank_PullHit) 연출을 tankercry 번들에서 로드해 재생한다.
    ///
    /// - 펄스는 전용 WAV를 재생하고, 없으면 기존 효과음으로 대신한다.
    /// - 멀티플레이: 효과를 CaptainVFX_TankerCry RPC로 전원에게 보낸다.
    ///   표식은 좌표로 근방 몬스터를 찾는다.
    /// - 번들 로드 실패·미지원 셰이더 시 기존 연출로 폴백한다.
    /// </summary>
    internal static class TankerCryVFX
    {
        /// <summary>표식 프리팹이 반경 0.5 기준으로 그려졌다는 규약.</summary>
        private const float MarkAuthoredRadius = 0.5f;
        /// <summary>표식 수신 시 이 반경 안에서 가장 가까운 몬스터를 찾는다.</summary>
        private const float MarkFindRadius = 3f;
        // ---- 표식 (탱커 함성 도발) ----
        private static readonly Dictionary<Character, TankerCryFollower> Marks =
            new Dictionary<Character, TankerCryFollower>();
        // ---- 반사 충전 (방패) ----
        private static readonly Dictionary<Player, TankerCryFollower> Reflects =
            new Dictionary<Player, TankerCryFollower>();
        /// <summary>
        /// Property IDs are computed once. ChargeId reaches TankerCryFollower through
        /// ChargePropertyId, and GroundYId is set on every SpawnGround instance.
        /// </summary>
        private static readonly int ChargeId = Shader.PropertyToID("_Charge");
        private static readonly int GroundYId = Shader.PropertyToID("_GroundY");
        // ----- RPC -----
        internal const string RpcName = "CaptainVFX_TankerCry";
        /// <summary>로컬 플레이어로부터 이 거리 안의 연출만 받는다.</summary>
        private const float ReceiveMaxDistance = 90f;

        // 반사 충전도 전송은 0.15 이상 변할 때 + 시작·종료(EndReflect에서 보냄)로만 한다.
        private const float ReflectThrottle = 0.15f;
        /// <summary>반사 충전 연출이 지속 시간을 넘어 남아 있을 수 있는 여유 시간.</summary>
        private const float ReflectSafetySeconds = 2f;
        /// <summary>
        /// Holds the last charge value the local player broadcast. UpdateReflectCharge compares
        /// against it, and StartReflect and EndReflect reset it to 0.
        /// </summary>
        private static float _lastSentCharge;
        /// <summary>이 클라가 반사 저지를 시작해 RPC를 보냈는지(EndReflect가 종료 RPC를 낼지 판단하는 근거).</summary>
        private static bool _reflectSent;

        /// <summary>
        /// Manifest resource name read by Load. If the stream is missing, _bundle stays null and
        /// every GetPrefab call returns null.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.tankercry";
        private const string PulseWavResource = "JaldaRel.asset.Resources.tanker_cry_pulse.wav";

        // 프리팹 이름
        private const string BurstPrefab = "Tank_CryBurst";
        /// <summary>
        /// Like BurstPrefab, each of these names is both the asset name Load asks the bundle for
        /// and the key in Prefabs.
        /// </summary>
        private const string PulsePrefab = "Tank_CryPulse";
        private const string MarkPrefab = "Tank_TauntMark";
        private const string ReflectPrefab = "Tank_ReflectCharge";
        private const string PullHitPrefab = "Tank_PullHit";
        /// <summary>
        /// Seconds a pull-hit instance lives before SpawnGround's delayed Destroy removes it.
        /// </summary>
        private const float PullHitLifetime = 1.2f;
        // ---- RPC 종류 ----
        private const int KindPullHit = 7;
        /// <summary>프리팹의 원본 치수가 이 반경을 기준으로 그려졌다고 가정.</summary>
        private const float AuthoredRange = 12f;
        /// <summary>
        /// Lifetimes in seconds that SpawnGround passes to Destroy for burst and pulse instances.
        /// </summary>
        private const float BurstLifetime = 5f;
        private const float PulseLifetime = 1.4f;

        /// <summary>
        /// Kind codes are the first RPC argument, and OnReceive ignores unknown values. data.x
        /// carries the range for burst and pulse, the duration for reflect start, the charge for
        /// reflect charge, and the radius for pull hit. Marks carry radius, height and duration in
        /// x, y and z.
        /// </summary>
        private const int KindBurst = 0;
        private const int KindPulse = 1;
        private const int KindMark = 2;
        private const int KindMarkBoss = 3;
        private const int KindReflectStart = 4;
        private const int KindReflectCharge = 5;
        private const int KindReflectEnd = 6;

        // ---- AssetBundle ----
        private static AssetBundle _bundle;
        /// <summary>
        /// Set at the start of Load, so a failed load is never retried.
        /// </summary>
        private static bool _tried;
        private static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Set only once the probe prefab is found, so GetSfxGroup keeps retrying until then.
        /// </summary>
        private static bool _sfxGroupTried;
        private static AudioClip _pulseClip;
        /// <summary>
        /// Set before the WAV is read, so a missing or broken resource is tried only once.
        /// </summary>
        private static bool _pulseClipTried;

        /// <summary>방금 표식을 건 몬스터에게 도발 표식을 띄운다.</summary>
        internal static bool PlayMark(Character monster, float duration, bool boss)
        {
            if (monster == null) return false;
            // Checked before measuring, so nothing is broadcast when the mark prefab is unusable.
            // The first call here also triggers the lazy bundle load.
            if (GetPrefab(MarkPrefab) == null) return false;

            Measure(monster, out float radius, out float height);
            var pos = monster.GetCenterPoint();

            // Broadcasts only after the local mark succeeds. The sent pos is the monster's center
            // point, which receivers search around.
            if (!ApplyMark(monster, pos, radius, height, duration, boss)) return false;
            Broadcast(boss ? KindMarkBoss : KindMark, pos, new Vector3(radius, height, duration));
            return true;
        }

        private static void Measure(Character monster, out float radius, out float height)
        {
            // These defaults are kept when there is no collider or its bounds are 0.1 or less
            // tall.
            radius = 0.5f;
            height = 1.8f;
            var col = monster.GetComponent<Collider>();
            if (col != null && col.bounds.size.y > 0.1f)
            {
                var b = col.bounds;
                // Height runs from the feet (transform position) to the top of the bounds, at
                // least 0.5. Radius is the larger horizontal half-extent, at least 0.2. For
                // example, extents (0.8, 1, 0.6) with max.y 2.1 above feet at y 0 give radius 0.8
                // and height 2.1.
                height = Mathf.Max(0.5f, b.max.y - monster.transform.position.y);
                radius = Mathf.Max(0.2f, Mathf.Max(b.extents.x, b.extents.z));
            }
        }

        /// <summary>
        /// 다른 클라이언트에서 표식을 재구성한다. 표식 좌표에서 가장 가까운 몬스터를 찾고,
        /// 없으면 그 좌표에 고정 표식을 띄운다.
        /// </summary>
        private static void ReceiveMark(Vector3 pos, Vector3 data, bool boss)
        {
            Character target = null;
            // Starting at the squared search radius (9) means only living non-player characters
            // strictly closer than 3 units can win. The closest one becomes the target.
            float best = MarkFindRadius * MarkFindRadius;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c is Player) continue;
                float d2 = (c.GetCenterPoint() - pos).sqrMagnitude;
                if (d2 < best)
                {
                    best = d2;
                    target = c;
                }
            }
            // A null target here makes ApplyMark create a fixed mark at the sent point.
            ApplyMark(target, pos, data.x, data.y, data.z, boss);
        }

        private static bool ApplyMark(Character target, Vector3 pos, float radius, float height,
            float duration, bool boss)
        {
            // Floors the duration at 0.1 s, so a zero or negative duration still shows briefly.
            float end = Time.time + Mathf.Max(0.1f, duration);

            if (target != null)
            {
                // A mark that already exists is extended, not duplicated. The != null test skips
                // an entry whose Unity object is already destroyed.
                if (Marks.TryGetValue(target, out TankerCryFollower existing) && existing != null)
                {
                    // Keeps the later end time, so a shorter re-application never cuts a mark
                    // short.
                    existing.EndTime = Mathf.Max(existing.EndTime, end);
                    return true;
                }
            }
            else
            {
                // Fixed marks have no character key, so one within 1.5 units of the point counts
                // as the same mark.
                foreach (TankerCryFollower f in FixedMarks)
                    if (f != null && (f.transform.position - pos).sqrMagnitude < 1.5f * 1.5f)
                    {
                        f.EndTime = Mathf.Max(f.EndTime, end);
                        return true;
                    }
            }

            try
            {
                var prefab = GetPrefab(MarkPrefab);
                if (prefab == null) return false;

                // Tracked marks anchor at the target's feet. Fixed marks lower the center point by
                // half the height, so pos.y 5 with height 1.8 gives anchor y 4.1.
                Vector3 anchor = target != null ? target.transform.position : pos - Vector3.up * (height * 0.5f);
                // Scales relative to the 0.5 authored radius, clamped to 0.3–10. For example,
                // radius 0.8 gives scale 1.6.
                float scale = Mathf.Clamp(radius / MarkAuthoredRadius, 0.3f, 10f);
                var instance = UnityEngine.Object.Instantiate(prefab, anchor, Quaternion.identity);
                instance.transform.localScale = Vector3.one * scale;

                // Children are counter-scaled by 1/sqrt(scale), so icons grow only with the square
                // root. Scale 4 gives a child scale of 0.5, or 2 in world terms. Dividing local Y
                // by the scale keeps the icon 0.35 (boss 0.7) world units above the height: height
                // 1.8 at scale 1.6 gives 1.34375 local, which is 2.15 in world units.
                float s = 1f / Mathf.Sqrt(scale);
                SetMarkChild(instance.transform.Find("Mark"), !boss, (height + 0.35f) / scale, s);
                SetMarkChild(instance.transform.Find("BossIcon"), boss, (height + 0.7f) / scale, s);

                var follower = instance.AddComponent<TankerCryFollower>();
                follower.Kind = TankerCryFollower.FollowKind.Mark;
                follower.EndTime = end;
                // Tracked marks are keyed by target so Unregister can find them. Fixed marks go
                // into the list, and Kind switches to FixedMark so LateUpdate does not end them
                // for lacking a target.
                if (target != null)
                {
                    follower.Target = target;
                    follower.Key = target;
                    Marks[target] = follower;
                }
                else
                {
                    FixedMarks.Add(follower);
                    follower.Kind = TankerCryFollower.FollowKind.FixedMark;
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] 표식 생성 실패: " + ex.Message + " - 기존 연출로 폴백");
                return false;
            }
        }

        private static readonly List<TankerCryFollower> FixedMarks = new List<TankerCryFollower>();

        private static void SetMarkChild(Transform child, bool active, float localY, float localScale)
        {
            // A prefab without the named child is silently skipped.
            if (child == null) return;
            child.localPosition = new Vector3(0f, localY, 0f);
            child.localScale = Vector3.one * localScale;
            child.gameObject.SetActive(active);
        }

        // ---------------------------------------------------------------
        //  반사 충전 (플레이어 방패)
        // ---------------------------------------------------------------

        /// <summary>반사 저지 시작.</summary>
        internal static bool StartReflect(Player player, float duration)
        {
            if (player == null) return false;
            // The local visual spawns whether or not anything is broadcast, and its result is what
            // the caller gets.
            bool ok = SpawnReflect(player, duration);
            // Only the local player's own reflect is broadcast. _reflectSent lets later charge and
            // end calls know a start went out.
            if (player == Player.m_localPlayer)
            {
                _lastSentCharge = 0f;
                _reflectSent = true;
                // data.x = 지속 시간
                Broadcast(KindReflectStart, player.transform.position, new Vector3(duration, 0f, 0f));
            }
            return ok;
        }

        /// <summary>반사 충전도 갱신(0~1).</summary>
        internal static void UpdateReflectCharge(Player player, float charge)
        {
            if (player == null) return;
            charge = Mathf.Clamp01(charge);

            if (Reflects.TryGetValue(player, out TankerCryFollower f) && f != null)
                f.TargetCharge = charge;

            // Sends when the charge moved at least 0.15 since the last send, or when it first
            // reaches 1. Last sent 0.3: 0.4 is skipped and 0.45 is sent. A step from 0.9 to 1 is
            // only 0.1 but is still sent by the full-charge rule.
            if (player == Player.m_localPlayer && _reflectSent
                && (Mathf.Abs(charge - _lastSentCharge) >= ReflectThrottle || (charge >= 1f && _lastSentCharge < 1f)))
            {
                _lastSentCharge = charge;
                Broadcast(KindReflectCharge, player.transform.position, new Vector3(charge, 0f, 0f));
            }
        }

        /// <summary>반사 저지 종료.</summary>
        internal static void EndReflect(Player player)
        {
            if (player == null) return;
            // End destroys the object, and OnDestroy's Unregister removes the dictionary entry.
            if (Reflects.TryGetValue(player, out TankerCryFollower f) && f != null)
                f.End();

            // The end RPC goes out only after this client sent a start, so an EndReflect without a
            // StartReflect sends nothing.
            if (player == Player.m_localPlayer && _reflectSent)
            {
                _reflectSent = false;
                _lastSentCharge = 0f;
                Broadcast(KindReflectEnd, player.transform.position, Vector3.zero);
            }
        }

        private static bool SpawnReflect(Player player, float duration)
        {
            try
            {
                var prefab = GetPrefab(ReflectPrefab);
                if (prefab == null) return false;

                // Only one reflect per player. Destroy is deferred, so the old follower's
                // Unregister runs after Reflects[player] holds the new one, and the refl == f
                // check keeps the new entry.
                if (Reflects.TryGetValue(player, out TankerCryFollower old) && old != null)
                    old.End();

                var instance = UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);

                var follower = instance.AddComponent<TankerCryFollower>();
                follower.Kind = TankerCryFollower.FollowKind.Reflect;
                follower.Target = player;
                follower.Key = player;
                // The follower expires on its own at max(1, duration) plus 2 s, even if no end
                // call or end RPC arrives. Duration 5 gives 7 s.
                follower.EndTime = Time.time + Mathf.Max(1f, duration) + ReflectSafetySeconds;
                // Writes charge 0 into the renderers right away, before the first LateUpdate.
                follower.ApplyCharge(0f);

                Reflects[player] = follower;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] 반사 충전 생성 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>플레이어 ZDO 소유자를 RPC 발신자와 대조한다.</summary>
        private static Player FindPlayerBySender(long sender)
        {
            if (ZDOMan.instance == null) return null;
            // Matches the sender against the ZDO owner of each remote player and returns the first
            // match. The local player is skipped, and null comes back when nothing matches.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer) continue;
                ZDO z = ZDOMan.instance.GetZDO(p.GetZDOID());
                if (z != null && z.GetOwner() == sender)
                    return p;
            }
            return null;
        }

        private static void ReceiveReflectStart(long sender, float duration)
        {
            Player player = FindPlayerBySender(sender);
            if (player != null) SpawnReflect(player, duration);
        }

        private static void ReceiveReflectCharge(long sender, float charge)
        {
            Player player = FindPlayerBySender(sender);
            // Charge updates only touch an existing follower. A charge arriving before its start
            // message, or after the follower expired, is dropped.
            if (player != null && Reflects.TryGetValue(player, out TankerCryFollower f) && f != null)
                f.TargetCharge = Mathf.Clamp01(charge);
        }

        private static void ReceiveReflectEnd(long sender)
        {
            Player player = FindPlayerBySender(sender);
            if (player != null && Reflects.TryGetValue(player, out TankerCryFollower f) && f != null)
                f.End();
        }

        /// <summary>팔로어가 스스로 끝났을 때(만료·분리) 사전에서 뺀다.</summary>
        internal static void Unregister(TankerCryFollower f)
        {
            // Each branch removes an entry only if it still points at this follower, so a replaced
            // follower cannot evict its newer replacement.
            switch (f.Kind)
            {
                case TankerCryFollower.FollowKind.Mark:
                    if (f.Key != null && Marks.TryGetValue(f.Key, out TankerCryFollower m) && m == f)
                        Marks.Remove(f.Key);
                    break;
                case TankerCryFollower.FollowKind.FixedMark:
                    FixedMarks.Remove(f);
                    break;
                case TankerCryFollower.FollowKind.Reflect:
                    if (f.Key is Player p && Reflects.TryGetValue(p, out TankerCryFollower refl) && refl == f)
                        Reflects.Remove(p);
                    break;
            }
        }

        internal static int ChargePropertyId => ChargeId;

        // ---------------------------------------------------------------
        //  그라운드 연출 (버스트 / 펄스)
        // ---------------------------------------------------------------

        /// <summary>땅에서 퍼지는 파동을 재생하고 전원에게 알린다.</summary>
        internal static bool PlayBurst(Vector3 pos, float range)
        {
            // Broadcasts only if the local spawn worked. The range travels in data.x.
            bool ok = SpawnBurst(pos, range);
            if (ok) Broadcast(KindBurst, pos, new Vector3(range, 0f, 0f));
            return ok;
        }

        internal static bool PlayPulse(Vector3 pos, float range)
        {
            bool ok = SpawnPulse(pos, range);
            if (ok) Broadcast(KindPulse, pos, new Vector3(range, 0f, 0f));
            return ok;
        }

        /// <summary>끌어온 몬스터의 발밑에 충격 연출(Tank_PullHit)을 띄운다.</summary>
        internal static bool PlayPullHit(Character monster)
        {
            if (monster == null) return false;
            Measure(monster, out float radius, out float height);
            // Pull hit uses the feet position, not the center point used by marks.
            Vector3 feet = monster.transform.position;
            if (!SpawnPullHit(feet, radius)) return false;

            // data.x = 몬스터 반경
            Broadcast(KindPullHit, feet, new Vector3(radius, 0f, 0f));
            return true;
        }

        private static bool SpawnPullHit(Vector3 feet, float radius)
        {
            // Uses the same radius/0.5 scale as marks, clamped to 0.3–10. For example, radius 1
            // gives scale 2.
            float scale = Mathf.Clamp(radius / MarkAuthoredRadius, 0.3f, 10f);
            return SpawnGround(PullHitPrefab, feet, scale, PullHitLifetime) != null;
        }

        private static float RangeScale(float range)
        {
            // Range 12 gives 1 and range 6 gives 0.5. Range 40 gives 3.33, clamped to 2.5, and
            // range 3 gives 0.25, clamped to 0.4.
            return Mathf.Clamp(range / AuthoredRange, 0.4f, 2.5f);
        }

        private static bool SpawnBurst(Vector3 pos, float range)
        {
            var go = SpawnGround(BurstPrefab, pos, RangeScale(range), BurstLifetime);
            return go != null;
        }

        private static bool SpawnPulse(Vector3 pos, float range)
        {
            var go = SpawnGround(PulsePrefab, pos, RangeScale(range), PulseLifetime);
            if (go == null) return false;

            // 펄스는 전용 WAV를 프리팹의 AudioSource에 꽂아 재생하고, 없으면 기존 효과음으로 대신한다.
            try
            {
                var src = go.GetComponent<AudioSource>();
                // Prefers an AudioSource on the root, then any child, including inactive ones.
                if (src == null) src = go.GetComponentInChildren<AudioSource>(true);
                var clip = GetPulseClip();
                if (src != null && clip != null)
                {
                    src.clip = clip;
                    src.Play();
                }
                else
                {
                    // Falls back to the named sound when the prefab has no source or the WAV could
                    // not be decoded.
                    VFXManager.PlaySound("sfx_metal_shield_blocked_overlay", pos, 1f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] 펄스 소리 재생 실패: " + ex.Message);
            }
            // Returns true even if the sound failed, because the visual already spawned.
            return true;
        }

        /// <summary>
        /// 프리팹을 찾아 위치에 띄우고 수명 후 파괴한다. 셰이더의 _GroundY는 생성 위치의 높이로 맞춘다.
        /// </summary>
        private static GameObject SpawnGround(string prefabName, Vector3 pos, float scale, float lifetime)
        {
            try
            {
                var prefab = GetPrefab(prefabName);
                if (prefab == null) return null;
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                go.transform.localScale = Vector3.one * scale;
                // One property block sets _GroundY to the spawn height on every renderer,
                // including inactive ones.
                var block = new MaterialPropertyBlock();
                block.SetFloat(GroundYId, pos.y);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    r.SetPropertyBlock(block);

                // Routes audio to the game's SFX mixer group and scales volume before any source
                // plays.
                ApplyMixerGroup(go);

                // The returned object stays valid only until this delayed Destroy runs.
                UnityEngine.Object.Destroy(go, lifetime);
                return go;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] " + prefabName + " 재생 실패: " + ex.Message + " - 기존 연출로 폴백");
                return null;
            }
        }

        // ---------------------------------------------------------------
        //  멀티플레이 동기화 (발동 클라 → 전원)
        // ---------------------------------------------------------------
        private static void Broadcast(int kind, Vector3 pos, Vector3 data)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Everybody includes the sender itself, which OnReceive filters out by UID.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos, data);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] 브로드캐스트 실패: " + ex.Message);
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            // The sender already spawned the effect locally, so its own echo is ignored.
            if (sender == ZNet.GetUID()) return;

            Player me = Player.m_localPlayer;
            if (me == null) return;
            // 너무 멀면 건너뛴다.
            if ((me.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                return;

            try
            {
                switch (kind)
                {
                    // Received ranges are clamped to 3–40 before RangeScale, and the pull-hit
                    // radius is clamped to 0.2–5.
                    case KindBurst: SpawnBurst(pos, Mathf.Clamp(data.x, 3f, 40f)); break;
                    case KindPulse: SpawnPulse(pos, Mathf.Clamp(data.x, 3f, 40f)); break;
                    case KindMark:  ReceiveMark(pos, data, boss: false); break;
                    case KindMarkBoss: ReceiveMark(pos, data, boss: true); break;
                    case KindReflectStart: ReceiveReflectStart(sender, data.x); break;
                    case KindReflectCharge: ReceiveReflectCharge(sender, data.x); break;
                    case KindReflectEnd: ReceiveReflectEnd(sender); break;
                    case KindPullHit: SpawnPullHit(pos, Mathf.Clamp(data.x, 0.2f, 5f)); break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] RPC 수신 처리 실패(kind=" + kind + "): " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        //  번들 로드 / 공용
        // ---------------------------------------------------------------
        private static GameObject GetPrefab(string prefabName)
        {
            // The first call triggers Load, and _tried keeps it from running again.
            if (!_tried) Load();
            if (_bundle == null) return null;
            GameObject go;
            // A missing or unsupported prefab is stored as null, and an unknown name also yields
            // null.
            Prefabs.TryGetValue(prefabName, out go);
            return go;
        }

        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        private static void Load()
        {
            // Set before anything can throw, so an exception does not cause a retry.
            _tried = true;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[탱커 함성] tankercry 임베디드 리소스를 찾지 못함 - 기존 연출로 폴백");
                        return;
                    }
                    // The resource stream is copied into memory because LoadFromMemory takes a
                    // byte array.
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[탱커 함성] tankercry 번들 로드 실패(이미 로드됐거나 버전 불일치) - 기존 연출로 폴백");
                    return;
                }

                int ok = 0;
                // Each prefab is loaded and checked, and ok counts the usable ones for the log
                // line.
                foreach (var name in new[] { BurstPrefab, PulsePrefab, MarkPrefab, ReflectPrefab, PullHitPrefab })
                {
                    var go = _bundle.LoadAsset<GameObject>(name);
                    if (go == null)
                        Plugin.Log.LogWarning("[탱커 함성] 번들에 프리팹이 없음: " + name + " - 기존 연출로 폴백");
                    else
                    {
                        // A prefab with any unsupported shader is stored as null, so callers take
                        // their fallback.
                        if (!ShadersSupported(go, out var badShader))
                        {
                            Plugin.Log.LogWarning("[탱커 함성] 프리팹 " + name + "의 셰이더 " + badShader + "가 이 그래픽 API(" + SystemInfo.graphicsDeviceType + ")에서 지원되지 않음 - 기존 연출로 폴백");
                            go = null;
                        }
                    }
                    Prefabs[name] = go;
                    if (go != null) ok++;
                }
                Plugin.Log.LogInfo("[탱커 함성] 번들 로드: 프리팹 " + ok + "개, 그래픽 API=" + SystemInfo.graphicsDeviceType);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] 번들 로드 예외: " + ex.Message + " - 기존 연출로 폴백");
                // Clearing the bundle makes GetPrefab return null for every name afterwards.
                _bundle = null;
            }
        }

        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Returns false at the first material whose shader is null or unsupported. Empty
            // material slots are skipped.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var mat in r.sharedMaterials)
                {
                    if (mat == null) continue;
                    if (mat.shader == null || !mat.shader.isSupported)
                    {
                        badShader = mat.shader != null ? mat.shader.name : "(null)";
                        return false;
                    }
                }
            }
            return true;
        }

        private static void ApplyMixerGroup(GameObject go)
        {
            var group = GetSfxGroup();
            foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
            {
                if (group != null) src.outputAudioMixerGroup = group;
                // Each instance is fresh from the prefab, so this multiply is applied once per
                // spawn and does not compound.
                src.volume *= SkillTreeConfig.SfxMasterValue;
            }
        }

        private static AudioMixerGroup GetSfxGroup()
        {
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            // Borrows the mixer group from another effect prefab's AudioSource.
            var probe = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (probe == null) return null;
            _sfxGroupTried = true;
            var src = probe.GetComponentInChildren<AudioSource>(true);
            if (src != null) _sfxGroup = src.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static AudioClip GetPulseClip()
        {
            if (_pulseClip != null || _pulseClipTried) return _pulseClip;
            _pulseClipTried = true;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PulseWavResource))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[탱커 함성] 펄스 WAV 리소스 없음 - 기존 소리로 폴백");
                        return null;
                    }
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    _pulseClip = DecodeWav("CST_tanker_cry_pulse", ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[탱커 함성] 펄스 WAV 로드 실패: " + ex.Message + " - 기존 소리로 폴백");
            }
            return _pulseClip;
        }

        /// <summary>
        /// AudioClip.SetData(float[], int) is looked up once by reflection and invoked in
        /// DecodeWav.
        /// </summary>
        private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod(
            "SetData", new Type[] { typeof(float[]), typeof(int) });

        private static AudioClip DecodeWav(string clipName, byte[] b)
        {
            // Needs at least a 44-byte header starting with RIFF. Chunks are then scanned from
            // offset 12, after the RIFF header and form type.
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
                throw new InvalidDataException("RIFF 아님");

            // These defaults apply when no fmt chunk comes before the data chunk.
            int channels = 1, sampleRate = 22050, bits = 16, dataOffset = -1, dataLen = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    // Channels, sample rate and bits per sample sit at +10, +12 and +22 from the
                    // chunk start, which is 2, 4 and 14 bytes into the chunk body.
                    channels = BitConverter.ToInt16(b, pos + 10);
                    sampleRate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (id == "data")
                {
                    dataOffset = pos + 8;
                    // The data length is cut to the bytes actually present, and the scan stops at
                    // the first data chunk.
                    dataLen = Mathf.Min(size, b.Length - dataOffset);
                    break;
                }
                // Chunk bodies are padded to even length, so a chunk of size 7 advances the scan
                // by 16 bytes.
                pos += 8 + size + (size & 1);
            }
            // Only 16-bit samples with at least one channel are accepted, and anything else throws
            // to GetPulseClip's catch.
            if (dataOffset < 0 || bits != 16 || channels < 1)
                throw new InvalidDataException("지원하지 않는 WAV(bits=" + bits + ", ch=" + channels + ")");

            // For example, 88200 data bytes in stereo give 22050 frames and 44100 samples.
            int frames = dataLen / (2 * channels);
            var samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(b, dataOffset + i * 2) / 32768f;

            // The clip is not streamed, so all samples are set at once through SetData.
            var clip = AudioClip.Create(clipName, frames, channels, sampleRate, false);
            SetDataMethod.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }
    }

    /// <summary>표식(대상 따라가기) / 반사 충전(플레이어 따라가기).</summary>
    internal class TankerCryFollower : MonoBehaviour
    {
        /// <summary>
        /// Mark follows a character, FixedMark stays where it was placed, and Reflect follows a
        /// player and animates the charge.
        /// </summary>
        internal enum FollowKind { Mark, FixedMark, Reflect }
        internal FollowKind Kind;
        internal Character Target;
        /// <summary>
        /// Unregister uses Key for the dictionary lookup. For Reflect, only a Player key is
        /// removed.
        /// </summary>
        internal Character Key;
        internal float EndTime;

        internal float TargetCharge;
        private float _charge;
        /// <summary>
        /// Starts at -1, so the first comparison in LateUpdate always differs enough to apply.
        /// </summary>
        private float _appliedCharge = -1f;
        private MaterialPropertyBlock _block;
        private Renderer[] _renderers;
        private bool _ending;

        private void LateUpdate()
        {
            if (_ending) return;
            // Expiry is checked first, so an expired follower ends even if its target is gone.
            if (Time.time >= EndTime) { End(); return; }

            if (Kind != FollowKind.FixedMark)
            {
                // A missing or dead target ends every kind except FixedMark.
                if (Target == null || Target.IsDead()) { End(); return; }
                transform.position = Target.transform.position;
            }

            if (Kind == FollowKind.Reflect)
            {
                // The charge moves 1.5 per second toward TargetCharge, so going from 0 to 1 takes
                // about 0.67 s.
                _charge = Mathf.MoveTowards(_charge, TargetCharge, Time.deltaTime * 1.5f);
                // The property block is pushed only when the value moved more than 0.005 since the
                // last apply.
                if (Mathf.Abs(_charge - _appliedCharge) > 0.005f) ApplyCharge(_charge);
            }
        }

        internal void ApplyCharge(float charge)
        {
            if (_block == null) _block = new MaterialPropertyBlock();
            // Renderers are gathered once and cached. Entries destroyed later are skipped by the
            // null test.
            if (_renderers == null) _renderers = GetComponentsInChildren<Renderer>(true);
            _block.SetFloat(TankerCryVFX.ChargePropertyId, charge);
            foreach (var r in _renderers) if (r != null) r.SetPropertyBlock(_block);
            _appliedCharge = charge;
        }

        internal void End()
        {
            // Repeated End calls, whether from expiry, a lost target or an RPC, do nothing after
            // the first.
            if (_ending) return;
            _ending = true;
            // Particles stop and clear before the deferred Destroy, so nothing lingers for the
            // rest of the frame.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Runs however the object is destroyed, keeping the static registries in step with
            // live followers.
            TankerCryVFX.Unregister(this);
        }
    }
}
