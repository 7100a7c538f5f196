/*
 * Cycles the hue of an object's blue parts over time. Init, called once, copies every child
 * material, records each blue _TintColor or _Color and each blue single-color particle start
 * color, then applies the starting hue. Update rewrites them from the cached originals every
 * frame, so colors never drift, and the material copies are destroyed with the component.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 자식 Renderer 머티리얼과 ParticleSystem 중 파랑 계열 색상을 찾아 색상(hue)을 주기적으로 회전시킨다.
    /// 최초 Init() 호출 시점의 색만 캐시하고, 이후에는 캐시 기준으로만 회전.
    /// </summary>
    internal class RiftCoinColorCycler : MonoBehaviour
    {
        private const float CycleSeconds = 8f;
        /// <summary>
        /// A color counts as blue when its hue lies from 0.38 to 0.75 and its saturation is at
        /// least 0.2.
        /// </summary>
        private const float BlueHueMin = 0.38f;  // 파랑 판정 hue 범위
        private const float BlueHueMax = 0.75f;
        private const float MinSaturation = 0.2f;
        private const float StartPhase = 0.6666667f; // 색상 순환 시작 위치
        /// <summary>
        /// Hue keyframes reached at cycle positions 0, 1/3, 2/3 and 1.
        /// </summary>
        private static readonly float[] KeyHue = { 0f, 0.12f, 0.6f, 1f };
        private static readonly string[] TintProps = { "_TintColor", "_Color" };

        private readonly List<Tinted> _tinted = new List<Tinted>();
        private readonly List<Particle> _particles = new List<Particle>();
        private readonly List<Object> _owned = new List<Object>();
        private float _elapsed;

        internal void Init()
        {
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // Reading materials gives this renderer its own copies, which is why each one is
                // kept in _owned for destruction.
                Material[] mats = renderers[r].materials;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null) continue;
                    _owned.Add(mat);
                    for (int p = 0; p < TintProps.Length; p++)
                    {
                        string prop = TintProps[p];
                        if (!mat.HasProperty(prop)) continue;
                        Color baseColor = mat.GetColor(prop);
                        if (!IsBlue(baseColor)) continue;
                        _tinted.Add(new Tinted { Mat = mat, Prop = prop, Base = baseColor });
                    }
                }
            }
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            for (int s = 0; s < systems.Length; s++)
            {
                ParticleSystem ps = systems[s];
                var main = ps.main;
                // Only a single fixed start color is handled; gradient and random modes are
                // skipped.
                if (main.startColor.mode != ParticleSystemGradientMode.Color) continue;
                Color baseColor = main.startColor.color;
                if (!IsBlue(baseColor)) continue;
                _particles.Add(new Particle { System = ps, Base = baseColor });
            }
            Apply(HueAt(StartPhase)); // 출현 순간부터 시작 위치의 색으로 적용
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            // One full cycle takes 8 seconds of scaled time, so the colors freeze when the time
            // scale is zero.
            Apply(HueAt(Mathf.Repeat(StartPhase + _elapsed / CycleSeconds, 1f)));
        }

        // 균등 키프레임(KeyHue) 사이를 SmoothStep으로 보간
        private static float HueAt(float cycle)
        {
            // Example: cycle 0.5 gives f 1.5, segment 1, smoothed t 0.5 and hue 0.36; StartPhase
            // gives f 2.0 and hue 0.6; Min keeps cycle 1 in the last segment, giving hue 1.
            float f = cycle * 3f;
            int i = Mathf.Min(2, (int)f);
            float t = Mathf.SmoothStep(0f, 1f, f - i);
            return Mathf.Lerp(KeyHue[i], KeyHue[i + 1], t);
        }

        private void Apply(float hue)
        {
            for (int i = 0; i < _tinted.Count; i++)
            {
                Tinted t = _tinted[i];
                if (t.Mat == null) continue;
                t.Mat.SetColor(t.Prop, Shift(t.Base, hue));
            }
            for (int i = 0; i < _particles.Count; i++)
            {
                Particle pt = _particles[i];
                if (pt.System == null) continue;
                var main = pt.System.main;
                main.startColor = (ParticleSystem.MinMaxGradient)Shift(pt.Base, hue);
            }
        }

        private static bool IsBlue(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            return s >= MinSaturation && h >= BlueHueMin && h <= BlueHueMax;
        }

        // 채도/명도/알파는 원본 그대로 두고 hue만 목표 쪽으로 이동
        private static Color Shift(Color c, float hue)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // The original hue's offset from 0.5 is kept: base hue 0.6 with target 0.36 becomes
            // 0.46, and a base of exactly 0.5 lands on the target.
            Color r = Color.HSVToRGB(Mathf.Repeat(hue + (h - 0.5f), 1f), s, v);
            r.a = c.a;
            return r;
        }

        private void OnDestroy()
        {
            // Destroys the material copies made in Init.
            for (int i = 0; i < _owned.Count; i++)
                if (_owned[i] != null) Object.Destroy(_owned[i]);
            _owned.Clear();
        }

        private class Tinted { internal Material Mat; internal string Prop; internal Color Base; }
        private class Particle { internal ParticleSystem System; internal Color Base; }
    }
}
