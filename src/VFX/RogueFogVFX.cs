/*
 * Spawns the rogue's poison fog effects from the embedded roguefog bundle and mirrors them to
 * other peers. Each entry point broadcasts a kind code with a position and one float, then spawns
 * locally and returns whether a prefab instance was created. OnReceive skips its own echo and
 * events more than 90 m away, re-clamps the value and spawns the same kind. The crit burst uses
 * the game's fx_crit effect instead of a prefab. Each instance is scaled, given its fog base
 * height and audio routing, and destroyed after a fixed lifetime.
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
    /// 로그 독안개: 임베디드 AssetBundle(roguefog)에서 프리팹을 스폰. 발밑 안개/분출/몸 붙은 안개/발밑 스파크는 프리팹으로,
    /// 치명타 폭발은 VFXManager.PlayVFXAtPosition으로 각자 로컬 재생. RPC로 모두에게 보임.
    /// </summary>
    internal static class RogueFogVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.roguefog";
        private const string HazePrefab = "Rogue_FogHaze"; // 발밑 안개
        private const string PuffPrefab = "Rogue_FogPuff"; // 분출
        private const string BodyPrefab = "Rogue_FogBody"; // 몸 붙은 안개
        private const string SparkPrefab = "Rogue_FogSpark"; // 발밑 스파크
        // 프리팹 기준 반경 — 스폰 스케일=range/AuthoredRange
        private const float AuthoredRange = 15f;

        private static AssetBundle _bundle;
        /// <summary>
        /// Set before anything can fail, so the bundle load runs at most once and a failure leaves
        /// Get returning null.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Also holds null for missing or unsupported prefabs, so each name is checked only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Fog materials read this property as the height of the fog floor.
        /// </summary>
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");

        // sfx_oozebomb_explode 프리팹의 AudioSource 믹서 그룹을 재사용
        private static AudioMixerGroup _sfxGroup;
        /// <summary>
        /// Becomes true only once the donor prefab exists, so lookups before then are retried.
        /// </summary>
        private static bool _sfxGroupTried;

        // ========== 멀티 RPC ==========
        // 전원에게 브로드캐스트, 각 클라가 로컬에서 프리팹 스폰.
        internal const string RpcName = "CaptainVFX_RogueFog";
        /// <summary>
        /// Compared squared: 90 * 90 = 8100.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;           // 로컬 플레이어에서 이 거리 안에서만 연출
        private const int KindHaze = 0;
        private const int KindPuff = 1;
        private const int KindBody = 2;
        private const int KindCrit = 3;
        private const int KindSpark = 4;

        // 프리팹 기준 신체 반지름 — 스케일=반경/이 값
        private const float AuthoredBodyRadius = 0.5f;

        // ========== 공개 진입점 (모두에게 보이는 RPC) ==========

        /// <summary>발밑 독안개. 범위 스케일=range/AuthoredRange.</summary>
        internal static bool PlayHaze(Vector3 pos, float range)
        {
            // The raw range is broadcast; receivers clamp it to 3–40 m before scaling.
            Broadcast(KindHaze, pos, range);
            return SpawnKind(KindHaze, pos, range);
        }

        /// <summary>분출. 스케일=range/AuthoredRange.</summary>
        internal static bool PlayPuff(Vector3 pos, float range)
        {
            Broadcast(KindPuff, pos, range);
            return SpawnKind(KindPuff, pos, range);
        }

        /// <summary>몸 붙은 안개. 스케일=신체 반경/AuthoredBodyRadius.</summary>
        internal static bool PlayBody(Vector3 center, float bodyRadius)
        {
            // Example: radius 0.4 gives 0.8, radius 2 gives 4 clamped to 3, and radius 0.1 gives
            // 0.2 clamped to 0.6.
            float scale = Mathf.Clamp(bodyRadius / AuthoredBodyRadius, 0.6f, 3f);
            // The scale, not the radius, travels in the range slot of the RPC.
            Broadcast(KindBody, center, scale);
            return SpawnKind(KindBody, center, scale);
        }

        /// <summary>발밑 스파크. 스케일=신체 반경/AuthoredBodyRadius.</summary>
        internal static bool PlayFeet(Vector3 feetPos, float bodyRadius)
        {
            float scale = Mathf.Clamp(bodyRadius / AuthoredBodyRadius, 0.6f, 3f);
            Broadcast(KindSpark, feetPos, scale);
            return SpawnKind(KindSpark, feetPos, scale);
        }

        /// <summary>치명타 독폭발 1회: KindCrit 브로드캐스트 + VFXManager.PlayVFXAtPosition으로 로컬 재생.</summary>
        internal static void PlayCritBurst(Vector3 hitPoint)
        {
            Broadcast(KindCrit, hitPoint, 0f);
            VFXManager.PlayVFXAtPosition("fx_crit", hitPoint, 5f, 1f);
        }

        // ========== 멀티 RPC ==========

        private static void Broadcast(int kind, Vector3 pos, float range)
        {
            if (ZRoutedRpc.instance == null) return; // 싱글/미연결: 로컬은 호출부가 직접 생성
            // The value goes out as a float: a range for haze and puff, a scale for body and
            // spark, and 0 for crit.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos, range); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[로그 독안개] 브로드캐스트 실패: {ex.Message}"); }
        }

        // ========== 내부 ==========

        internal static void OnReceive(long sender, int kind, Vector3 pos, float range)
        {
            if (sender == ZNet.GetUID()) return; // 호출부가 이미 생성
            Player lp = Player.m_localPlayer;
            // Applies to crit bursts too, so far-off hits show nothing.
            if (lp == null || (lp.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            // Body and spark values are already scales; haze and puff ranges are clamped first,
            // for example 60 becomes 40, then 40 / 15 = 2.67, clamped to 2.
            if (kind == KindCrit)
                VFXManager.PlayVFXAtPosition("fx_crit", pos, 5f, 1f);
            else
                SpawnKind(kind, pos, (kind == KindBody || kind == KindSpark) ? range : Mathf.Clamp(range, 3f, 40f)); // 범위 계열만 3~40m로 제한
        }

        /// <summary>kind로 프리팹을 분기 스폰. value=범위 또는 스케일.</summary>
        private static bool SpawnKind(int kind, Vector3 pos, float value)
        {
            // Any kind other than haze, puff or spark spawns the body prefab; crit is handled
            // before this is reached.
            switch (kind)
            {
                // Lifetimes in seconds are 7 for haze, 5 for puff, 2 for spark and 3.5 for body.
                case KindHaze: return Spawn(HazePrefab, pos, Mathf.Clamp(value / AuthoredRange, 0.4f, 2f), 7f);
                case KindPuff: return Spawn(PuffPrefab, pos, Mathf.Clamp(value / AuthoredRange, 0.4f, 2f), 5f);
                case KindSpark: return Spawn(SparkPrefab, pos, Mathf.Clamp(value, 0.5f, 4f), 2.0f);
                default: return Spawn(BodyPrefab, pos, Mathf.Clamp(value, 0.5f, 4f), 3.5f);
            }
        }

        private static bool Spawn(string prefabName, Vector3 pos, float scale, float lifetime)
        {
            try
            {
                GameObject prefab = Get(prefabName);
                if (prefab == null) return false;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                // A uniform scale on the root grows the whole effect.
                go.transform.localScale = Vector3.one * scale;
                // 안개 바닥 높이(_FogBaseY)를 스폰 위치로 설정
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Each instance gets its own block, so every fog keeps the height of its own spawn
                // point.
                block.SetFloat(FogBaseY, pos.y);
                foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.SetPropertyBlock(block);
                // SFX 믹서 그룹 연결 + SFX 볼륨 반영
                AudioMixerGroup group = GetSfxGroup();
                foreach (AudioSource src in go.GetComponentsInChildren<AudioSource>(true))
                {
                    // Without a group the source keeps its prefab output.
                    if (group != null) src.outputAudioMixerGroup = group;
                    // Only the fresh clone's volume is scaled, so the prefab's value never
                    // compounds across spawns.
                    src.volume *= SkillTreeConfig.SfxMasterValue;
                }
                // Destruction is scheduled, so nothing tracks or stops these instances early.
                UnityEngine.Object.Destroy(go, lifetime);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[로그 독안개] {prefabName} 재생 실패: {ex.Message} — 기본 VFX로 폴백");
                return false;
            }
        }


        private static AudioMixerGroup GetSfxGroup()
        {
            // Returns the cached group, or null once a lookup has been settled without one.
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject donor = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (donor == null) return null; // 소스 로드 전이면 미확정 유지 — 이후 다시 시도
            // Once the donor exists, the result is fixed; a donor without an AudioSource leaves
            // the group null for good.
            _sfxGroupTried = true;
            AudioSource donorSrc = donor.GetComponentInChildren<AudioSource>(true);
            if (donorSrc != null) _sfxGroup = donorSrc.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static GameObject Get(string prefabName)
        {
            if (!_tried) Load();
            if (_bundle == null) return null;
            GameObject cached;
            if (Cache.TryGetValue(prefabName, out cached)) return cached;
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
                Plugin.Log.LogWarning($"[로그 독안개] 번들에 프리팹이 없음: {prefabName} — 기본 VFX로 폴백");
            else
            {
                string bad;
                if (!ShadersSupported(prefab, out bad))
                {
                    // 셰이더 하나라도 이 API 미지원이면 폴백(부분 스폰 금지)
                    Plugin.Log.LogWarning($"[로그 독안개] 프리팹 {prefabName}의 셰이더 {bad}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음 — 기본 VFX로 폴백");
                    prefab = null;
                }
            }
            // Null is stored too, so a failed prefab is not looked up or warned about again.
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
                        Plugin.Log.LogWarning("[로그 독안개] roguefog 임베디드 리소스를 찾지 못함 — 기본 VFX로 폴백");
                        return;
                    }
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    // LoadFromMemory takes a byte array, so the resource is copied out whole.
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[로그 독안개] roguefog 번들 로드 실패(이미 로드됐거나 버전 불일치) — 기본 VFX로 폴백");
                    return;
                }
                string names = string.Join(", ", _bundle.GetAllAssetNames());
                Plugin.Log.LogInfo($"[로그 독안개] 번들 로드: 에셋 {names}, 그래픽 API={SystemInfo.graphicsDeviceType}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[로그 독안개] 번들 로드 예외: {ex.Message} — 기본 VFX로 폴백");
                _bundle = null;
            }
        }

        /// <summary>프리팹(자식 포함)의 모든 셰이더가 현재 그래픽 API에서 지원되는지 확인.</summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Inactive children and every shared material are checked; null slots are skipped, and
            // the first bad shader returns false.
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

}
