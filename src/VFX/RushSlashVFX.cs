using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 돌진 연속 베기 판정 구간에 재생하는 한손검 VFX.
    //  - Rush_Slash   : 돌진 방향으로 긋는 궤적(슬래시)
    //  - Rush_Finisher: 마무리 베기 검광
    //
    // 에셋 번들을 임베디드 리소스로 실어 보낸다.
    // ZRoutedRPC(CaptainVFX_RushSlash)로 발동한 플레이어 근처 클라에 전파해 모두에게 보인다.
    // 번들 로드/재생 실패 시 false 를 돌려 호출 측이 대체 이펙트를 쓰게 한다.
    internal static class RushSlashVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.rushslash";
        private const string SlashPrefabName    = "Rush_Slash";
        private const string FinisherPrefabName = "Rush_Finisher";
        private const float SlashLifetime    = 1.6f;
        private const float FinisherLifetime = 1.8f;
        private const float ReceiveMaxDistance = 90f;
        internal const string RpcName = "CaptainVFX_RushSlash"; // ZRoutedRPC 이름

        private static AssetBundle _bundle;
        private static bool _tried;
        private static GameObject _slashPrefab;      // Rush_Slash
        private static GameObject _finisherPrefab;   // Rush_Finisher

        /// 돌진 연속 베기의 현재 방향에 VFX 를 재생한다. false 면 재생 실패(호출 측이 대체 이펙트를 쓴다).
        internal static bool Play(Vector3 pos, Vector3 dir, bool finisher)
        {
            dir.y = 0f;
            // The direction is flattened to the ground plane. A direction shorter than 0.01, such
            // as a straight up or down vector, plays nothing and returns false so the caller can
            // use its fallback.
            if (dir.sqrMagnitude < 0.0001f) return false;
            dir.Normalize();
            // Only a successful local spawn is broadcast, so other clients never see an effect the
            // caster lacked.
            if (!Spawn(pos, dir, finisher)) return false;
            Broadcast(pos, dir, finisher);
            return true;
        }

        // 로컬에 재생한 뒤 상대 클라들에게 알린다(이펙트만 전파).
        private static void Broadcast(Vector3 pos, Vector3 dir, bool finisher)
        {
            if (ZRoutedRpc.instance == null) return;
            // Target 0 sends to every peer, and the third vector carries only the finisher flag in
            // x. A failed send is logged while the local effect stays.
            try
            {
                // data.x: 마무리 베기면 1
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pos, dir, new Vector3(finisher ? 1f : 0f, 0f, 0f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[돌진 연속 베기 VFX] 브로드캐스트 실패: " + e.Message); }
        }

        /// 다른 클라가 보낸 돌진 연속 베기 VFX 를 받아 재생한다(플레이어 근처에서만).
        internal static void OnReceive(long sender, Vector3 pos, Vector3 dir, Vector3 data)
        {
            // Skips messages from this client, whose effect Play already spawned locally.
            if (sender == ZNet.GetUID()) return;
            Player lp = Player.m_localPlayer;
            if (lp == null) return;
            // The comparison is squared: anything over 90 m (8100 squared) from the local player
            // is dropped.
            if ((lp.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            // data.x above 0.5 is read as the finisher flag, which tolerates float drift in the 1
            // or 0 sent.
            Spawn(pos, dir.normalized, data.x > 0.5f);
        }

        // 수평 방향을 바라보도록 회전해 생성하고 수명 후 파괴한다.
        private static bool Spawn(Vector3 pos, Vector3 dir, bool finisher)
        {
            try
            {
                GameObject prefab = GetPrefab(finisher);
                if (prefab == null) return false;
                // The effect faces the flattened direction, and each instance removes itself after
                // 1.6 s for a slash or 1.8 s for a finisher.
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(dir));
                UnityEngine.Object.Destroy(go, finisher ? FinisherLifetime : SlashLifetime);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[돌진 연속 베기 VFX] 재생 실패: " + e.Message); return false; }
        }

        // 마무리 베기는 검광 prefab, 나머지 타격은 긋는 궤적 prefab.
        private static GameObject GetPrefab(bool finisher)
        {
            // Loading is tried once, and after a failure both prefabs stay null so every Play
            // returns false.
            if (!_tried) Load();
            return finisher ? _finisherPrefab : _slashPrefab;
        }

        // 임베디드 번들 로드. 실패해도 예외는 밖으로 내지 않는다(대체 이펙트 재생용).
        private static void Load()
        {
            // This is set before the attempt so a failing load is never retried.
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[돌진 연속 베기 VFX] rushslash 임베디드 리소스를 찾지 못함 — 기존 이펙트 사용");
                        return; // prefab 은 null 유지 → Spawn 실패 → 대체 이펙트만 사용.
                    }
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[돌진 연속 베기 VFX] rushslash 번들 로드 실패(이미 로드됐거나 버전 불일치) — 기존 이펙트 사용");
                    return;
                }
                // Each prefab is kept on its own, so an unsupported finisher still leaves slashes
                // playable.
                _slashPrefab    = LoadPrefab(SlashPrefabName);
                _finisherPrefab = LoadPrefab(FinisherPrefabName);

                int count = (_slashPrefab != null ? 1 : 0) + (_finisherPrefab != null ? 1 : 0);
                Plugin.Log.LogInfo(string.Format("[RushSlash] 번들 로드: 프리팹 {0}개", count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[돌진 연속 베기 VFX] 번들 로드 예외: " + e.Message + " — 기존 이펙트 사용");
                _slashPrefab = null;
                _finisherPrefab = null;
            }
        }

        // 프리팹 로드 + 이 그래픽 API 에서 셰이더 지원 점검. 실패 시 null.
        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[돌진 연속 베기 VFX] 번들에 프리팹이 없음: " + prefabName + " — 기존 이펙트 사용");
                return null;
            }
            string badShader;
            if (!ShadersSupported(prefab, out badShader))
            {
                Plugin.Log.LogWarning(string.Format(
                    "[돌진 연속 베기 VFX] 셰이더 {0}가 이 그래픽 API({1})에서 지원되지 않음 — 기존 이펙트 사용",
                    badShader, SystemInfo.graphicsDeviceType));
                return null;
            }
            return prefab;
        }

        // 프리팹의 모든 렌더러가 쓰는 셰이더가 현재 그래픽 API 에서 지원되는지 점검
        // (ParticleSystemRenderer.trailMaterial 까지).
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Inactive children are included. A null material slot is skipped, but a material with
            // no shader counts as unsupported and is reported as "(null)".
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Material[] materials = renderers[r].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material mat = materials[m];
                    if (mat == null || (mat.shader != null && mat.shader.isSupported)) continue;
                    badShader = mat.shader != null ? mat.shader.name : "(null)";
                    return false;
                }
                // The trail material is checked on its own, and the first failure found ends the
                // check.
                ParticleSystemRenderer psr = renderers[r] as ParticleSystemRenderer;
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
