/*
 * Harmony patches that let the Blacksmithing Expanded plugin's forge changes stand only while
 * BlacksmithingBridge.CanUse() is true. Each gate's Prefix computes a vanilla-style baseline
 * before the original method runs and passes it to its Postfix through Harmony's __state. The
 * Postfix runs after that plugin's patches because of HarmonyAfter, and it either leaves the
 * result alone or overwrites it with the baseline. The smelter gate works the same way, but on the
 * m_secPerProduct field instead of a return value.
 */
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.Mods
{
    // =====================
    // BSE(제조 강화) 비활성화 게이트
    //
    // 설계: BSE의 대장간 패치를 직접 풀지 않고 읽는 지점만 감싼다.
    // BSE 비활성 시에만 결과를 기준값(품질·월드 레벨 반영)으로 되돌린다.
    // BSE 활성 시 CanUse()가 true라 이 게이트들의 Postfix는 아무 일도 하지 않고,
    // BSE가 적용한 값이 그대로 나온다.
    // =====================

    // --- GetDamage: Prefix가 품질·월드 레벨 보너스를 합친 기준값을 잡고, Postfix가 BSE 비활성 시 결과를 기준값으로 되돌린다. ---
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[] { typeof(int), typeof(float) })]
    [HarmonyAfter("org.bepinex.plugins.blacksmithingexpanded")]
    internal static class BSE_DamageGate
    {
        // Starts from a copy of the shared damage struct, so Add and IncreaseEqually change only
        // __state. Quality 1 or below adds no per-level damage, and quality 3 adds
        // m_damagesPerLevel twice.
        private static void Prefix(ItemDrop.ItemData __instance, int quality, float worldLevel, out HitData.DamageTypes __state)
        {
            __state = __instance.m_shared.m_damages;
            if (quality > 1)
                __state.Add(__instance.m_shared.m_damagesPerLevel, quality - 1);
            if (worldLevel > 0f && Game.instance != null)
                __state.IncreaseEqually(worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
        }

        private static void Postfix(ref HitData.DamageTypes __result, HitData.DamageTypes __state)
        {
            if (BlacksmithingBridge.CanUse()) return;
            __result = __state;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new System.Type[] { typeof(int), typeof(float) })]
    [HarmonyAfter("org.bepinex.plugins.blacksmithingexpanded")]
    internal static class BSE_ArmorGate
    {
        private static void Prefix(ItemDrop.ItemData __instance, int quality, float worldLevel, out float __state)
        {
            // With no Game instance, the world-level bonus is zero instead of reading a null
            // reference.
            float worldLevelBonus = (Game.instance != null) ? (worldLevel * Game.instance.m_worldLevelGearBaseAC) : 0f;
            // Example: armor 10, armorPerLevel 2, quality 3 and world level 0 give 10 + 2 * 2 =
            // 14. Mathf.Max keeps quality 0 from subtracting a level.
            __state = __instance.m_shared.m_armor + Mathf.Max(0, quality - 1) * __instance.m_shared.m_armorPerLevel + worldLevelBonus;
        }

        private static void Postfix(ref float __result, float __state)
        {
            if (BlacksmithingBridge.CanUse()) return;
            __result = __state;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new System.Type[] { typeof(int) })]
    [HarmonyAfter("org.bepinex.plugins.blacksmithingexpanded")]
    internal static class BSE_DurabilityGate
    {
        private static void Prefix(ItemDrop.ItemData __instance, int quality, out float __state)
        {
            __state = __instance.m_shared.m_maxDurability
                    + Mathf.Max(0, quality - 1) * __instance.m_shared.m_durabilityPerLevel;
        }

        private static void Postfix(ref float __result, float __state)
        {
            if (BlacksmithingBridge.CanUse()) return;
            __result = __state;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new System.Type[] { typeof(int), typeof(float) })]
    [HarmonyAfter("org.bepinex.plugins.blacksmithingexpanded")]
    internal static class BSE_BlockGate
    {
        private static void Prefix(ItemDrop.ItemData __instance, int quality, float skillFactor, out float __state)
        {
            float blockPower = __instance.m_shared.m_blockPower
                             + Mathf.Max(0, quality - 1) * __instance.m_shared.m_blockPowerPerLevel;
            // Half the skill factor scales the leveled power: base 20, per level 5, quality 2 and
            // skillFactor 0.4 give 25 + 25 * 0.4 * 0.5 = 30.
            __state = blockPower + blockPower * skillFactor * 0.5f;
        }

        private static void Postfix(ref float __result, float __state)
        {
            if (BlacksmithingBridge.CanUse()) return;
            __result = __state;
        }
    }

    // --- Smelter.UpdateSmelter: 호출 전 m_secPerProduct를 저장해 두고, BSE 비활성 시 호출 후 그 값으로 되돌린다. ---
    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    [HarmonyAfter("org.bepinex.plugins.blacksmithingexpanded")]
    internal static class BSE_SmelterGate
    {
        private static void Prefix(Smelter __instance, out float __state)
        {
            // The value read here is what the Postfix writes back when CanUse() is false, undoing
            // any change made to m_secPerProduct during the rest of the update.
            __state = __instance.m_secPerProduct;
        }

        private static void Postfix(Smelter __instance, float __state)
        {
            if (BlacksmithingBridge.CanUse()) return;
            __instance.m_secPerProduct = __state;
        }
    }
}
