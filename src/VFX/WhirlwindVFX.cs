/*
 * Plays a looping pole whirlwind effect that follows its caster, both locally and on other peers,
 * through a routed RPC that carries only a start or stop kind and the caster's ZDOID. The bundle
 * is loaded lazily on the first spawn, and when it or its prefab cannot be used, Start returns
 * false so the caller can fall back. Active holds at most one effect per caster. A Follow
 * coroutine moves that effect to the caster each frame and refreshes the mist height, ending once
 * its entry is replaced or removed. Release stops emission and destroys the object after the fade
 * time, with a timed destroy as a backstop.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Jotunn.Managers;

namespace JaldaRel.VFX
{
    // 휠윈드 VFX.
    //
    // ① pole_whirlwind: 폴 지속형 루프. Pole_Whirlwind 프리팹이 자기 transform을 움직이지
    //    않는 플래그형 에셋이라 시전자를 Coroutine으로 추적 + 시전자별 동시 1개.
    internal static class WhirlwindVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.polewhirlwind";
        private const string PrefabName = "Pole_Whirlwind";
        private const float FadeOutSeconds = 1.6f;
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// The _FogBaseY update runs every 0.2 s rather than every frame.
        /// </summary>
        private const float GroundRefreshInterval = 0.2f;
        internal const string RpcName = "CaptainVFX_Whirlwind";
        private const int KindStart = 0;
        private const int KindStop = 1;

        private static AssetBundle _bundle;
        private static bool _tried;
        private static GameObject _prefab;
        /// <summary>
        /// The shader property ID is looked up once and reused by every Follow loop.
        /// </summary>
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");
        private static readonly Dictionary<Player, GameObject> Active = new Dictionary<Player, GameObject>();  // 시전자별 동시 1개

        internal static bool Start(Player player, float maxDuration)
        {
            if (player == null) return false;
            bool ok = Spawn(player, maxDuration);
            // The broadcast happens only after a successful local spawn, so peers never play an
            // effect the caster could not.
            if (ok) Broadcast(KindStart, player);
            return ok;
        }

        internal static void Stop(Player player)
        {
            if (player == null) return;
            // The stop is sent even when no local effect is active; receivers then find nothing to
            // release.
            Broadcast(KindStop, player);
            Release(player);
        }

        private static void Broadcast(int kind, Player player)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The caster's ZDOID is sent instead of a position so that receivers can attach
                // the effect to their own copy of that player.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, player.GetZDOID());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[휠윈드 VFX] 브로드캐스트 실패: " + ex.Message);
            }
        }

        internal static void OnReceive(long sender, int kind, ZDOID playerId)
        {
            if (sender == ZNet.GetUID()) return;  // 자기 시전은 로컬에서 이미 재생함
            Player local = Player.m_localPlayer;
            if (local == null || ZNetScene.instance == null) return;
            var inst = ZNetScene.instance.FindInstance(playerId);
            Player caster = inst != null ? inst.GetComponent<Player>() : null;
            // A caster not present in this peer's scene, or the local player itself, is skipped.
            if (caster == null || caster == local) return;
            // Stop is handled before the distance check, so an effect started in range is still
            // released after the players move apart.
            if (kind == KindStop) { Release(caster); return; }
            if ((local.transform.position - caster.transform.position).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                return;
            // The sender's duration is not transmitted, so remote effects are capped at 30 s; the
            // backstop then fires after 30 + 1.6 + 1 = 32.6 s.
            Spawn(caster, 30f);  // 받는 쪽은 상한 30초로 재생
        }

        private static bool Spawn(Player player, float maxDuration)
        {
            try
            {
                GameObject prefab = GetPrefab();
                if (prefab == null) return false;
                // Releasing first keeps one effect per caster, and the old one fades out as it
                // would on a normal stop.
                Release(player);
                GameObject go = UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
                Active[player] = go;
                // 안전망 — 정상 경로는 Release가 처리
                UnityEngine.Object.Destroy(go, maxDuration + FadeOutSeconds + 1f);
                // The coroutine runs on the caster, so it stops if that player object is
                // destroyed.
                player.StartCoroutine(Follow(player, go));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[휠윈드 VFX] 재생 실패: " + ex.Message + " — 기본 VFX로 폴백");
                return false;
            }
        }

        private static IEnumerator Follow(Player player, GameObject go)
        {
            var block = new MaterialPropertyBlock();
            // Only particle system renderers receive the fog height.
            Renderer[] renderers = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
            // Starting at zero makes the first frame set the fog height immediately.
            float refresh = 0f;
            // The loop exits when the caster or the effect is gone, or when Active now maps the
            // caster to another object, so a replaced effect's coroutine ends by itself.
            while (go != null && player != null && Active.TryGetValue(player, out GameObject cur) && cur == go)
            {
                Vector3 pos = player.transform.position;
                go.transform.position = pos;                                 // 에셋이 플래그형이라 우리가 따라 움직인다
                refresh -= Time.deltaTime;
                if (refresh <= 0f)
                {
                    refresh = GroundRefreshInterval;                          // 미스트 베이스를 발 높이로 갱신
                    block.SetFloat(FogBaseY, pos.y);
                    foreach (var r in renderers) if (r != null) r.SetPropertyBlock(block);
                }
                yield return null;
            }
        }

        private static void Release(Player player)
        {
            if (player == null || !Active.TryGetValue(player, out GameObject go)) return;
            // Removing the entry also ends this effect's Follow loop on its next frame, leaving
            // the effect in place while it fades.
            Active.Remove(player);
            if (go == null) return;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);     // 남은 입자는 수명만큼 살다 사라짐
            // The object is destroyed 1.6 s after the stop, regardless of how long its particles
            // were meant to live.
            UnityEngine.Object.Destroy(go, FadeOutSeconds);
        }

        private static GameObject GetPrefab()
        {
            // Once a prefab is cached, later calls skip the load check.
            if (_prefab != null) return _prefab;
            // A failed load is not retried, so every later spawn returns false.
            if (!_tried) Load();
            return _prefab;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null) { Plugin.Log.LogWarning("[휠윈드 VFX] polewhirlwind 임베디드 리소스를 찾지 못함 — 기본 VFX로 폴백"); return; }
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    // The whole resource is copied into memory because LoadFromMemory takes a byte
                    // array.
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null) { Plugin.Log.LogWarning("[휠윈드 VFX] polewhirlwind 번들 로드 실패(이미 로드됐거나 버전 불일치) — 기본 VFX로 폴백"); return; }
                GameObject prefab = _bundle.LoadAsset<GameObject>(PrefabName);
                if (prefab == null) { Plugin.Log.LogWarning("[휠윈드 VFX] 번들에 프리팹이 없음: " + PrefabName + " — 기본 VFX로 폴백"); return; }
                // An unsupported shader leaves _prefab null, so spawns return false.
                if (!ShadersSupported(prefab, out string badShader))
                {
                    Plugin.Log.LogWarning("[휠윈드 VFX] 셰이더 " + badShader + "가 이 그래픽 API(" +
                        SystemInfo.graphicsDeviceType + ")에서 지원되지 않음 — 기본 VFX로 폴백");
                    return;
                }
                _prefab = prefab;
                Plugin.Log.LogInfo("[휠윈드 VFX] 번들 로드: 에셋 " + string.Join(", ", _bundle.GetAllAssetNames()) +
                    ", 그래픽 API=" + SystemInfo.graphicsDeviceType);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[휠윈드 VFX] 번들 로드 예외: " + ex.Message + " — 기본 VFX로 폴백");
                // Keeps _prefab null after any exception so that spawns fall back.
                _prefab = null;
            }
        }

        /// <summary>프리팹이 쓰는 모든 셰이더가 이 Unity 빌드에서 지원되는지.</summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Inactive children are included so that disabled parts are checked too.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Empty material slots are skipped rather than treated as unsupported.
                    if (m == null) continue;
                    if (m.shader == null || !m.shader.isSupported) { badShader = m.shader != null ? m.shader.name : "(null)"; return false; }
                }
                // 트레일 머티리얼은 sharedMaterials에 없다(별도 필드)
                if (r is ParticleSystemRenderer psr && psr.trailMaterial != null &&
                    (psr.trailMaterial.shader == null || !psr.trailMaterial.shader.isSupported))
                { badShader = psr.trailMaterial.shader != null ? psr.trailMaterial.shader.name : "(null)"; return false; }
            }
            return true;
        }
    }
}
