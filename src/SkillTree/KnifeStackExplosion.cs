using System.Collections.Generic;
using JaldaRel.Localization;
using JaldaRel.VFX;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Knife stacks (knife_step6_stack): each dagger hit adds a stack; at MaxStacks they burst on
    /// the target, hurting the monsters around it, and the holder gets the stack buff for
    /// BuffSeconds, during which an attack costs at most 4 stamina.
    /// </summary>
    public static class KnifeStackExplosion
    {
        internal const int MaxStacks = 5;
        internal const float StackLifetime = 6f;
        internal const float BuffSeconds = 10f;
        internal const float BurstRadius = 3f;
        internal const float BurstDamage = 30f;

        private static readonly Dictionary<Player, int> Stacks = new Dictionary<Player, int>();
        private static readonly Dictionary<Player, float> LastStackTime = new Dictionary<Player, float>();
        private static readonly Dictionary<Player, float> BuffUntil = new Dictionary<Player, float>();

        public static bool IsBuffActive(Player p)
        {
            return p != null && BuffUntil.TryGetValue(p, out float until) && Time.time < until;
        }

        public static void AddStack(Player p, Character target)
        {
            if (p == null || p != Player.m_localPlayer || target == null || !SkillEffect.HasSkill("knife_step6_stack")) return;
            // Stacks fade when the player stops hitting for StackLifetime.
            Stacks.TryGetValue(p, out int count);
            if (!LastStackTime.TryGetValue(p, out float last) || Time.time - last > StackLifetime) count = 0;
            LastStackTime[p] = Time.time;
            count++;
            if (count < MaxStacks)
            {
                Stacks[p] = count;
                KnifeStackVFX.SetStacks(p, count);
                return;
            }
            Stacks[p] = 0;
            KnifeStackVFX.SetStacks(p, 0);
            Burst(p, target.GetCenterPoint());
            BuffUntil[p] = Time.time + BuffSeconds;
            KnifeStackVFX.StartAura(p, BuffSeconds);
            SkillEffect.DrawFloatingText(p, L.Get("knife_stack_burst"), new Color(1f, 0.3f, 0.3f));
        }

        private static void Burst(Player p, Vector3 center)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, center) > BurstRadius) continue;
                if (c.IsPlayer() ? !SkillEffect.IsPvPCombat(c, p) : c.IsTamed()) continue;
                HitData hit = new HitData();
                hit.m_damage.m_slash = BurstDamage;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - center).normalized;
                // No attacker: the burst must not count as a dagger hit and stack again.
                c.Damage(hit);
            }
            if (!KnifeStackVFX.PlayBurst(center))
                VFXManager.PlayVFXMultiplayer("vfx_sledge_hit", "sfx_sledge_hit", center, Quaternion.identity, 2f, 1f);
        }

        /// <summary>Drops the player's stacks, buff and their effects (death).</summary>
        internal static void Cleanup(Player p)
        {
            if (p == null) return;
            Stacks.Remove(p);
            LastStackTime.Remove(p);
            BuffUntil.Remove(p);
            KnifeStackVFX.Clear(p);
        }
    }
}
