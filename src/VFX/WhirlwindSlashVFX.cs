/*
 * Plays a three-stage hit effect and a timed tornado effect from an embedded asset bundle, both
 * locally and on every other peer through one routed RPC. The bundle is loaded lazily once, and
 * Available reports true only when all four prefabs loaded and their shaders are supported, so
 * callers can fall back to default effects otherwise. Each broadcast carries a kind (1 to 3 for
 * hits, 4 to start and 5 to end the tornado), a position, and a data vector holding the yaw and,
 * for the tornado, its duration. Receivers skip their own messages, cull by distance and replay
 * the same spawn code, while _tornados keeps at most one tornado per peer UID so the end message
 * can fade the right one.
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
    // 휠윈드 ① 연격 — 전용 에셋 whirlwindslash.
    //
    // 타격 단계별 hit 프리팹(Whirl_Hit1/2/3) + 지속 토네이도(Whirl_Tornado).
    // position/yaw만 넘긴다.
    internal static class WhirlwindSlashVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.whirlwindslash";
        internal const string RpcName = "CST_WhirlwindFx";
        /// <summary>
        /// Kinds 1 to 3 are the hit phases themselves, so the tornado kinds start after them at 4
        /// and 5.
        /// </summary>
        private const int KindTornadoStart = 4;
        private const int KindTornadoEnd = 5;

        // 타격지점 VF 수명
        private const float HitLifetime = 4f;

        // 토네이도 페이드아웃 시간
        private const float FadeSeconds = 0.6f;
        /// <summary>
        /// Remote effects farther than this from the local player are not spawned; the check
        /// compares squared lengths, so the limit becomes 90 squared, which is 8100.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;

        private static AssetBundle _bundle;
        /// <summary>
        /// Set before the first load attempt so that a failed load is not retried on every call.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Stays all null unless every prefab loaded and passed the shader check, which keeps
        /// Available all-or-nothing.
        /// </summary>
        private static GameObject[] _hitPrefabs = new GameObject[3];  // index 0..2 = 타격 단계
        private static GameObject _tornadoPrefab;
        /// <summary>
        /// Keyed by the caster's peer UID: the local one comes from ZNet.GetUID and remote ones
        /// from the RPC sender. An entry is removed as soon as its fade starts.
        /// </summary>
        private static readonly Dictionary<long, GameObject> _tornados = new Dictionary<long, GameObject>();

        /// <summary>번들이 살아 있나 — 타격 훅이 기준 VF를 금지할지 정하는 데 쓴다.
        /// 하나라도 없으면 전부 기본 VF.</summary>
        internal static bool Available
        {
            get
            {
                // The first query triggers the single load attempt.
                if (!_tried) Load();
                return _tornadoPrefab != null && _hitPrefabs[0] != null && _hitPrefabs[1] != null && _hitPrefabs[2] != null;
            }
        }

        /// <summary>타격 VF.  phase 1..3 = 타격 단계.</summary>
        internal static bool PlayHit(Player player, int phase)
        {
            // A phase outside 1 to 3 or a missing bundle returns false before anything spawns or
            // is sent, letting the caller use its own effect.
            if (player == null || phase < 1 || phase > 3 || !Available) return false;
            float yaw = player.transform.eulerAngles.y;
            Vector3 pos = player.transform.position;
            SpawnHit(phase, pos, yaw);
            // The yaw travels in data.x, and the phase is sent directly as the RPC kind.
            Broadcast(phase, pos, new Vector3(yaw, 0f, 0f));
            return true;
        }

        // ---------------------- 토네이도 (지속) ----------------------

        /// <summary>지속 토네이도를 켠다.</summary>
        internal static bool BeginTornado(Player player, float duration)
        {
            if (player == null || !Available) return false;
            float yaw = player.transform.eulerAngles.y;
            Vector3 pos = player.transform.position;
            // The local tornado is stored under this peer's own UID, which is the same key remote
            // peers use for messages from it.
            SpawnTornado(ZNet.GetUID(), pos, yaw, duration);
            // data.y carries the duration. Receivers clamp it to 0.5 to 10 seconds, so a 25 second
            // cast plays for at most 10 seconds on other peers.
            Broadcast(KindTornadoStart, pos, new Vector3(yaw, duration, 0f));
            return true;
        }

        /// <summary>지속 토네이도를 끈다.</summary>
        internal static void EndTornado()
        {
            long key = ZNet.GetUID();
            // There is nothing to end when no tornado was started or its fade has already begun.
            if (!_tornados.ContainsKey(key)) return;
            // A tornado already destroyed by its timer compares equal to null in Unity, so zero is
            // sent instead; receivers ignore the position for the end kind.
            Vector3 pos = _tornados[key] != null ? _tornados[key].transform.position : Vector3.zero;
            FadeOutTornado(key);
            Broadcast(KindTornadoEnd, pos, Vector3.zero);
        }

        // ---------------------- 수신 (로컬 VFX 재생) ----------------------

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            if (sender == ZNet.GetUID()) return;   // 자기 시전은 로컬에서 이미 재생함
            // The end kind is handled before the player and distance checks, so a tornado spawned
            // earlier still fades out after the local player has moved away.
            if (kind == KindTornadoEnd)
            {
                FadeOutTornado(sender);
                return;
            }
            Player local = Player.m_localPlayer;
            if (local == null || !Available) return;
            if ((local.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                return;
            // Any other kind, such as 0 or values above 5, is ignored.
            if (kind >= 1 && kind <= 3) SpawnHit(kind, pos, data.x);
            else if (kind == KindTornadoStart) SpawnTornado(sender, pos, data.x, Mathf.Clamp(data.y, 0.5f, 10f));
        }

        // ---------------------- RPC ----------------------

        private static void Broadcast(int kind, Vector3 pos, Vector3 data)
        {
            // Without a routed RPC instance the effect plays only locally.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, kind, pos, data);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Whirlwind VFX] broadcast failed: " + ex.Message);
            }
        }

        // ---------------------- 스폰 ----------------------

        private static void SpawnHit(int phase, Vector3 pos, float yaw)
        {
            try
            {
                // phase is 1-based, so phase 2 maps to Whirl_Hit2 at index 1.
                GameObject prefab = _hitPrefabs[phase - 1];
                if (prefab == null) return;
                // Rotating only around the vertical axis by the caster's yaw keeps the effect
                // upright and facing the cast direction.
                GameObject hit = UnityEngine.Object.Instantiate(prefab, pos,
                    Quaternion.Euler(0f, yaw, 0f));
                // 타격지점 VF는 즉시 VFX다 — 4초 뒤 회수
                UnityEngine.Object.Destroy(hit, HitLifetime);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Whirlwind VFX] hit spawn failed: " + ex.Message);
            }
        }

        private static void SpawnTornado(long key, Vector3 pos, float yaw, float duration)
        {
            try
            {
                if (_tornadoPrefab == null) return;
                // A second start from the same peer destroys the previous tornado at once, without
                // a fade.
                if (_tornados.TryGetValue(key, out GameObject old) && old != null) UnityEngine.Object.Destroy(old);
                GameObject go = UnityEngine.Object.Instantiate(_tornadoPrefab, pos, Quaternion.Euler(0f, yaw, 0f));
                _tornados[key] = go;
                // For a 5 second tornado, the object is destroyed after 5 + 0.6 + 3 = 8.6 seconds
                // even if no end message arrives.
                UnityEngine.Object.Destroy(go, duration + FadeSeconds + 3f); // 정상 경로는 FadeOutTornado가 처리
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Whirlwind VFX] tornado spawn failed: " + ex.Message);
            }
        }

        // ---------------------- 소멸 (페이드아웃) ----------------------
        // 단일 경로: FadeAndDestroy 코루틴.

        private static void FadeOutTornado(long key)
        {
            if (!_tornados.TryGetValue(key, out GameObject go)) return;
            // The entry is removed before fading, so a new tornado started during the fade gets
            // its own entry.
            _tornados.Remove(key);
            if (go == null) return;
            Player p = Player.m_localPlayer;
            // The fade coroutine needs a MonoBehaviour to run on, so without a local player the
            // tornado is destroyed immediately.
            if (p == null) { UnityEngine.Object.Destroy(go); return; }
            // If the local player object goes away mid-fade, the coroutine stops with it and the
            // timer set in SpawnTornado removes the tornado.
            p.StartCoroutine(FadeAndDestroy(go));
        }

        private static IEnumerator FadeAndDestroy(GameObject go)
        {
            var rends = new List<Renderer>();
            var blocks = new List<MaterialPropertyBlock>();
            var baseColors = new List<Color>();
            // Only renderers that have a _Color in their property block or shared material are
            // faded; the others keep full colour until destruction.
            Transform fade = FindDeep(go.transform, "Fade");           // Fade 아래 렌더러만 알파 페이드
            if (fade != null)
            {
                Renderer[] fadeRends = fade.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < fadeRends.Length; i++)
                {
                    Renderer r = fadeRends[i];
                    var block = new MaterialPropertyBlock();
                    // Reading the existing block first keeps any values already set on the
                    // renderer when the colour is written back.
                    r.GetPropertyBlock(block);
                    Color baseColor;
                    if (block.HasColor("_Color")) baseColor = block.GetColor("_Color");
                    else if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) baseColor = r.sharedMaterial.GetColor("_Color");
                    else continue;
                    rends.Add(r); blocks.Add(block); baseColors.Add(baseColor);
                }
            }
            float t = 0f;
            while (go != null && t < FadeSeconds)
            {
                t += Time.deltaTime;
                // Alpha falls linearly: at t = 0.3 s it is 1 - 0.3/0.6 = 0.5, and from 0.6 s on it
                // is 0.
                float a = 1f - Mathf.Clamp01(t / FadeSeconds);
                for (int i = 0; i < rends.Count; i++)                   // 부드럽게 알파를 줄인다
                {
                    if (rends[i] == null) continue;
                    Color c = baseColors[i]; c.a *= a;
                    // Writing through property blocks changes only this instance and leaves the
                    // shared material, used by other tornados, untouched.
                    blocks[i].SetColor("_Color", c);
                    rends[i].SetPropertyBlock(blocks[i]);
                }
                yield return null;
            }
            // The tornado was destroyed during the fade, for example by its timer, so there is
            // nothing left to stop.
            if (go == null) yield break;
            // Particles are cleared rather than left to finish, so they disappear together with
            // the faded renderers.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            UnityEngine.Object.Destroy(go);
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Searches depth-first in child order and returns the first match; the root itself is
            // never compared.
            foreach (Transform t in root)
            {
                if (t.name == name) return t;
                Transform found = FindDeep(t, name);
                if (found != null) return found;
            }
            return null;
        }

        // ---------------------- 로드 ----------------------

        private static void Load()
        {
            // Marked first, so even an exception below leaves the load counted as attempted.
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[Whirlwind VFX] whirlwindslash embedded resource not found - using vanilla effects");
                        return;
                    }
                    // The whole resource is copied into memory because LoadFromMemory takes a byte
                    // array.
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[Whirlwind VFX] whirlwindslash bundle load failed - using vanilla effects");
                    return;
                }
                var hits = new GameObject[3];
                for (int i = 0; i < 3; i++) hits[i] = _bundle.LoadAsset<GameObject>("Whirl_Hit" + (i + 1));
                GameObject tornado = _bundle.LoadAsset<GameObject>("Whirl_Tornado");
                // Any missing prefab leaves every cached field null, so Available stays false.
                if (hits[0] == null || hits[1] == null || hits[2] == null || tornado == null)
                {
                    Plugin.Log.LogWarning("[Whirlwind VFX] prefab missing in bundle (Whirl_Hit1/2/3, Whirl_Tornado) - using vanilla effects");
                    return;
                }
                // 프리팹별 셰이더 지원 — 하나라도 못 그리면 전부 기본 VF.
                foreach (GameObject prefab in new[] { hits[0], hits[1], hits[2], tornado })
                {
                    // One unsupported shader on any of the four prefabs aborts before any field is
                    // assigned.
                    if (!ShadersSupported(prefab, out string badShader))
                    {
                        Plugin.Log.LogWarning("[Whirlwind VFX] shader " + badShader + " not supported on " +
                            SystemInfo.graphicsDeviceType + " - using vanilla effects");
                        return;
                    }
                }
                // Prefabs are cached only here, after all checks have passed.
                for (int i = 0; i < 3; i++) _hitPrefabs[i] = hits[i];
                _tornadoPrefab = tornado;
                Plugin.Log.LogInfo("[Whirlwind VFX] bundle loaded: " + string.Join(", ", _bundle.GetAllAssetNames()) +
                    ", api=" + SystemInfo.graphicsDeviceType);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Whirlwind VFX] bundle load exception: " + ex.Message + " - using vanilla effects");
                // Clearing the tornado prefab makes Available false even if the exception came
                // after the fields were assigned.
                _tornadoPrefab = null;
            }
        }

        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Inactive children are included so that shaders on disabled parts are checked too.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Empty material slots are skipped rather than treated as unsupported.
                    if (m == null) continue;
                    // A null shader is reported with the name "(null)".
                    if (m.shader == null || !m.shader.isSupported) { badShader = m.shader != null ? m.shader.name : "(null)"; return false; }
                }
                // The trail material is not part of sharedMaterials, so it is checked separately.
                if (r is ParticleSystemRenderer psr && psr.trailMaterial != null &&
                    (psr.trailMaterial.shader == null || !psr.trailMaterial.shader.isSupported))
                { badShader = psr.trailMaterial.shader != null ? psr.trailMaterial.shader.name : "(null)"; return false; }
            }
            return true;
        }
    }
}
