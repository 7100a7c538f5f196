/*
 * Plays a guard-zone effect: it places a prefab on the ground and tilts it to the surface, scales
 * it to a radius, grows and spins a Shields child, and fades Loop and Shields out before
 * destroying itself. Spawn builds the instance and calls Begin; Update then moves age and sets
 * when the fade starts, and Fade runs from that point on. End can start the fade early.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 팔라딘 보호 지대 연출 — 지면 법선에 맞춰 깔고, 방패를 돌리며 키운 뒤 끝에서 페이드 아웃.
    internal class PaladinGuardZoneFx : MonoBehaviour
    {
        /// <summary>
        /// Radius the prefab has at its own scale, used to turn the requested radius into a scale
        /// factor.
        /// </summary>
        private const float PrefabRadius = 4f;
        private const float ShieldSpinDegPerSec = 40f;
        private const float ShieldGrowTime = 0.4f;
        private const float FadeTime = 0.6f;

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private Transform _shields;
        private Transform _loop;
        private Renderer[] _fadeRenderers;
        private Color[] _baseColors;
        private float _age;
        private float _duration;
        private bool _ending;
        /// <summary>
        /// Negative means no fade has started; Update and End set it to the current age.
        /// </summary>
        private float _fadeStart = -1f;

        /// <summary>
        /// Returns null when the prefab is unavailable or setup throws.
        /// </summary>
        internal static PaladinGuardZoneFx Spawn(Vector3 pos, float radius, float duration)
        {
            GameObject prefab = PaladinJudgmentFx.GetGuardPrefab();
            if (prefab == null) return null;
            try
            {
                Vector3 normal = PaladinJudgmentFx.GetGroundNormal(pos, pos.y + 2f);
                // Tilts the prefab's up axis onto the ground normal found around the spawn point.
                GameObject inst = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.FromToRotation(Vector3.up, normal));
                // Scale is radius/4 but never below 0.25: radius 6 gives 1.5×, and radius 0.5
                // gives 0.25×.
                inst.transform.localScale = prefab.transform.localScale * Mathf.Max(0.25f, radius / PrefabRadius);
                // A backstop 2 s after the duration, in case Fade never reaches its end.
                UnityEngine.Object.Destroy(inst, duration + 2f);
                PaladinGuardZoneFx fx = inst.AddComponent<PaladinGuardZoneFx>();
                fx.Begin(duration);
                return fx;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[PaladinGuardZoneFx] spawn failed: {ex.Message}");
                return null;
            }
        }

        private void Begin(float duration)
        {
            _duration = duration;
            // Either child may be missing; grow, spin and fade then skip that part.
            _shields = transform.Find("Shields");
            _loop = transform.Find("Loop");
            // Shields start at zero scale so Update can grow them from nothing.
            if (_shields != null) _shields.localScale = Vector3.zero;
            // 확대한 루트 스케일이 파티클에도 먹도록 계층 스케일링.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
        }

        // 조기 종료 — 지금부터 페이드 시작.
        internal void End()
        {
            // Ignored once destruction has begun, and it does not move a fade that has already
            // started.
            if (_ending) return;
            if (_fadeStart < 0f) _fadeStart = _age;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_shields != null)
            {
                _shields.Rotate(0f, ShieldSpinDegPerSec * Time.deltaTime, 0f, Space.Self);
                // Linear growth: at age 0.2 s the shields are at half size, and full size from 0.4
                // s on.
                if (_age < ShieldGrowTime)
                    _shields.localScale = Vector3.one * (_age / ShieldGrowTime);
                else if (_shields.localScale != Vector3.one && _fadeStart < 0f)
                    _shields.localScale = Vector3.one;
            }
            // The fade starts by itself 0.6 s before the end; with a 5 s duration it starts at 4.4
            // s and finishes at 5.0 s.
            if (_fadeStart < 0f && _age >= _duration - FadeTime) _fadeStart = _age;
            if (_fadeStart >= 0f) Fade((_age - _fadeStart) / FadeTime);
        }

        private void Fade(float t)
        {
            // Renderers and their base colours are collected once, on the first fade frame.
            if (_fadeRenderers == null)
            {
                List<Renderer> list = new List<Renderer>();
                if (_loop != null) list.AddRange(_loop.GetComponentsInChildren<Renderer>(true));
                if (_shields != null) list.AddRange(_shields.GetComponentsInChildren<Renderer>(true));
                _fadeRenderers = list.ToArray();
                _baseColors = new Color[_fadeRenderers.Length];
                for (int i = 0; i < _fadeRenderers.Length; i++)
                {
                    Material mat = _fadeRenderers[i] != null ? _fadeRenderers[i].sharedMaterial : null;
                    // Renderers without a _Color property use white as their base colour.
                    _baseColors[i] = mat != null && mat.HasProperty(ColorId) ? mat.GetColor(ColorId) : Color.white;
                }
            }
            // t is clamped, so alpha goes from 1 to 0 and stays at 0 after the fade ends.
            float alpha = 1f - Mathf.Clamp01(t);
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            for (int i = 0; i < _fadeRenderers.Length; i++)
            {
                Renderer r = _fadeRenderers[i];
                if (r == null) continue;
                // Reads the existing block first, so other overrides on the renderer are kept.
                r.GetPropertyBlock(mpb);
                Color c = _baseColors[i];
                mpb.SetColor(ColorId, new Color(c.r, c.g, c.b, c.a * alpha));
                r.SetPropertyBlock(mpb);
            }
            // _ending ensures the stop and destroy happen only once.
            if (t >= 1f && !_ending)
            {
                _ending = true;
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                Destroy(gameObject);
            }
        }
    }
}
