// Replacement for the Blacksmithing Expanded plug-in: its forge bonus raises every item's damage, armour,
// durability and block power, and its smelters work faster, each by the configured share.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace BlacksmithingExpanded
{
    [BepInPlugin(GUID, "BlacksmithingExpanded", "1.2.0")]
    public class BlacksmithingExpanded : BaseUnityPlugin
    {
        public const string GUID = "org.bepinex.plugins.blacksmithingexpanded";

        internal static ConfigEntry<float> ItemBonus;
        internal static ConfigEntry<float> SmelterSpeedBonus;

        private void Awake()
        {
            ItemBonus = Config.Bind("Forge", "ItemBonus", 0.2f, "Share added to a forged item's damage, armour, durability and block power.");
            SmelterSpeedBonus = Config.Bind("Smelter", "SpeedBonus", 0.5f, "Share by which smelters work faster.");
            new Harmony(GUID).PatchAll(typeof(BlacksmithingExpanded).Assembly);
        }

        internal static float Factor => 1f + ItemBonus.Value;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
    internal static class GetDamage_Patch
    {
        private static void Postfix(ref HitData.DamageTypes __result) => __result.Modify(BlacksmithingExpanded.Factor);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
    internal static class GetArmor_Patch
    {
        private static void Postfix(ref float __result) => __result *= BlacksmithingExpanded.Factor;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), typeof(int))]
    internal static class GetMaxDurability_Patch
    {
        private static void Postfix(ref float __result) => __result *= BlacksmithingExpanded.Factor;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(int), typeof(float))]
    internal static class GetBlockPower_Patch
    {
        private static void Postfix(ref float __result) => __result *= BlacksmithingExpanded.Factor;
    }

    // After each update the smelter's time per product is set to its built value shortened by the bonus,
    // so the next update runs faster.
    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    internal static class UpdateSmelter_Patch
    {
        private static readonly ConditionalWeakTable<Smelter, object> s_builtSecPerProduct = new ConditionalWeakTable<Smelter, object>();

        private static void Postfix(Smelter __instance)
        {
            float built = (float)s_builtSecPerProduct.GetValue(__instance, s => s.m_secPerProduct);
            __instance.m_secPerProduct = built / (1f + BlacksmithingExpanded.SmelterSpeedBonus.Value);
        }
    }
}
