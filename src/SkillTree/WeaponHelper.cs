namespace JaldaRel.SkillTree
{
    /// <summary>The kind of weapon the player holds, by the weapon's skill type.</summary>
    public static class WeaponHelper
    {
        public static bool IsUsingMace(Player p) => Skill(p) == Skills.SkillType.Clubs;

        public static bool IsUsingSword(Player p) => Skill(p) == Skills.SkillType.Swords;

        public static bool IsUsingSpear(Player p) => Skill(p) == Skills.SkillType.Spears;

        public static bool IsUsingDagger(Player p) => Skill(p) == Skills.SkillType.Knives;

        /// <summary>A club held in both hands: a sledge.</summary>
        public static bool IsUsingTwoHandedMace(Player p)
        {
            ItemDrop.ItemData weapon = p?.GetCurrentWeapon();
            return IsUsingMace(p) && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        }

        private static Skills.SkillType Skill(Player p)
        {
            ItemDrop.ItemData weapon = p?.GetCurrentWeapon();
            return weapon?.m_shared == null ? Skills.SkillType.None : weapon.m_shared.m_skillType;
        }
    }
}
