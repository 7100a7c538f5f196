/*
 * Shows a producer buff as a lasting aura attached to a player and a short cast burst on the
 * ground, using two prefabs from an embedded asset bundle. StartAura and PlayCast check Ready,
 * which triggers a single load attempt; if either prefab fails, both are cleared and these calls
 * spawn nothing. Live auras are tracked by key in the static Active map, so a new aura replaces an
 * old one with the same key and StopAura fades it out. Broadcast sends a duration and kind to
 * peers, and OnReceive builds the aura on the sender's player, keyed by the sender's peer id. Each
 * aura then times itself, shrinking after 5 s and fading at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 프로듀서 버프 오라/시전 VFX (번들: producerbuff). 로드 실패 시 바닐라 VFX로 대체된다.
    internal static class ProducerBuffVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.producerbuff";
        private const string AuraPrefab = "ProducerBuff_Aura";
        private const string CastPrefab = "ProducerBuff_Cast";

        internal const string RpcName = "CST_ProducerBuffVFX";
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// RPC kind values: KindCaster also plays the cast burst on receivers, KindMember shows
        /// only the aura, and KindStop ends the sender's aura.
        /// </summary>
        private const int KindCaster = 0, KindMember = 1, KindStop = 2;

        /// <summary>
        /// Fade at natural expiry; StopFadeTime applies when an aura is stopped early, and cast
        /// bursts are destroyed after CastLifetime.
        /// </summary>
        private const float EndFadeTime = 0.6f;
        private const float StopFadeTime = 0.5f;
        private const float CastLifetime = 3f;

        // 5초보다 긴 지속 효과는 5초 뒤 장식 요소를 숨기고 바닥 원을 무릎 높이의 작은 원으로 줄인다.
        private const float ShrinkDelay = 5f;
        private const float KneeHeight = 0.25f;
        private const float KneeDiameter = 2f;
        /// <summary>
        /// Diameter assumed for the ground circle when its rendered width cannot be measured or
        /// falls outside 0.1 to 10 m.
        /// </summary>
        private const float ContractDiameter = 2.6f;
        private static readonly string[] ShrinkHideNames =
            { "Swords", "SwordRings", "Ribbons", "Beams", "Embers" };

        private static AssetBundle _bundle;
        private static bool _tried;
        private static GameObject _auraPrefab;
        private static GameObject _castPrefab;

        /// <summary>
        /// Used both to read base colours from materials and to write faded colours through
        /// property blocks.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Key to live aura: the player id for auras started locally and the sender peer id for
        /// received ones. Entries are removed when replaced, stopped or destroyed.
        /// </summary>
        private static readonly Dictionary<long, ProducerBuffAura> Active = new Dictionary<long, ProducerBuffAura>();

        internal static bool Ready
        {
            get
            {
                // Ready is true only when both prefabs loaded; Load sets _tried, so it runs at
                // most once.
                if (!_tried) Load();
                return _auraPrefab != null && _castPrefab != null;
            }
        }

        // 같은 key의 기존 오라는 교체한다.
        internal static bool StartAura(Player player, float duration, long key)
        {
            try
            {
                if (player == null || !Ready) return false;
                ProducerBuffAura old;
                // The previous aura under this key is destroyed at once rather than faded.
                if (Active.TryGetValue(key, out old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
                Active.Remove(key);

                GameObject go = UnityEngine.Object.Instantiate(_auraPrefab);
                // Parenting without keeping world position, plus the local reset, puts the aura at
                // the player's origin so it follows the player.
                go.transform.SetParent(player.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                ProducerBuffAura aura = go.AddComponent<ProducerBuffAura>();
                aura.Init(key, duration);
                Active[key] = aura;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ProducerBuff] aura start failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Auras started this way are keyed by the player id.
        /// </summary>
        internal static bool StartAura(Player player, float duration)
            => player != null && StartAura(player, duration, player.GetPlayerID());

        internal static void StopAura(long key)
        {
            ProducerBuffAura aura;
            // The entry is removed now, while the aura itself only shortens its end time; a
            // StartAura with the same key during that fade creates a separate aura while the old
            // one finishes.
            if (!Active.TryGetValue(key, out aura)) return;
            Active.Remove(key);
            if (aura != null) aura.BeginFade(StopFadeTime);
        }

        internal static void PlayCast(Vector3 groundPos)
        {
            try
            {
                if (!Ready) return;
                GameObject go = UnityEngine.Object.Instantiate(_castPrefab, groundPos, Quaternion.identity);
                // Cast bursts are not tracked; each is destroyed after CastLifetime.
                UnityEngine.Object.Destroy(go, CastLifetime);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ProducerBuff] cast play failed: " + e.Message);
            }
        }

        // ---------- 파티원 재생 RPC ----------
        internal static void Register()
        {
            // ZRoutedRpc.instance must already be set when this is called.
            ZRoutedRpc.instance.Register<float, int>(RpcName, OnReceive);
        }

        internal static void Broadcast(float duration, int kind)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, duration, kind);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ProducerBuff] broadcast failed: " + e.Message);
            }
        }

        // 수신 측은 sender를 key로 삼아 해당 오라를 종료한다.
        internal static void BroadcastStop() => Broadcast(0f, KindStop);

        private static void OnReceive(long sender, float duration, int kind)
        {
            try
            {
                if (sender == ZNet.GetUID()) return;
                // Stop is handled before the local-player and distance checks, so the aura ends
                // even without a local player or when the sender is far away.
                if (kind == KindStop)
                {
                    StopAura(sender);
                    return;
                }
                Player local = Player.m_localPlayer;
                if (local == null) return;

                // The sender's player is found by matching the owner of each player's network
                // object to the sender id; the first match wins, and if none matches nothing is
                // shown.
                Player owner = null;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    ZNetView nv = p.GetComponent<ZNetView>();
                    ZDO zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
                    if (zdo != null && zdo.GetOwner() == sender) { owner = p; break; }
                }
                if (owner == null) return;

                // Measured from the sender's player; beyond 90 m nothing is shown.
                float dist = (owner.transform.position - local.transform.position).magnitude;
                if (dist > ReceiveMaxDistance) return;

                // Keyed by the sender, so a later stop message from the same peer finds this aura.
                StartAura(owner, duration, sender);
                if (kind == KindCaster) PlayCast(owner.transform.position);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ProducerBuff] receive failed: " + e.Message); }
        }

        // ---------- 번들 로드 ----------
        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[ProducerBuff] producerbuff resource not found - fallback to vanilla VFX");
                        return;
                    }
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[ProducerBuff] producerbuff bundle load failed (already loaded or version mismatch) - fallback to vanilla VFX");
                    return;
                }
                _auraPrefab = LoadPrefab(AuraPrefab);
                _castPrefab = LoadPrefab(CastPrefab);
                int ok = (_auraPrefab != null ? 1 : 0) + (_castPrefab != null ? 1 : 0);
                Plugin.Log.LogInfo(string.Format("[ProducerBuff] bundle loaded: prefabs {0}", ok));
                // Both prefabs are required, so if either failed both are cleared and Ready
                // reports false.
                if (_auraPrefab == null || _castPrefab == null)
                {
                    _auraPrefab = null;
                    _castPrefab = null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[ProducerBuff] bundle load exception: " + e.Message + " - fallback to vanilla VFX");
                _auraPrefab = null;
                _castPrefab = null;
            }
        }

        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[ProducerBuff] prefab missing in bundle: " + prefabName);
                return null;
            }
            string badShader;
            if (!ShadersSupported(prefab, out badShader))
            {
                Plugin.Log.LogWarning(string.Format(
                    "[ProducerBuff] shader {0} of {1} unsupported on {2}",
                    badShader, prefabName, SystemInfo.graphicsDeviceType));
                return null;
            }
            return prefab;
        }

        /// <summary>
        /// Returns false at the first material whose shader is missing or unsupported on the
        /// current graphics device and names it in badShader; null materials are skipped.
        /// </summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null) continue;
                    if (mat.shader == null || !mat.shader.isSupported)
                    {
                        badShader = mat.shader != null ? mat.shader.name : "(null)";
                        return false;
                    }
                }
            }
            return true;
        }

        // ---------- 지속 오라 컴포넌트(종료 직전 페이드) ----------
        private class ProducerBuffAura : UnityEngine.MonoBehaviour
        {
            private long _key;
            private float _endTime;
            /// <summary>
            /// Length of the final fade window; Init shortens it for short auras and BeginFade
            /// replaces it.
            /// </summary>
            private float _fadeLen = EndFadeTime;
            private float _lastAlpha = 1f;
            /// <summary>
            /// float.MaxValue means no shrink is pending; Init sets a real time only for auras
            /// longer than ShrinkDelay.
            /// </summary>
            private float _shrinkTime = float.MaxValue;
            private bool _emissionStopped;
            private Renderer[] _renderers;
            /// <summary>
            /// Each renderer's original _Color, with _hasColor marking those that have one, so each
            /// fade step scales alpha from the base value instead of compounding.
            /// </summary>
            private Color[] _baseColors;
            private bool[] _hasColor;
            private ParticleSystem[] _systems;
            private MaterialPropertyBlock _block;

            internal void Init(long key, float duration)
            {
                _key = key;
                _endTime = Time.time + duration;
                // A 0.4 s aura fades over its whole 0.4 s; a 10 s aura fades over its last 0.6 s.
                _fadeLen = Mathf.Min(EndFadeTime, duration);
                if (duration > ShrinkDelay) _shrinkTime = Time.time + ShrinkDelay;

                _block = new MaterialPropertyBlock();
                _systems = GetComponentsInChildren<ParticleSystem>(true);
                _renderers = GetComponentsInChildren<Renderer>(true);
                _baseColors = new Color[_renderers.Length];
                _hasColor = new bool[_renderers.Length];
                for (int i = 0; i < _renderers.Length; i++)
                {
                    Material m = _renderers[i].sharedMaterial;
                    if (m != null && m.HasProperty(ColorId))
                    {
                        _baseColors[i] = m.GetColor(ColorId);
                        _hasColor[i] = true;
                    }
                }
            }

            /// <summary>
            /// Only moves the end time earlier. With 3 s left, a 0.5 s stop ends the aura 0.5 s
            /// from now; with 0.2 s left the end stays, and alpha is computed against the new 0.5 s
            /// length.
            /// </summary>
            internal void BeginFade(float fadeLen)
            {
                float candidate = Time.time + fadeLen;
                if (candidate < _endTime) _endTime = candidate;
                _fadeLen = fadeLen;
            }

            /// <summary>
            /// Hides the decorative children, then scales GroundCircle so its measured world width
            /// becomes KneeDiameter and lifts it to KneeHeight. A 4 m width scales by 2/4 = 0.5; if
            /// the width cannot be used, 2.6 m is assumed and the scale is about 0.77.
            /// </summary>
            private void ShrinkToKneeCircle()
            {
                _shrinkTime = float.MaxValue;
                foreach (string hide in ShrinkHideNames)
                {
                    Transform ht = transform.Find(hide);
                    if (ht != null) ht.gameObject.SetActive(false);
                }
                Transform ring = transform.Find("GroundCircle");
                if (ring == null) return;
                float radius = ContractDiameter;
                Renderer[] rs = ring.GetComponentsInChildren<Renderer>(true);
                if (rs.Length > 0)
                {
                    Bounds b = rs[0].bounds;
                    for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
                    float d = Mathf.Max(b.size.x, b.size.z);
                    if (d > 0.1f && d < 10f) radius = d;
                }
                ring.localScale *= (KneeDiameter / radius);
                Vector3 p = ring.localPosition;
                p.y = KneeHeight;
                ring.localPosition = p;
            }

            private void Update()
            {
                // The shrink resets _shrinkTime itself, so it runs only once; it is checked before
                // expiry so a shrink due in this frame still happens.
                if (Time.time >= _shrinkTime) ShrinkToKneeCircle();

                float remain = _endTime - Time.time;
                if (remain <= 0f)
                {
                    Destroy(gameObject);
                    return;
                }
                // Nothing changes until the last _fadeLen seconds.
                if (remain >= _fadeLen) return;

                // Emission stops once, so existing particles die out naturally; each system
                // collected in Init is stopped on its own.
                if (!_emissionStopped)
                {
                    _emissionStopped = true;
                    foreach (ParticleSystem ps in _systems)
                        if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }

                // Alpha falls linearly, so 0.3 s left of a 0.6 s fade gives 0.5. Unchanged values
                // are skipped, so property blocks are not rewritten every frame.
                float a = Mathf.Clamp01(remain / _fadeLen);
                if (Mathf.Approximately(a, _lastAlpha)) return;
                _lastAlpha = a;
                for (int i = 0; i < _renderers.Length; i++)
                {
                    // Skips renderers without _Color, renderers that were destroyed and renderers
                    // hidden by the shrink.
                    if (!_hasColor[i] || _renderers[i] == null || !_renderers[i].gameObject.activeInHierarchy) continue;
                    Color c = _baseColors[i];
                    c.a *= a;
                    // Reading the current block first keeps any other per-renderer overrides while
                    // _Color is replaced.
                    _renderers[i].GetPropertyBlock(_block);
                    _block.SetColor(ColorId, c);
                    _renderers[i].SetPropertyBlock(_block);
                }
            }

            private void OnDestroy()
            {
                ProducerBuffAura cur;
                // The entry is removed only if it still points to this aura, so a replacement
                // registered under the same key is kept.
                if (Active.TryGetValue(_key, out cur) && cur == this) Active.Remove(_key);
            }
        }
    }
}
