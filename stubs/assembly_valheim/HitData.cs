// Stand-in for the game's HitData: one hit's damage by type, direction, attacker and flags, with plain damage maths.
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    internal void Serialize(ZPackage pkg)
    {
        m_damage.Serialize(pkg);
        pkg.WriteBool(m_dodgeable);
        pkg.WriteBool(m_blockable);
        pkg.WriteBool(m_ranged);
        pkg.WriteBool(m_ignorePVP);
        pkg.Write(m_pushForce);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
    }

    internal void Deserialize(ZPackage pkg)
    {
        m_damage.Deserialize(pkg);
        m_dodgeable = pkg.ReadBool();
        m_blockable = pkg.ReadBool();
        m_ranged = pkg.ReadBool();
        m_ignorePVP = pkg.ReadBool();
        m_pushForce = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
        None
    }

    /// <summary>
    /// Has no chop or pickaxe entry, unlike the game's DamageModifiers, which carries both.
    /// </summary>
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void IncreaseEqually(float totalDamageIncrease, bool seperateUtilityDamage = false)
        {
            float utility = m_chop + m_pickaxe;
            float total = GetTotalDamage() - (seperateUtilityDamage ? utility : 0f);
            if (total <= 0f)
            {
                return;
            }
            float factor = 1f + totalDamageIncrease / total;
            float chop = m_chop;
            float pickaxe = m_pickaxe;
            Modify(factor);
            if (seperateUtilityDamage)
            {
                m_chop = chop;
                m_pickaxe = pickaxe;
            }
        }

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f)
            {
                return;
            }
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_spirit;
            if (total <= 0f)
            {
                return;
            }
            float reduced = total < ac * 2f ? total * total / (ac * 4f) : total - ac;
            float factor = Mathf.Clamp01(reduced / total);
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
            m_spirit *= factor;
        }

        internal void Serialize(ZPackage pkg)
        {
            pkg.Write(m_damage);
            pkg.Write(m_blunt);
            pkg.Write(m_slash);
            pkg.Write(m_pierce);
            pkg.Write(m_chop);
            pkg.Write(m_pickaxe);
            pkg.Write(m_fire);
            pkg.Write(m_frost);
            pkg.Write(m_lightning);
            pkg.Write(m_poison);
            pkg.Write(m_spirit);
        }

        internal void Deserialize(ZPackage pkg)
        {
            m_damage = pkg.ReadSingle();
            m_blunt = pkg.ReadSingle();
            m_slash = pkg.ReadSingle();
            m_pierce = pkg.ReadSingle();
            m_chop = pkg.ReadSingle();
            m_pickaxe = pkg.ReadSingle();
            m_fire = pkg.ReadSingle();
            m_frost = pkg.ReadSingle();
            m_lightning = pkg.ReadSingle();
            m_poison = pkg.ReadSingle();
            m_spirit = pkg.ReadSingle();
        }
    }
}
