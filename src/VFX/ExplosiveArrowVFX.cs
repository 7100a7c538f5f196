/*
 * Plays the explosive-arrow effects from prefabs that are loaded once, on first use, out of an
 * embedded AssetBundle: a short charge flash at the bow, a lasting ready flame that follows the
 * bow, a trail attached to the projectile, and a blast snapped to the ground. The charge, ready
 * and blast entry points spawn the effect locally through a private Spawn or Stop helper. Only
 * when that helper succeeds do they send a kind code, a position and one float over a single
 * routed RPC; ready start and stop are sent only for the local player. OnReceive replays these
 * through the same helpers and never sends them on again. Ready flames are tracked per player in a
 * shared dictionary, which both StopReadyLocal and the follower component clear. Each trail is
 * owned by a handle component on its projectile, which releases it when the projectile is
 * destroyed.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System;
using JaldaRel.Audio;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 폭발 화살 전용 VFX.
    //
    // 이펙트는 임베디드 리소스로 내장된 AssetBundle(explosivearrow)에서 로드한다.
    //
    // 멀티플레이: 충전·활성·폭발은 이펙트 전용 RPC로 다른 클라에 동기화한다.
    internal static class ExplosiveArrowVFX
    {
        /// <summary>
        /// Load returns early with a warning when the executing assembly has no manifest resource
        /// with this name, and every prefab lookup then fails.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.explosivearrow";
        /// <summary>
        /// These four names are both the asset names Load asks the bundle for and the keys of
        /// Prefabs. A name missing from the bundle, or one whose shaders are unsupported, stays
        /// absent. Charge, ready and blast then report failure, and the trail falls back to an
        /// empty object.
        /// </summary>
        private const string ChargePrefab = "Bow_QuiverCharge";   // 잠시 터지는 불꽃
        private const string ReadyPrefab = "Bow_QuiverReady";     // 활 위 불꽃 지속
        private const string TrailPrefab = "Bow_ExplosiveTrail";  // 궤적
        private const string BlastPrefab = "Bow_ExplosiveBlast";  // 폭발

        /// <summary>
        /// Broadcast sends kind, position and value under this name, in the same order that
        /// OnReceive takes them.
        /// </summary>
        internal const string RpcName = "CaptainVFX_ExplosiveArrow";
        /// <summary>
        /// Compared squared in OnReceive: 90 * 90 = 8100, so events farther than 90 units from the
        /// local player are ignored.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;             // 원격 RPC 수신 거리 제한

        private static AssetBundle _bundle;
        /// <summary>
        /// Set before loading starts, so a failed load is not retried and later lookups simply
        /// miss.
        /// </summary>
        private static bool _tried;
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");
        /// <summary>
        /// -1 means not yet computed; GetWorldMask fills it on first use and returns the cached
        /// value afterwards.
        /// </summary>
        private static int _worldMask = -1;

        /// <summary>
        /// If a field lookup finds nothing it yields null, and the ?. calls in GetBowPoint then
        /// fall through to the fallback point.
        /// </summary>
        private static readonly FieldInfo LeftItemField = typeof(VisEquipment).GetField("m_leftItemInstance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo RightItemField = typeof(VisEquipment).GetField("m_rightItemInstance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// The blast scale is radius / 4, clamped to 0.1–5: radius 8 gives scale 2, radius 0.2
        /// gives 0.05 raised to 0.1, and radius 30 gives 7.5 capped at 5.
        /// </summary>
        private const float BlastBaseRadius = 4f;    // Full_explosion 파티클이 rootScale 1에서 커버하는 반경
        private const float ChargeLifetime = 3f;
        private const float BlastLifetime = 6.5f;
        private const float TrailFadeSeconds = 0.7f;
        private const float ReadyFadeSeconds = 1f;

        /// <summary>
        /// Kind codes travel in the RPC; OnReceive has no default case, so any other value is
        /// ignored.
        /// </summary>
        private const int KindCharge = 0;
        private const int KindReadyStart = 1;
        private const int KindReadyStop = 2;
        private const int KindBlast = 3;

        // 플레이어별 활성 이펙트
        private static readonly Dictionary<Player, GameObject> ReadyEffects = new Dictionary<Player, GameObject>();

        // ---------- 로컬 재생 ----------
        internal static bool PlayCharge(Player player)
        {
            if (player == null) return false;
            // The position is computed once and reused in the broadcast, so remote clients spawn
            // the flash at the same point.
            Vector3 pos = GetBowPoint(player);
            if (!SpawnCharge(pos)) return false;
            // Sent only after a successful local spawn, so a client without the bundle sends
            // nothing.
            Broadcast(KindCharge, pos, 0f);
            return true;
        }

        private static bool SpawnCharge(Vector3 pos)
        {
            GameObject prefab = GetPrefab(ChargePrefab);
            if (prefab == null) return false;  // 번들 없으면 발동 없음
            try
            {
                GameObject fx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                UnityEngine.Object.Destroy(fx, ChargeLifetime);
                // If the custom clip cannot be played, two built-in sounds are used instead.
                if (!ExplosiveArrowAudio.PlayAt("explosive_quiver_charge", pos, 1f, 4f, 35f))
                {
                    VFXManager.PlaySoundLoud("sfx_reload_start", pos, 5f, 3f);
                    VFXManager.PlaySoundLoud("sfx_reload_dverger_done", pos, 5f, 3f);
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 충전 이펙트 재생 실패: {ex.Message}");
                return false;
            }
        }

        internal static bool StartReady(Player player, float duration)
        {
            if (player == null) return false;
            if (!SpawnReady(player, duration)) return false;
            // Remote replays call SpawnReady directly, so only the local player's own start is
            // broadcast and no echo loop forms.
            if (player == Player.m_localPlayer)
                Broadcast(KindReadyStart, GetBowPoint(player), duration);
            return true;
        }

        private static bool SpawnReady(Player player, float duration)
        {
            GameObject prefab = GetPrefab(ReadyPrefab);
            if (prefab == null) return false;  // 번들 없으면 발동 없음
            try
            {
                // Clears any existing flame for this player first, so restarting leaves exactly
                // one tracked effect.
                StopReadyLocal(player);

                var fx = UnityEngine.Object.Instantiate(prefab, GetBowPoint(player), Quaternion.identity);
                AudioSource source = ExplosiveArrowAudio.CreateSource("explosive_quiver_ready", fx.transform, fx.transform.position, 0.35f, 2f, 18f, true);
                if (source != null) source.Play();
                var follower = fx.AddComponent<ExplosiveQuiverReadyFollower>();
                follower.Owner = player;
                // This is a safety end time for when no stop arrives. Duration 10 gives now + 12;
                // duration 0 is raised to 1 and gives now + 3.
                follower.EndTime = Time.time + Mathf.Max(1f, duration) + 2f;
                ReadyEffects[player] = fx;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 활성 이펙트 재생 실패: {ex.Message}");
                return false;
            }
        }

        internal static void StopReady(Player player)
        {
            if (player == null) return;
            // Broadcasts only when an effect was actually removed and the player is local, so a
            // redundant stop sends nothing.
            if (StopReadyLocal(player) && player == Player.m_localPlayer)
                Broadcast(KindReadyStop, player.transform.position, 0f);
        }

        private static bool StopReadyLocal(Player player)
        {
            if (!ReadyEffects.TryGetValue(player, out var fx)) return false;
            // The entry is removed even when the GameObject was already destroyed; false is
            // returned then, so no stop is broadcast.
            ReadyEffects.Remove(player);
            if (fx == null) return false;
            FadeOutReady(fx);
            return true;
        }

        /// <summary>
        /// The follower is removed first so the object stops tracking the bow and cannot start a
        /// second fade. Emitters and audio stop, and the particles already emitted get one second
        /// before the object is destroyed. On error the object is destroyed at once.
        /// </summary>
        private static void FadeOutReady(GameObject go)
        {
            try
            {
                var follower = go.GetComponent<ExplosiveQuiverReadyFollower>();
                if (follower != null) UnityEngine.Object.Destroy(follower);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                foreach (var source in go.GetComponentsInChildren<AudioSource>(true))
                    source.Stop();
                UnityEngine.Object.Destroy(go, 1f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 활성 이펙트 종료 실패: {ex.Message}");
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Even without the bundle, the fallback empty object gets the flight sound and the handle,
        /// so the release path works the same way.
        /// </summary>
        internal static void AttachTrail(Projectile projectile)
        {
            if (projectile == null) return;
            try
            {
                GameObject prefab = GetPrefab(TrailPrefab);
                GameObject fx = prefab != null
                    ? UnityEngine.Object.Instantiate(prefab, projectile.transform.position, projectile.transform.rotation)
                    : new GameObject("ExplosiveArrowFx");    // 번들 없으면 궤적 없음(발사체는 그대로 작동)
                // It is parented without keeping world position, and the local pose is then zeroed
                // so the effect sits exactly at the projectile's origin.
                fx.transform.SetParent(projectile.transform, false);
                fx.transform.localPosition = Vector3.zero;
                fx.transform.localRotation = Quaternion.identity;
                AudioSource source = ExplosiveArrowAudio.CreateSource("explosive_arrow_flight", fx.transform, fx.transform.position, 0.8f, 3f, 30f, false);
                if (source != null) source.Play();
                // The handle's OnDestroy releases the trail when the projectile object is
                // destroyed.
                var handle = projectile.gameObject.AddComponent<ExplosiveArrowTrailHandle>();
                handle.Fx = fx;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 궤적 부착 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Allows an early release; the handle clears its reference, so the later OnDestroy call
        /// does nothing.
        /// </summary>
        internal static void ReleaseTrail(Projectile projectile)
        {
            if (projectile == null) return;
            var handle = projectile.GetComponent<ExplosiveArrowTrailHandle>();
            if (handle != null) handle.Release();
        }

        private static void ReleaseTrailObject(GameObject go)
        {
            if (go == null) return;
            try
            {
                // Detached while keeping its world pose, so the trail outlives the projectile and
                // fades in place for TrailFadeSeconds.
                go.transform.SetParent(null, true);
                foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
                    tr.emitting = false;
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (var source in go.GetComponentsInChildren<AudioSource>(true))
                    source.Stop();
                UnityEngine.Object.Destroy(go, TrailFadeSeconds);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 궤적 정리 실패: {ex.Message}");
                UnityEngine.Object.Destroy(go);
            }
        }

        internal static bool PlayBlast(Vector3 impact, float radius)
        {
            // The snapped point is also what gets broadcast, so remote blasts use the same ground
            // height; the radius is sent as it is and clamped by receivers.
            Vector3 snapped = SnapToGround(impact);
            if (!SpawnBlast(snapped, radius)) return false;
            Broadcast(KindBlast, snapped, radius);
            return true;
        }

        private static bool SpawnBlast(Vector3 pos, float radius)
        {
            GameObject prefab = GetPrefab(BlastPrefab);
            if (prefab == null) return false;  // 번들 없으면 폭발 없음
            try
            {
                var fx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                fx.transform.localScale = Vector3.one * Mathf.Clamp(radius / BlastBaseRadius, 0.1f, 5f);
                var block = new MaterialPropertyBlock();
                // A property block sets the fog base height to the blast's Y on each renderer
                // without changing the shared materials.
                block.SetFloat(FogBaseY, pos.y);
                foreach (var r in fx.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(block);

                // 파편 입자(Debris)의 충돌 대상은 지형/구조물/지면 레이어로만 제한한다.
                var debris = fx.transform.Find("Debris");
                var debrisPs = debris != null ? debris.GetComponent<ParticleSystem>() : null;
                if (debrisPs != null)
                {
                    var col = debrisPs.collision;
                    // Debris collides only with the world layers gathered by GetWorldMask.
                    col.collidesWith = GetWorldMask();
                }

                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
                UnityEngine.Object.Destroy(fx, BlastLifetime);

                if (!ExplosiveArrowAudio.PlayAt("explosive_arrow_blast", pos, 1f, 6f, 60f))
                {
                    VFXManager.PlaySound("sfx_blobLava_explosion", pos, 5f);
                    VFXManager.PlaySound("sfx_unstablerock_explosion", pos, 5f);
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 폭발 이펙트 재생 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets one bit per layer name that exists. NameToLayer returns -1 for a missing name, and
        /// that name is skipped; a layer at index 9 adds 1 &lt;&lt; 9 = 512.
        /// </summary>
        private static int GetWorldMask()
        {
            if (_worldMask >= 0) return _worldMask;
            int mask = 0;
            string[] layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };
            foreach (var layerName in layers)
            {
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            _worldMask = mask;
            return mask;
        }

        private static Vector3 SnapToGround(Vector3 impact)
        {
            try
            {
                int mask = GetWorldMask();
                // The ray starts 1 unit above the impact and reaches 20 units down. A hit is
                // accepted only at or below the impact and at most 3 units under it. With impact y
                // = 10, ground at 8 snaps to 8; ground at 6 is a 4-unit drop, so y stays 10. A hit
                // above the impact is rejected.
                if (Physics.Raycast(impact + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 20f, mask)
                    && hit.point.y <= impact.y && (impact.y - hit.point.y) <= 3f)
                    return new Vector3(impact.x, hit.point.y, impact.z);
            }
            catch { }
            return impact;
        }

        // ---------- 멀티플레이 동기화 ----------
        private static void Broadcast(int kind, Vector3 pos, float value)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Target 0 is the broadcast target; OnReceive drops any copy whose sender is this
                // client.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, kind, pos, value);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 브로드캐스트 실패: {ex.Message}");
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, float value)
        {
            try
            {
                // Filters out this client's own events, clients with no local player yet, and
                // events outside the receive distance, before any effect is spawned.
                if (sender == ZNet.GetUID()) return;
                Player local = Player.m_localPlayer;
                if (local == null) return;
                if ((local.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                    return;

                switch (kind)
                {
                    case KindCharge:
                        SpawnCharge(pos);
                        break;
                    case KindReadyStart:
                        // The remote player is resolved from the sender ID; if none matches, the
                        // start or stop is ignored.
                        var starter = FindPlayerBySender(sender);
                        if (starter != null) SpawnReady(starter, value);
                        break;
                    case KindReadyStop:
                        var stopper = FindPlayerBySender(sender);
                        if (stopper != null) StopReadyLocal(stopper);
                        break;
                    case KindBlast:
                        // The received radius is clamped to 0.5–20: a value of 100 becomes 20,
                        // which gives a scale of 5. The extra light is only created if the blast
                        // actually spawned.
                        if (SpawnBlast(pos, Mathf.Clamp(value, 0.5f, 20f)))
                            SkillTree.SkillEffect.CreateQuiverBlastLight(pos);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] RPC 수신 처리 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches a player when the owner of that player's network object equals the sender ID.
        /// The local player is skipped, and null is returned when nothing matches.
        /// </summary>
        private static Player FindPlayerBySender(long sender)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer) continue;
                var nv = p.GetComponent<ZNetView>();
                var zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == sender) return p;
            }
            return null;
        }

        // ---------- 공용 ----------
        private static Vector3 GetBowPoint(Player player)
        {
            try
            {
                var visEquip = player.GetComponent<VisEquipment>();
                if (visEquip != null)
                {
                    // The left item instance is tried first, then the right one.
                    GameObject weapon = LeftItemField?.GetValue(visEquip) as GameObject;
                    if (weapon == null) weapon = RightItemField?.GetValue(visEquip) as GameObject;
                    if (weapon != null) return weapon.transform.position;
                }
            }
            catch { }
            // Used when there is no equipment, no item instance, or a reflection error: a point
            // 1.3 units above the player's root.
            return player.transform.position + Vector3.up * 1.3f;
        }

        private static GameObject GetPrefab(string name)
        {
            // The first lookup triggers Load; names that were not loaded return null.
            if (!_tried) Load();
            Prefabs.TryGetValue(name, out GameObject prefab);
            return prefab;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[폭발 화살] explosivearrow 임베디드 리소스를 찾지 못함 - 바닐라 연출로 폴백");
                        return;
                    }
                    // The resource stream is copied into a byte array because LoadFromMemory takes
                    // bytes.
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    _bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[폭발 화살] explosivearrow 번들 로드 실패(이미 로드됐거나 버전 불일치) - 바닐라 연출로 폴백");
                    return;
                }
                foreach (var n in new[] { ChargePrefab, ReadyPrefab, TrailPrefab, BlastPrefab })
                {
                    var prefab = _bundle.LoadAsset<GameObject>(n);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning($"[폭발 화살] 번들에 프리팹이 없음: {n}");
                        continue;
                    }
                    // 현재 그래픽 API에서 지원되지 않는 셰이더를 쓰는 프리팹은 미리 걸러낸다.
                    if (!ShadersSupported(prefab, out string bad))
                    {
                        Plugin.Log.LogWarning(
                            $"[폭발 화살] 셰이더 {bad}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음: {n}");
                        continue;
                    }
                    Prefabs[n] = prefab;
                }
                Plugin.Log.LogInfo($"[폭발 화살] 번들 로드: 프리팹 {Prefabs.Count}개, 그래픽 API={SystemInfo.graphicsDeviceType}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[폭발 화살] 번들 로드 예외: {ex.Message} - 바닐라 연출로 폴백");
                // Prefabs loaded before the exception are discarded, so every effect uses the same
                // fallback.
                Prefabs.Clear();
            }
        }

        /// <summary>
        /// Returns false for the first material or particle trail material whose shader is missing
        /// or unsupported, and reports its name, or "(null)". Empty material slots are skipped.
        /// </summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        badShader = m.shader != null ? m.shader.name : "(null)";
                        return false;
                    }
                }
                // ParticleSystemRenderer는 trailMaterial도 따로 검사한다.
                if (r is ParticleSystemRenderer psr && psr.trailMaterial != null
                    && (psr.trailMaterial.shader == null || !psr.trailMaterial.shader.isSupported))
                {
                    badShader = psr.trailMaterial.shader != null ? psr.trailMaterial.shader.name : "(null)";
                    return false;
                }
            }
            return true;
        }

        // 활 위 활성 이펙트를 활과 함께 이동
        internal class ExplosiveQuiverReadyFollower : MonoBehaviour
        {
            internal Player Owner;
            internal float EndTime;

            /// <summary>
            /// Runs in LateUpdate, after the frame's Update calls, so the flame follows the bow's
            /// current position.
            /// </summary>
            private void LateUpdate()
            {
                if (Owner == null || Owner.IsDead() || Time.time > EndTime)
                {
                    // Removes the dictionary entry only if it still points to this object, so a
                    // newer flame for the same player is kept.
                    if (Owner != null && ReadyEffects.TryGetValue(Owner, out var fx) && fx == gameObject)
                        ReadyEffects.Remove(Owner);
                    FadeOutReady(gameObject);
                    return;
                }
                transform.position = GetBowPoint(Owner);
            }
        }

        // 투사체 파괴 시 궤적 정리
        internal class ExplosiveArrowTrailHandle : MonoBehaviour
        {
            internal GameObject Fx;

            /// <summary>
            /// Fx is cleared before the release, so a second call, such as OnDestroy after
            /// ReleaseTrail, passes null and returns at once.
            /// </summary>
            internal void Release()
            {
                var fx = Fx;
                Fx = null;
                ExplosiveArrowVFX.ReleaseTrailObject(fx);
            }

            private void OnDestroy()
            {
                Release();
            }
        }
    }
}
