/*
 * Plays the storm-strike skill's visuals and sounds on the caster and on nearby clients. The first
 * read of Ready loads an embedded asset bundle once and pulls six prefabs from it; any prefab that
 * is missing or uses an unsupported shader stays null. PlayStorm packs the storm parameters into
 * one int and two floats, broadcasts them, and starts a per-frame coroutine on the local player
 * that moves one vortex per dagger along RogueStormStrike's timeline. Register must run before any
 * client can receive: OnReceive drops its own echoes and far-away events, decodes the payload, and
 * runs the same coroutine in non-caster mode. Without the bundle, only the caster gets a vanilla
 * spawn effect at the start and end.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using JaldaRel.SkillTree;
using JaldaRel.Audio;
using UnityEngine;

namespace JaldaRel.VFX;

/// <summary>
/// 폭풍일격 VFX 번들 로더 + 드라이버.
///
/// 임베디드 번들에서 시전·Vortex·단검·히트·복귀·종료 프리팹을 읽어 소용돌이를 구동하고,
/// 스톰 시작·히트·낙하 효과는 RPC 하나(<see cref="RpcName"/>)로 가까운 플레이어들에게 방송한다.
/// 번들이 없거나 손상되면 효과 없이(로그 한 줄) 바닐라 경로로 동작한다.
/// </summary>
internal static class StormStrikeVFX
{
    /// <summary>
    /// Name of the manifest resource embedded in this assembly that holds the bundle bytes.
    /// </summary>
    const string ResourceName = "JaldaRel.asset.Resources.stormstrike";
    // Bundle prefab names must match the bundle.
    const string CastName   = "StormStrike_Cast";
    const string VortexName = "StormStrike_Vortex";
    const string DaggerName = "StormStrike_Dagger";
    const string HitName    = "StormStrike_Hit";
    const string ReturnName = "StormStrike_Return";
    const string EndName    = "StormStrike_End";

    /// <summary>
    /// Sender and receivers must use the same RPC name, since Register binds OnReceive to it.
    /// </summary>
    internal const string RpcName = "CST_StormStrikeFx";
    /// <summary>
    /// Compared as a squared distance in OnReceive (8100), so no square root is taken.
    /// </summary>
    const float ReceiveMaxDistance = 90f;
    /// <summary>
    /// Kind ids sit in the low 4 bits of the broadcast int, next to the packed storm fields.
    /// </summary>
    const int KindStorm = 0;
    const int KindHit   = 1;
    const int KindSlam  = 2;
    /// <summary>
    /// Hit effects closer together than this many seconds are dropped; the -10 start value lets the
    /// first hit always play.
    /// </summary>
    const float MinHitFxInterval = 0.08f;

    static float _lastHitFxTime = -10f;

    internal static void PlayCastSound(Vector3 pos)
    {
        // Uses the vanilla sword-swing sound only when the custom cast audio reports that it did
        // not play.
        if (StormStrikeAudio.PlayCast(pos)) return;
        VFXManager.PlayVFXMultiplayer("", "sfx_sword_swing", pos, Quaternion.identity, 1.5f, 1f);
    }

    internal static void PlaySlamSound(Vector3 pos)
    {
        // The slam is broadcast only when local audio played, and receivers only replay the slam
        // audio.
        if (StormStrikeAudio.PlaySlam(pos)) Broadcast(KindSlam, pos, Vector3.zero);
    }

    // --- Networked drivers -------------------------------------------------
    internal static void Register()
    {
        ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
    }

    /// <summary>
    /// 발사체 히트 비주얼. 짧은 간격 안의 연속 히트는 생략하고, 재생하면 다른 클라에도 방송한다.
    /// 번들이 없으면 false를 돌려준다.
    /// </summary>
    internal static bool PlayHit(Vector3 point)
    {
        // False tells the caller that no bundle hit effect exists; a throttled hit still returns
        // true, so the caller does not fall back.
        if (!Ready || _hit == null) return false;
        if (Time.time - _lastHitFxTime < MinHitFxInterval) return true;
        _lastHitFxTime = Time.time;
        SpawnOnce(_hit, point, 1.2f);
        Broadcast(KindHit, point, Vector3.zero);
        return true;
    }

    /// <summary>
    /// 스톰 시작: 페이로드를 방송하고 사운드를 재생한 뒤 시전자 쪽 소용돌이 구동을 시작한다.
    /// </summary>
    internal static void PlayStorm(JaldaRel.SkillTree.RogueStormStrike.StormParams p)
    {
        // Broadcast happens before the local audio and drive, and the drive runs with isCaster
        // true.
        Broadcast(EncodeKind(KindStorm, p), p.origin, new Vector3(p.yawDeg, EncodeRangeAoe(p), EncodeSpeedSwirl(p)));
        StormStrikeAudio.PlayStorm(p);
        StartDrive(p, true);
    }

    // 방송 페이로드: pos = 기준점. kind bits 0-3=kind, 4-8=count, 9-16=returnDuration(*10),
    // 17-23=launchStagger units, 24-31=returnStagger units.
    // data.x = yaw(도), data.y = range | aoeRadius<<10 | startDelay<<18,
    // data.z = speed | swirlRadius<<10 | swirlRate<<16.
    static int EncodeKind(int kind, JaldaRel.SkillTree.RogueStormStrike.StormParams p)
    {
        // Clamps keep each field inside its bit slot: count 1..16 fits bits 4-8, and
        // returnDuration 1.5 becomes 15 ticks in bits 9-16.
        int count = Mathf.Clamp(p.count, 1, 16);
        int retTicks = Mathf.Clamp(Mathf.RoundToInt(p.returnDuration * 10f), 1, 250);
        uint bits = (uint)((kind & 0xF)
            | (count << 4)
            | (retTicks << 9)
            | (JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeUnits(p.launchStagger) << 17)
            | (JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeReturnUnits(p.returnStagger) << 24));
        // Bit 31 can be set by the return stagger, so the cast is unchecked; the receiver reads it
        // back as a uint.
        return unchecked((int)bits);
    }

    static float EncodeRangeAoe(JaldaRel.SkillTree.RogueStormStrike.StormParams p)
    {
        // Range (10 bits), aoe radius (8) and start delay (6) use 24 bits, the most a float stores
        // exactly, so the value survives travelling as data.y.
        int bitsF = JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeRangeUnits(p.range)
                  | (JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeAoeRadiusUnits(p.aoeRadius) << 10)
                  | (JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeStartDelayUnits(p.startDelay) << 18);
        return bitsF;
    }

    /// <summary>
    /// Speed (10 bits), swirl radius (6) and swirl rate (6) use 22 bits, which a float holds
    /// exactly as data.z.
    /// </summary>
    static float EncodeSpeedSwirl(JaldaRel.SkillTree.RogueStormStrike.StormParams p)
    {
        int bits = JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeSpeedUnits(p.speed)
                 | (JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeSwirlRadiusUnits(p.swirlRadius) << 10)
                 | (JaldaRel.SkillTree.RogueStormStrike.StormParams.QuantizeSwirlRateUnits(p.swirlRate) << 16);
        return bits;
    }

    static void Broadcast(int kind, Vector3 pos, Vector3 data)
    {
        // With no routed RPC instance the broadcast is skipped quietly.
        if (ZRoutedRpc.instance == null) return;
        // Target 0 addresses all peers, the sender included, which is why OnReceive filters out
        // its own id.
        try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, kind, pos, data); }
        catch (Exception e) { Plugin.Log.LogWarning($"[폭풍일격] VFX 방송 실패: {e.Message}"); }
    }

    internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
    {
        try
        {
            if (sender == ZNet.GetUID()) return;                 // 시전자는 로컬 실행이 이미 처리
            var me = Player.m_localPlayer;
            // Events more than 90 units from the local player, or arriving with no local player,
            // are ignored.
            if (me == null || (me.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            uint bitsK = (uint)kind;
            int actualKind = kind & 0xF;
            if (actualKind == KindSlam)
            {
                StormStrikeAudio.PlaySlam(pos);
                return;
            }
            if (actualKind == KindHit)
            {
                // Remote hit effects are neither throttled nor rebroadcast, and are skipped when
                // the bundle or hit prefab is missing.
                if (Ready && _hit != null) SpawnOnce(_hit, pos, 1.2f);
                return;
            }
            if (actualKind != KindStorm) return;                 // 방송 레이어는 현재 Storm/Hit/Slam 전용
            // Each field is masked and clamped to the encoder's ranges before use. For example,
            // data.y low bits of 125 give range 12.5, and values below 10 are raised to 10.
            var p = new JaldaRel.SkillTree.RogueStormStrike.StormParams
            {
                origin = pos,
                yawDeg = data.x,
                range = Mathf.Clamp((int)data.y & 0x3FF, 10, 0x190) / 10f,
                aoeRadius = Mathf.Clamp(((int)data.y >> 10) & 0xFF, 10, 0xC8) / 10f,
                startDelay = JaldaRel.SkillTree.RogueStormStrike.StormParams.UnitsToStartDelay(Mathf.Clamp(((int)data.y >> 18) & 0x3F, 0, 63)),
                speed = Mathf.Clamp((int)data.z & 0x3FF, 10, 0x320) / 10f,
                swirlRadius = Mathf.Clamp(((int)data.z >> 10) & 0x3F, 0, 50) / 10f,
                swirlRate = Mathf.Clamp(((int)data.z >> 16) & 0x3F, 0, 60) / 20f,
                count = Mathf.Clamp((int)(bitsK >>> 4) & 0x1F, 1, 16),
                returnDuration = Mathf.Clamp((int)((bitsK >> 9) & 0xFF) / 10f, 0.1f, 25f),
                launchStagger = JaldaRel.SkillTree.RogueStormStrike.StormParams.UnitsToStagger(Mathf.Clamp((int)(bitsK >>> 17) & 0x7F, 0, 100)),
                returnStagger = JaldaRel.SkillTree.RogueStormStrike.StormParams.UnitsToStagger(Mathf.Clamp((int)(bitsK >>> 24), 0, 150)),
            };
            // Remote clients hear the cast and storm audio even without the bundle; only the
            // visual drive depends on Ready.
            StormStrikeAudio.PlayCast(p.origin);
            StormStrikeAudio.PlayStorm(p);
            if (Ready) StartDrive(p, false);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[폭풍일격] VFX 수신 실패: {e.Message}"); }
    }

    static void StartDrive(JaldaRel.SkillTree.RogueStormStrike.StormParams p, bool isCaster)
    {
        var me = Player.m_localPlayer;
        if (me == null) return;
        // The coroutine is hosted on the local player, so Unity stops it if that player object is
        // destroyed or deactivated.
        me.StartCoroutine(Drive(p, isCaster));
    }

    static IEnumerator Drive(JaldaRel.SkillTree.RogueStormStrike.StormParams p, bool isCaster)
    {
        // A bundle is of no use here without the vortex prefab, so that case takes the vanilla
        // path too.
        bool hasBundle = Ready && _vortex != null;
        if (!hasBundle)
        {
            // 번들이 없으면 시전자만 바닐라 이펙트로 시작·종료를 표시
            if (!isCaster) yield break;
            VFXManager.PlayVFXMultiplayer("vfx_spawn_small", "", p.origin + Vector3.up * 0.5f, Quaternion.identity, 1.5f, 1f);
            yield return new WaitForSeconds(p.TotalTime);
            VFXManager.PlayVFXMultiplayer("vfx_spawn_small", "", p.origin + Vector3.up * 0.5f, Quaternion.identity, 1.5f, 1f);
            yield break;
        }

        float total = p.TotalTime;
        float[] launchDelays = JaldaRel.SkillTree.RogueStormStrike.LaunchDelays(p);
        float[] returnDelays = JaldaRel.SkillTree.RogueStormStrike.ReturnDelays(p);
        // Cast effect scaled to the area: an aoe radius of 8 gives scale 1, and 4 gives 0.5.
        SpawnOnce(_cast, p.origin, 2.5f, p.aoeRadius / 8f);

        int n = Mathf.Max(1, p.count);
        var vortices = new GameObject[n];
        var tails = new GameObject[n];
        var started = new bool[n];
        var finished = new bool[n];
        float startTime = Time.time;

        // One pass per frame until the total storm time; each dagger waits for its launch delay,
        // spawns once, follows its path, and finishes at the end of its own timeline.
        while (true)
        {
            float elapsed = Time.time - startTime;
            if (elapsed >= total) break;

            for (int i = 0; i < n; i++)
            {
                if (finished[i]) continue;
                float t = elapsed - launchDelays[i];
                if (t < 0f) continue;

                if (!started[i])
                {
                    started[i] = true;
                    // The spawn point is the path position at t = 0; the returning flag is not
                    // needed here.
                    Vector3 spawnPos = JaldaRel.SkillTree.RogueStormStrike.GetWorldPosition(p, i, 0f, returnDelays[i], out bool _);
                    vortices[i] = UnityEngine.Object.Instantiate(_vortex, spawnPos, Quaternion.identity);
                    if (_dagger != null) UnityEngine.Object.Instantiate(_dagger, vortices[i].transform);
                    // Timed destroy as a backstop, in case the coroutine stops before FinishVortex
                    // runs.
                    UnityEngine.Object.Destroy(vortices[i], total + 2f);
                }

                // Once past its timeline length the vortex is retired once and never touched
                // again.
                if (t >= p.TimelineLength(returnDelays[i]))
                {
                    FinishVortex(vortices[i], tails[i]);
                    finished[i] = true;
                    continue;
                }

                // The vortex may already be gone through the timed destroy or outside code, so
                // there is nothing to move.
                if (vortices[i] == null) continue;
                vortices[i].transform.position = JaldaRel.SkillTree.RogueStormStrike.GetWorldPosition(p, i, t, returnDelays[i], out bool returning);
                // The return tail is attached once, on the first frame the path reports returning,
                // and rides as a child of the vortex.
                if (returning && tails[i] == null && _return != null)
                {
                    try
                    {
                        var tail = UnityEngine.Object.Instantiate(_return, vortices[i].transform);
                        tail.transform.localPosition = Vector3.zero;
                        tail.transform.localRotation = Quaternion.identity;
                        tails[i] = tail;
                        UnityEngine.Object.Destroy(tail, total + 4f);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"[폭풍일격] 복귀 꼬리 생성 실패: {e.Message}"); }
                }
            }
            yield return null;
        }

        // Vortices whose timelines outlast the total time are retired here before the end effect
        // plays.
        for (int i = 0; i < n; i++)
            if (!finished[i]) FinishVortex(vortices[i], tails[i]);
        SpawnOnce(_end, p.origin, 2.5f);
    }

    static void FinishVortex(GameObject vortex, GameObject tail)
    {
        if (tail != null)
        {
            // The tail is detached with its world pose kept, so destroying the vortex does not
            // take it along. Stopping emission lets the particles already emitted fade out over
            // 1.5 s.
            tail.transform.SetParent(null, true);
            foreach (var ps in tail.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(tail, 1.5f);
        }
        // Destroying the vortex also removes the dagger parented to it.
        if (vortex != null) UnityEngine.Object.Destroy(vortex);
    }

    static void SpawnOnce(GameObject prefab, Vector3 pos, float life, float scale = 1f)
    {
        // A null prefab is a no-op; scale applies uniformly, and only when it differs from 1.
        if (prefab == null) return;
        try
        {
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (scale != 1f) go.transform.localScale = Vector3.one * scale;
            UnityEngine.Object.Destroy(go, life);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[폭풍일격] VFX 재생 실패: {e.Message}"); }
    }

    // ------------------------------------------------------------------
    // AssetBundle loading + fallback detection
    // ------------------------------------------------------------------

    static AssetBundle _bundle;
    static bool _tried;
    static GameObject _cast, _vortex, _dagger, _hit, _return, _end;

    static bool Ready
    {
        // _tried makes Load run at most once, so a failed load is never retried; Ready means the
        // bundle loaded, even if some prefabs are null.
        get { if (!_tried) Load(); return _bundle != null; }
    }

    static void Load()
    {
        _tried = true;
        try
        {
            int count;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (s == null) { Plugin.Log.LogWarning("[폭풍일격] stormstrike resource not found - fallback to vanilla VFX"); return; }
                // The resource stream is copied into a byte array because the bundle is loaded
                // from memory.
                var ms = new MemoryStream();
                s.CopyTo(ms);
                _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
            }
            if (_bundle == null)
            {
                Plugin.Log.LogWarning("[폭풍일격] stormstrike bundle load failed - fallback to vanilla VFX");
                return;
            }
            _cast   = LoadPrefab(CastName);
            _vortex = LoadPrefab(VortexName);
            _dagger = LoadPrefab(DaggerName);
            _hit    = LoadPrefab(HitName);
            _return = LoadPrefab(ReturnName);
            _end    = LoadPrefab(EndName);
            // The count only feeds the log line; missing prefabs leave their fields null, and
            // callers check each one.
            count = (_cast != null ? 1 : 0) + (_vortex != null ? 1 : 0) + (_dagger != null ? 1 : 0)
                  + (_hit != null ? 1 : 0) + (_return != null ? 1 : 0) + (_end != null ? 1 : 0);
            Plugin.Log.LogInfo($"[폭풍일격] 번들 로드: 프리팹 {count}개");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[폭풍일격] bundle load exception: {e.Message} - fallback to vanilla VFX");
            _bundle = null;
        }
    }

    static GameObject LoadPrefab(string prefabName)
    {
        var go = _bundle.LoadAsset<GameObject>(prefabName);
        if (go == null)
        {
            // 번들 안의 실제 에셋 경로(확장자/대소문자 포함)로 재시도
            foreach (var asset in _bundle.GetAllAssetNames())
            {
                // Asset names come back as full paths, so the file name without its extension is
                // compared case-insensitively, and the first match is used.
                if (string.Equals(Path.GetFileNameWithoutExtension(asset), prefabName,
                    StringComparison.OrdinalIgnoreCase))
                { go = _bundle.LoadAsset<GameObject>(asset); break; }
            }
        }
        if (go == null)
        {
            Plugin.Log.LogWarning($"[폭풍일격] prefab missing in bundle: {prefabName}");
            return null;
        }
        // 지원되지 않는 셰이더가 있으면 프리팹을 쓰지 않는다(바닐라 경로로 폴백).
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                if (m.shader == null || !m.shader.isSupported)
                {
                    Plugin.Log.LogWarning($"[폭풍일격] shader {(m.shader != null ? m.shader.name : "(null)")} of {prefabName} unsupported on {SystemInfo.graphicsDeviceType}");
                    return null;
                }
            }
        }
        return go;
    }
}
