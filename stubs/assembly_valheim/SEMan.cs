// Stand-in for the game's SEMan: the status effects running on one character, expired by their time to live.
using System.Collections.Generic;

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    internal SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.m_time = 0f;
            }
            return null;
        }
        // The passed object itself is reset and added, not a clone as in the game, so one ObjectDB
        // entry added to two characters shares one timer.
        statusEffect.m_time = 0f;
        statusEffect.m_character = m_character;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null)
        {
            return false;
        }
        m_statusEffects.Remove(se);
        return true;
    }

    internal StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    internal List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    internal float GetSpeedModifier()
    {
        float sum = 0f;
        foreach (StatusEffect se in m_statusEffects)
        {
            sum += se.SpeedModifier();
        }
        return sum;
    }

    internal void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.m_time += dt;
            if (se.IsDone())
            {
                m_statusEffects.RemoveAt(i);
            }
        }
    }
}
