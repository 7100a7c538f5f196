/*
 * Plays the arrow-rain skill's visuals from four prefabs in an embedded asset bundle, which is
 * loaded once, on the first prefab lookup. A prefab that fails to load or uses an unsupported
 * shader is treated as absent, and the methods that need it do nothing or return false. The
 * caster's ground circle is spawned locally and sent to peers by a routed RPC, and a
 * RainCircleFader drives its alpha until its hold time ends or StopCircle cuts it short. Each rain
 * arrow has its vanilla visuals turned off and gets a tinted trail, and its element is written
 * into its ZDO as element+1. A Projectile.Awake postfix reads that tag on projectiles this client
 * does not own and rebuilds the trail. A RainTrailHandle on the arrow plays the impact when the
 * arrow stops or is destroyed, and element indices 0..4 pick both the colour and the impact's Fx
 * group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 화살비 스킬 전용 연출.
    //  · 마법진 : 지면 원, 캐스팅 시 펼침 → 사용 중 유지 → 종료 시 사라짐 (주변 플레이어에게도 전파)
    //  · 화살 궤적: 각 화살에 원소별 궤적 (원격 클라이언트는 ZDO 원소 태그로 재현)
    //  · 착탄 이펙트: 각 화살 착탄 지점 원소 폭발
    //
    // 에셋은 플러그인에 내장된 arrowrain 에셋 번들의 프리팹(Rain_Circle·Rain_Spawn·Rain_ArrowTrail·
    // Rain_Impact)이며, 첫 사용 시 메모리에서 로드한다.
    internal static class ArrowRainVFX
    {
        /// <summary>
        /// Embedded resource read by Load; if the assembly has no resource under this name, every
        /// GetPrefab call returns null.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.arrowrain";
        /// <summary>
        /// These four names are both the asset names in the bundle and the keys of Prefabs.
        /// </summary>
        private const string CirclePrefab = "Rain_Circle";
        private const string SpawnPrefab = "Rain_Spawn";
        private const string TrailPrefab = "Rain_ArrowTrail";
        private const string ImpactPrefab = "Rain_Impact";

        /// <summary>
        /// Compared squared (8100) against the local player's distance in OnReceive and
        /// TryPlayRemoteImpact.
        /// </summary>
        private const float ReceiveMaxDistance = 90f; // 원격 연출 수신 한도

        // 번들 에셋 수치
        private const float CircleBaseRadius = 8f;   // Rain_Circle 기본 반경
        /// <summary>
        /// Alpha rises linearly over this time after Init; for example, 0.15 s in gives alpha 0.5.
        /// </summary>
        private const float CircleFadeIn = 0.3f;     // 펼침
        private const float CircleFadeOut = 0.6f;    // 페이드
        private const float SpawnLifetime = 0.5f;    // 생성 섬광 수명
        /// <summary>
        /// Delay given to Destroy in Release, so the detached trail stays briefly after emission
        /// stops.
        /// </summary>
        private const float TrailFadeSeconds = 0.3f; // 충돌 후 꼬리 희박화 유예
        private const float ImpactLifetime = 2f;     // 착탄 수명
        /// <summary>
        /// Checked only in TryPlayRemoteImpact; an arrow that stops or is destroyed sooner than
        /// this after its trail was attached plays no impact.
        /// </summary>
        private const float RemoteMinTravelTime = 0.15f;  // 원격 착탄 판정: 생성 직후/스폰 위치 오판정 방지용 최소 비행시간
        private const float RemoteMinTravelDist = 1f;     //                 최소 이동거리

        /// <summary>
        /// Element indices: DetectElement returns 1 fire, 2 frost, 3 poison, 4 spirit, and ColorOf
        /// and PlayImpact clamp any other value into 0..4.
        /// </summary>
        internal const int ElementNormal = 0;

        // 원소 색
        private static readonly Color[] ElementColors = new Color[]
        {
            new Color(1.0f, 0.78f, 0.36f), // 일반: 따뜻한 노란빛
            new Color(1.0f, 0.5f, 0.2f),   // 화염
            new Color(0.5f, 0.8f, 1.0f),   // 냉기
            new Color(0.5f, 0.9f, 0.35f),  // 독
            new Color(0.78f, 0.88f, 1.0f), // 정신
        };

        // 착탄 프리팹 안의 원소별 Fx 그룹 이름
        private static readonly string[] ElementFxNames = new string[]
        {
            "Fx_Normal", "Fx_Fire", "Fx_Frost", "Fx_Poison", "Fx_Spirit"
        };

        // ---------- 번들 로드 ----------

        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static AssetBundle _bundle;
        /// <summary>
        /// Set at the start of Load, so a failed load is never retried and later lookups only read
        /// the dictionary.
        /// </summary>
        private static bool _tried;

        /// <summary>
        /// Triggers the one-time load and returns the cached prefab, or null when that prefab was
        /// not loaded.
        /// </summary>
        private static GameObject GetPrefab(string name)
        {
            if (!_tried) Load();
            GameObject go;
            Prefabs.TryGetValue(name, out go);
            return go;
        }

        private static void Load()
        {
            // Set before anything can fail, so an early return or an exception still marks the
            // load as attempted.
            _tried = true;
            try
            {
                AssetBundle b = null;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("[화살비] arrowrain 임베디드 리소스를 찾지 못함 - 기존 연출로 폴백");
                        return;
                    }
                    // The resource stream is copied into a byte array because
                    // AssetBundle.LoadFromMemory takes bytes.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    b = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                // A null bundle leaves Prefabs empty, so every effect falls back to doing nothing.
                if (b == null)
                {
                    Plugin.Log.LogWarning("[화살비] arrowrain 번들 로드 실패(이미 로드됐거나 버전 불일치) - 기존 연출로 폴백");
                    return;
                }
                _bundle = b;
                string[] names = { CirclePrefab, SpawnPrefab, TrailPrefab, ImpactPrefab };
                foreach (string n in names)
                {
                    GameObject p = b.LoadAsset<GameObject>(n);
                    if (p == null)
                    {
                        Plugin.Log.LogWarning("[화살비] 번들에 프리팹이 없음: " + n);
                        continue;
                    }
                    string bad;
                    // A prefab with any unsupported shader is left out of Prefabs, so it counts as
                    // missing and the other prefabs still load.
                    if (!ShadersSupported(p, out bad))
                    {
                        Plugin.Log.LogWarning(string.Format("[화살비] 셰이더 {0}가 이 그래픽 API({1})에서 지원되지 않음: {2}",
                            bad, SystemInfo.graphicsDeviceType, n));
                        continue;
                    }
                    Prefabs[n] = p;
                }
                Plugin.Log.LogInfo(string.Format("[화살비] 번들 로드: 프리팹 {0}개, 그래픽 API={1}",
                    Prefabs.Count, SystemInfo.graphicsDeviceType));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] 번들 로드 예외: " + e.Message + " - 기존 연출로 폴백");
                // Discards prefabs already added before the exception, so a partial load becomes
                // no effects at all.
                Prefabs.Clear();
            }
        }

        // 번들에 내장된 셰이더는 그래픽 API에 따라 지원되지 않을 수 있으므로 실행 시 검사한다.
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Includes inactive children, so the disabled element groups inside the impact prefab
            // are checked too.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Empty material slots are skipped, but a material with no shader counts as
                    // unsupported.
                    if (m.shader == null || !m.shader.isSupported) { badShader = m.shader != null ? m.shader.name : "(null)"; return false; }
                }
                ParticleSystemRenderer pr = r as ParticleSystemRenderer;
                // The particle renderer's trail material is checked as well.
                Material tm = pr != null ? pr.trailMaterial : null;
                if (tm != null && (tm.shader == null || !tm.shader.isSupported))
                { badShader = tm.shader != null ? tm.shader.name : "(null)"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Cached id of "_Color", which Tint and RainCircleFader set through property blocks.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // ---------- 원소 판별 ----------

        internal static int DetectElement(ItemDrop.ItemData ammo)
        {
            // A null ammo item gives the normal element.
            if (ammo == null) return ElementNormal;
            try
            {
                HitData.DamageTypes d = ammo.GetDamage();
                float best = 0f;
                int elem = ElementNormal;
                // Strict greater-than means only positive damage counts and a tie keeps the
                // earlier type; for example, fire 10 and frost 10 gives fire (1), and no elemental
                // damage gives 0.
                if (d.m_fire > best) { best = d.m_fire; elem = 1; }
                if (d.m_frost > best) { best = d.m_frost; elem = 2; }
                if (d.m_poison > best) { best = d.m_poison; elem = 3; }
                if (d.m_spirit > best) { best = d.m_spirit; elem = 4; }
                return elem;
            }
            catch { return ElementNormal; }
        }

        private static Color ColorOf(int element, float alpha)
        {
            // Out-of-range elements are clamped; for example, 7 becomes 4 (spirit) and -1 becomes
            // 0 (normal).
            Color c = ElementColors[Mathf.Clamp(element, 0, ElementColors.Length - 1)];
            c.a = alpha;
            return c;
        }

        // 이펙트에 이미 박혀 있는 원소색을 "_Color" 인스턴스 색으로 덮어써 재채색한다.
        // MaterialPropertyBlock 이므로 공유 머티리얼은 건드리지 않는다.
        private static void Tint(GameObject go, int element, float alpha)
        {
            // One block is shared by all renderers, and SetPropertyBlock replaces any block a
            // renderer had before.
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            mpb.SetColor(ColorId, ColorOf(element, alpha));
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(mpb);
        }

        // ---------- 마법진 ----------

        private static readonly Dictionary<Player, GameObject> LocalCircles = new Dictionary<Player, GameObject>();
        private const int KindCircle = 0;

        // 로컬 시전자의 마법진을 켠다 (전원에게도 전파)
        internal static bool PlayCircle(Player player, Vector3 pos, float radius, float duration, int element)
        {
            // Peers are told only when the local circle actually spawned.
            if (!SpawnCircle(player, pos, radius, duration, element)) return false;
            Broadcast(KindCircle, pos, radius, duration, element);
            return true;
        }

        private static bool SpawnCircle(Player owner, Vector3 pos, float radius, float duration, int element)
        {
            GameObject prefab = GetPrefab(CirclePrefab);
            if (prefab == null) return false;
            try
            {
                // Only circles with an owner are tracked; circles built from the RPC (owner null)
                // just run until their own hold time ends.
                if (owner != null) StopCircle(owner); // 연속 시전 시 이전 마법진 정리
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                // Scale example: radius 8 gives 8*1.05/8 = 1.05, radius 40 gives 5.25, and radius
                // 100 gives 13.1, which is clamped to 6.
                float s = Mathf.Clamp(radius * 1.05f / CircleBaseRadius, 0.1f, 6f); // 영역보다 살짝 크게
                go.transform.localScale = Vector3.one * s;
                RainCircleFader f = go.AddComponent<RainCircleFader>();
                f.Element = element;
                // The circle stays at full visibility for at least 0.5 s even when the duration is
                // zero or negative.
                f.HoldUntil = Time.time + Mathf.Max(0.5f, duration);
                // Init runs after Element is set, so the first Apply(0) already uses the right
                // colour and the circle starts invisible.
                f.Init(go);
                if (owner != null) LocalCircles[owner] = go;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] 마법진 재생 실패: " + e.Message);
                return false;
            }
        }

        internal static void StopCircle(Player player)
        {
            if (player == null) return;
            GameObject go;
            // The entry is removed before fading, so a second StopCircle call for the same player
            // does nothing.
            if (!LocalCircles.TryGetValue(player, out go)) return;
            LocalCircles.Remove(player);
            if (go == null) return;
            RainCircleFader f = go.GetComponent<RainCircleFader>();
            // Min keeps an already past hold time, and the fader's next Update begins the fade-out
            // from there.
            if (f != null) f.HoldUntil = Mathf.Min(f.HoldUntil, Time.time); // 지금 페이드 아웃 시작
        }

        /// <summary>
        /// Per-circle component that re-applies the element colour with a changing alpha every
        /// frame, then destroys the circle after the fade-out.
        /// </summary>
        internal class RainCircleFader : MonoBehaviour
        {
            internal int Element;
            internal float HoldUntil; // 이 시각까지는 항상 보임, 이후 페이드 아웃
            private float _start;
            /// <summary>
            /// -1 means the fade-out has not started yet; Update stores the first frame past
            /// HoldUntil here.
            /// </summary>
            private float _fadeOutStart = -1f;
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private Renderer[] _renderers;

            internal void Init(GameObject go)
            {
                _start = Time.time;
                _renderers = go.GetComponentsInChildren<Renderer>(true);
                Apply(0f);
            }

            private void Apply(float alpha)
            {
                _block.SetColor(ColorId, ArrowRainVFX.ColorOf(Element, alpha));
                foreach (Renderer r in _renderers) if (r != null) r.SetPropertyBlock(_block);
            }

            private void Update()
            {
                float now = Time.time;
                float a;
                if (now < HoldUntil)
                {
                    a = Mathf.Clamp01((now - _start) / CircleFadeIn); // 펼침
                }
                else
                {
                    if (_fadeOutStart < 0f) _fadeOutStart = now;
                    float p = (now - _fadeOutStart) / CircleFadeOut; // 사라짐
                    // Destroys the whole circle 0.6 s after the fade-out began.
                    if (p >= 1f) { UnityEngine.Object.Destroy(gameObject); return; }
                    // Fades from the alpha reached when the hold ended. For example, a circle
                    // stopped 0.15 s after Init starts at 0.5, so at p = 0.6 it shows min(0.5,
                    // 0.4) = 0.4.
                    a = Mathf.Min(Mathf.Clamp01((_fadeOutStart - _start) / CircleFadeIn), 1f - p);
                }
                Apply(a);
            }
        }

        // ---------- 생성 섬광 ----------

        internal static void PlaySpawnFlash(Vector3 pos, int element)
        {
            GameObject prefab = GetPrefab(SpawnPrefab);
            if (prefab == null) return;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                Tint(go, element, 1f);
                // The flash is destroyed 0.5 s later whatever its particles are doing.
                UnityEngine.Object.Destroy(go, SpawnLifetime);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] 생성 섬광 실패: " + e.Message);
            }
        }

        // ---------- 화살 이펙트 ----------

        internal static readonly int RainArrowHash = "CST_RainArrow".GetStableHashCode(); // ZDO 원소 태그

        // 화살의 바닐라 시각 요소를 끄고 궤적 프리팹을 붙인 뒤, 원격 연출용 원소 태그를 ZDO에 기록한다.
        internal static bool PrepareRainArrow(GameObject arrow, Projectile proj, int element)
        {
            // Without the trail prefab the arrow is left untouched and false is returned.
            if (arrow == null || GetPrefab(TrailPrefab) == null) return false;
            try
            {
                DisableVanillaVisuals(arrow);
                // Both vanilla effect lists are replaced with empty ones, so only the handle's
                // Rain_Impact plays on hit.
                if (proj != null)
                {
                    // 바닐라 착탄 이펙트를 비운다
                    proj.m_hitEffects = new EffectList();
                    proj.m_hitWaterEffects = new EffectList();
                }
                AttachTrail(arrow, element);
                ZNetView zv = arrow.GetComponent<ZNetView>();
                // The tag is written only when the view is valid; other clients then read
                // element+1 (frost 2 is stored as 3), and ApplyRemote subtracts one.
                if (zv != null && zv.IsValid())
                    zv.GetZDO().Set(RainArrowHash, element + 1, false); // 원격 연출 판별용 원소 태그 (0=미적용)
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] 화살 이펙트 준비 실패: " + e.Message);
                return false;
            }
        }

        // 바닐라 화살의 시각 요소(궤적·불씨·빛·트레일)를 끈다.
        private static void DisableVanillaVisuals(GameObject arrow)
        {
            foreach (ParticleSystem ps in arrow.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clears existing particles at once, and turning off emission keeps the system
                // from producing more if it is played again.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                // Also hides particles that stopping did not clear.
                if (r != null) r.enabled = false; // 트레일 파티클 계열 포함
            }
            foreach (Light l in arrow.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (TrailRenderer tr in arrow.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.emitting = false;
                tr.Clear();
                tr.enabled = false; // .time = 0 만으로는 설정/이전 잔상이 남을 수 있어 렌더러 자체를 끈다
            }
            foreach (LineRenderer lr in arrow.GetComponentsInChildren<LineRenderer>(true)) lr.enabled = false;
        }

        // Rain_ArrowTrail 인스턴스를 화살에 붙인다. 부모화로 화살이 파괴될 때 따라 정리된다.
        private static void AttachTrail(GameObject arrow, int element)
        {
            GameObject prefab = GetPrefab(TrailPrefab);
            if (prefab == null) return;
            // Created at the arrow's pose and then parented with world position kept, so the trail
            // inherits the arrow's flight rotation.
            GameObject fx = UnityEngine.Object.Instantiate(prefab, arrow.transform.position, arrow.transform.rotation);
            fx.transform.SetParent(arrow.transform, true); // 화살의 진행 방향 회전을 그대로 받는다
            fx.transform.localPosition = Vector3.zero;
            Tint(fx, element, 1f);
            // The handle sits on the arrow, not on the trail, so ReleaseTrail finds it through the
            // projectile and its OnDestroy runs when the arrow is destroyed.
            RainTrailHandle h = arrow.AddComponent<RainTrailHandle>();
            h.Fx = fx;
            // Set to true on every trail, so stop detection and the impact run for local and
            // remote arrows alike.
            h.Remote = true;
            h.Element = element;
            // The attach time and position are the reference for the minimum time and distance
            // checks.
            h.BornTime = Time.time;
            h.BornPos = arrow.transform.position;
        }

        // 충돌 시 궤적을 화살에서 떼어 방출을 멈추고 짧게 유지한 뒤 제거한다.
        internal static void ReleaseTrail(Projectile projectile)
        {
            if (projectile == null) return;
            RainTrailHandle h = projectile.GetComponent<RainTrailHandle>();
            // Does nothing for projectiles that never got a rain trail.
            if (h != null) h.Release();
        }

        internal class RainTrailHandle : MonoBehaviour
        {
            internal GameObject Fx;
            internal bool Remote;
            internal int Element;
            internal float BornTime;
            internal Vector3 BornPos;
            /// <summary>
            /// Vector3.zero is used as "unset", so an arrow passing exactly through the world
            /// origin would be reset to BornPos.
            /// </summary>
            private Vector3 _lastPos;
            private int _stillFrames;
            private bool _impactPlayed;
            private bool _moved;

            // 움직이던 화살이 멈추면 착탄으로 보고 착탄 이펙트를 재생한다
            private void LateUpdate()
            {
                if (!Remote || _impactPlayed) return;
                Vector3 pos = transform.position;
                if (_lastPos == Vector3.zero) _lastPos = BornPos;
                float step = (pos - _lastPos).magnitude;
                _lastPos = pos;
                if (!_moved)
                {
                    // Stop detection starts only once the arrow is at least 1 unit from where the
                    // trail was attached.
                    if ((pos - BornPos).sqrMagnitude >= RemoteMinTravelDist * RemoteMinTravelDist) _moved = true;
                }
                else
                {
                    // Moving less than 0.05 in a frame counts as still; two still frames in a row
                    // count as an impact.
                    _stillFrames = step < 0.05f ? _stillFrames + 1 : 0;
                    if (_stillFrames >= 2) TryPlayRemoteImpact();
                }
            }

            private void TryPlayRemoteImpact()
            {
                // Marked before any check, so the impact is tried at most once even when a check
                // below rejects it.
                _impactPlayed = true;
                try
                {
                    if (ZNetScene.instance == null || ZoneSystem.instance == null) return;
                    Player me = Player.m_localPlayer;
                    if (me == null) return;
                    Vector3 pos = transform.position;
                    if (Time.time - BornTime < RemoteMinTravelTime) return;
                    if ((pos - BornPos).sqrMagnitude < RemoteMinTravelDist * RemoteMinTravelDist) return;
                    // No impact effect at or below water level.
                    if (pos.y <= ZoneSystem.instance.m_waterLevel) return;
                    // Skipped when the arrow is more than 90 units from the local player.
                    if ((me.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
                    ArrowRainVFX.PlayImpact(pos, Element);
                }
                catch { }
            }

            internal void Release()
            {
                // Fx is cleared first, so a second Release (for example from OnDestroy after
                // ReleaseTrail) returns at once.
                GameObject fx = Fx;
                Fx = null;
                if (fx == null) return;
                try
                {
                    // Detaching lets the trail survive the arrow's destruction for the fade delay.
                    fx.transform.SetParent(null, true);
                    foreach (TrailRenderer tr in fx.GetComponentsInChildren<TrailRenderer>(true)) tr.emitting = false;
                    foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    UnityEngine.Object.Destroy(fx, TrailFadeSeconds);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[화살비] 궤적 정리 실패: " + e.Message);
                    // If cleanup throws, the trail is destroyed at once instead.
                    UnityEngine.Object.Destroy(fx);
                }
            }

            private void OnDestroy()
            {
                // Frees the trail first; if no stop was detected, the impact is tried at the
                // arrow's final position, still subject to all the checks.
                Release();
                if (Remote && !_impactPlayed) TryPlayRemoteImpact();
            }
        }

        // ---------- 착탄 이펙트 ----------

        private static bool _impactLogged;

        // 프리팹에는 원소별 Fx 그룹이 모두 들어 있어, 착탄 시 해당 원소 그룹만 켜고
        // Tint로 마법진과 동일한 원소색으로 재색칠한다.

        // 착탄 이펙트를 재생한다.
        internal static bool PlayImpact(Vector3 pos, int element)
        {
            GameObject prefab = GetPrefab(ImpactPrefab);
            if (prefab == null) return false;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                string fx = ElementFxNames[Mathf.Clamp(element, 0, ElementFxNames.Length - 1)];
                bool found = false;
                // Includes inactive children, so element groups disabled in the prefab are still
                // found.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                {
                    // The root and any child whose name does not start with "Fx_" are left alone.
                    if (t == go.transform || !t.name.StartsWith("Fx_", StringComparison.Ordinal)) continue;
                    found = true;
                    // The matching group keeps the active state it has in the prefab; every other
                    // Fx_ group is turned off.
                    if (t.name != fx) t.gameObject.SetActive(false);
                }
                Tint(go, element, 1f);
                UnityEngine.Object.Destroy(go, ImpactLifetime);
                // Logged only for the first impact of the session, showing whether the prefab had
                // any Fx_ groups.
                if (!_impactLogged)
                {
                    _impactLogged = true;
                    Plugin.Log.LogInfo(string.Format("[화살비] 착탄 이펙트 재생 (원소 {0}, Fx 그룹 {1})",
                        element, found ? "있음" : "없음"));
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] 착탄 이펙트 실패: " + e.Message);
                return false;
            }
        }

        // ---------- 원격 연출 (RPC) ----------

        internal const string RpcName = "CaptainVFX_ArrowRain";

        // data: kind 0 circle : x = radius, y = duration, z = element
        private static void Broadcast(int kind, Vector3 pos, float radius, float duration, int element)
        {
            // Without a routed RPC instance, as when offline, nothing is sent.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Target 0L sends to every peer, and the result can reach the sender too, which
                // OnReceive filters out by UID.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[]
                {
                    kind, pos, new Vector3(radius, duration, element)
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] 브로드캐스트 실패: " + e.Message);
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                float radius = data.x, duration = data.y;
                // The element travels as a float inside the Vector3 and is rounded back to an int.
                int element = Mathf.RoundToInt(data.z);
                // The caster ignores its own broadcast because PlayCircle already spawned its
                // circle.
                if (sender == ZNet.GetUID()) return;
                Player me = Player.m_localPlayer;
                if (me == null) return;
                if ((me.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                    return;
                if (kind == KindCircle)
                    SpawnCircle(null, pos, Mathf.Clamp(radius, 1f, 30f), Mathf.Clamp(duration, 0.5f, 30f), element);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[화살비] RPC 수신 처리 실패: " + e.Message);
            }
        }

        // ---------- 수신 측 화살 궤적 복원 ----------

        // 남이 소유한 화살의 ZDO 원소 태그(RainArrowHash, 0=미적용)를 읽어 궤적 프리팹을 붙인다.
        internal static void ApplyRemote(Projectile proj)
        {
            ZNetView zv = proj.GetComponent<ZNetView>();
            // The owner skips this because PrepareRainArrow already set up its trail.
            if (zv == null || !zv.IsValid() || zv.IsOwner()) return;
            int tag = zv.GetZDO().GetInt(RainArrowHash, 0);
            // A tag of 0 means a normal arrow, so it keeps its vanilla visuals.
            if (tag <= 0 || GetPrefab(TrailPrefab) == null) return;
            DisableVanillaVisuals(proj.gameObject);
            AttachTrail(proj.gameObject, tag - 1);
        }

        // Awake 시점에 ZNetView가 아직 유효하지 않으면 Start에서 다시 검사한다.
        internal class RainRemoteCheck : MonoBehaviour
        {
            /// <summary>
            /// Runs once, on the first frame after Awake, then removes this component.
            /// </summary>
            private void Start()
            {
                try
                {
                    Projectile proj = GetComponent<Projectile>();
                    if (proj != null) ApplyRemote(proj);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[화살비] 원격 화살 처리 실패: " + e.Message);
                }
                UnityEngine.Object.Destroy(this);
            }
        }

        /// <summary>
        /// The postfix runs after every Projectile.Awake, so each projectile is checked for a rain
        /// tag.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Awake")]
        internal static class RainRemote_ProjectileAwake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Projectile __instance)
            {
                try
                {
                    ZNetView zv = __instance.GetComponent<ZNetView>();
                    if (zv == null) return;
                    // If the view is not valid yet, the check waits for Start through
                    // RainRemoteCheck.
                    if (zv.IsValid()) ApplyRemote(__instance);
                    else __instance.gameObject.AddComponent<RainRemoteCheck>(); // Awake 시점엔 아직 미유효
                }
                catch { }
            }
        }
    }
}
