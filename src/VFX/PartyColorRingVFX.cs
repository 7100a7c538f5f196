/*
 * Keeps a colored ring on the ground under each living player whose owner peer has a public party
 * color index, using one persistent controller object. A Harmony postfix on ZNet.Awake creates the
 * controller and one on Game.Shutdown destroys it. Update moves every ring to its target each
 * frame and calls Poll every 0.2 seconds. Poll creates or recolors rings for qualifying players
 * and removes the rest. Rings are keyed by owner peer id in _rings, and RemoveRing and OnDestroy
 * destroy each ring's GameObject and material.
 */
using System.Collections.Generic;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.VFX;

/// <summary>自分を含む、色情報を持つパーティメンバー全員の足元に、
/// 色付きリングを表示する。色はパーティの順序から決まる固定インデックス。</summary>
internal sealed class PartyColorRingVFX : MonoBehaviour
{
    // コントローラのライフサイクルにぶら下げて、シーン切り替えで確実に片付ける。
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class Patch_ZNet_Awake_StartRingVFX
    {
        private static void Postfix() => EnsureRunning();
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    private static class Patch_Game_Shutdown_ClearRingVFX
    {
        private static void Postfix()
        {
            // Destroying the GameObject runs OnDestroy, which tears down all rings and clears
            // s_instance so the next ZNet.Awake can build a new controller.
            if (s_instance != null) Destroy(s_instance.gameObject);
        }
    }

    /// <summary>
    /// The single live controller; it is null until EnsureRunning runs and is reset in OnDestroy.
    /// </summary>
    private static PartyColorRingVFX s_instance;

    /// <summary>
    /// Per-peer ring state; ColorIndex is cached so the color is reapplied only when it changes.
    /// </summary>
    private sealed class RingEntry
    {
        public LineRenderer Renderer;
        public int ColorIndex;
        public Transform Target;
    }

    private readonly Dictionary<long, RingEntry> _rings = new();
    /// <summary>
    /// Reused on each poll to collect keys to remove, because _rings cannot be modified while it is
    /// being enumerated.
    /// </summary>
    private readonly List<long> _staleBuffer = new();

    private const float PollInterval = 0.2f;
    private const float Radius = 0.6f;
    /// <summary>
    /// The ring is a closed polygon of 24 points on a 0.6 m radius; with loop on, the last point
    /// joins the first.
    /// </summary>
    private const int Segments = 24;
    private const float HeightOffset = 0.12f;

    /// <summary>用意している色の数。</summary>
    internal const int ColorCount = 8;

    // 色は髪色 CustomColor と紐付けず固定の 8色。PartyManager 側と並びを揃える。
    private static readonly Color[] s_colors =
    {
        new Color(0.25f, 0.55f, 1.0f, 1f), // 青
        new Color(0.9f, 0.15f, 0.15f, 1f), // 赤
        new Color(1.0f, 0.55f, 0.10f, 1f), // オレンジ
        new Color(0.2f, 0.85f, 0.30f, 1f), // 緑
        new Color(0.6f, 0.25f, 0.95f, 1f), // 紫
        new Color(1.0f, 0.9f, 0.15f, 1f), // 黄
        new Color(1.0f, 0.4f, 0.75f, 1f), // ピンク
        new Color(1.0f, 1.0f, 1.0f, 1f), // 白
    };

    private float _timer;

    private static void EnsureRunning()
    {
        // Runs on every ZNet.Awake; the early return keeps a single controller.
        if (s_instance != null) return;
        var go = new GameObject("CST_PartyColorRingVFX");
        // The object survives scene loads, so cleanup depends on the Game.Shutdown patch.
        DontDestroyOnLoad(go);
        s_instance = go.AddComponent<PartyColorRingVFX>();
    }

    private void Update()
    {
        // 各フレームで足元追従を更新して滑らかに動かす
        foreach (var kvp in _rings)
            if (kvp.Value.Target != null)
                UpdateRingPosition(kvp.Value.Renderer, kvp.Value.Target.position);

        _timer += Time.deltaTime;
        if (_timer < PollInterval) return;
        // The timer is reset rather than decremented, so time past 0.2 s is dropped: 0.25 s
        // accumulated triggers a poll and restarts from 0.
        _timer = 0f;
        Poll();
    }

    /// <summary>可視プレイヤーを走査し、色情報を持つメンバーのリングを生成/更新し、不要なものを削除する。</summary>
    private void Poll()
    {
        var active = new HashSet<long>();
        var players = Player.GetAllPlayers();
        // A null config entry counts as enabled; when the entry is disabled, active stays empty
        // and the removal pass below deletes every ring.
        if ((SkillTreeConfig.PartyColorRingEnabled?.Value ?? true) && players != null)
        {
            foreach (var player in players)
            {
                if (player == null || player.IsDead()) continue;
                long peerId = player.GetOwner();
                // Players with peer id 0 or no public color are skipped, so any ring they had is
                // removed below.
                if (peerId == 0 || !PartyManager.TryGetPublicPartyColorIndex(peerId, out int colorIndex)) continue;
                active.Add(peerId);
                var ring = GetOrCreateRing(peerId, colorIndex, player.transform);
                UpdateRingPosition(ring, player.transform.position);
            }
        }

        _staleBuffer.Clear();
        foreach (var kvp in _rings)
            if (!active.Contains(kvp.Key))
                _staleBuffer.Add(kvp.Key);
        foreach (var key in _staleBuffer) RemoveRing(key);
    }

    private LineRenderer GetOrCreateRing(long peerId, int colorIndex, Transform target)
    {
        // An entry whose renderer was destroyed elsewhere falls through and is replaced under the
        // same key.
        if (_rings.TryGetValue(peerId, out var existing) && existing.Renderer != null)
        {
            existing.Target = target;
            if (existing.ColorIndex != colorIndex)
            {
                existing.ColorIndex = colorIndex;
                ApplyColor(existing.Renderer, colorIndex);
            }
            return existing.Renderer;
        }

        var go = new GameObject("CST_PartyRing_" + peerId);
        var lr = go.AddComponent<LineRenderer>();
        lr.loop = true;
        lr.useWorldSpace = true;
        lr.positionCount = Segments;
        lr.startWidth = 0.06f;
        lr.endWidth = 0.06f;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        // If neither shader is found, the renderer keeps its default material.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        if (shader != null) lr.material = new Material(shader);
        ApplyColor(lr, colorIndex);
        _rings[peerId] = new RingEntry { Renderer = lr, ColorIndex = colorIndex, Target = target };
        return lr;
    }

    private static void ApplyColor(LineRenderer lr, int colorIndex)
    {
        // Out-of-range indices fall on an end color: -1 gives blue (0) and 9 gives white (7).
        int safe = Mathf.Clamp(colorIndex, 0, s_colors.Length - 1);
        var c = s_colors[safe];
        lr.startColor = c;
        lr.endColor = c;
    }

    private static void UpdateRingPosition(LineRenderer lr, Vector3 center)
    {
        center.y += HeightOffset;
        for (int i = 0; i < Segments; i++)
        {
            // The step is 360/24 = 15°; point 6 sits at 90°, which is (0, 0, 0.6) from the lifted
            // center.
            float angle = i / (float)Segments * Mathf.PI * 2f;
            lr.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * Radius, 0f, Mathf.Sin(angle) * Radius));
        }
    }

    private void RemoveRing(long peerId)
    {
        if (_rings.TryGetValue(peerId, out var entry))
        {
            DestroyRingEntry(entry);
            _rings.Remove(peerId);
        }
    }

    private void OnDestroy()
    {
        foreach (var entry in _rings.Values) DestroyRingEntry(entry);
        _rings.Clear();
        // Clears the static only if it still points at this instance.
        if (s_instance == this) s_instance = null;
    }

    private static void DestroyRingEntry(RingEntry entry)
    {
        if (entry.Renderer == null) return;
        // The material created in GetOrCreateRing is destroyed separately from its GameObject.
        if (entry.Renderer.material != null) Destroy(entry.Renderer.material);
        Destroy(entry.Renderer.gameObject);
    }
}
