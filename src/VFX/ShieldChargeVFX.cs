/*
 * Spawns the shield-charge effects: a gather burst, a dash effect that a coroutine moves from
 * start to end, a ground impact, and selected game prefabs with their camera shaker and network
 * view removed. Each Play method spawns locally first and broadcasts over ZRoutedRpc only if that
 * spawn succeeded, except PlayNoShake, which always broadcasts. The arguments are packed into a
 * kind code and two vectors, and OnReceive unpacks them on other clients within 90 m. The three
 * bundle prefabs load lazily, once, on the first GetPrefab call, and either all three become
 * available or none do, so a false return lets the caller use its own fallback. Bundle effects
 * then pass through Prepare, which sets the fog ground height on particle renderers and routes
 * audio through a mixer group borrowed from a game sound prefab.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.Audio;

namespace JaldaRel.VFX
{
    // 스킬 8 방패 돌격 이펙트(쉴드 차지).
    //   1. 차징·돌진: Shield_Gather / Shield_Charge 번들(임베디드 리소스)
    //   2. 타격: Shield_Impact 번들
    //   3. 흔들림 없는 바닐라 이펙트: NoShakeNames 의 프리팹을 CamShaker/ZNetView 없이 스폰
    internal static class ShieldChargeVFX
    {
        /// <summary>
        /// Manifest name of the embedded asset bundle, which Load reads from the executing
        /// assembly.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.shieldcharge";
        private const string DashPrefabName = "Shield_Charge";
        private const string GatherPrefabName = "Shield_Gather";
        private const string ImpactPrefabName = "Shield_Impact";
        /// <summary>
        /// The dash effect rides DashForward metres ahead of and DashHeight metres above the path,
        /// then fades over DashFadeSeconds. DashSeconds is the move time for dashes received from
        /// other clients, because the RPC does not carry the sender's duration.
        /// </summary>
        private const float DashSeconds = 0.5f;
        private const float DashForward = 1.0f;
        private const float DashHeight = 1.0f;
        private const float DashFadeSeconds = 1.5f;
        private const float GatherLifetime = 3f;
        private const float ImpactLifetime = 3f;
        /// <summary>
        /// Remote effects farther than this from the local player are ignored; the distance is
        /// compared squared, so 90 m becomes 8100.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// Kind codes sent as the first RPC argument; OnReceive's switch handles these same values
        /// and drops any other.
        /// </summary>
        private const int KindDash = 0;
        private const int KindGather = 1;
        private const int KindImpact = 2;
        private const int KindNoShake = 3;

        // NoShakeNames 인덱스.
        internal const int RoarStart  = 0;  // sfx_fader_taunt
        /// <summary>
        /// These indexes must match the order of NoShakeNames, because only the index travels over
        /// the RPC.
        /// </summary>
        internal const int RoarTaunt  = 1;  // sfx_dragon_scream
        internal const int FallbackDash  = 2;  // fx_shieldgenerator_domehit
        internal const int FallbackPulse = 3;  // fx_Fader_Spin

        /// <summary>
        /// Senders and the registered receiving handler must use the same string, since ZRoutedRpc
        /// matches handlers by name.
        /// </summary>
        internal const string RpcName = "CaptainVFX_ShieldCharge"; // 이 이름을 정확히 유지해야 한다

        /// <summary>
        /// Shader property id for the fog ground height that Prepare writes into each particle
        /// renderer.
        /// </summary>
        private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");

        private static AssetBundle _bundle;
        /// <summary>
        /// Set at the start of Load, so a failed load is never retried and the prefabs stay null.
        /// </summary>
        private static bool _tried;
        private static GameObject _dashPrefab;
        private static GameObject _gatherPrefab;
        private static GameObject _impactPrefab;
        /// <summary>
        /// Cached mixer group; _sfxGroupTried stops further lookups once the game sound prefab has
        /// been found, even if that prefab had no AudioSource.
        /// </summary>
        private static AudioMixerGroup _sfxGroup;
        private static bool _sfxGroupTried;

        // 전송은 시작/끝 2점이면 충분하다.
        internal static bool PlayDash(Player player, Vector3 start, Vector3 end, Vector3 dir, float duration)
        {
            // player is only checked for null; the coroutine runs on the local player. Only the
            // start and end points are broadcast, and receivers rebuild the direction from them
            // and use DashSeconds instead of duration.
            if (player == null) return false;
            if (!SpawnDash(start, end, dir, duration)) return false;
            Broadcast(KindDash, start, end);
            return true;
        }

        internal static bool PlayGather(Vector3 groundPos)
        {
            // Broadcasts only after a successful local spawn; the second vector is unused for this
            // kind.
            if (!SpawnGather(groundPos)) return false;
            Broadcast(KindGather, groundPos, Vector3.zero);
            return true;
        }

        internal static bool PlayImpact(Vector3 groundPos, Vector3 dir, float scale)
        {
            // The direction is flattened and normalized, and a near-zero one (squared length under
            // 0.01) falls back to world forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            if (!SpawnImpact(groundPos, dir, scale)) return false;
            // Packs the horizontal direction into x and y and the scale into z; for example, dir
            // (0.6, 0, 0.8) with scale 1.5 is sent as (0.6, 0.8, 1.5).
            Broadcast(KindImpact, groundPos, new Vector3(dir.x, dir.z, scale));
            return true;
        }

        internal static void PlayNoShake(int index, Vector3 pos)
        {
            // Broadcasts even when the local spawn found no prefab; the index travels as a float
            // in b.x.
            SpawnNoShake(index, pos);
            Broadcast(KindNoShake, pos, new Vector3(index, 0f, 0f));
        }

        private static void Broadcast(int kind, Vector3 a, Vector3 b)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Sent with target 0L; each receiver discards its own message and any message
                // whose position is too far away.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, kind, a, b);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShieldCharge VFX] broadcast failed: " + e.Message); }
        }

        internal static void OnReceive(long sender, int kind, Vector3 a, Vector3 b)
        {
            // The caster has already spawned the effect locally in a Play method, so its own echo
            // is skipped.
            if (sender == ZNet.GetUID()) return;
            Player lp = Player.m_localPlayer;
            if (lp == null) return;
            // Distance is measured from a, which is the dash start for dashes and the effect
            // position for the other kinds.
            if ((lp.transform.position - a).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
            switch (kind)
            {
                case KindDash:
                    // A dash whose start and end are less than 0.1 m apart horizontally has no
                    // direction and is dropped.
                    Vector3 dir = b - a;
                    dir.y = 0f;
                    if (dir.sqrMagnitude < 0.01f) return;
                    SpawnDash(a, b, dir.normalized, DashSeconds);
                    break;
                case KindGather:
                    SpawnGather(a);
                    break;
                case KindImpact:
                    // Reverses the packing done in PlayImpact and clamps the received scale to
                    // 0.1–3.
                    Vector3 d = new Vector3(b.x, 0f, b.y);
                    if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                    SpawnImpact(a, d.normalized, Mathf.Clamp(b.z, 0.1f, 3f));
                    break;
                case KindNoShake:
                    // Rounds the float index back to an int; SpawnNoShake rejects any index out of
                    // range.
                    SpawnNoShake(Mathf.RoundToInt(b.x), a);
                    break;
            }
        }

        private static bool SpawnDash(Vector3 start, Vector3 end, Vector3 dir, float duration)
        {
            try
            {
                // The local player hosts the movement coroutine, so with no local player nothing
                // is spawned, including remote dashes.
                Player player = Player.m_localPlayer;
                GameObject prefab = GetPrefab(DashPrefabName);
                if (player == null || prefab == null) return false;

                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) return false;
                dir.Normalize();
                // Durations under 0.05 s are replaced with 0.5 s.
                if (duration < 0.05f) duration = 0.5f;

                // 시작 지점에서 전방 1m / 위로 1m에 한 번만 생성하고 이후 이동은 코루틴으로 처리한다.
                Vector3 offset = Vector3.up * DashHeight + dir * DashForward;
                GameObject go = UnityEngine.Object.Instantiate(prefab, start + offset, Quaternion.LookRotation(dir));
                // Backstop destroy in case the coroutine stops early. For duration 0.5 this is 0.5
                // + 1.5 + 2 = 4 s, while a completed Move destroys the effect at about 0.5 + 1.5 =
                // 2 s.
                UnityEngine.Object.Destroy(go, duration + DashFadeSeconds + 2f);
                // The fog ground height is the start point's y, not a ground raycast.
                Prepare(go, start.y);
                // The coroutine runs on the player object; if it stops running, the backstop
                // destroy still removes the effect.
                player.StartCoroutine(Move(go, start, end, offset, duration));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShieldCharge VFX] dash spawn failed: " + e.Message); return false; }
        }

        private static IEnumerator Move(GameObject go, Vector3 start, Vector3 end, Vector3 offset, float duration)
        {
            float t = 0f;
            // Stops early if the effect is destroyed elsewhere; adding the offset keeps the effect
            // at the same height and lead along the whole path.
            while (go != null && t < duration)
            {
                t += Time.deltaTime;
                // Position follows elapsed time; for example, 0.25 s into a 0.5 s dash the effect
                // sits halfway between start and end.
                go.transform.position = Vector3.Lerp(start, end, Mathf.Clamp01(t / duration)) + offset;
                yield return null;
            }
            if (go == null) yield break;
            go.transform.position = end + offset;
            // Emission stops while live particles finish, and the object is destroyed 1.5 s later.
            ParticleSystem[] emitters = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < emitters.Length; i++)
                emitters[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(go, DashFadeSeconds);
        }

        private static bool SpawnGather(Vector3 groundPos)
        {
            try
            {
                GameObject prefab = GetPrefab(GatherPrefabName);
                if (prefab == null) return false;
                // The effect sits on the ground found by SnapGround under groundPos, and that
                // height is also used as the fog base.
                float gy = SnapGround(groundPos);
                Vector3 origin = new Vector3(groundPos.x, gy, groundPos.z);
                GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
                UnityEngine.Object.Destroy(go, GatherLifetime);
                Prepare(go, gy);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShieldCharge VFX] gather spawn failed: " + e.Message); return false; }
        }

        private static bool SpawnImpact(Vector3 groundPos, Vector3 dir, float scale)
        {
            try
            {
                GameObject prefab = GetPrefab(ImpactPrefabName);
                if (prefab == null) return false;
                float gy = SnapGround(groundPos);
                Vector3 origin = new Vector3(groundPos.x, gy, groundPos.z);
                GameObject go = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
                // Scales relative to the prefab's own scale, so scale 2 on a prefab of scale 1
                // gives 2.
                go.transform.localScale = prefab.transform.localScale * scale;
                UnityEngine.Object.Destroy(go, ImpactLifetime);
                Prepare(go, gy);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ShieldCharge VFX] impact spawn failed: " + e.Message); return false; }
        }

        // ZNetScene 프리팹을 비활성 컨테이너 아래에 만들어 Start() 실행을 막고,
        // 컴포넌트를 파괴한 뒤 활성화한다. 원본 프리팹에는 손대지 않는다.
        private static readonly string[] NoShakeNames = { "sfx_fader_taunt", "sfx_dragon_scream", "fx_shieldgenerator_domehit", "fx_Fader_Spin" };
        private static void SpawnNoShake(int index, Vector3 pos)
        {
            // The index is range-checked because it can arrive over the network.
            if (index < 0 || index >= NoShakeNames.Length) return;
            GameObject container = null;
            try
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(NoShakeNames[index]);
                if (prefab == null) return;
                container = new GameObject("ShieldChargeNoShake");
                // Instantiating under an inactive parent keeps the copy's components from running
                // until the container is activated.
                container.SetActive(false);
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity, container.transform);
                // DestroyImmediate is needed because a deferred Destroy only takes effect at frame
                // end, after activation would already have started the camera shaker and network
                // view.
                foreach (var cs in go.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.DestroyImmediate(cs);
                foreach (var v in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(v);
                container.SetActive(true);
                // The container is removed after 10 s, together with the effect inside it.
                UnityEngine.Object.Destroy(container, 10f);
            }
            catch (Exception e)
            {
                // On failure the half-built container is removed, so no inactive copy is left
                // behind.
                if (container != null) UnityEngine.Object.Destroy(container);
                Plugin.Log.LogWarning("[ShieldCharge VFX] " + NoShakeNames[index] + " spawn failed: " + e.Message);
            }
        }

        private static float SnapGround(Vector3 pos)
        {
            RaycastHit hit;
            // Casts from 2 m above the point straight down for up to 8 m against terrain, static
            // solids and build pieces, so ground from 2 m above to 6 m below the point is found.
            // For example, a point at y 10 with ground at 7 returns 7; with no hit, the point's
            // own y is kept.
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out hit, 8f,
                LayerMask.GetMask("terrain", "static_solid", "piece")))
                return hit.point.y;
            return pos.y;
        }

        private static void Prepare(GameObject go, float groundY)
        {
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            // A fresh block is set, which replaces any property block already on the renderer.
            mpb.SetFloat(FogBaseY, groundY);
            ParticleSystemRenderer[] renderers = go.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < renderers.Length; i++) renderers[i].SetPropertyBlock(mpb);
            // Each source is routed into the borrowed mixer group when one exists, and its volume
            // is multiplied by the skill tree SFX master value.
            AudioSource[] srcs = go.GetComponentsInChildren<AudioSource>(true);
            if (srcs.Length == 0) return;
            AudioMixerGroup group = GetSfxGroup();
            for (int i = 0; i < srcs.Length; i++)
            {
                // Without a group the source keeps its original output but still gets the volume
                // factor.
                if (group != null) srcs[i].outputAudioMixerGroup = group;
                srcs[i].volume *= SkillTreeConfig.SfxMasterValue;
            }
        }

        // 바닐라 SFX 프리팹의 AudioMixerGroup을 빌려 번들 오디오를 같은 믹서로 보낸다.
        private static AudioMixerGroup GetSfxGroup()
        {
            // If the game sound prefab is not available yet, _sfxGroupTried stays false and the
            // lookup is tried again on the next call.
            if (_sfxGroup != null || _sfxGroupTried) return _sfxGroup;
            GameObject padAkmo = SimpleVFX.GetPrefab("sfx_oozebomb_explode");
            if (padAkmo == null) return null;
            _sfxGroupTried = true;
            AudioSource src = padAkmo.GetComponentInChildren<AudioSource>(true);
            if (src != null) _sfxGroup = src.outputAudioMixerGroup;
            return _sfxGroup;
        }

        private static GameObject GetPrefab(string name)
        {
            if (!_tried) Load();
            if (name == DashPrefabName) return _dashPrefab;
            if (name == GatherPrefabName) return _gatherPrefab;
            // Any name other than the dash and gather names returns the impact prefab.
            return _impactPrefab;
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
                        Plugin.Log.LogWarning("[ShieldCharge VFX] shieldcharge embedded resource not found - fallback to vanilla effects");
                        return; // _bundle stays null -> GetPrefab null -> vanilla fallback
                    }
                    // The stream is copied into memory because AssetBundle.LoadFromMemory takes a
                    // byte array.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[ShieldCharge VFX] shieldcharge bundle load failed - fallback to vanilla effects");
                    return;
                }
                GameObject dash = _bundle.LoadAsset<GameObject>(DashPrefabName);
                GameObject gather = _bundle.LoadAsset<GameObject>(GatherPrefabName);
                GameObject impact = _bundle.LoadAsset<GameObject>(ImpactPrefabName);
                // All three prefabs must be present and have supported shaders; otherwise none is
                // assigned and every GetPrefab call returns null.
                if (dash == null || gather == null || impact == null)
                {
                    Plugin.Log.LogWarning("[ShieldCharge VFX] prefab missing in bundle - fallback to vanilla effects");
                    return;
                }
                foreach (GameObject prefab in new[] { dash, gather, impact })
                {
                    string badShader;
                    if (!ShadersSupported(prefab, out badShader))
                    {
                        Plugin.Log.LogWarning(string.Format(
                            "[ShieldCharge VFX] shader {0} unsupported on {1} - fallback to vanilla effects",
                            badShader, SystemInfo.graphicsDeviceType));
                        return;
                    }
                }
                // Assigned only after every check has passed, so callers never see a partial set.
                _dashPrefab = dash;
                _gatherPrefab = gather;
                _impactPrefab = impact;
                Plugin.Log.LogInfo("[ShieldCharge VFX] bundle loaded: 3 prefabs");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ShieldCharge VFX] bundle load exception: " + e.Message);
                _impactPrefab = null;
                _gatherPrefab = null;
                _dashPrefab = null;
            }
        }

        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            // Returns false at the first renderer material or particle trail material whose shader
            // is missing or unsupported on this graphics API, reporting its name or "(null)". Null
            // materials are skipped.
            badShader = null;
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
