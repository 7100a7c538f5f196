namespace JaldaRel.SkillTree
{
    /// <summary>The iron sledge's attack, borrowed by mace skills whose weapon has no swing animation.</summary>
    public static class FuryHammerSkill
    {
        private const string SledgePrefab = "SledgeIron";
        private static Attack _sledgeAttack;

        /// <summary>The iron sledge's primary attack from the item database; null until it is there.</summary>
        public static Attack GetCachedSledgeIronAttack()
        {
            if (_sledgeAttack != null) return _sledgeAttack;
            ItemDrop drop = ObjectDB.instance?.GetItemPrefab(SledgePrefab)?.GetComponent<ItemDrop>();
            _sledgeAttack = drop?.m_itemData?.m_shared?.m_attack;
            return _sledgeAttack;
        }
    }
}
