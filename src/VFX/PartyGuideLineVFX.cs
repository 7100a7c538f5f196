/*
 * Draws a temporary tapered line from a point above the local player toward a party member. Show
 * runs GuideRoutine as a coroutine on the player. Each frame the routine reads the target's
 * position, first from PartyDeathNotice and then from PartyManager's cache, and re-aims the
 * segment. The line object and its material are destroyed when the duration ends, the player dies
 * or is gone, or no position is found.
 */
using System.Collections;
using JaldaRel.MMO_System;
using UnityEngine;

namespace JaldaRel.VFX;

/// <summary>パーティマップの地図ジャンプボタンで、指定メンバーの方向を
/// プレイヤー足元から先細りの線で地面に示す。</summary>
public static class PartyGuideLineVFX
{
    /// <summary>足元から伸ばす始点の距離（自分のキャラの外周に重ならないように）。</summary>
    private const float StartOffset = 1.5f;
    private const float ShaftLength = 3f;
    /// <summary>
    /// The origin is 1.3 m above the player's position.
    /// </summary>
    private const float HeightOffset = 1.3f;

    public static void Show(Player self, long targetPeerId, float duration)
    {
        if (self == null) return;
        self.StartCoroutine(GuideRoutine(self, targetPeerId, duration));
    }

    private static IEnumerator GuideRoutine(Player self, long targetPeerId, float duration)
    {
        var go = new GameObject("CST_PartyGuideLine");
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.positionCount = 2;
        // 始点を太く、先端に向けて細くしてたそがれ時にも向きが分かるようにする
        lr.startWidth = 0.35f;
        lr.endWidth = 0.035f;
        lr.numCapVertices = 4;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        Material mat = null;
        if (shader != null)
        {
            mat = new Material(shader);
            lr.material = mat;
        }
        var color = new Color(0.35f, 0.9f, 1f, 0.85f);
        lr.startColor = color;
        // The end keeps the same RGB, but alpha falls from 0.85 at the base to 0.2 at the tip.
        lr.endColor = new Color(color.r, color.g, color.b, 0.2f);

        float elapsed = 0f;
        // With a duration of zero or less the loop never runs, and the line is destroyed
        // immediately.
        while (elapsed < duration && self != null && !self.IsDead())
        {
            elapsed += Time.deltaTime;

            Vector3 targetPos;
            // A recorded death position takes priority over the cached live position.
            if (!PartyDeathNotice.TryGetDeathPosition(targetPeerId, out targetPos) &&
                !PartyManager.TryGetCachedPosition(targetPeerId, out targetPos, out _))
            {
                break; // 対象の位置が分からなくなったら打ち切る
            }

            var origin = self.transform.position + Vector3.up * HeightOffset;
            var toTarget = targetPos - origin;
            // Zeroing y keeps the line horizontal whatever the height difference to the target.
            toTarget.y = 0f;
            // Below 0.1 m of horizontal distance the direction is unusable, so the previous
            // positions are kept.
            if (toTarget.sqrMagnitude >= 0.01f)
            {
                var dir = toTarget.normalized;
                lr.SetPosition(0, origin + dir * StartOffset);
                // The segment runs from 1.5 m to 4.5 m out from the origin along dir.
                lr.SetPosition(1, origin + dir * (StartOffset + ShaftLength));
            }
            yield return null;
        }

        if (mat != null) Object.Destroy(mat);
        Object.Destroy(go);
    }
}
