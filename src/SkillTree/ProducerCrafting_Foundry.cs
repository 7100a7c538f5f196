/*
 * Adds a level-based enchant chance to items taken from the frost foundry cooking station. When a
 * producer interacts with a finished item, their producer level goes to the station over a
 * registered RPC and is stored per sender. The RPC_RemoveDoneItem prefix moves that level into
 * _level and remembers the sender. SpawnItem's postfix then uses it to roll and apply an
 * enchantment to the newest ItemDrop, and the finalizer clears _level afterwards. The enchant type
 * and value go back to the sender as feedback.
 */
using System.Collections.Generic;
using System.Reflection;
using System;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    [HarmonyPatch(typeof(CookingStation))]
    public static class ProducerCrafting_Foundry
    {
        private static readonly MethodInfo HaveDoneItem = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly FieldInfo ItemInstances = AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// Pending levels keyed by RPC sender; an entry is removed when the next RemoveDoneItem
        /// from that sender reads it.
        /// </summary>
        private static readonly Dictionary<long, int> _makerLevels = new Dictionary<long, int>();
        private const string FOUNDRY_NAME = "$piece_frostfoundry";
        private const string RPC_MAKER = "CST_FoundryMaker";
        private const string RPC_ENCHANT = "CST_FoundryEnchant";
        /// <summary>
        /// _level and _sender are shared static state, meaningful only between the RemoveDoneItem
        /// prefix and its finalizer; a _level of 0 disables enchanting.
        /// </summary>
        private static int _level;
        private static long _sender;

        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void Awake_Postfix(CookingStation __instance)
        {
            ZNetView netView = __instance.GetComponent<ZNetView>();
            if (__instance.m_name != FOUNDRY_NAME || netView == null || netView.GetZDO() == null) return;

            // Clamped to 1–5, so a sent level of 7 is stored as 5 and 0 as 1.
            netView.Register<int>(RPC_MAKER, delegate (long sender, int level) { _makerLevels[sender] = Mathf.Clamp(level, 1, 5); });
            netView.Register<int, float>(RPC_ENCHANT, delegate (long sender, int type, float value) {
                ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ShowEnchantFeedback(Player.m_localPlayer, (ProducerCrafting.EnchantType)type, value);
            });
        }

        [HarmonyPatch("OnInteract"), HarmonyPrefix]
        private static void OnInteract_Prefix(CookingStation __instance, Humanoid user)
        {
            try
            {
                if (__instance.m_name != FOUNDRY_NAME || user != Player.m_localPlayer) return;
                if (!ProducerSkills.IsProducer(Player.m_localPlayer)) return;
                // The level is only sent when the station has a finished item to take.
                if (!(bool)HaveDoneItem.Invoke(__instance, null)) return;

                __instance.GetComponent<ZNetView>().InvokeRPC(RPC_MAKER, new object[] { ProducerSkills.GetProducerLevel(Player.m_localPlayer) });
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[제작 전문가] 서리 주조소 전달 오류: " + ex.Message); }
        }

        [HarmonyPatch("RPC_RemoveDoneItem"), HarmonyPrefix]
        private static void RemoveDoneItem_Prefix(long sender)
        {
            _sender = sender;
            if (_makerLevels.TryGetValue(sender, out _level)) _makerLevels.Remove(sender);
        }

        [HarmonyPatch("RPC_RemoveDoneItem"), HarmonyFinalizer]
        private static void RemoveDoneItem_Finalizer() => _level = 0;

        [HarmonyPatch("SpawnItem"), HarmonyPostfix]
        private static void SpawnItem_Postfix(CookingStation __instance, string name)
        {
            try
            {
                if (_level <= 0 || __instance.m_name != FOUNDRY_NAME) return;

                // Use reflection to get ItemDrop instances
                List<ItemDrop> _itemInstances = (List<ItemDrop>)ItemInstances.GetValue(null);
                // Takes the last instance in the list as the spawned item; if its name doesn't
                // start with the spawned name, nothing happens.
                ItemDrop item = _itemInstances.Count > 0 ? _itemInstances[_itemInstances.Count - 1] : null;
                if (item == null || !item.name.StartsWith(name)) return;

                ItemDrop.ItemData itemData = item.m_itemData;
                // Rolls 0–100 against the level's chance, so with a chance of 20 only rolls below
                // 20 go on.
                if (UnityEngine.Random.Range(0f, 100f) >= Producer_Config.GetEnchantChance(_level)) return;

                if (!ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(itemData, _level)) return;
                // The result goes only to the remembered sender, who shows the feedback.
                __instance.GetComponent<ZNetView>().InvokeRPC(_sender, RPC_ENCHANT, new object[] { (int)ProducerCrafting.GetEnchantType(itemData), ProducerCrafting.GetEnchantValue(itemData) });
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[제작 전문가] 서리 주조소 마법부여 오류: " + ex.Message); }
        }
    }
}
