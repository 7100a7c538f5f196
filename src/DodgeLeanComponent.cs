/*
 * Tilts the player's "Visual" child around Z by angle×side and eases it back to upright. StartLean
 * stores the parameters and start time, then runs the coroutine, which updates the rotation once
 * per frame until the duration elapses.
 */
using JaldaRel.SkillTree;
using UnityEngine;

namespace JaldaRel
{
    /// <summary>
    /// Leans the player's Visual transform sideways around the Z axis and eases it back to upright over the given duration.
    /// </summary>
    internal class DodgeLeanComponent : MonoBehaviour
    {
        private float _side;
        private float _angle;
        private float _duration;
        private float _startTime;
        private bool _active;
        private Coroutine _coroutine;

        internal void StartLean(float side, float angle = 30f, float duration = 1f)
        {
            // While a lean is running, new requests are ignored rather than restarting it.
            if (_active) return;
            _side = side;
            _angle = angle;
            _duration = duration;
            _startTime = Time.time;
            _active = true;
            if (_coroutine != null) StopCoroutine(_coroutine);
            _coroutine = StartCoroutine(LeanCoroutine());
        }

        private System.Collections.IEnumerator LeanCoroutine()
        {
            var player = GetComponent<Player>();
            // Clearing _active on these early exits lets a later StartLean try again.
            if (player == null) { _active = false; yield break; }
            var visual = player.transform.Find("Visual");
            if (visual == null) { _active = false; yield break; }

            while (true)
            {
                yield return new WaitForEndOfFrame();
                // For example, 0.5 s into a 1 s lean with angle 30 and side -1, t is 0.5 and the
                // tilt is -15°.
                float t = (Time.time - _startTime) / _duration;
                if (t >= 1f)
                {
                    // Snaps exactly to upright, since the last frame's t can overshoot 1.
                    visual.localRotation = Quaternion.identity;
                    _active = false;
                    yield break;
                }
                // lerp from angle*side down to 0
                float cur = Mathf.Lerp(_angle * _side, 0f, t);
                visual.localRotation = Quaternion.Euler(0f, 0f, cur);
            }
        }
    }
}
