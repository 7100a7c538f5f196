using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JaldaRel.SkillTree;

/// <summary>
/// Cooldowns of the active skills, by HUD slot key ("RETURN_PORTAL", "JUDGE", "HOOK", "PASS") and
/// by skill id. Times are Time.time seconds; a remaining time of 0 or less means ready.
/// </summary>
public static class ActiveSkillCooldownRegistry
{
    private struct Cooldown
    {
        public float Start;
        public float Total;

        public float Remaining => Start + Total - Time.time;
    }

    private static readonly Dictionary<string, Cooldown> Slots = new Dictionary<string, Cooldown>();
    private static readonly Dictionary<string, Cooldown> Skills = new Dictionary<string, Cooldown>();

    /// <summary>Seconds left on the slot's cooldown; 0 when it is ready or unknown.</summary>
    public static float GetCooldownRemaining(string slotKey) => Remaining(Slots, slotKey);

    /// <summary>Seconds left on the skill's own cooldown; 0 when it is ready or unknown.</summary>
    public static float GetSkillCooldownRemaining(string skillId) => Remaining(Skills, skillId);

    /// <summary>
    /// Starts the slot's cooldown now. The single overload, its parameter name and NoInlining are
    /// required: a Harmony prefix (ProducerCrafting_Effects) patches it by name and shortens
    /// totalDuration.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCooldown(string slotKey, float totalDuration)
    {
        if (string.IsNullOrEmpty(slotKey)) return;
        if (totalDuration <= 0f)
        {
            Slots.Remove(slotKey);
            return;
        }
        Slots[slotKey] = new Cooldown { Start = Time.time, Total = totalDuration };
    }

    /// <summary>
    /// Gives a running cooldown a new total length, keeping the time already elapsed. Does nothing
    /// when the slot is ready.
    /// </summary>
    public static void RecalculateCooldown(string slotKey, float newTotalSeconds)
    {
        if (string.IsNullOrEmpty(slotKey) || !Slots.TryGetValue(slotKey, out Cooldown cd) || cd.Remaining <= 0f) return;
        cd.Total = Mathf.Max(0f, newTotalSeconds);
        Slots[slotKey] = cd;
    }

    /// <summary>
    /// Starts the cooldown of a skill and of its HUD slot. It goes through SetCooldown, so the
    /// helmet enchant's reduction applies to every skill; the skill keeps the reduced length.
    /// </summary>
    public static void SetCooldownForSkill(string hudSlotKey, string skillId, float seconds)
    {
        string slot = string.IsNullOrEmpty(hudSlotKey) ? skillId : hudSlotKey;
        if (string.IsNullOrEmpty(slot)) return;
        SetCooldown(slot, seconds);
        if (string.IsNullOrEmpty(skillId)) return;
        if (Slots.TryGetValue(slot, out Cooldown cd))
            Skills[skillId] = cd;
        else
            Skills.Remove(skillId);
    }

    private static float Remaining(Dictionary<string, Cooldown> map, string key)
    {
        if (string.IsNullOrEmpty(key) || !map.TryGetValue(key, out Cooldown cd)) return 0f;
        return Mathf.Max(0f, cd.Remaining);
    }
}
