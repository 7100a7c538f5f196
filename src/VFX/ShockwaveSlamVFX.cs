/*
 * Plays one bundle prefab for a shockwave slam at an impact point, enlarged by 4/3, and can hide
 * its child objects named Sky. Play spawns locally and broadcasts over ZRoutedRpc only if that
 * spawn worked. Register hooks OnReceive to the same RPC name, so other clients within 90 m spawn
 * the same effect. The prefab loads from an embedded bundle on the first spawn and only once; a
 * missing bundle or prefab, or an unsupported shader, leaves it null and makes Spawn return false.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 스킬 8 — Shockwave Slam 이펙트(ShockwaveSlam_C).
    //
    // 임베디드 번들의 프리팹을 반경 배율만큼 키워 재생하고, hideSky면 자식 Sky 오브젝트를 끈다.
    // ZRoutedRPC로 근처 클라에 전파한다.
    internal static class ShockwaveSlamVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.shockwaveslam";
        private const string PrefabName = "ShockwaveSlam_C";
        private const string SkyChild = "Sky";

        /// <summary>
        /// Register and Broadcast share this name; the handler takes a kind int and two vectors.
        /// </summary>
        internal const string RpcName = "CST_ShockwaveSlamVFX";
        private const int KindPlay = 0;
        private const float ReceiveMaxDistance = 90f;
        private const float Lifetime = 6f;
        /// <summary>
        /// For a prefab scale of 1, the spawned copy gets about 1.333 on every axis.
        /// </summary>
        private const float RadiusScale = 4f / 3f; // 원본 입자 반경 대비 배율

        private static AssetBundle _bundle;
        private static GameObject _prefab;
        private static bool _tried;

        internal static bool Play(Vector3 impactPos, bool hideSky)
        {
            // Returns false without broadcasting when the prefab could not be loaded.
            if (!Spawn(impactPos, hideSky)) return false;
            Broadcast(impactPos, hideSky);
            return true;
        }

        internal static void Register()
        {
            // Must be called once ZRoutedRpc.instance exists, because it is used here without a
            // null check.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        private static void Broadcast(Vector3 pos, bool hideSky)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // hideSky travels as 1 or 0 in data.x and is read back as true when greater than
                // 0.5.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName,
                    KindPlay, pos, new Vector3(hideSky ? 1f : 0f, 0f, 0f));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShockwaveSlam] vfx broadcast failed: " + e.Message); }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID()) return; // 시전자는 Play()가 로컬 스폰
                Player lp = Player.m_localPlayer;
                if (lp == null) return;
                // Players more than 90 m (8100 squared) from the impact point skip the effect.
                if ((lp.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
                // Kinds other than KindPlay are ignored.
                if (kind == KindPlay) Spawn(pos, data.x > 0.5f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShockwaveSlam] vfx receive failed: " + e.Message); }
        }

        private static bool Spawn(Vector3 pos, bool hideSky)
        {
            // Load runs on the first spawn, local or received, and never again.
            if (!_tried) Load();
            if (_prefab == null) return false;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(_prefab, pos, Quaternion.identity);
                UnityEngine.Object.Destroy(go, Lifetime);
                // Scale is set relative to the prefab's own scale.
                go.transform.localScale = _prefab.transform.localScale * RadiusScale;
                // 부모 스케일이 입자에도 적용되도록 Hierarchy 스케일링으로 바꾼다.
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // Hierarchy scaling makes each particle system take on the parent's 4/3 scale,
                    // which is what enlarges the radius.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                if (hideSky)
                {
                    // Every descendant named Sky is disabled at any depth; the root is excluded
                    // even if it has that name.
                    foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    {
                        if (t != go.transform && t.name == SkyChild) t.gameObject.SetActive(false);
                    }
                }
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // Reading the existing block first keeps values already set on the renderer,
                    // while the fog ground height is set to the impact y.
                    r.GetPropertyBlock(mpb);
                    mpb.SetFloat(FogBaseY, pos.y);
                    r.SetPropertyBlock(mpb);
                }
                // Starts every particle system together with its children.
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShockwaveSlam] vfx spawn failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Shader property id for the fog ground height written in Spawn.
        /// </summary>
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");

        private static void Load()
        {
            // Set first, so a failed load is never retried.
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[ShockwaveSlam] shockwaveslam embedded resource not found - fallback to vanilla effects");
                        return; // _bundle stays null -> Spawn returns false
                    }
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[ShockwaveSlam] shockwaveslam bundle load failed - fallback to vanilla effects");
                    return;
                }
                GameObject prefab = _bundle.LoadAsset<GameObject>(PrefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("[ShockwaveSlam] prefab not found in bundle: " + PrefabName);
                    return;
                }
                string badShader;
                // A single renderer or trail material with an unsupported shader rejects the whole
                // prefab.
                if (!ShadersSupported(prefab, out badShader))
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[ShockwaveSlam] shader {0} unsupported on {1}", badShader, SystemInfo.graphicsDeviceType));
                    return;
                }
                _prefab = prefab;
                Plugin.Log.LogInfo("[ShockwaveSlam] bundle loaded, graphics API=" + SystemInfo.graphicsDeviceType);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ShockwaveSlam] bundle load exception: " + e.Message + " - fallback to vanilla effects");
                _prefab = null;
            }
        }

        // 프리팹의 모든 셰이더가 현재 그래픽 API에서 지원되는지 점검(ParticleSystemRenderer.trailMaterial 포함).
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                foreach (Material mat in renderers[r].sharedMaterials)
                {
                    // Null materials are skipped, and a missing shader is reported as "(null)".
                    if (mat == null || (mat.shader != null && mat.shader.isSupported)) continue;
                    badShader = mat.shader != null ? mat.shader.name : "(null)";
                    return false;
                }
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
