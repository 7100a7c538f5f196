// Stand-in for the game's StatusEffect, SE_Stats and SE_Shield: a timed effect on a character, found by the hash of its name.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;

    internal float m_time;
    internal Character m_character;

    internal int NameHash()
    {
        return name.GetStableHashCode();
    }

    internal bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    internal virtual float SpeedModifier()
    {
        return 0f;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;

    internal override float SpeedModifier()
    {
        return m_speedModifier;
    }
}

public class SE_Shield : StatusEffect
{
    internal float m_absorbDamage = 100f;
}
