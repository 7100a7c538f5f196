/*
 * Draws a temporary circular swing trail around a player. PlaySweep starts a coroutine on the
 * player, which creates a free-standing TrailRenderer object and moves it each frame along a
 * horizontal circle of the given radius and height around the player's current position. The angle
 * grows linearly with elapsed time and completes the requested number of turns over the duration;
 * the loop ends early if the player is gone or dead.
 */
using System.Collections;
using UnityEngine;

namespace JaldaRel.VFX
{
    public static class ProceduralSweepTrail
    {
        /// <summary>
        /// 플레이어를 중심으로 원을 그리며 휘두르는 트레일 생성
        /// </summary>
        public static void PlaySweep(Player player, float radius, float height, float duration, Color color, float width, int rotations = 1)
        {
            if (player == null) return;
            player.StartCoroutine(SweepRoutine(player, radius, height, duration, color, width, rotations));
        }

        private static IEnumerator SweepRoutine(Player player, float radius, float height, float duration, Color color, float width, int rotations)
        {
            // The trail object has no parent; its world position is recomputed every frame, so it
            // follows the player's movement.
            GameObject go = new GameObject("CaptainProceduralSweepTrail");
            
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.time = 0.25f;
            trail.startWidth = width;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.05f;
            trail.numCapVertices = 4;
            
            // Set material safely
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader != null) trail.material = new Material(shader);
            
            Color fadeColor = new Color(color.r, color.g, color.b, 0f);
            trail.startColor = color;
            trail.endColor = fadeColor;

            float elapsed = 0f;
            while (elapsed < duration && player != null && !player.IsDead())
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                
                // With rotations 2 and t at 0.5, the angle reaches 360 degrees, one full turn.
                float angle = t * 360f * rotations * Mathf.Deg2Rad;
                Vector3 center = player.transform.position + Vector3.up * height;
                
                go.transform.position = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                
                yield return null;
            }
            
            // Destruction waits for the trail time plus 0.1 s, so the last drawn segment can fade
            // out first.
            UnityEngine.Object.Destroy(go, trail.time + 0.1f);
        }
    }
}
