/*
 * Plays the return effects and keeps a floating gate above each player whose return is still
 * running. ReturnFxVFX loads the embedded returnfx bundle on first use and caches each prefab that
 * passes a shader check. For depart and arrive it spawns locally and sends an RPC to every peer.
 * OnReceive replays remote events within 90 m, and a cancel stops the sender's tracked depart at
 * any distance. ReturnGateDisplay runs a coroutine that scans players every 0.25 s, reading a
 * return expiry from the buff or the ZDO, then moves and fades each gate every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using JaldaRel.Audio;
using JaldaRel.SkillTree;

namespace JaldaRel.VFX
{
    /// <summary>
    /// 귀환 연출: 임베디드 AssetBundle(returnfx)에서 프리팹을 즉시 스폰하고, 실패하면 기본 VFX로 폴백.
    /// 출발/도착/취소는 RPC로 모두에게 전달됨.
    /// </summary>
    internal static class ReturnFxVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.returnfx";
        private const string DepartPrefab = "ReturnFx_Depart"; // 출발 연출
        private const string ArrivePrefab = "ReturnFx_Arrive"; // 도착 연출
        private const string GatePrefab = "ReturnFx_Gate";     // 지속 열린 문
        private const string FallbackVfx = "fx_Fader_Spin";    // 프리팹 실패 시 기본 VFX로 대체
        /// <summary>
        /// Seconds before the scheduled Destroy removes an instance; a tracked depart entry turns
        /// null once this time has passed.
        /// </summary>
        private const float DepartLifetime = 3.2f;             // Depart와 일치
        private const float ArriveLifetime = 2.6f;             // Arrive와 일치

        internal const string RpcName = "CaptainVFX_ReturnFx";
        /// <summary>
        /// Compared squared: 90 * 90 = 8100 against the squared distance from the local player.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// Kind codes travel as an int in the RPC, so senders and receivers must use the same 0, 1
        /// and 2.
        /// </summary>
        private const int KindDepart = 0;
        private const int KindArrive = 1;
        private const int KindCancel = 2;

        private static AssetBundle _bundle;
        /// <summary>
        /// Set by Load before anything can fail, so a missing or broken bundle is never reloaded
        /// and Get keeps returning null.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Also holds null for prefabs that are missing or fail the shader check, so each name is
        /// looked up and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        // 출발 연출 추적: 새 출발/취소 시 이전 연출 정리
        private static readonly Dictionary<long, GameObject> ActiveDeparts = new Dictionary<long, GameObject>();

        // ========== 공개 진입점 ==========

        /// <summary>출발 연출: 시전자 즉시 + 다른 사람들 RPC.</summary>
        internal static void PlayDepart(Vector3 pos, float yaw)
        {
            // Everybody includes this peer; OnReceive drops that echo by sender UID, so the spawn
            // below is the only local instance.
            Broadcast(KindDepart, pos, yaw);
            SpawnKind(KindDepart, pos, yaw, ZNet.GetUID());
            ReturnAudio.PlayCast(ZNet.GetUID(), pos);
        }

        /// <summary>도착 연출: 시전자 즉시 + 다른 사람들 RPC.</summary>
        internal static void PlayArrive(Vector3 pos, float yaw)
        {
            Broadcast(KindArrive, pos, yaw);
            SpawnKind(KindArrive, pos, yaw, ZNet.GetUID());
        }

        /// <summary>도착 소리만 로컬에서 재생.</summary>
        internal static void PlayArriveSoundLocal() => ReturnAudio.PlayArriveLocal();

        /// <summary>출발 중단: 하던 출발 연출과 소리를 정리하고 다른 사람들에게도 알림.</summary>
        internal static void CancelDepart()
        {
            // Receivers ignore the zero position and yaw of a cancel and use only the sender UID.
            Broadcast(KindCancel, Vector3.zero, 0f);
            StopDepart(ZNet.GetUID());
            ReturnAudio.CancelCast(ZNet.GetUID());
        }

        /// <summary>출발 등록만 해제(정지 소리 없음).</summary>
        internal static void ReleaseDepart()
        {
            // Unlike CancelDepart, the instance is only untracked and not stopped, so it plays out
            // its lifetime, and peers are not told.
            ActiveDeparts.Remove(ZNet.GetUID());
            ReturnAudio.ReleaseCast(ZNet.GetUID());
        }

        // ========== 내부 ==========

        private static void StopDepart(long owner)
        {
            GameObject prev;
            // The entry is removed first, so a second call is a no-op; a destroyed instance
            // compares equal to null and only loses its entry.
            if (ActiveDeparts.TryGetValue(owner, out prev))
            {
                ActiveDeparts.Remove(owner);
                if (prev != null)
                {
                    // Particles already in flight on all children, inactive ones included, are
                    // cleared along with emission.
                    foreach (ParticleSystem ps in prev.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    UnityEngine.Object.Destroy(prev);
                }
            }
        }

        private static void Broadcast(int kind, Vector3 pos, float yaw)
        {
            // Without a routed RPC instance only the caller's local spawn happens.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Yaw rides in the Y component of a Vector3; OnReceive reads it back from data.y.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos,
                    new Vector3(0f, yaw, 0f));
            }
            catch (Exception ex)
            {
                // A failed broadcast is only logged; the caller still spawns and plays audio
                // locally.
                Plugin.Log.LogWarning($"[귀환연출] 브로드캐스트 실패: {ex.Message}");
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            if (sender == ZNet.GetUID()) return; // 로컬은 호출부에서 이미 생성
            // Checked before the distance test, so a depart seen while near is still cleared after
            // the local player moves more than 90 m away.
            if (kind == KindCancel) // 취소는 거리 무관하게 정리
            {
                StopDepart(sender);
                ReturnAudio.CancelCast(sender);
                return;
            }
            Player lp = Player.m_localPlayer;
            // Example: a sender 100 m away gives 10000 > 8100, so neither the effect nor its sound
            // plays.
            if (lp == null || (lp.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            SpawnKind(kind, pos, data.y, sender);
            // Depart audio is keyed by sender so a later cancel can stop it; arrive audio has no
            // key.
            if (kind == KindDepart) ReturnAudio.PlayCast(sender, pos);
            else if (kind == KindArrive) ReturnAudio.PlayArrive(pos);
        }

        private static void SpawnKind(int kind, Vector3 pos, float yaw, long owner)
        {
            if (kind == KindCancel) return; // 취소는 생성이 아닌 정리 동작
            bool depart = kind == KindDepart;
            GameObject go = Spawn(depart ? DepartPrefab : ArrivePrefab, pos, yaw, depart ? DepartLifetime : ArriveLifetime);
            // The fallback is not tracked, so a later cancel cannot stop it.
            if (go == null)
            {
                VFXManager.PlayVFXAtPosition(FallbackVfx, pos, 5.0f, 1.0f);
                return;
            }
            if (!depart) return; // 등록/정리 대상은 출발만
            // Depart instances destroyed after their lifetime compare equal to null; their keys
            // are gathered first because removing inside the foreach would throw.
            List<long> dead = null; // 순회 중 삭제 금지 → 파괴된 항목을 모은 뒤 제거
            foreach (KeyValuePair<long, GameObject> kv in ActiveDeparts)
                if (kv.Value == null) (dead ?? (dead = new List<long>())).Add(kv.Key);
            if (dead != null) foreach (long k in dead) ActiveDeparts.Remove(k);
            // A repeat depart by the same owner clears the older instance first, so each UID
            // tracks at most one.
            StopDepart(owner); // 이전 출발 연출 정리
            ActiveDeparts[owner] = go;
        }

        private static GameObject Spawn(string prefabName, Vector3 pos, float yaw, float lifetime)
        {
            try
            {
                GameObject prefab = Get(prefabName);
                if (prefab == null) return null;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw, 0f));
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
                // Scheduled destruction means an untracked instance still removes itself.
                UnityEngine.Object.Destroy(go, lifetime);
                return go;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[귀환연출] {prefabName} 재생 실패: {ex.Message} - 기본 VFX로 폴백");
                return null;
            }
        }

        internal static GameObject GetGatePrefab()
        {
            // Load or lookup exceptions become null, and the gate display then skips drawing.
            try { return Get(GatePrefab); } catch (Exception) { return null; }
        }

        private static GameObject Get(string prefabName)
        {
            if (!_tried) Load();
            if (_bundle == null) return null;
            GameObject cached;
            // A cached null is returned here too, so a failed prefab is not retried.
            if (Cache.TryGetValue(prefabName, out cached)) return cached;
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
                Plugin.Log.LogWarning($"[귀환연출] 번들에 프리팹이 없음: {prefabName} - 기본 VFX로 폴백");
            else
            {
                string bad;
                if (!ShadersSupported(prefab, out bad))
                {
                    // 셰이더 하나라도 이 API 미지원이면 폴백
                    Plugin.Log.LogWarning($"[귀환연출] 프리팹 {prefabName}의 셰이더 {bad}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음 - 기본 VFX로 폴백");
                    prefab = null;
                }
            }
            // Stored even when null so the warning above is not repeated.
            Cache[prefabName] = prefab;
            return prefab;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[귀환연출] returnfx 임베디드 리소스를 찾지 못함 - 기본 VFX로 폴백");
                        return;
                    }
                    // LoadFromMemory takes a byte array, so the whole resource is copied out
                    // first.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                // A null bundle leaves _tried set, so every later Get returns null.
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[귀환연출] returnfx 번들 로드 실패(이미 로드됐거나 버전 불일치) - 기본 VFX로 폴백");
                    return;
                }
                Plugin.Log.LogInfo($"[귀환연출] 번들 로드: 프리팹 {_bundle.GetAllAssetNames().Length}개, 그래픽 API={SystemInfo.graphicsDeviceType}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[귀환연출] 번들 로드 예외: {ex.Message} - 기본 VFX로 폴백");
                _bundle = null;
            }
        }

        /// <summary>미지원 셰이더가 하나라도 있으면 false.</summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Inactive children and every shared material are checked; null material slots are
            // skipped, and the first bad shader ends the search.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material mat in r.sharedMaterials)
                    if (mat != null && (mat.shader == null || !mat.shader.isSupported))
                    {
                        badShader = mat.shader != null ? mat.shader.name : "(null)";
                        return false;
                    }
            return true;
        }
    }

    /// <summary>
    /// 귀환 문 표시: 귀환 만료 시각이 남은 플레이어 머리 위에 ReturnFx_Gate 프리팹을 띄우고 매 프레임 위치를 따라가며,
    /// 만료되거나 대상이 사라지면 페이드아웃 후 제거. 로컬=귀환 버프 만료, 원격=ZDO 값 기준.
    /// </summary>
    internal static class ReturnGateDisplay
    {
        /// <summary>
        /// Used both when a gate is created and on every frame as it follows the player.
        /// </summary>
        internal const float GateHeight = 2.45f;     // 캐릭터 위치 기준 문 높이
        private const float TickInterval = 0.25f;    // 스캔 주기
        private const float FadeTime = 0.3f;
        /// <summary>
        /// Compared squared: 60 * 60 = 3600 against the squared distance from the main camera.
        /// </summary>
        private const float MaxDistance = 60f;       // 카메라에서 이보다 먼 문은 표시 안 함
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// One block shared by all gates; its color is set just before each gate's renderers
        /// receive it.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        /// <summary>
        /// Gates finds a player's gate during Scan; GateList allows indexed reverse iteration while
        /// removing. Create and Discard update both together.
        /// </summary>
        private static readonly Dictionary<Player, Gate> Gates = new Dictionary<Player, Gate>();
        private static readonly List<Gate> GateList = new List<Gate>();
        /// <summary>
        /// Incremented per scan; a gate whose stamp lags behind was not seen in the latest scan.
        /// </summary>
        private static int _stamp;
        /// <summary>
        /// Starts far in the past so the first EnsureStarted call starts the loop.
        /// </summary>
        private static float _beat = -999f;
        private static bool _warnedPrefab;
        private static bool _warnedError;

        internal static void EnsureStarted()
        {
            if (Plugin.Instance == null) return;
            // Run refreshes _beat every frame; if the loop stops at t=10, a call at t=10.5 returns
            // here and one at t=11.2 starts a new loop.
            if (Time.time - _beat < 1f) return; // 하트비트가 1초 안에 갱신됐으면 코루틴 생존
            // Set before starting so a second call within the same second does not start a second
            // loop.
            _beat = Time.time;
            Plugin.Instance.StartCoroutine(Run());
        }

        private static System.Collections.IEnumerator Run()
        {
            // Zero makes the first frame scan at once.
            float nextTick = 0f;
            while (true)
            {
                _beat = Time.time; // 코루틴 생존 하트비트
                // Errors are caught inside the loop so a failing frame does not end the coroutine;
                // the yield stays outside because C# forbids yield in a try with a catch.
                try
                {
                    if (Time.time >= nextTick)
                    {
                        nextTick = Time.time + TickInterval;
                        Scan();
                    }
                    // Runs every frame, while scanning happens only every 0.25 s.
                    UpdateFrame(Time.deltaTime);
                }
                catch (Exception ex)
                {
                    if (!_warnedError) { _warnedError = true; Plugin.Log.LogWarning($"[귀환문] 갱신 오류(이후 동일 오류는 생략): {ex.Message}"); }
                }
                yield return null;
            }
        }

        private static void Scan()
        {
            _stamp++;
            Camera main = Camera.main;
            // With no main camera the distance filter is skipped and every player with a future
            // expiry gets a gate.
            bool camOk = main != null;
            Vector3 camPos = camOk ? main.transform.position : Vector3.zero;
            // UTC ticks, the unit of the expiry values compared below.
            long now = DateTime.UtcNow.Ticks;
            Player local = Player.m_localPlayer;

            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null) continue;
                long until = 0L;
                if (p == local)
                {
                    // 로컬: 유효한 귀환 만료 시각을 ZDO에 기록
                    long expiry = ReturnBuff.GetValidExpiryTicks(p);
                    // Written before the death check, so the ZDO gets the expiry even while the
                    // local gate is hidden.
                    ReturnBuff.WriteGate(p, expiry);
                    if (!p.IsDead()) until = expiry; // 사망 시 문 표시 안 함
                }
                else
                {
                    // 원격: ZDO에 기록된 만료 시각
                    ZNetView nv = p.GetComponent<ZNetView>();
                    // A missing or invalid view leaves until at 0, which the next check skips.
                    if (nv != null && nv.IsValid()) until = nv.GetZDO().GetLong(ReturnBuff.GateZdoHash, 0L);
                }
                // An expiry of 0 or any past time means no gate this scan.
                if (until <= now) continue;
                if (camOk && (p.transform.position - camPos).sqrMagnitude > MaxDistance * MaxDistance) continue;

                Gate g;
                if (!Gates.TryGetValue(p, out g))
                {
                    g = Create(p);
                    // No entry is kept, so the next scan tries again, with the warning logged only
                    // once.
                    if (g == null) continue;
                }
                g.until = until;
                g.stamp = _stamp;
                // A gate that had begun fading is revived if its player is seen again with a
                // future expiry.
                g.fadingOut = false;
            }
            // Gates not refreshed this scan, because the player is gone, expired or too far, start
            // fading.
            for (int i = 0; i < GateList.Count; i++) if (GateList[i].stamp != _stamp) GateList[i].fadingOut = true;
        }

        private static void UpdateFrame(float dt)
        {
            if (GateList.Count == 0) return;
            long now = DateTime.UtcNow.Ticks;
            // Walks backwards because Discard removes at index i.
            for (int i = GateList.Count - 1; i >= 0; i--)
            {
                Gate g = GateList[i];
                // A destroyed player or gate object is dropped at once with no fade.
                if (g.go == null || g.player == null) { Discard(i, g, false); continue; }
                g.go.transform.position = g.player.transform.position + Vector3.up * GateHeight;
                // Expiry is checked every frame, so fading starts without waiting for the next
                // scan.
                if (g.until - now <= 0L) g.fadingOut = true;
                // At 60 fps the step is about 0.0167 / 0.3 = 0.056, so a full fade takes about 18
                // frames, or 0.3 s.
                g.alpha = Mathf.MoveTowards(g.alpha, g.fadingOut ? 0f : 1f, dt / FadeTime);
                ApplyAlpha(g, g.alpha);
                if (g.fadingOut && g.alpha <= 0f) Discard(i, g, true);
            }
        }

        private static void Discard(int index, Gate g, bool stopParticles)
        {
            if (g.go != null)
            {
                // Particles are cleared only after a completed fade; on an immediate drop the gate
                // object may already be gone.
                if (stopParticles)
                    for (int i = 0; i < g.systems.Length; i++) if (g.systems[i] != null) g.systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                UnityEngine.Object.Destroy(g.go);
            }
            Gates.Remove(g.player);
            GateList.RemoveAt(index);
        }

        private static Gate Create(Player p)
        {
            try
            {
                GameObject prefab = ReturnFxVFX.GetGatePrefab();
                if (prefab == null)
                {
                    if (!_warnedPrefab) { _warnedPrefab = true; Plugin.Log.LogWarning("[귀환문] ReturnFx_Gate 프리팹을 쓸 수 없어 문 표시를 생략함"); }
                    return null;
                }
                GameObject go = UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.up * GateHeight, Quaternion.identity);
                Gate g = new Gate
                {
                    player = p,
                    go = go,
                    systems = go.GetComponentsInChildren<ParticleSystem>(true),
                    renderers = go.GetComponentsInChildren<ParticleSystemRenderer>(true)
                };
                for (int i = 0; i < g.systems.Length; i++) g.systems[i].Play(true);
                // New gates start invisible and UpdateFrame fades them in.
                ApplyAlpha(g, 0f);
                Gates[p] = g;
                GateList.Add(g);
                return g;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[귀환문] 문 생성 실패: {ex.Message}");
                return null;
            }
        }

        private static void ApplyAlpha(Gate g, float a)
        {
            // appliedAlpha starts at -1, so the first call, even with 0, always applies; a steady
            // alpha of 1 then skips every frame.
            if (Mathf.Approximately(g.appliedAlpha, a)) return;
            g.appliedAlpha = a;
            Block.SetColor(ColorId, new Color(1f, 1f, 1f, a));
            for (int i = 0; i < g.renderers.Length; i++) if (g.renderers[i] != null) g.renderers[i].SetPropertyBlock(Block);
        }

        private class Gate
        {
            public Player player;
            public GameObject go;
            public ParticleSystem[] systems;
            public ParticleSystemRenderer[] renderers; // 캐시: 매프레임 GetComponentsInChildren 할당 제거
            /// <summary>
            /// Return expiry in UTC ticks; stamp is the last scan that saw the player.
            /// </summary>
            public long until;
            public float alpha;
            public bool fadingOut;
            public int stamp;
            public float appliedAlpha = -1f; // 값이 바뀔 때만 SetPropertyBlock
        }
    }
}
