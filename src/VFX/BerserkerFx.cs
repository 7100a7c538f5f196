/*
 * Loads two looping effect prefabs from an embedded asset bundle, attaches one live instance per
 * UID key to a player, and mirrors starts and stops to other clients through a routed RPC. Start
 * and stop calls spawn or end the instance locally, and only for the local player send a kind code
 * plus duration; OnReceive replays those codes for remote senders within range. Two dictionaries
 * keyed by UID hold the live instances, so a repeated start replaces the old one and a stop can
 * find it. Each instance is a FxInstance component that times itself out and fades its Loop child
 * before destroying itself. Register must run before incoming messages are handled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JaldaRel.VFX
{
    // 버서커 분노/사망 무시 표현 전용 번들 VFX.
    // 번들은 임베드 리소스 "JaldaRel.asset.Resources.berserkerfx".
    // 프리팹: fx_berserker_rage_start(분노 루프), fx_berserker_deathignore(사망 무시 루프).
    internal static class BerserkerFx
    {
        private const string ResourceName = "JaldaRel.asset.Resources.berserkerfx";
        private const string RagePrefabName = "fx_berserker_rage_start";
        private const string DeathIgnorePrefabName = "fx_berserker_deathignore";
        internal const string RpcName = "CST_BerserkerFx";
        /// <summary>
        /// Remote starts are shown only when the sender's player is within 90 units of the local
        /// player, compared squared (8100) to skip a square root.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;
        // RPC kind: 0 RageStart(data.x=duration) 1 RageStop 2 DeathIgnoreStart(data.x=duration) 3 DeathIgnoreStop
        private const int KindRageStart = 0;
        private const int KindRageStop = 1;
        private const int KindDeathStart = 2;
        private const int KindDeathStop = 3;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// If the clamped duration is no longer than this delay, the instance is destroyed at
        /// expiry without fading; e.g. a 3 s rage ends abruptly, while a 10 s rage starts fading at
        /// 10 s and is gone at about 10.6 s.
        /// </summary>
        private const float RageLoopDelay = 4.2f;
        private const float DeathLoopDelay = 4.0f;
        private const float FadeTime = 0.6f;        // 지속시간 종료 페이드 (Loop 알파)
        private const float FadeStep = 0.15f;       // 0.15 간격 4단계
        private const float MaxDuration = 600f;     // 지속시간 안전상한 600s
        private static AssetBundle _bundle;
        /// <summary>
        /// Set on the first load attempt so a missing or broken bundle is not retried on every
        /// Ready check.
        /// </summary>
        private static bool _tried;
        private static GameObject _ragePrefab, _deathPrefab;
        // 활성 루프 인스턴스: key = 발신자 UID(로컬/원격), value = 대상 자식으로 붙인 인스턴스.
        // 대상별 단일 보장 — 같은 대상에 재스폰 시 기존 인스턴스 즉시 제거.
        private static readonly Dictionary<long, FxInstance> RageActive = new Dictionary<long, FxInstance>();
        private static readonly Dictionary<long, FxInstance> DeathActive = new Dictionary<long, FxInstance>();

        /// <summary>
        /// Loads lazily on first access and is true only when both prefabs loaded and passed the
        /// shader check.
        /// </summary>
        internal static bool Ready { get { if (!_tried) Load(); return _ragePrefab != null && _deathPrefab != null; } }

        // 분노 발동: 대상에 루프 연출 생성 + 방송
        internal static bool StartRage(Player player, float duration)
        {
            if (player == null || !Ready) return false;
            // The table key is the local UID whichever player is passed, the same key StopRage
            // looks up.
            if (!Spawn(player, _ragePrefab, RageActive, ZNet.GetUID(), duration, RageLoopDelay)) return false;
            // Only the local player's own effect is announced; other clients recreate it through
            // OnReceive.
            if (player == Player.m_localPlayer) Broadcast(KindRageStart, duration);
            return true;
        }
        // Rage 종료: 로컬 인스턴스 페이드아웃 + 방송
        internal static void StopRage(Player player)
        {
            if (player == null) return;
            if (player != Player.m_localPlayer) return;
            // A stop is broadcast only when a live instance was actually ended, so repeated stops
            // send nothing.
            if (Stop(RageActive, ZNet.GetUID())) Broadcast(KindRageStop, 0f);
        }
        // 사망 무시 발동: 대상에 루프 연출 생성 + 방송
        internal static bool StartDeathIgnore(Player player, float duration)
        {
            if (player == null || !Ready) return false;
            if (!Spawn(player, _deathPrefab, DeathActive, ZNet.GetUID(), duration, DeathLoopDelay)) return false;
            if (player == Player.m_localPlayer) Broadcast(KindDeathStart, duration);
            return true;
        }
        internal static void StopDeathIgnore(Player player)
        {
            if (player == null) return;
            if (player != Player.m_localPlayer) return;
            if (Stop(DeathActive, ZNet.GetUID())) Broadcast(KindDeathStop, 0f);
        }

        internal static void Register()
        {
            // The handler's parameters follow the kind, position and data vector order that
            // Broadcast sends.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        private static void Broadcast(int kind, float duration)
        {
            if (ZRoutedRpc.instance == null) return;
            // Duration travels in data.x and the position argument is always zero.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, Vector3.zero, new Vector3(duration, 0f, 0f)); }
            catch (Exception e) { Plugin.Log.LogWarning($"[BerserkerFx] broadcast failed: {e.Message}"); }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID()) return; // 본인 연출은 로컬 경로가 처리(이중방지)
                // Stop messages need no range check or player lookup; they end whatever instance
                // is stored under the sender's UID.
                if (kind == KindRageStop) { Stop(RageActive, sender); return; }
                if (kind == KindDeathStop) { Stop(DeathActive, sender); return; }
                if (kind != KindRageStart && kind != KindDeathStart) return;
                Player local = Player.m_localPlayer;
                if (local == null || !Ready) return;
                Player target = null;
                // The sender's player is found by matching its network object's owner to the
                // sender UID; players without a valid ZNetView are skipped.
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    var pz = p.GetComponent<ZNetView>();
                    ZDO zd = (pz != null && pz.IsValid()) ? pz.GetZDO() : null;
                    if (zd != null && zd.GetOwner() == sender) { target = p; break; }
                }
                if (target == null) return;
                if ((target.transform.position - local.transform.position).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
                if (kind == KindRageStart) Spawn(target, _ragePrefab, RageActive, sender, data.x, RageLoopDelay);
                else Spawn(target, _deathPrefab, DeathActive, sender, data.x, DeathLoopDelay);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[BerserkerFx] receive failed: {e.Message}"); }
        }

        // 대상 자식으로 루프 인스턴스 스폰. 대상별 단일 보장: 기존 인스턴스 제거 후 생성. duration 경과 시 Loop 페이드 후 제거.
        private static bool Spawn(Player player, GameObject prefab, Dictionary<long, FxInstance> table, long key, float duration, float loopDelay)
        {
            try
            {
                // Unity's overloaded null test skips an instance that already destroyed itself,
                // e.g. after timing out on its own.
                if (table.TryGetValue(key, out FxInstance old) && old != null) Object.Destroy(old.gameObject);
                table.Remove(key);
                GameObject inst = Object.Instantiate(prefab);
                // Parenting keeps local values, then resets them to identity so the effect sits at
                // the player's origin and moves with them.
                inst.transform.SetParent(player.transform, false);
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
                inst.transform.localScale = Vector3.one;
                var comp = inst.AddComponent<FxInstance>();
                // Duration is clamped to 0.5–600 s, so 0 becomes 0.5 and 1000 becomes 600.
                comp.Begin(Mathf.Clamp(duration, 0.5f, MaxDuration), loopDelay);
                table[key] = comp;
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[BerserkerFx] spawn failed: {e.Message}"); return false; }
        }

        private static bool Stop(Dictionary<long, FxInstance> table, long key)
        {
            if (!table.TryGetValue(key, out FxInstance inst)) return false;
            table.Remove(key);
            // An entry whose object already destroyed itself is removed but reported as not
            // stopped, so no stop is broadcast.
            if (inst == null) return false;
            inst.EndNow(); // 페이드 후 제거
            return true;
        }

        // 루프 인스턴스: 즉시 파티클 Play, 지속시간 만료 또는 EndNow 시 Loop 렌더러의
        // _Color 알파를 단계적으로 1→0으로 줄인 뒤 제거.
        private class FxInstance : MonoBehaviour
        {
            private bool _ending;
            private ParticleSystem[] _systems;
            private Renderer[] _loopRenderers;

            internal void Begin(float duration, float loopDelay)
            {
                _systems = GetComponentsInChildren<ParticleSystem>(true);
                // Every particle system, including ones on inactive children, is played
                // individually without cascading to its children.
                foreach (var ps in _systems) if (ps != null) ps.Play(false);
                StartCoroutine(Lifetime(duration, loopDelay));
            }
            private IEnumerator Lifetime(float duration, float loopDelay)
            {
                if (duration <= loopDelay)
                {
                    yield return new WaitForSeconds(duration);
                    if (!_ending) Object.Destroy(gameObject); // 페이드 없이 제거
                    yield break;
                }
                yield return new WaitForSeconds(duration);
                EndNow();
            }
            internal void EndNow()
            {
                if (_ending) return;
                _ending = true;
                // Stops the Lifetime timer so expiry cannot start a second end while fading.
                StopAllCoroutines();
                // Coroutines cannot start on an inactive or disabled component, so the object is
                // removed at once instead.
                if (!isActiveAndEnabled) { Object.Destroy(gameObject); return; }
                StartCoroutine(FadeAndDestroy());
            }
            // 0.15 간격 4단계 페이드 후 Loop 서브트리 파티클 정지.
            private IEnumerator FadeAndDestroy()
            {
                Transform loop = transform.Find("Loop");
                if (loop != null && loop.gameObject.activeInHierarchy)
                {
                    _loopRenderers = loop.GetComponentsInChildren<Renderer>(true);
                    var block = new MaterialPropertyBlock();
                    // 0.6 / 0.15 gives 4 steps, so alpha goes 0.75, 0.5, 0.25, 0 at 0.15 s
                    // intervals.
                    int steps = Mathf.Max(1, Mathf.RoundToInt(FadeTime / FadeStep));
                    for (int i = 1; i <= steps; i++)
                    {
                        yield return new WaitForSeconds(FadeStep);
                        float alpha = 1f - (float)i / steps;
                        foreach (var r in _loopRenderers)
                        {
                            if (r == null) continue;
                            // Reading the existing block first keeps other per-renderer overrides;
                            // only the tint is replaced with white at the step's alpha, and the
                            // shared material is left untouched.
                            r.GetPropertyBlock(block);
                            block.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
                            r.SetPropertyBlock(block);
                        }
                    }
                    // Once fully transparent, the Loop particles are stopped and cleared before
                    // the object is removed.
                    foreach (var ps in loop.GetComponentsInChildren<ParticleSystem>(true))
                        if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                // Also reached when there is no active Loop child, which removes the object
                // without fading.
                Object.Destroy(gameObject);
            }
        }

        private static void Load()
        {
            _tried = true;
            // Any exception clears both prefabs, leaving Ready false; a null stream or bundle
            // returns early with the prefabs still null.
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null) { Plugin.Log.LogWarning("[BerserkerFx] berserkerfx resource not found - fallback to vanilla VFX"); return; }
                    // The resource stream is copied into a byte array because the bundle is loaded
                    // from memory.
                    var ms = new MemoryStream(); stream.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null) { Plugin.Log.LogWarning("[BerserkerFx] berserkerfx bundle load failed - fallback to vanilla VFX"); return; }
                _ragePrefab = LoadPrefab(RagePrefabName);
                _deathPrefab = LoadPrefab(DeathIgnorePrefabName);
                int n = (_ragePrefab != null ? 1 : 0) + (_deathPrefab != null ? 1 : 0);
                Plugin.Log.LogInfo($"[BerserkerFx] bundle loaded: prefabs {n}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[BerserkerFx] bundle load exception: {e.Message} - fallback to vanilla VFX"); _ragePrefab = null; _deathPrefab = null; }
        }

        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject go = _bundle.LoadAsset<GameObject>(prefabName);
            if (go == null) { Plugin.Log.LogWarning($"[BerserkerFx] prefab missing in bundle: {prefabName}"); return null; }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // A prefab is rejected whole if any material has no shader or one the current
                    // graphics device cannot run, which makes Ready false.
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        Plugin.Log.LogWarning($"[BerserkerFx] shader {(m.shader != null ? m.shader.name : "(null)")} of {prefabName} unsupported on {SystemInfo.graphicsDeviceType}");
                        return null;
                    }
                }
            return go;
        }
    }
} // namespace JaldaRel.VFX
