using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 스킬 「꿰뚫는 창-돌진」 이펙트. Spear_Rush 프리팹은 임베디드 AssetBundle에서 로드.
    //
    // 네트워크 동기: 시작/끝 지점과 창 끝 오프셋을 InvokeRoutedRPC로 보내고,
    // 각 클라이언트가 같은 경로를 따라 이펙트를 보간 이동시킨다.
    //
    // 창 오브젝트를 옮겨도 파티클이 남으므로 렌더러마다 _FogBaseY를 시작 지점 높이로 고정한다.
    //
    // 돌진(PlayCharge)은 창 끝이 목표 반경 3m 원에 처음 닿는 지점에서 멈춘다.
    // Ease 비트는 이동을 감속(ease-out)시키고, Pitch 비트는 이동 방향의 높이 성분을 유지한다.
    internal static class SpearRushVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.spearrush";
        private const string PrefabName = "Spear_Rush";
        private const float DashSeconds = 0.33f;
        private const float FadeOutSeconds = 1.4f;
        private const float ReceiveMaxDistance = 90f;
        private const float DefaultTipForward = 2.2f;
        private const float DefaultTipHeight = 1.2f;
        private const float FlagStep = 100f; // 돌진 비트 배수(0이면 일반 돌진)
        internal const int FlagEase = 1;
        private const int FlagPitch = 2;
        // 경사 돌진의 기울기가 이보다 크면 먼지/링 자식 이펙트를 끈다.
        private const float SteepPitch = 0.34f;
        // 돌진 창 끝이 닿는 순간 멈추는 목표 반경.
        private const float ChargeHitRadius = 3f;
        private const float MinChargeLength = 1.5f;
        private const float MinChargeEffectSeconds = 0.2f;
        internal const string RpcName = "CaptainVFX_SpearRush";

        private static AssetBundle _bundle;
        private static bool _tried;
        private static GameObject _prefab;
        private static UnityEngine.Audio.AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        internal static void Play(Player player, Vector3 start, Vector3 end, Vector3 dir, float duration, float fallbackTipForward = DefaultTipForward, int flags = 0)
        {
            if (player == null) return;
            // (Flag Pitch의 기울기는 이동 벡터에서 도출.)
            Vector3 delta = end - start;
            // Without pitch, only horizontal movement counts. Under 0.5 m, end is pushed 0.5 m
            // along dir so Spawn still has a direction.
            if ((flags & FlagPitch) == 0) delta.y = 0f;
            if (delta.sqrMagnitude < 0.25f) end = start + dir * 0.5f;
            EstimateTip(player, dir, start, fallbackTipForward, out float tipForward, out float tipHeight);
            // Remote copies get the mode packed as duration + 100 * flags, so duration must stay
            // under FlagStep. Example: 0.25 s with Ease|Pitch (3) sends 300.25. With no flags it
            // sends 0, and receivers then play DashSeconds instead of this duration.
            Broadcast(start, end, tipForward, tipHeight, flags == 0 ? 0f : duration + FlagStep * flags);
            Spawn(start, end, tipForward, tipHeight, duration, flags);
        }

        /// <summary>
        /// 돌진 전용: 이펙트 창 끝이 목표 반경 ChargeHitRadius의 원에 처음 닿는 지점에서 멈춘다.
        /// 이미 반경 안이면 최소 길이만큼만 진행한다. 지속시간은 ease-out 곡선에서 그 지점에
        /// 도달하는 시간으로 단축된다(최소 MinChargeEffectSeconds).
        /// </summary>
        internal static void PlayCharge(Player player, Vector3 start, Vector3 endPos, Character target,
                                        float fullDuration, float fallbackTipForward)
        {
            if (player == null || target == null) return;
            Vector3 toEnd = endPos - start;
            float dist = toEnd.magnitude;
            if (dist < 0.5f) return; // 너무 짧으면 이펙트 생략
            Vector3 dir = toEnd / dist;
            EstimateTip(player, dir, start, fallbackTipForward, out float tipForward, out _);
            Vector3 f = start + dir * tipForward - target.transform.position;
            // This is a ray-sphere test with normalized dir. It solves t² + 2(f·d)t + (|f|² − r²)
            // = 0, and fSq ≤ 0 means the tip is already inside the 3 m sphere around the target.
            float fDotD = Vector3.Dot(f, dir), fSq = f.sqrMagnitude - ChargeHitRadius * ChargeHitRadius;
            float hit = dist;
            if (fSq <= 0f) hit = 0f;
            else
            {
                float d = fDotD * fDotD - fSq;
                if (d >= 0f)
                {
                    // The nearer root is where the tip first touches the sphere. Example: a target
                    // 10 m ahead of the tip gives fDotD = −10, fSq = 91, d = 9, so t = 7.
                    float t = -fDotD - Mathf.Sqrt(d);
                    if (t >= 0f && t < dist) hit = t;
                }
            }
            // Even from inside the sphere the effect advances 1.5 m, or the whole path if it is
            // shorter than that.
            hit = Mathf.Clamp(hit, Mathf.Min(MinChargeLength, dist), dist);
            // A hit within 1 cm of the end counts as the full path and keeps the full duration.
            float effectSeconds = hit >= dist - 0.01f
                ? fullDuration
                : Mathf.Max(MinChargeEffectSeconds, fullDuration * (1f - Mathf.Sqrt(Mathf.Max(0f, 1f - hit / dist))));
            Play(player, start, start + dir * hit, dir, effectSeconds, fallbackTipForward, FlagEase | FlagPitch);
        }

        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");

        // VisEquipment의 비공개 필드라 리플렉션으로 읽는다. 실패하면 기본값으로 진행.
        private static readonly FieldInfo RightItemField =
            typeof(VisEquipment).GetField("m_rightItemInstance", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// 창 끝 오프셋(전방 거리·높이) 추정: 손에 든 무기 인스턴스의 렌더러 바운드를
        /// 돌진 방향으로 투영한 끝점. 범위(전방 1~3.5m, 높이 0.6~2.2m)를 벗어나면 기본값 유지.
        /// </summary>
        private static void EstimateTip(Player player, Vector3 dir, Vector3 start,
                                        float fallbackTipForward, out float tipForward, out float tipHeight)
        {
            tipForward = fallbackTipForward;
            tipHeight = DefaultTipHeight;
            try
            {
                var ve = player.GetComponent<VisEquipment>();
                var weapon = ve != null ? RightItemField?.GetValue(ve) as GameObject : null;
                if (weapon == null) return;
                bool first = false;
                Bounds b = default;
                foreach (var r in weapon.GetComponentsInChildren<Renderer>())
                {
                    // Only mesh renderers count, so trails and particles don't stretch the bounds.
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue; // 트레일 등 제외
                    if (!first) { b = r.bounds; first = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (!first) return;
                // 월드 바운드를 돌진 방향으로 투영한 근사.
                Vector3 ex = b.extents;
                // This is the half-size of the world AABB along dir, so p is roughly the bound's
                // farthest point in the dash direction. Example: extents (0.1, 0.1, 1) along +z
                // give 1.
                float radius = Mathf.Abs(dir.x) * ex.x + Mathf.Abs(dir.y) * ex.y + Mathf.Abs(dir.z) * ex.z;
                Vector3 p = b.center + dir * radius;
                float fwd = Vector3.Dot(p - start, dir);
                float up = p.y - start.y;
                // Values outside these ranges keep the defaults, since the bounds may cover more
                // than the spear.
                if (fwd >= 1f && fwd <= 3.5f) tipForward = fwd;
                if (up >= 0.6f && up <= 2.2f) tipHeight = up;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[꿰뚫는 창 VFX] 무기 끝 추정 실패, 기본값 사용: {e.Message}");
            }
        }

        private static void Broadcast(Vector3 start, Vector3 end, float tipForward, float tipHeight, float mode)
        {
            // mode: 플래그가 없으면 0, 있으면 duration + 100*flags.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName,
                    start, end, new Vector3(tipForward, tipHeight, mode));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[꿰뚫는 창 VFX] 브로드캐스트 실패: {e.Message}");
            }
        }

        internal static void OnReceive(long sender, Vector3 start, Vector3 end, Vector3 tip)
        {
            // The caster already spawned its own copy in Play, so its own broadcast is ignored
            // here.
            if (sender == ZNet.GetUID()) return;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            if ((localPlayer.transform.position - start).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            // mode = duration + 100*(Flag) — Flag 2는 Pitch만, 1은 Ease만
            int flags = Mathf.FloorToInt(tip.z / FlagStep + 0.0001f);
            float dur = tip.z - flags * FlagStep;
            if (dur < 0.05f) dur = DashSeconds; // 플래그 없는 송신은 기본 돌진 시간
            // Received offsets are clamped to 1–3.5 m forward and 0.6–2.2 m up, so bad packets
            // can't place the effect far off.
            Spawn(start, end, Mathf.Clamp(tip.x, 1f, 3.5f), Mathf.Clamp(tip.y, 0.6f, 2.2f), dur, flags);
        }

        private static bool Spawn(Vector3 start, Vector3 end, float tipForward, float tipHeight, float duration, int flags)
        {
            try
            {
                Player localPlayer = Player.m_localPlayer;
                var prefab = GetPrefab();
                if (localPlayer == null || prefab == null) return false;
                bool pitch = (flags & FlagPitch) != 0;
                Vector3 dir = end - start;
                if (!pitch) dir.y = 0f; // 수평을 바라보게
                if (dir.sqrMagnitude < 0.01f) return false;
                dir.Normalize();

                GameObject go = Object.Instantiate(prefab, start + Vector3.up * tipHeight + dir * tipForward, Quaternion.LookRotation(dir));
                // This is a backup timer. The coroutine runs on the local player and stops if that
                // object goes away, but this Destroy still removes the effect.
                Object.Destroy(go, duration + FadeOutSeconds + 2f);
                // 전투 SFX와 같은 오디오 믹서 그룹으로 보내고 클라 SFX 볼륨 설정을 반영한다.
                var sfxGroup = GetSfxGroup();
                foreach (var aud in go.GetComponentsInChildren<AudioSource>(true))
                {
                    if (sfxGroup != null) aud.outputAudioMixerGroup = sfxGroup;
                    // Each instance is fresh from the prefab, so scaling its volume never
                    // compounds.
                    aud.volume *= JaldaRel.SkillTree.SkillTreeConfig.SfxMasterValue;
                }
                // dir is normalized, so dir.y is the sine of the pitch. 0.34 is roughly 20
                // degrees.
                if (pitch && Mathf.Abs(dir.y) > SteepPitch)
                {
                    // 경사가 큰 돌진에서는 먼지/링 자식 이펙트를 끈다.
                    foreach (string child in new[] { "Dust", "RingStart", "RingEnd" })
                    {
                        var t = go.transform.Find(child);
                        if (t != null) t.gameObject.SetActive(false);
                    }
                }
                localPlayer.StartCoroutine(Move(go, start, end, dir, tipForward, tipHeight, duration,
                                                (flags & FlagEase) != 0));
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[꿰뚫는 창 VFX] 재생 실패: {e.Message}");
                return false;
            }
        }

        private static IEnumerator Move(GameObject go, Vector3 start, Vector3 end, Vector3 dir,
                                        float tipForward, float tipHeight, float duration, bool easeOut)
        {
            var block = new MaterialPropertyBlock();
            // All particle renderers keep the start height as their fog base, even as the object
            // moves.
            block.SetFloat(FogBaseY, start.y);
            foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                r.SetPropertyBlock(block);

            Vector3 offset = Vector3.up * tipHeight + dir * tipForward;
            float t = 0f;
            while (go != null && t < duration)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / duration);
                // 기본 돌진은 선형, Ease면 감속(ease-out).
                float k = easeOut ? 1f - (1f - p) * (1f - p) : p;
                go.transform.position = Vector3.Lerp(start, end, k) + offset;
                yield return null;
            }
            if (go == null) yield break;
            // The loop can exit with p just below 1, so this snaps the effect exactly onto end.
            go.transform.position = end + offset;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(go, FadeOutSeconds);
        }

        /// <summary>
        /// 전투 SFX(oozebomb explosion)와 같은 오디오 믹서 그룹.
        /// </summary>
        private static UnityEngine.Audio.AudioMixerGroup GetSfxGroup()
        {
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            var src = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            // _sfxGroupTried stays false here, so a later call can retry. Once the prefab is
            // found, a missing group stays null for good.
            if (src == null) return null; // 프리팹 캐시 미준비 — 다음에 다시 시도(시도 횟수 소진 안 함)
            _sfxGroupTried = true;
            var aud = src.GetComponentInChildren<AudioSource>(true);
            if (aud != null) _sfxGroup = aud.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static GameObject GetPrefab()
        {
            if (_prefab != null) return _prefab;
            if (!_tried) Load();
            return _prefab;
        }

        private static void Load()
        {
            // This is set before loading so that any failure, including an exception, is never
            // retried.
            _tried = true;
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[꿰뚫는 창 VFX] spearrush 임베디드 리소스를 찾지 못함 — 돌진 이펙트 없음");
                        return;
                    }
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[꿰뚫는 창 VFX] spearrush 번들 로드 실패(이미 로드됐거나 버전 불일치) — 돌진 이펙트 없음");
                    return;
                }
                var prefab = _bundle.LoadAsset<GameObject>(PrefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("[꿰뚫는 창 VFX] 번들에 프리팹이 없음: Spear_Rush — 돌진 이펙트 없음");
                    return;
                }
                // 현재 그래픽 API에서 지원되지 않는 셰이더가 있으면 이펙트 생략
                if (!ShadersSupported(prefab, out string badShader))
                {
                    Plugin.Log.LogWarning($"[꿰뚫는 창 VFX] 셰이더 {badShader}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음 — 돌진 이펙트 없음");
                    return;
                }
                _prefab = prefab;
                Plugin.Log.LogInfo($"[꿰뚫는 창 VFX] 번들 로드: 에셋 {string.Join(", ", _bundle.GetAllAssetNames())}, 그래픽 API={SystemInfo.graphicsDeviceType}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[꿰뚫는 창 VFX] 번들 로드 예외: {e.Message} — 돌진 이펙트 없음");
                _prefab = null;
            }
        }

        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // A missing shader counts as unsupported, which drops the whole effect.
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        badShader = m.shader != null ? m.shader.name : "(null)";
                        return false;
                    }
                }
                // The particle trail material is checked separately from the renderer's main
                // materials.
                if (r is ParticleSystemRenderer psr && psr.trailMaterial is Material tm
                    && (tm.shader == null || !tm.shader.isSupported))
                {
                    badShader = tm.shader != null ? tm.shader.name : "(null)";
                    return false;
                }
            }
            return true;
        }
    }
}
