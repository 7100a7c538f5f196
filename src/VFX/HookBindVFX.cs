/*
 * Two self-destroying effect components for hooked characters. HookBindVFX instantiates the Bind
 * or Wrap prefab from HookVFX under a holder object and sizes it with BodyScale. The holder
 * follows the target's center each frame until its duration ends or the target dies. It then stops
 * emitting and is destroyed after a tail delay. HookChainVFX draws a two-point line from the
 * caster to the target that extends over its first 0.12 s. It is destroyed when its duration ends
 * or either end disappears, and it frees the material it created.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace JaldaRel.VFX
{
    // 당기기 포박·고리 구속 동안 대상에 따라붙는 리본/감김 번들 VFX.
    // 본체 크기는 콜라이더 범위(폴백: 캡슐 반경)로 추정해 대상별로 맞춘다.
    // 번들이 없으면 재생하지 않는다.
    internal sealed class HookBindVFX : MonoBehaviour
    {
        // 바닐라 휴먼 캡슐 규격(반경 0.6 m / 높이 1.8 m) = 에셋 기준 크기
        private const float BaseRadius = 0.6f;
        /// <summary>
        /// With BaseRadius, defines the size at which BodyScale returns 1.
        /// </summary>
        private const float BaseHeight = 1.8f;
        /// <summary>
        /// BodyScale results are clamped to the range 0.7 to 6.
        /// </summary>
        private const float MinScale = 0.7f;
        private const float MaxScale = 6f;
        private const float WrapDuration = 1.5f; // 감김 본체 지속시간
        private const float WrapTail = 0.5f;     // 감김 잔광 유예

        private Character _target;
        private float _t;
        /// <summary>
        /// Once elapsed time reaches this, Update calls Stop.
        /// </summary>
        private float _duration;   // 본체 지속시간(현재 인스턴스)
        private float _tail;       // 잔광 유예(현재 인스턴스)
        private bool _stopped;
        /// <summary>
        /// Bind effects linger this long after stopping; Wrap uses WrapTail.
        /// </summary>
        private const float BindTail = 1.2f;     // 결속 정지 후 잔광 유예

        // 결속 부착 VFX. 번들 없으면 무처리.
        internal static void Play(Character target, float duration)
        {
            // Reading Available loads the hook bundle on first use. A non-positive duration spawns
            // nothing.
            if (target == null || duration <= 0f || !HookVFX.Available) return;
            Spawn(target, HookVFX.Bind, duration, BindTail);
        }

        // 감김 — 단발성 연출
        internal static void PlayWrap(Character target)
        {
            if (target == null || !HookVFX.Available) return;
            Spawn(target, HookVFX.Wrap, WrapDuration, WrapTail);
        }

        private static void Spawn(Character target, GameObject prefab, float duration, float tail)
        {
            try
            {
                // The prefab is a child of this holder, so scale is set on the child while Update
                // moves only the holder.
                var go = new GameObject("CST_HookBindVFX");
                go.transform.position = target.GetCenterPoint();
                var vfx = UnityEngine.Object.Instantiate(prefab, go.transform);
                vfx.transform.localPosition = Vector3.zero;
                vfx.transform.localRotation = Quaternion.identity;
                vfx.transform.localScale = Vector3.one * BodyScale(target);
                var comp = go.AddComponent<HookBindVFX>();
                comp._target = target;
                comp._duration = duration;
                comp._tail = tail;
                // Safety destroy one second past the expected end. For example, duration 3 with
                // tail 1.2 gives 5.2 s.
                UnityEngine.Object.Destroy(go, duration + tail + 1f); // 지속 + 잔광 후 안전 제거
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HookBindVFX] play failed: " + e.Message);
            }
        }

        // 정지 전까지 대상 중심을 추적
        private void Update()
        {
            // Time keeps advancing after Stop, but nothing else runs.
            _t += Time.deltaTime;
            if (_stopped) return;
            // Unity's null check also catches a target that has been destroyed.
            if (_target == null || _target.IsDead() || _t >= _duration)
            {
                Stop();
                return;
            }
            transform.position = _target.GetCenterPoint();
        }

        private void Stop()
        {
            // Set first so Stop runs once; later frames return early.
            _stopped = true;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                emission.enabled = false;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            // A second timer; the earlier safety destroy in Spawn may fire first.
            UnityEngine.Object.Destroy(gameObject, _tail); // 잔광 유예 후 제거
        }

        // 본체 스케일 — 콜라이더 범위로 반경/높이를 추정해 기준 캡슐 대비 배율을 구한다.
        internal static float BodyScale(Character target)
        {
            // The character's radius serves as the fallback when no usable collider is found.
            float rad = target.GetRadius();
            // 3.6 equals 1.8 divided by 0.6, so in the fallback the height ratio matches the
            // radius ratio.
            float height = rad * 3.6f; // 콜라이더를 못 찾을 때의 폴백 높이
            try
            {
                var best = default(Bounds);
                bool found = false;
                // Only active, enabled, non-trigger colliders are merged into one bounding box.
                foreach (var col in target.GetComponentsInChildren<Collider>())
                {
                    if (col == null || col.isTrigger || !col.enabled) continue;
                    if (!found) { best = col.bounds; found = true; }
                    else best.Encapsulate(col.bounds);
                }
                if (found)
                {
                    // The larger horizontal half-extent serves as the radius.
                    rad = Mathf.Max(best.extents.x, best.extents.z);
                    height = best.size.y;
                }
            }
            catch (Exception) { } // 실패 시 캡슐 폴백
            // Uses whichever ratio is larger. Bounds of half-width 1.5 and height 5 give max(2.5,
            // 2.78) = 2.78. Half-width 0.2 and height 0.5 give 0.33, which is clamped up to 0.7.
            return Mathf.Clamp(Mathf.Max(rad / BaseRadius, height / BaseHeight), MinScale, MaxScale);
        }
    }

    // 플레이어→대상 연결선을 LineRenderer 로 그린다(던지는 동안 대상 쪽으로 뻗어 나감).
    // 지속시간 경과·시전자/대상 소멸 시 정리.
    public class HookChainVFX : MonoBehaviour
    {
        private static readonly Color ChainColor = new Color(0.22f, 0.24f, 0.27f, 0.95f);
        /// <summary>
        /// Time for the line tip to travel from the caster to the target.
        /// </summary>
        private const float ThrowSeconds = 0.12f;
        private const float LineWidth = 0.05f;

        private Player _caster;
        private Character _target;
        private LineRenderer _line;
        private Material _material;
        private float _duration;
        private float _elapsed;

        public static void Spawn(Player caster, Character target, float duration)
        {
            if (caster == null || target == null) return;
            // If the shader cannot be found, no chain is drawn.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            try
            {
                var go = new GameObject("CST_HookChain");
                var comp = go.AddComponent<HookChainVFX>();
                comp._caster = caster;
                comp._target = target;
                // Durations below 0.2 s are raised to 0.2.
                comp._duration = Mathf.Max(0.2f, duration);
                // Each instance creates its own material, which OnDestroy frees.
                comp._material = new Material(shader) { color = ChainColor };
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = LineWidth;
                line.endWidth = LineWidth;
                line.sharedMaterial = comp._material;
                line.startColor = ChainColor;
                line.endColor = ChainColor;
                line.numCapVertices = 2;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                comp._line = line;
                // At t = 0 both points lie at the caster, so the line starts with zero length.
                comp.UpdateLine(0f);
                // Safety destroy one second after the duration.
                UnityEngine.Object.Destroy(go, comp._duration + 1f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HookChainVFX] spawn failed: " + e.Message);
            }
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            // Unity's null check also covers a caster or target that has been destroyed.
            if (_elapsed >= _duration || _caster == null || _target == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            UpdateLine(_elapsed);
        }

        private void UpdateLine(float t)
        {
            if (_line == null || _caster == null || _target == null) return;
            Vector3 from = _caster.GetCenterPoint();
            Vector3 to = _target.GetCenterPoint();
            // At t = 0.06 the progress is 0.5 and the tip is halfway. From 0.12 on, the line
            // reaches the target.
            float progress = Mathf.Clamp01(t / ThrowSeconds);
            _line.SetPosition(0, from);
            _line.SetPosition(1, Vector3.Lerp(from, to, progress));
        }

        private void OnDestroy()
        {
            // The material was created with new and is not released with the GameObject, so it is
            // destroyed here.
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }
    }
}
