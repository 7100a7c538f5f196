/*
 * Plays custom ground-impact and waist-trail particle effects from an AssetBundle embedded in the
 * assembly, and mirrors them to other clients over a routed RPC. The first read of IsAvailable
 * runs Load once. Load loads one trail prefab and five hit prefabs and checks every shader they
 * use. Only then does it publish them and set the ready flag. PlayHit, StartTrail and StopTrail
 * act locally first and broadcast only when the local step succeeds. OnReceive replays other
 * players' effects within range. Attached trails are tracked per player in one dictionary, which
 * the spawn, detach and cleanup paths all share.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 분노의 망치 임팩트/궤적 VFX 번들 로더. 커스텀 프리팹(Fury_Hit1~5, Fury_Trail)을 AssetBundle 로 묶어
    // DLL 에 임베드하고, 처음 사용할 때 LoadFromMemory 로 로드한다. 프리팹 로드/셰이더 지원 판정 실패 시
    // IsAvailable==false → 호출부가 바닐라 이펙트로 폴백.
    //
    // 효과 종류·위치·스케일을 RoutedRPC 로 송신하고 수신측이 로컬 재현한다.
    internal static class FuryHammerVFX
    {
        /// <summary>
        /// Manifest name of the embedded bundle. If no resource has this name, the stream is null
        /// and Load leaves the effects unavailable.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.furyhammer";
        private const string TrailPrefabName = "Fury_Trail";
        private const string HitPrefabPrefix = "Fury_Hit";
        /// <summary>
        /// Hit stages are 1-based. Stage n loads the prefab named HitPrefabPrefix plus n, so stages
        /// 1 to 5 map to array slots 0 to 4.
        /// </summary>
        private const int HitCount = 5;
        private const float HitLifetime = 3.5f;        // 임팩트 인스턴스 수명
        private const float TrailDetachSeconds = 0.8f; // 분리 트레일 잔상 페이드
        /// <summary>
        /// Every spawned trail is destroyed after this many seconds even if no stop ever arrives. A
        /// detached trail is destroyed sooner, by TrailDetachSeconds.
        /// </summary>
        private const float TrailSafetySeconds = 5f;   // 분리 실패 시 고아 프리팹 청소
        private const float TrailWaistHeight = 1f;     // 허리 어태치 높이
        private const float MinScale = 0.5f;           // 스케일 하한
        /// <summary>
        /// Compared against a squared distance, so the effective limit is 90 m (8100 squared).
        /// </summary>
        private const float ReceiveMaxDistance = 90f;  // 수신 처리 최대 거리
        /// <summary>
        /// Kind codes travel as an int in the RPC, so the sender and the receiver must agree on
        /// these values.
        /// </summary>
        private const int KindHit = 0, KindTrailStart = 1, KindTrailStop = 2;

        /// <summary>
        /// Broadcast sends under this name with the arguments kind, pos and data, in the same order
        /// that OnReceive takes them.
        /// </summary>
        internal const string RpcName = "CST_FuryHammerVFX";

        /// <summary>
        /// Filled only at the end of a successful Load. Slot index is the stage minus one.
        /// </summary>
        private static readonly GameObject[] _hitPrefabs = new GameObject[HitCount];

        private static AssetBundle _bundle;
        /// <summary>
        /// Set at the start of Load, so a failed load is never retried.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// True only after every prefab was found and every shader passed the support check.
        /// </summary>
        private static bool _ready;
        private static GameObject _trailPrefab;

        // 셰이더 안개 기준 높이(지면 Y)
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");
        // 플레이어별 부착 트레일
        private static readonly System.Collections.Generic.Dictionary<Player, GameObject> _trails
            = new System.Collections.Generic.Dictionary<Player, GameObject>();

        internal static bool IsAvailable
        {
            // Lazy: the first access pays for loading the bundle.
            get { if (!_tried) Load(); return _ready; }
        }

        // ---------------- 발사측 ----------------

        // 지면 임팩트 번들 프리팹(스테이지 1~5). 실패하면 호출부가 폴백으로 진입.
        internal static bool PlayHit(int stage, Vector3 pos, float scale)
        {
            // A failed local spawn returns false before anything is sent, so the caller can fall
            // back without remote clients showing the effect.
            if (!SpawnHit(stage, pos, scale)) return false;
            // Packs the stage into x and the scale into y; z is unused. Stage 3 at scale 1.2 sends
            // (3, 1.2, 0), and the receiver rounds x back to 3.
            Broadcast(KindHit, pos, new Vector3(stage, scale, 0f));
            return true;
        }

        internal static bool StartTrail(Player player)
        {
            if (player == null) return false;
            if (!SpawnTrail(player)) return false;
            // Sends the caster's position only so receivers can apply the distance check.
            // Receivers find the caster from the sender id.
            Broadcast(KindTrailStart, player.transform.position, Vector3.zero);
            return true;
        }

        internal static void StopTrail(Player player)
        {
            if (player == null) return;
            // Broadcasts only if a trail was really attached, so repeated stop calls send nothing.
            bool wasTrailing = DetachTrail(player);
            if (wasTrailing) Broadcast(KindTrailStop, player.transform.position, Vector3.zero);
        }

        // 부착 트레일 로컬 정리(송신 없음)
        internal static void CleanupLocal(Player player)
        {
            if (player == null) return;
            DetachTrail(player);
        }

        private static void Broadcast(int kind, Vector3 pos, Vector3 data)
        {
            // Without a routed RPC instance the local effect has still played; only the sync is
            // skipped.
            if (ZRoutedRpc.instance == null) return;
            // Target 0 addresses every peer. The sender's own copy is dropped in OnReceive.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, kind, pos, data); }
            catch (Exception e) { Plugin.Log.LogWarning("[분노의 망치] VFX broadcast failed: " + e.Message); }
        }

        // ---------------- 수신측 ----------------

        // 가까운 원격 플레이어의 효과만 로컬 재현
        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            // The sender already spawned the effect locally, so its own echo is ignored.
            if (sender == ZNet.GetUID()) return;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // Squared distance avoids a square root. A player 100 m away gives 10000, which is
            // more than 8100, so the event is ignored. That includes a trail stop, in which case
            // the trail is cleared by its 5-second safety destroy.
            if ((me.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                return;

            if (kind == KindHit)
            {
                // SpawnHit range-checks the rounded stage, so an out-of-range value spawns
                // nothing.
                SpawnHit(Mathf.RoundToInt(data.x), pos, data.y);
                return;
            }
            // Unknown kind codes are dropped.
            if (kind != KindTrailStart && kind != KindTrailStop) return;

            // The caster is found by matching a character's owner to the sender id; the local
            // player is excluded.
            Player caster = FindPlayerByOwner(sender, me);
            if (caster == null) return;
            if (kind == KindTrailStart) SpawnTrail(caster);
            else DetachTrail(caster);
        }

        private static Player FindPlayerByOwner(long owner, Player me)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                // GetOwner can throw on a character being destroyed; such entries are skipped.
                try { if (p.GetOwner() == owner) return p; }
                catch { /* 소멸된 캐릭터 접근 가드 */ }
            }
            return null;
        }

        // ---------------- 인스턴스 ----------------

        // 스테이지별 임팩트를 발 밑 지면에 생성
        private static bool SpawnHit(int stage, Vector3 pos, float scale)
        {
            try
            {
                // A stage outside 1 to 5 returns false, so PlayHit then does not broadcast.
                if (!IsAvailable || stage < 1 || stage > HitCount) return false;
                GameObject prefab = _hitPrefabs[stage - 1];
                if (prefab == null) return false;

                // The effect sits on the ground under pos. With pos at y 10 and terrain at 8.5, it
                // spawns at 8.5.
                float groundY = SnapGround(pos);
                var go = UnityEngine.Object.Instantiate(prefab,
                    new Vector3(pos.x, groundY, pos.z), Quaternion.identity);
                // Multiplies the prefab's own scale, with a floor of 0.5. A requested scale of 0.2
                // becomes 0.5 times the prefab scale.
                go.transform.localScale = prefab.transform.localScale * Mathf.Max(MinScale, scale);
                UnityEngine.Object.Destroy(go, HitLifetime);
                SetFogBase(go, groundY);
                // Play(true) also starts child systems, including ones under inactive children.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[분노의 망치] hit spawn failed: " + e.Message);
                return false;
            }
        }

        private static bool SpawnTrail(Player player)
        {
            try
            {
                if (!IsAvailable || _trailPrefab == null || player == null) return false;
                // Replacing without detaching would orphan the old trail. Detaching lets it fade
                // before the new one is attached.
                DetachTrail(player); // 기존 트레일 분리 후 재부착
                // Parented to the player so it follows movement without per-frame updates.
                var go = UnityEngine.Object.Instantiate(_trailPrefab, player.transform);
                // 허리 위치. 회전은 부모 기준 정렬.
                go.transform.localPosition = new Vector3(0f, TrailWaistHeight, 0f);
                go.transform.localRotation = Quaternion.identity;
                // Whichever destroy timer fires first removes the trail: this one or the shorter
                // one set in DetachTrail.
                UnityEngine.Object.Destroy(go, TrailSafetySeconds);
                // Ground height is taken once at spawn and is not updated as the player moves.
                SetFogBase(go, SnapGround(player.transform.position)); // 플레이어 발밑 높이
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                // Overwrites any earlier entry for the same player.
                _trails[player] = go;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[분노의 망치] trail spawn failed: " + e.Message);
                return false;
            }
        }

        // 부착 관계에서 떼어 emission off 후 꼬리가 페이드하도록 잠시 유지. 대상 없음 → false(no-op).
        private static bool DetachTrail(Player player)
        {
            GameObject go;
            if (!_trails.TryGetValue(player, out go)) return false;
            // Removed before the null check, so entries for trails already destroyed by the safety
            // timer are cleared as well.
            _trails.Remove(player);
            // A destroyed trail counts as not trailing, so StopTrail sends no stop message.
            if (go == null) return false;
            try
            {
                // Unparents while keeping the world position, so the fading tail stays where the
                // player was.
                go.transform.SetParent(null, true);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var emission = ps.emission;
                    emission.enabled = false;
                    // StopEmitting lets live particles finish during the 0.8 s before the destroy.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                UnityEngine.Object.Destroy(go, TrailDetachSeconds);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[분노의 망치] trail detach failed: " + e.Message);
                // If the fade setup fails, the trail is removed at once instead.
                UnityEngine.Object.Destroy(go);
            }
            // Returns true even when the fade setup threw, because a trail was attached.
            return true;
        }

        // 지면 레이캐스트 — 못 찾으면 원래 높이
        private static float SnapGround(Vector3 pos)
        {
            RaycastHit hit;
            // Casts from 2 m above pos over 8 m, so only ground between 2 m above and 6 m below
            // pos is found. With pos at y 10 and ground at y 3, the ray misses and 10 is kept.
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out hit, 8f,
                LayerMask.GetMask("terrain", "Default", "static_solid")))
                return hit.point.y;
            return pos.y;
        }

        // 지면 높이를 파티클 렌더러 PropertyBlock 으로 셰이더에 전달
        private static void SetFogBase(GameObject go, float groundY)
        {
            // One block is reused. GetPropertyBlock first loads each renderer's existing values,
            // so other per-renderer properties survive the SetFloat.
            var block = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                r.GetPropertyBlock(block);
                block.SetFloat(FogBaseY, groundY);
                r.SetPropertyBlock(block);
            }
        }

        // ---------------- 번들 ----------------

        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[분노의 망치] furyhammer embedded resource not found - fallback to vanilla effects");
                        return;
                    }
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    // LoadFromMemory needs a byte array, so the resource stream is first copied
                    // into memory.
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[분노의 망치] furyhammer bundle load failed - fallback to vanilla effects");
                    return;
                }

                GameObject trail = _bundle.LoadAsset<GameObject>(TrailPrefabName);
                var hits = new GameObject[HitCount];
                // Collects missing prefabs across all six lookups before failing once.
                bool missing = trail == null;
                for (int i = 0; i < HitCount; i++)
                {
                    hits[i] = _bundle.LoadAsset<GameObject>(HitPrefabPrefix + (i + 1));
                    if (hits[i] == null) missing = true;
                }
                if (missing)
                {
                    Plugin.Log.LogWarning("[분노의 망치] prefab missing in bundle - fallback to vanilla effects");
                    return;
                }

                string shaderName;
                // The trail is checked first, then hits 1 to 5; the first unsupported shader found
                // is logged and ends the load.
                if (!ShadersSupported(trail, out shaderName))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[분노의 망치] shader {0} unsupported on {1} - fallback to vanilla effects",
                        shaderName, SystemInfo.graphicsDeviceType));
                    return;
                }
                for (int i = 0; i < HitCount; i++)
                {
                    if (ShadersSupported(hits[i], out shaderName)) continue;
                    Plugin.Log.LogWarning(string.Format(
                        "[분노의 망치] shader {0} unsupported on {1} - fallback to vanilla effects",
                        shaderName, SystemInfo.graphicsDeviceType));
                    return;
                }

                // Prefabs are published only after every check passes, so a partial load never
                // leaves some slots set.
                _trailPrefab = trail;
                for (int i = 0; i < HitCount; i++) _hitPrefabs[i] = hits[i];
                _ready = true;
                Plugin.Log.LogInfo(string.Format("[분노의 망치] 번들 로드: 프리팹 {0}개", 1 + HitCount));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[분노의 망치] bundle load exception: " + e.Message);
                _ready = false;
            }
        }

        // 로드 직후 이펙트 프리팹의 전 렌더러 머티리얼(파티클 트레일 머티리얼 포함) 셰이더 지원 여부 검사.
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Includes inactive children, so renderers that are enabled later are also checked.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    // Empty material slots are skipped rather than treated as failures.
                    if (m == null) continue;
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        badShader = m.shader != null ? m.shader.name : "(null)";
                        return false;
                    }
                }
                // A particle renderer's trail material is not among its shared materials, so it is
                // checked separately.
                var psr = r as ParticleSystemRenderer;
                Material trail = psr != null ? psr.trailMaterial : null;
                if (trail != null && (trail.shader == null || !trail.shader.isSupported))
                {
                    badShader = trail.shader != null ? trail.shader.name : "(null)";
                    return false;
                }
            }
            return true;
        }
    }
}
