/*
 * Draws a hook effect from a player's hand to a target character and steps it through three timed
 * phases: fly, pull and retract. Init spawns the head and a throw burst. Each Update then advances
 * a shared timer, switches phase when it is due, places the head and rebuilds a chain of pooled
 * link objects between the hand and the head. Entering pull spawns anchor, audio, wrap and tension
 * effects. Entering retract stops the tension and attaches a tail to the head. Finish and
 * OnDestroy unparent the leftover effects so their particles can fade on their own. Init must run
 * before the first Update, because Update reads the caster, the hand and the head that Init sets.
 */
using System;
using System.Collections.Generic;
using JaldaRel.Audio;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.VFX
{
    /// <summary>
    /// Lifecycle driver for the VFX-Hook chain. One instance per active HookObject. The chain runs
    /// from the caster's hand straight to the target's surface and is drawn every frame as a row of
    /// pooled links instantiated from the link prefab.
    /// </summary>
    internal sealed class HookVFXController : MonoBehaviour
    {
        /// <summary>
        /// Seconds the retract phase lasts. Init subtracts it from the total duration: with
        /// totalDuration 2 and flyTime 0.5, pull ends at 1.7 and the retract finishes at 2.0.
        /// </summary>
        private const float RetractTime = 0.3f;

        /// <summary>
        /// Caps the link count per frame; _pts holds one more entry because n links need n+1 end
        /// points.
        /// </summary>
        private const int MaxLinks = 48;
        // Assumed side length of the link cube mesh.
        private const float LinkPitch = 0.136f;
        /// <summary>
        /// Below this hand-to-head distance no links are drawn and the tension is not moved. Init
        /// also uses it as the minimum fly time, which keeps _t / _flyTime finite.
        /// </summary>
        private const float MinChainLength = 0.05f;
        // The head stops at 80% of the target's radius from its centre.
        private const float SurfaceFactor = 0.8f;
        /// <summary>
        /// Seconds each released effect lives before it is destroyed: throw, anchor, tension and
        /// retract tail.
        /// </summary>
        private const float ThrowLife = 0.6f;
        private const float AnchorLife = 1f;
        private const float TensionLife = 1.2f;
        private const float RetractLife = 0.4f;
        private const float HandForward = 0.15f;
        /// <summary>
        /// Shared by every instance and created on first use in EnterPull. EnterRetract removes it
        /// by passing null.
        /// </summary>
        private static MaterialPropertyBlock _hitBlock;

        private Player _caster;
        private Character _target;
        private float _flyTime;
        private float _pullEnd;
        /// <summary>
        /// Seconds since the first Update. Every phase deadline is compared against this value.
        /// </summary>
        private float _t;
        private float _retractStart;
        private Transform _hand;
        private Quaternion _headRot = Quaternion.identity;
        private Phase _phase;
        private Transform _head;
        private Renderer[] _headMeshes;
        private Vector3 _headPos;
        private Vector3 _retractFrom;
        /// <summary>
        /// Count of pooled links currently active. SetActiveLinks toggles only the indices between
        /// the old count and the new one.
        /// </summary>
        private int _activeLinks;
        /// <summary>
        /// Current sag depth. It eases toward the target for each phase instead of jumping to it.
        /// </summary>
        private float _sag;
        private Transform _tension;
        private ParticleSystem[] _tensionShapes;
        private Transform _retract;
        private TrailRenderer _retractTrail;
        /// <summary>
        /// Set by the first DetachTail call, so a call from Finish followed by one from OnDestroy
        /// does the work only once.
        /// </summary>
        private bool _detached;
        private readonly List<Transform> _links = new List<Transform>(MaxLinks);
        private readonly Vector3[] _pts = new Vector3[MaxLinks + 1];
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly Quaternion Roll90 = Quaternion.Euler(0f, 0f, 90f);
        private enum Phase { Fly, Pull, Retract }

        /// <summary>
        /// pullEnd is never earlier than _flyTime. If the duration is too short, the pull lasts one
        /// frame: the else-if in Update lets only one transition happen per frame.
        /// </summary>
        internal void Init(Player caster, Character target, float flyTime, float totalDuration, bool selfPull)
        {
            _caster = caster;
            _hand = FindRightHand(caster);
            _target = target;
            _flyTime = Mathf.Max(MinChainLength, flyTime);
            _pullEnd = Mathf.Max(_flyTime, totalDuration - RetractTime);
            _phase = Phase.Fly;

            Vector3 hand = HandPos();
            Vector3 d = target.GetCenterPoint() - hand;
            // When the hand and the target centre almost coincide, LookRotation would get a zero
            // vector, so the caster's facing is used instead.
            Quaternion rot = d.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(d) : caster.transform.rotation;

            _headPos = hand;
            _headRot = rot;
            GameObject head = Instantiate(HookVFX.Head, hand, rot, transform);
            _head = head.transform;
            Transform headMesh = _head.Find("Mesh");
            // Renderers are collected including inactive ones. If there is no "Mesh" child, the
            // array is empty and the tint loops do nothing.
            _headMeshes = headMesh != null ? headMesh.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            // The throw burst is not parented, so it stays where it was spawned while the hand
            // moves.
            Destroy(Instantiate(HookVFX.Throw, hand, rot), ThrowLife);
        }

        /// <summary>
        /// Reads the private VisEquipment right hand through Harmony's Traverse and falls back to
        /// the humanoid Animator bone. On failure it logs and returns null, and HandPos then uses
        /// an offset from the body instead.
        /// </summary>
        private static Transform FindRightHand(Player p)
        {
            try
            {
                VisEquipment ve = Traverse.Create(p).Field("m_visEquipment").GetValue<VisEquipment>();
                if (ve != null)
                {
                    Transform t = Traverse.Create(ve).Field("m_rightHand").GetValue<Transform>();
                    if (t != null) return t;
                }
                Animator anim = p.GetComponentInChildren<Animator>();
                if (anim != null && anim.isHuman) return anim.GetBoneTransform(HumanBodyBones.RightHand);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[HookVFX] right hand lookup failed: {e.Message}");
            }

            return null;
        }

        private Vector3 HandPos()
        {
            Transform t = _caster.transform;
            // Without a hand bone, the point is the caster's centre plus 0.5 m forward and 0.25 m
            // to the right.
            return _hand != null ? _hand.position + t.forward * HandForward : _caster.GetCenterPoint() + t.forward * 0.5f + t.right * 0.25f;
        }

        /// <summary>
        /// Returns the point on the line from the target's centre toward the hand at min(len,
        /// max(0.2, radius*0.8)). For radius 1 and a hand 5 m away, that is 0.8 m out from the
        /// centre. A hand closer than that gets its own position back.
        /// </summary>
        private Vector3 SurfacePoint(Vector3 hand)
        {
            Vector3 c = _target.GetCenterPoint();
            Vector3 d = hand - c;
            float len = d.magnitude;
            if (len < 0.001f) return c;
            return c + (d / len) * Mathf.Min(len, Mathf.Max(0.2f, _target.GetRadius() * SurfaceFactor));
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // If the caster is gone, the whole effect ends immediately.
            if (_caster == null) { Finish(); return; }
            Vector3 hand = HandPos();

            if (_phase != Phase.Retract)
            {
                // A missing or dead target sends the hook into retract from either fly or pull.
                if (_target == null || _target.IsDead()) EnterRetract();
                else if (_phase == Phase.Fly && _t >= _flyTime) EnterPull(hand);
                else if (_phase == Phase.Pull && _t >= _pullEnd) EnterRetract();
            }

            if (_phase == Phase.Retract)
            {
                // Squaring the progress makes the pull-back speed up. At half the time, the head
                // has covered a quarter of the way to the moving hand.
                float t = (_t - _retractStart) / RetractTime;
                if (t >= 1f) { Finish(); return; }
                _headPos = Vector3.Lerp(_retractFrom, hand, t * t);
            }
            else
            {
                // During fly and pull the head follows the target's surface each frame. During fly
                // it lerps there by _t/_flyTime.
                Vector3 target = SurfacePoint(hand);
                Vector3 dir = target - hand;
                if (dir.sqrMagnitude > 0.0001f) _headRot = Quaternion.LookRotation(dir);
                _headPos = _phase == Phase.Fly ? Vector3.Lerp(hand, target, Mathf.Clamp01(_t / _flyTime)) : target;
            }
            // In retract, _headRot keeps the last rotation set during fly or pull.
            _head.SetPositionAndRotation(_headPos, _headRot);

            UpdateChain(hand, _headPos);
            if (_phase == Phase.Pull) UpdateTension(hand, _headPos);
        }

        /// <summary>
        /// Spawns the latch effects at the surface point and puts the tension object at the chain's
        /// midpoint, parented to this object.
        /// </summary>
        private void EnterPull(Vector3 hand)
        {
            _phase = Phase.Pull;
            Vector3 surface = SurfacePoint(hand);
            Destroy(Instantiate(HookVFX.Anchor, surface, Quaternion.identity), AnchorLife);
            HookAudio.PlayLatch(surface);
            HookBindVFX.PlayWrap(_target);
            GameObject t = Instantiate(HookVFX.Tension, (hand + surface) * 0.5f, _headRot, transform);
            _tension = t.transform;
            List<ParticleSystem> shapes = new List<ParticleSystem>(3);
            // Only these named children that carry a ParticleSystem are kept. Their shapes are the
            // ones UpdateTension stretches.
            foreach (string name in new[] { "Glints", "Dust", "Energy" })
            {
                Transform child = _tension.Find(name);
                ParticleSystem ps = child != null ? child.GetComponent<ParticleSystem>() : null;
                if (ps != null) shapes.Add(ps);
            }
            _tensionShapes = shapes.ToArray();
            // The root system is played but not stretched, because it is not in _tensionShapes.
            t.GetComponent<ParticleSystem>()?.Play(true);
            foreach (ParticleSystem ps in _tensionShapes) ps.Play(true);

            // Flash the head mesh white so the target reads as struck.
            if (_hitBlock == null) { _hitBlock = new MaterialPropertyBlock(); _hitBlock.SetColor(ColorId, Color.white); }
            // The same block is reused, so every head flashed this way gets the identical white
            // colour.
            foreach (Renderer r in _headMeshes) if (r != null) r.SetPropertyBlock(_hitBlock);
        }

        /// <summary>
        /// Records the start time and start position that the retract lerp in Update uses.
        /// </summary>
        private void EnterRetract()
        {
            _phase = Phase.Retract;
            _retractStart = _t;
            _retractFrom = _headPos;

            foreach (Renderer hm in _headMeshes) if (hm != null) hm.SetPropertyBlock(null);
            StopTension();
            // Parent the tail to the head so it follows the hook on the way back.
            GameObject r = Instantiate(HookVFX.Retract, _head);
            // Zeroing the local pose puts the tail exactly on the head.
            r.transform.localPosition = Vector3.zero;
            r.transform.localRotation = Quaternion.identity;
            _retract = r.transform;
            Transform trailT = _retract.Find("Trail");
            _retractTrail = trailT != null ? trailT.GetComponent<TrailRenderer>() : null;
            if (_retractTrail != null) _retractTrail.emitting = true;
            Transform motesT = _retract.Find("Motes");
            ParticleSystem motes = motesT != null ? motesT.GetComponent<ParticleSystem>() : null;
            if (motes != null) motes.Play(true);
            r.GetComponent<ParticleSystem>()?.Play(true);
            HookAudio.PlayRetract(_headPos);
        }

        /// <summary>
        /// Picks the sag, the sideways writhe amplitude and its angular speed by phase, then
        /// samples the curve and lays links along it.
        /// </summary>
        private void UpdateChain(Vector3 hand, Vector3 head)
        {
            Vector3 d = head - hand;
            float len = d.magnitude;
            // The links are hidden and _sag is left unchanged until the chain is long enough
            // again.
            if (len < MinChainLength) { SetActiveLinks(0); return; }

            float peakSag;
            float whip;
            float omega;
            switch (_phase)
            {
                case Phase.Fly:
                    peakSag = Mathf.Min(len * 0.1f, 1f);
                    // Sideways writhe that dies out toward both ends (sine half-arch, peak at mid-span), capped.
                    whip = Mathf.Min(len * 0.03f, 0.3f);
                    omega = 20f;
                    break;
                case Phase.Pull:
                    // While pulling, the chain is taut, with only a small, fast jitter.
                    peakSag = 0f;
                    whip = 0.025f;
                    omega = 45f;
                    break;
                default:
                    peakSag = Mathf.Min(len * 0.08f, 0.5f);
                    whip = Mathf.Min(len * 0.02f, 0.2f);
                    omega = 25f;
                    break;
            }

            // Sag moves at most 10 units per second toward its target.
            _sag = Mathf.MoveTowards(_sag, peakSag, 10f * Time.deltaTime); // ease, so retract doesn't snap the catenary straight

            // The chain is made longer than the straight line by the sag (approximate arc length),
            // and links stretch along their axis when the pitch exceeds the mesh size.
            Vector3 axis = d / len;
            Vector3 side = Vector3.Cross(axis, Vector3.up);
            // A vertical chain makes the cross product zero, so world right is used as the
            // sideways direction.
            side = side.sqrMagnitude < 0.0001f ? Vector3.right : side.normalized;

            float k = _sag / len;
            // Approximates the arc length of a parabola with depth sag over span len. For len 4
            // and sag 0.4, k is 0.1, chain is 4.107, n is 30, pitch is 0.1369 and the stretch
            // ratio is 1.0065.
            float chain = len * (1f + 2.6667f * k * k);
            // Long chains hit the cap. A straight 10 m chain would need 74 links, gets 48, and
            // each link stretches to a 1.53 ratio.
            int n = Mathf.Clamp(Mathf.RoundToInt(chain / LinkPitch), 1, MaxLinks);
            float pitch = chain / n;
            // The ratio is clamped at 1, so links stretch but never shrink. Cross-section axes get
            // its square root and the length axis gets the ratio itself.
            float pitchSq = Mathf.Max(1f, pitch / LinkPitch);

            Vector3 linkScale = new Vector3(Mathf.Sqrt(pitchSq), Mathf.Sqrt(pitchSq), pitchSq);

            // Parabolic sag plus a travelling sine writhe, both zero at the hand and the head.
            for (int i = 0; i <= n; i++)
            {
                // The term 4u(1-u) peaks at _sag at mid-span. sin(πu) scales a wave that travels
                // along the chain through the u*9 phase term.
                float u = (float)i / n;
                Vector3 p = hand + d * u;
                p += Vector3.down * (_sag * 4f * u * (1f - u));
                p += side * (whip * Mathf.Sin(Mathf.PI * u) * Mathf.Sin((_t * omega) - u * 9f));
                _pts[i] = p;
            }

            SetActiveLinks(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 a = _pts[i];
                Vector3 b = _pts[i + 1];
                Vector3 sd = b - a;
                // A zero-length segment falls back to the chain axis so LookRotation gets a
                // non-zero direction.
                if (sd.sqrMagnitude < 0.000001f) sd = axis;
                Transform l = _links[i];
                // Each link sits at its segment's midpoint, faces along the segment, and every odd
                // link is rolled 90° around that direction.
                l.SetPositionAndRotation((a + b) * 0.5f, Quaternion.LookRotation(sd) * ((i & 1) == 0 ? Quaternion.identity : Roll90));
                l.localScale = linkScale;
            }
        }

        /// <summary>
        /// The pool grows by adding inactive links and never shrinks. Links beyond n stay in the
        /// pool, inactive.
        /// </summary>
        private void SetActiveLinks(int n)
        {
            while (_links.Count < n)
            {
                GameObject l = Instantiate(HookVFX.Link, transform);
                l.SetActive(false);
                _links.Add(l.transform);
            }
            for (int i = _activeLinks; i < n; i++) _links[i].gameObject.SetActive(true);
            for (int i = n; i < _activeLinks; i++) _links[i].gameObject.SetActive(false);
            _activeLinks = n;
        }

        private void UpdateTension(Vector3 hand, Vector3 head)
        {
            if (_tension == null) return;
            Vector3 d = head - hand;
            float len = d.magnitude;
            if (len < MinChainLength) return;
            // The tension is re-centred each frame and each shape's z scale is set to the
            // hand-to-head distance.
            _tension.SetPositionAndRotation((hand + head) * 0.5f, Quaternion.LookRotation(d));
            foreach (ParticleSystem ps in _tensionShapes)
            {
                ParticleSystem.ShapeModule sh = ps.shape;
                Vector3 s = sh.scale;
                s.z = len;
                sh.scale = s;
            }
        }

        /// <summary>
        /// Disables emission but leaves live particles. Unparenting keeps the world position so the
        /// object outlives this one, and clearing the field makes repeat calls return early.
        /// </summary>
        private void StopTension()
        {
            if (_tension == null) return;
            // Kill emission but let the live particles fade out before the object is destroyed.
            foreach (ParticleSystem ps in _tension.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule em = ps.emission; em.enabled = false;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            _tension.SetParent(null, true);
            Destroy(_tension.gameObject, TensionLife);
            _tension = null;
        }

        /// <summary>
        /// Exceptions are caught and logged, so a failure here does not stop Finish from destroying
        /// the object.
        /// </summary>
        private void DetachTail()
        {
            if (_detached) return;
            _detached = true;
            try
            {
                StopTension();
                // Unparent the tail so its particles outlive the hook.
                if (_retract != null)
                {
                    _retract.SetParent(null, true);
                    if (_retractTrail != null) _retractTrail.emitting = false;
                    foreach (ParticleSystem ps in _retract.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    Destroy(_retract.gameObject, RetractLife);
                    _retract = null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[HookVFX] detach failed: {e.Message}");
            }
        }

        private void Finish()
        {
            DetachTail();
            Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction that does not come through Finish. The _detached flag keeps it from
        /// repeating that work.
        /// </summary>
        private void OnDestroy()
        {
            DetachTail();
        }
    }
}
