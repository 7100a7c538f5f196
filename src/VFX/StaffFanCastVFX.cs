/*
 * Loads a particle asset bundle from an embedded resource once, on the first prefab lookup, and
 * keeps only the prefabs whose shaders the current graphics API supports. It uses them to spawn
 * the fan-cast effects: a summon burst, an orb, an arc that follows a player, a trail and flight
 * sound attached to a projectile, and a blast snapped to the ground. Most spawns are skipped when
 * the position is more than 90 m from the local player. Arcs are tracked per player in a shared
 * dictionary, and FanArcFollower keeps each one on its owner until it fades out. A local blast is
 * sent over a routed RPC, and other peers replay it through OnReceive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaRel.Audio;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 팬 캐스트(스태프 부채꼴): 전용 파티클 번들(staffdualcast)을 사용한다(화구/트레일/착탄/반원).
    // 번들이 없으면 바닐라 연출로 폴백한다.
    internal static class StaffFanCastVFX
    {
        /// <summary>
        /// Must match the embedded resource path exactly. If the stream is not found, Load logs a
        /// warning and leaves Prefabs empty, so every lookup returns null.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.staffdualcast";

        private const string SummonPrefab = "Fan_Summon";
        private const string OrbPrefab = "Fan_Orb";
        private const string ArcPrefab = "Fan_Arc";
        private const string TrailPrefab = "Fan_Trail";
        private const string BlastPrefab = "Fan_Blast";

        /// <summary>
        /// Indexed by element number. Load combines the last two suffixes with each of the five
        /// base names, so 15 prefab names are tried in all.
        /// </summary>
        private static readonly string[] ElementSuffix = { "", "_Frost", "_Poison" };
        private static readonly string[] BasePrefabs = { SummonPrefab, OrbPrefab, ArcPrefab, TrailPrefab, BlastPrefab };
        /// <summary>
        /// Holds only prefabs that both loaded and passed ShadersSupported, keyed by their full
        /// name including any suffix.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Cached shader property id; SpawnBlast sets it per instance to the blast's ground height.
        /// </summary>
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before loading is attempted, so a failed load is never retried and the bundle is
        /// read at most once.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// -1 means the mask has not been computed yet; GetWorldMask fills it on first use.
        /// </summary>
        private static int _worldMask = -1;
        /// <summary>
        /// Holds at most one arc per player. SpawnArc replaces the entry, and StopArc or the
        /// follower removes it.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> Arcs = new Dictionary<Player, GameObject>();

        /// <summary>
        /// Compared in squared form by NearLocal, so the limit is 8100 square metres.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;
        private const float ArcBaseRadius = 1.5f;
        private const float SummonLifetime = 1f;
        private const float BlastLifetime = 1.5f;
        private const float TrailFadeSeconds = 0.7f;
        private const float ArcFadeSeconds = 0.8f;

        internal const string RpcName = "CaptainVFX_StaffFanCast";

        // 번들 프리팹의 셰이더가 현재 그래픽 API에서 지원되지 않으면 로드하지 않는다(fail-safe).
        // 프리팹의 모든 렌더러 머티리얼과 파티클 트레일 머티리얼을 검사한다.
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            // Reports the first unsupported shader found, or "(null)" when a material has no
            // shader at all.
            badShader = null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Empty material slots are skipped rather than counted as failures.
                    if (m == null) continue;
                    if (m.shader == null || !m.shader.isSupported) { badShader = m.shader != null ? m.shader.name : "(null)"; return false; }
                }
                // A particle renderer's trail material is not part of sharedMaterials, so it is
                // checked separately.
                var psr = r as ParticleSystemRenderer;
                Material tm = psr != null ? psr.trailMaterial : null;
                if (tm != null && (tm.shader == null || !tm.shader.isSupported)) { badShader = tm.shader != null ? tm.shader.name : "(null)"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Only the base variants of the summon, orb and blast prefabs are checked; a missing arc
        /// or trail prefab does not affect the result. The first read triggers Load.
        /// </summary>
        internal static bool IsAvailable => GetPrefab(SummonPrefab) != null && GetPrefab(OrbPrefab) != null && GetPrefab(BlastPrefab) != null;

        // ---------------------------------------------------------------- 번들

        // element: 0=화염(기본 프리팹), 1=빙결(_Frost), 2=맹독(_Poison). 속성 변종이 번들에 없으면 기본 프리팹으로 폴백.
        private static GameObject GetPrefab(string name, int element)
        {
            // An out-of-range element such as -1 or 3 goes straight to the base name. For example,
            // GetPrefab("Fan_Orb", 1) tries "Fan_Orb_Frost" and returns "Fan_Orb" when the variant
            // is missing or was rejected.
            if (element > 0 && element < ElementSuffix.Length)
            {
                var v = GetPrefab(name + ElementSuffix[element]);
                if (v != null) return v;
            }
            return GetPrefab(name);
        }

        private static GameObject GetPrefab(string name)
        {
            if (!_tried) Load();
            GameObject go;
            Prefabs.TryGetValue(name, out go);
            return go;
        }

        private static void Load()
        {
            // Marked before the try block, so even an exception during loading prevents any
            // further attempt.
            _tried = true;
            try
            {
                // 번들은 임베디드 리소스로 내장돼 있어 메모리에서 직접 로드한다.
                byte[] data;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[팬캐스트] staffdualcast 임베디드 리소스를 찾지 못함 - 바닐라 연출로 폴백");
                        return;
                    }
                    using (var ms = new MemoryStream())
                    {
                        // LoadFromMemory takes a byte array, so the whole resource stream is
                        // copied into memory first.
                        stream.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    _bundle = AssetBundle.LoadFromMemory(data);
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[팬캐스트] staffdualcast 번들 로드 실패(이미 로드됐거나 버전 불일치) - 바닐라 연출로 폴백");
                    return;
                }
                // 속성 3종(기본, _Frost, _Poison)을 모두 로드한다 — 속성별 프리팹이 번들에 없으면 GetPrefab(name, element)이 기본 프리팹으로 폴백.
                var all = new List<string>(BasePrefabs);
                // For suffix 1 this adds names such as "Fan_Summon_Frost", and for suffix 2 names
                // such as "Fan_Summon_Poison".
                for (int suffix = 1; suffix < ElementSuffix.Length; suffix++)
                    foreach (string bp in BasePrefabs) all.Add(bp + ElementSuffix[suffix]);
                foreach (string pname in all)
                {
                    var go = _bundle.LoadAsset<GameObject>(pname);
                    if (go == null)
                    {
                        Plugin.Log.LogWarning("[팬캐스트] 번들에 프리팹이 없음: " + pname);
                        continue;
                    }
                    string shader;
                    if (!ShadersSupported(go, out shader))
                    {
                        Plugin.Log.LogWarning(string.Format("[팬캐스트] 셰이더 {0}가 이 그래픽 API({1})에서 지원되지 않음: {2}",
                            shader, SystemInfo.graphicsDeviceType, pname));
                        continue;
                    }
                    // A prefab rejected by the shader check is never stored, which makes GetPrefab
                    // fall back to the base name for that element.
                    Prefabs[pname] = go;
                }
                Plugin.Log.LogInfo(string.Format("[팬캐스트] 번들 로드: 프리팹 {0}개, 그래픽 API={1}", Prefabs.Count, SystemInfo.graphicsDeviceType));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[팬캐스트] 번들 로드 예외: " + e.Message + " - 바닐라 연출로 폴백");
                // Clears any prefabs added before the exception, so a partly loaded set is never
                // used.
                Prefabs.Clear();
            }
        }

        private static int GetWorldMask()
        {
            if (_worldMask >= 0) return _worldMask;
            int mask = 0;
            // A layer that does not exist returns -1 and is skipped. If none of them exist, the
            // mask stays 0, the raycast hits nothing, and impacts are left unchanged.
            string[] layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };
            foreach (string layer in layers)
            {
                int idx = LayerMask.NameToLayer(layer);
                if (idx >= 0) mask |= (1 << idx);
            }
            _worldMask = mask;
            return mask;
        }

        private static Vector3 SnapToGround(Vector3 impact)
        {
            try
            {
                // The ray starts 1 m above the impact and reaches 20 m down. A hit counts only if
                // it is at or below the impact and no more than 3 m under it. For an impact at
                // y=10, ground at 8 snaps the point to 8, while ground at 6 leaves it at 10.
                if (Physics.Raycast(impact + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 20f, GetWorldMask())
                    && hit.point.y <= impact.y && impact.y - hit.point.y <= 3f)
                    return new Vector3(impact.x, hit.point.y, impact.z);
            }
            catch { }
            return impact;
        }

        // ---------------------------------------------------------------- 소환

        internal static void PlaySummon(Vector3 pos, int element)
        {
            GameObject prefab = GetPrefab(SummonPrefab, element);
            // Returns silently when the prefab is missing or the position is out of range; no
            // sound is played in that case.
            if (prefab == null || !NearLocal(pos)) return;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.identity);
                UnityEngine.Object.Destroy(go, SummonLifetime);
                if (StaffFanCastAudio.Has("staff_fancast_form"))
                    StaffFanCastAudio.PlayAt("staff_fancast_form", pos, ArcFadeSeconds, 3f, 30f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[팬캐스트] 소환 이펙트 재생 실패: " + e.Message); }
        }

        internal static GameObject SpawnOrb(Vector3 pos, int element)
        {
            GameObject prefab = GetPrefab(OrbPrefab, element);
            // Returns null when the prefab is unavailable, out of range, or instantiation fails.
            // Nothing in this class destroys the returned object.
            if (prefab == null || !NearLocal(pos)) return null;
            try
            {
                return UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.identity);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[팬캐스트] 화구 생성 실패: " + e.Message);
                return null;
            }
        }

        // 스태프 쥔 사람의 등 뒤에 고정되는 반원(플레이어를 따라다님)
        internal static void SpawnArc(Player player, Vector3 localCenter, float radius, float lifetime, int element)
        {
            if (player == null) return;
            // Any existing arc for this player is destroyed at once without fading, even if the
            // new arc then fails to spawn.
            StopArcImmediate(player);
            GameObject prefab = GetPrefab(ArcPrefab, element);
            if (prefab == null) return;
            // localCenter is in the player's local space, so the same value places the arc
            // relative to the player's facing.
            Vector3 pos = player.transform.TransformPoint(localCenter);
            if (!NearLocal(pos)) return;
            try
            {
                var go = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, player.transform.rotation);
                // 기본 프리팹 반경 1.5m 기준으로 반원 반경에 맞춰 선형 스케일
                go.transform.localScale = Vector3.one * Mathf.Max(0.1f, radius / ArcBaseRadius);
                var follower = go.AddComponent<FanArcFollower>();
                follower.Owner = player;
                follower.LocalCenter = localCenter;
                // Lifetime is raised to at least 1 s and 2 s are added: a lifetime of 0.5 ends
                // after 3 s, and a lifetime of 4 ends after 6 s.
                follower.EndTime = Time.time + Mathf.Max(1f, lifetime) + 2f;
                Arcs[player] = go;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[팬캐스트] 반원 생성 실패: " + e.Message); }
        }

        internal static void PulseArc(Player player)
        {
            if (player == null) return;
            GameObject go;
            if (Arcs.TryGetValue(player, out go) && go != null)
            {
                try
                {
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Only systems that do not play on awake are restarted, since the others
                        // already started when the arc was instantiated; true also plays their
                        // child systems.
                        if (!ps.main.playOnAwake) ps.Play(true);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[팬캐스트] 반원 맥동 실패: " + e.Message); }
            }
            // 준비 사운드 — 맥동마다 1회.
            if (StaffFanCastAudio.Has("staff_fancast_ready"))
            {
                // The ready sound plays 2 m above the player whenever the clip exists and the
                // player is in range, even if there is no arc.
                Vector3 rp = player.transform.position + Vector3.up * 2f;
                if (NearLocal(rp))
                    StaffFanCastAudio.PlayAt("staff_fancast_ready", rp, 0.9f, 3f, 30f);
            }
        }

        internal static void StopArc(Player player)
        {
            if (player == null) return;
            GameObject go;
            if (!Arcs.TryGetValue(player, out go)) return;
            // The entry is removed before fading, so a later SpawnArc for the same player never
            // touches the fading object.
            Arcs.Remove(player);
            if (go != null) FadeOutArc(go);
        }

        private static void StopArcImmediate(Player player)
        {
            GameObject go;
            if (!Arcs.TryGetValue(player, out go)) return;
            Arcs.Remove(player);
            // Unlike StopArc, this destroys the arc with no fade.
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        private static void FadeOutArc(GameObject go)
        {
            try
            {
                var follower = go.GetComponent<FanArcFollower>();
                // The follower is removed first, so its LateUpdate no longer moves the arc or
                // starts another fade.
                if (follower != null) UnityEngine.Object.Destroy(follower);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
                    tr.emitting = false;
                UnityEngine.Object.Destroy(go, ArcFadeSeconds);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[팬캐스트] 반원 종료 실패: " + e.Message);
                // If fading fails, the arc is destroyed at once so it cannot linger.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }

        // ---------------------------------------------------------------- 발사/비행

        internal static bool PlayLaunchSound(Vector3 pos)
        {
            // Returns false when the clip is missing; otherwise it returns whatever PlayAt
            // reports.
            if (!StaffFanCastAudio.Has("staff_fancast_launch")) return false;
            return StaffFanCastAudio.PlayAt("staff_fancast_launch", pos, 0.9f, 3f, 40f);
        }

        internal static void AttachTrail(Projectile projectile, int element)
        {
            if (projectile == null) return;
            try
            {
                GameObject prefab = GetPrefab(TrailPrefab, element);
                bool hasFlight = StaffFanCastAudio.Has("staff_fancast_flight");
                // Without a trail prefab or a flight clip there is nothing to attach, so no object
                // or handle is created.
                if (prefab == null && !hasFlight) return;
                GameObject fx = prefab != null
                    ? UnityEngine.Object.Instantiate<GameObject>(prefab, projectile.transform.position, projectile.transform.rotation)
                    : new GameObject("StaffFanCastFx");
                // Parenting with worldPositionStays false, then zeroing the local pose, puts the
                // effect exactly on the projectile.
                fx.transform.SetParent(projectile.transform, false);
                fx.transform.localPosition = Vector3.zero;
                fx.transform.localRotation = Quaternion.identity;
                if (hasFlight)
                {
                    // The source is created under fx, so it follows the projectile and is stopped
                    // by ReleaseTrailObject.
                    var src = StaffFanCastAudio.CreateSource("staff_fancast_flight", fx.transform, fx.transform.position, 0.5f, 3f, 25f, false);
                    if (src != null) src.Play();
                }
                // The handle's OnDestroy calls Release, so the effect is also released when the
                // projectile object is destroyed without ReleaseTrail being called.
                var handle = projectile.gameObject.AddComponent<FanTrailHandle>();
                handle.Fx = fx;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[팬캐스트] 꼬리 부착 실패: " + e.Message); }
        }

        // 화구 소멸 시 꼬리만 남겨둔 채 떼어내고 잔량을 페이드.
        internal static void ReleaseTrail(Projectile projectile)
        {
            if (projectile == null) return;
            var handle = projectile.GetComponent<FanTrailHandle>();
            // A projectile without a handle had nothing attached, so nothing happens.
            if (handle != null) handle.Release();
        }

        private static void ReleaseTrailObject(GameObject go)
        {
            if (go == null) return;
            try
            {
                // Detaching while keeping the world position leaves the fading trail where the
                // projectile ended.
                go.transform.SetParent(null, true);
                foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
                    tr.emitting = false;
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (var src in go.GetComponentsInChildren<AudioSource>(true))
                    src.Stop();
                UnityEngine.Object.Destroy(go, TrailFadeSeconds);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[팬캐스트] 꼬리 정리 실패: " + e.Message);
                UnityEngine.Object.Destroy(go);
            }
        }

        // ---------------------------------------------------------------- 착탄

        internal static bool PlayBlast(Vector3 impact, int element)
        {
            // The point is snapped before spawning and sending, so other peers receive the same
            // ground position.
            Vector3 pos = SnapToGround(impact);
            // The blast is sent only when it spawned locally, and always at scale 1.
            if (!SpawnBlast(pos, 1f, element)) return false;
            Broadcast(element, pos, 1f);
            return true;
        }

        private static bool SpawnBlast(Vector3 pos, float scale, int element)
        {
            GameObject prefab = GetPrefab(BlastPrefab, element);
            if (prefab == null) return false;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.identity);
                // The scale is clamped to 0.1 through 5 for both local and received blasts.
                go.transform.localScale = Vector3.one * Mathf.Clamp(scale, 0.1f, 5f);
                var block = new MaterialPropertyBlock();
                // One property block is shared by all renderers, and only those whose material
                // declares _FogBaseY receive it.
                block.SetFloat(FogBaseY, pos.y);
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    var mat = r.sharedMaterial;
                    if (mat != null && mat.HasProperty(FogBaseY))
                        r.SetPropertyBlock(block);
                }
                // Every particle system is started explicitly, whether or not it plays on awake.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                UnityEngine.Object.Destroy(go, BlastLifetime);
                if (StaffFanCastAudio.Has("staff_fancast_blast"))
                    StaffFanCastAudio.PlayAt("staff_fancast_blast", pos, 0.9f, 4f, 45f);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[팬캐스트] 폭발 이펙트 재생 실패: " + e.Message);
                return false;
            }
        }

        private static void Broadcast(int kind, Vector3 pos, float value)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The argument order kind, pos, value must match OnReceive's parameters after the
                // sender; the target id passed is 0.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { kind, pos, value });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[팬캐스트] 브로드캐스트 실패: " + e.Message); }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, float value)
        {
            try
            {
                // The sender already spawned this blast locally, so its own message is ignored.
                if (sender == ZNet.GetUID()) return;
                if (!NearLocal(pos)) return;
                // A kind outside 0 to 2 is dropped, and the value is clamped again because it
                // comes from another peer.
                if (kind >= 0 && kind <= 2)
                    SpawnBlast(pos, Mathf.Clamp(value, 0.1f, 5f), kind);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[팬캐스트] RPC 수신 처리 실패: " + e.Message); }
        }

        private static bool NearLocal(Vector3 pos)
        {
            Player p = Player.m_localPlayer;
            // Without a local player this returns false, so nothing spawns; the squared comparison
            // avoids a square root.
            return p != null && (p.transform.position - pos).sqrMagnitude <= ReceiveMaxDistance * ReceiveMaxDistance;
        }

        /// <summary>
        /// Runs in LateUpdate, so the arc follows the owner's final pose in each frame.
        /// </summary>
        internal class FanArcFollower : MonoBehaviour
        {
            internal Player Owner;
            internal Vector3 LocalCenter;
            internal float EndTime;

            private void LateUpdate()
            {
                if (Owner == null || Owner.IsDead() || Time.time > EndTime)
                {
                    GameObject cur;
                    // The entry is removed only if it still points to this object, so a newer arc
                    // for the same owner stays registered.
                    if (Owner != null && Arcs.TryGetValue(Owner, out cur) && cur == gameObject)
                        Arcs.Remove(Owner);
                    // FadeOutArc destroys this component, so this branch runs only once per arc.
                    FadeOutArc(gameObject);
                    return;
                }
                transform.position = Owner.transform.TransformPoint(LocalCenter);
                transform.rotation = Owner.transform.rotation;
            }
        }

        internal class FanTrailHandle : MonoBehaviour
        {
            internal GameObject Fx;

            internal void Release()
            {
                GameObject go = Fx;
                // Fx is cleared before releasing, so a second call, such as ReleaseTrail followed
                // by OnDestroy, passes null and does nothing.
                Fx = null;
                StaffFanCastVFX.ReleaseTrailObject(go);
            }

            private void OnDestroy()
            {
                Release();
            }
        }
    }
}
