// Stand-in for the game's ItemDrop and ItemDrop.ItemData: an item lying in the world and the item's data with its damage, armor and block maths.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // The engine copies no dictionary into a clone, so each item in the world gets its own custom data.
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData);
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // The items lying in the world now, a copy.
    internal static List<ItemDrop> GetInstances()
    {
        return new List<ItemDrop>(s_instances);
    }

    // Serializable as in the game: Object.Instantiate gives a spawned item its prefab's data.
    [System.Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        internal int m_stack = 1;
        internal int m_quality = 1;
        internal float m_durability = 100f;
        internal bool m_equipped;
        internal int m_worldLevel;

        internal static ItemData Create(string name, ItemType type, Skills.SkillType skill, float damage)
        {
            ItemData item = new ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            switch (skill)
            {
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Pickaxes:
                    item.m_shared.m_damages.m_blunt = damage;
                    break;
                case Skills.SkillType.Spears:
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                case Skills.SkillType.Knives:
                    item.m_shared.m_damages.m_pierce = damage;
                    break;
                case Skills.SkillType.ElementalMagic:
                    item.m_shared.m_damages.m_fire = damage;
                    break;
                case Skills.SkillType.BloodMagic:
                    item.m_shared.m_damages.m_spirit = damage;
                    break;
                default:
                    item.m_shared.m_damages.m_slash = damage;
                    break;
            }
            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic)
            {
                item.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
            }
            return item;
        }

        internal ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            copy.m_equipped = false;
            return copy;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1)
            {
                damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            }
            if (worldLevel > 0f && Game.instance != null)
            {
                damages.IncreaseEqually(worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
            }
            return damages;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            float armor = m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
            if (worldLevel > 0f && Game.instance != null)
            {
                armor += worldLevel * Game.instance.m_worldLevelGearBaseAC;
            }
            return armor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(float skillFactor)
        {
            return GetBlockPower(m_quality, skillFactor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            float basePower = m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
            return basePower + basePower * skillFactor * 0.5f;
        }

        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            AttachAtgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Sprite[] m_icons = new Sprite[0];
            internal float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };

            internal SharedData Clone()
            {
                return (SharedData)MemberwiseClone();
            }
        }
    }
}
