using System;
using BepInEx.Configuration;
using JaldaRel.SkillTree;
using JaldaRel.SkillTree.JobRestriction;
using UnityEngine;

namespace JaldaRel;

// The hotkey poller: one per game, created by Plugin; skill casts run on it (their coroutines stop with it on death).
public class SkillTreeInputListener : MonoBehaviour
{
    public static SkillTreeInputListener Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Casts the skill whose hotkey went down. Judgment and Storm Strike share the JUDGE slot and
    /// its key, so the player's job decides which one the key casts.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || (Chat.instance != null && Chat.instance.HasFocus()) || InventoryGui.IsVisible()) return;

        string job = JobTreeRules.GetCurrentJob(player);
        if (job == "Paladin" && IsDown(PaladinJudgment_Config.HotKeyJudgment))
            Cast(player, PaladinJudgment.TryCast, false);
        else if (job == "Rogue" && IsDown(RogueStormStrike_Config.HotKeyStormStrike))
            Cast(player, RogueStormStrike.TryCast, false);
        if (IsDown(Hook_Config.HotKeyHook))
            Cast(player, TankerHook.TryCastHook, true);
    }

    private static bool IsDown(ConfigEntry<KeyboardShortcut> key) => key != null && key.Value.IsDown();

    // A silenced player casts nothing; a skill that can carry the caster is kept inside a dungeon.
    private static void Cast(Player player, Action<Player> cast, bool movesCaster)
    {
        if (ActiveSkillSilence.BlockIfSilenced()) return;
        Vector3? origin = movesCaster ? SkillDungeonEscapeGuard.Begin(player) : null;
        cast(player);
        if (movesCaster) SkillDungeonEscapeGuard.Finish(player, origin);
    }
}
