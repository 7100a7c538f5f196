using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// A two-handed mace has no secondary attack of its own. For the spin started this frame
    /// (MaceSkills.s_lastSpinTime), StartAttack runs the polearm's secondary attack with the mace.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class MaceSkills_SpinAnimation_Patch
    {
        private const string PolearmPrefab = "AtgeirBronze";

        private static Attack s_polearmSecondary;

        /// <summary>The vanilla polearm's secondary attack, cached once ObjectDB holds it; null before.</summary>
        public static Attack GetCachedPolearmSecondary()
        {
            if (s_polearmSecondary != null || ObjectDB.instance == null) return s_polearmSecondary;
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(PolearmPrefab)?.GetComponent<ItemDrop>();
            s_polearmSecondary = drop?.m_itemData?.m_shared?.m_secondaryAttack;
            return s_polearmSecondary;
        }

        private static Attack s_swappedOut;

        private static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            __state = false;
            if (!secondaryAttack || !(__instance is Player p)) return;
            if (!MaceSkills.s_lastSpinTime.TryGetValue(p, out float t) || t != Time.time) return;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            Attack spin = GetCachedPolearmSecondary();
            if (weapon?.m_shared == null || spin == null) return;
            s_swappedOut = weapon.m_shared.m_secondaryAttack;
            weapon.m_shared.m_secondaryAttack = spin;
            __state = true;
        }

        private static void Postfix(Humanoid __instance, bool __state)
        {
            if (!__state) return;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (weapon?.m_shared != null) weapon.m_shared.m_secondaryAttack = s_swappedOut;
            s_swappedOut = null;
        }
    }
}
