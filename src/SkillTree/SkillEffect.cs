using System.Collections.Generic;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Shared skill helpers: the texts a skill shows, learned-skill and PvP queries, and the
    /// per-player state of the dodge rules.
    /// </summary>
    public static class SkillEffect
    {
        public enum SkillEffectTextType
        {
            Standard,
            XLarge,
            Passive
        }

        /// <summary>Time.time of each player's last counter-attack dodge (defense_Step6_attack).</summary>
        public static Dictionary<Player, float> nerveLastEvasionTime = new Dictionary<Player, float>();

        /// <summary>Each player's custom dodge chance (0..1), refreshed by UpdateDefenseDodgeRate.</summary>
        internal static readonly Dictionary<Player, float> defenseDodgeRate = new Dictionary<Player, float>();

        /// <summary>Floating text over the player's head, seen by the local client.</summary>
        public static void DrawFloatingText(Player p, string text, Color color = default)
        {
            if (p == null || string.IsNullOrEmpty(text) || DamageText.instance == null) return;
            DamageText.instance.ShowText(DamageText.TextType.Normal, p.GetHeadPoint() + Vector3.up * 0.3f, text, p == Player.m_localPlayer);
        }

        /// <summary>
        /// A skill's message to its own player: centre of the screen for Standard and XLarge, the
        /// corner for Passive. Other players' skills show nothing here.
        /// </summary>
        public static void ShowSkillEffectText(Player p, string text, Color color, SkillEffectTextType type)
        {
            if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(text) || MessageHud.instance == null) return;
            string shown = type == SkillEffectTextType.XLarge ? "<size=40>" + text + "</size>" : text;
            MessageHud.MessageType where = type == SkillEffectTextType.Passive ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center;
            MessageHud.instance.ShowMessage(where, shown);
        }

        /// <summary>True when the local player learned the node.</summary>
        public static bool HasSkill(string skillId)
        {
            return (SkillTreeManager.Instance?.GetSkillLevel(skillId) ?? 0) > 0;
        }

        /// <summary>Two different players who both have PvP on.</summary>
        public static bool IsPvPCombat(Character a, Character b)
        {
            if (a == null || b == null || a == b || !a.IsPlayer() || !b.IsPlayer()) return false;
            return a.IsPVPEnabled() && b.IsPVPEnabled();
        }

        /// <summary>A caster may heal a living player that is not an opponent in PvP.</summary>
        public static bool IsHealAllowed(Player caster, Player target)
        {
            if (caster == null || target == null || target.IsDead()) return false;
            return caster == target || !IsPvPCombat(caster, target);
        }

        /// <summary>Refreshes the player's dodge chance from the dodge nodes and the counter-attack cooldown.</summary>
        public static void UpdateDefenseDodgeRate(Player p)
        {
            if (p == null) return;
            defenseDodgeRate[p] = NerveEnhancementSystem.ComputeDodgeChance(p);
        }
    }
}
