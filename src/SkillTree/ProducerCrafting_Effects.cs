/*
 * Harmony patches that turn crafted-item enchants into gameplay bonuses. Each patch asks
 * ProducerCrafting for the summed value of one enchant type across given equipment slot types or
 * accessories, and only when that value is positive does it change the game method's result or
 * argument. Cooldown, dodge stamina, speed, block power, jump force and eitr regen treat the value
 * as a percent, while eitr and carry weight add it as a flat amount. Every patch body swallows
 * exceptions, so an error skips the bonus. The jump patch stores per-character state between its
 * prefix and postfix, so those two must pair up around each Jump call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    // "활동가의 손길" 효과 패치. 각 인챈트 종류가 실제로 일으키는 게임 내 동작을
    // 후킹하는 지점들.
    public static class ProducerCrafting_Effects
    {
        // 쿨타임 감소(투구 슬롯).
        // SetCooldown 접두에서 totalDuration을 인챈트 %만큼 줄인다(최대 90%).
        [HarmonyPatch(typeof(ActiveSkillCooldownRegistry), "SetCooldown")]
        public static class Producer_Enchant_CooldownReduce_Patch
        {
            /// <summary>
            /// Harmony runs higher priorities first, so priority 200 runs after patches at the
            /// default priority.
            /// </summary>
            [HarmonyPriority(200)]
            public static void Prefix(ref float totalDuration)
            {
                try
                {
                    Player localPlayer = Player.m_localPlayer;
                    if (localPlayer == null) return;
                    // The local player's helmets are used whichever actor's cooldown is being set.
                    float total = ProducerCrafting.GetEquippedSlotEnchantTotal(localPlayer,
                        ProducerCrafting.EnchantType.CooldownReduce,
                        new ItemDrop.ItemData.ItemType[] { ItemDrop.ItemData.ItemType.Helmet });
                    if (total > 0f)
                        totalDuration *= 1f - Mathf.Clamp(total / 100f, 0f, 0.9f);
                }
                catch (Exception) { }
            }
        }

        // 구르기 스태미나 감소(바지 슬롯).
        // Character.GetEquipmentDodgeStaminaModifier의 후위에서 %/100만큼 뺀다(최대 0.9).
        [HarmonyPatch(typeof(Character), "GetEquipmentDodgeStaminaModifier")]
        public static class Producer_Enchant_DodgeRoll_Patch
        {
            [HarmonyPriority(200)]
            public static void Postfix(Character __instance, ref float __result)
            {
                try
                {
                    if (!__instance.IsPlayer()) return;
                    Player player = __instance as Player;
                    if (player == null) return;
                    float total = ProducerCrafting.GetEquippedSlotEnchantTotal(player,
                        ProducerCrafting.EnchantType.DodgeRoll,
                        new ItemDrop.ItemData.ItemType[] { ItemDrop.ItemData.ItemType.Legs });
                    if (total > 0f)
                        __result -= Mathf.Clamp(total / 100f, 0f, 0.9f);
                }
                catch (Exception) { }
            }
        }

        // 이동 속도(바지/방패 슬롯).
        // 걷기·달리기 속도 배율에 %만큼 곱한다.
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        public static class Producer_Enchant_MoveSpeed_Jog_Patch
        {
            [HarmonyPriority(100)]
            public static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    // Legs and shield values are summed, and both jog and run use the same
                    // uncapped multiplier. Example: 15 gives ×1.15.
                    float total = ProducerCrafting.GetEquippedSlotEnchantTotal(__instance,
                        ProducerCrafting.EnchantType.MoveSpeed,
                        new ItemDrop.ItemData.ItemType[] { ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shield });
                    if (total > 0f)
                        __result *= 1f + total / 100f;
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        public static class Producer_Enchant_MoveSpeed_Run_Patch
        {
            [HarmonyPriority(100)]
            public static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    float total = ProducerCrafting.GetEquippedSlotEnchantTotal(__instance,
                        ProducerCrafting.EnchantType.MoveSpeed,
                        new ItemDrop.ItemData.ItemType[] { ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shield });
                    if (total > 0f)
                        __result *= 1f + total / 100f;
                }
                catch (Exception) { }
            }
        }

        // 방패 방어력(방패).
        // ItemDrop.ItemData.GetBlockPower의 후위.
        // 방패이고 로컬 플레이어가 실제로 왼손(m_leftItem)에 든 아이템과 참조가 같을 때만 %만큼 증가시킨다.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), new Type[] { typeof(float) })]
        public static class Producer_Enchant_BlockPower_Patch
        {
            [HarmonyPriority(100)]
            public static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                try
                {
                    if (__instance.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
                    Player localPlayer = Player.m_localPlayer;
                    if (localPlayer == null) return;
                    // The private m_leftItem field is read through Traverse, and reference
                    // equality limits the bonus to the exact item instance held in the left hand,
                    // not another shield of the same kind.
                    ItemDrop.ItemData equippedLeft = Traverse.Create(localPlayer).Field("m_leftItem").GetValue<ItemDrop.ItemData>();
                    if (!ReferenceEquals(__instance, equippedLeft)) return;
                    float value = ProducerCrafting.GetEnchantValue(__instance);
                    // The value is read before the type check, but it only counts when this item's
                    // enchant is BlockPower.
                    if (ProducerCrafting.GetEnchantType(__instance) != ProducerCrafting.EnchantType.BlockPower) return;
                    if (value > 0f)
                        __result *= 1f + value / 100f;
                }
                catch (Exception) { }
            }
        }

        // 에이트르(어깨 슬롯).
        // Player.GetTotalFoodValue의 후위 - out 매개변수 eitr만 가산.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        public static class Producer_Enchant_Eitr_Patch
        {
            [HarmonyPriority(100)]
            public static void Postfix(Player __instance, ref float eitr)
            {
                try
                {
                    if (__instance == null) return;
                    float total = ProducerCrafting.GetEquippedSlotEnchantTotal(__instance,
                        ProducerCrafting.EnchantType.Eitr,
                        new ItemDrop.ItemData.ItemType[] { ItemDrop.ItemData.ItemType.Shoulder });
                    if (total > 0f)
                        eitr += total;
                }
                catch (Exception) { }
            }
        }

        // 가방(악세서리).
        // Player.GetMaxCarryWeight의 후위에서 최대 운반 무게에 인챈트 값만큼 순수 가산.
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        public static class Producer_Enchant_InvWeight_Patch
        {
            [HarmonyPriority(200)]
            public static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    // The accessory total is added unscaled to the maximum carry weight.
                    float total = ProducerCrafting.GetEquippedAccessoryEnchantTotal(__instance, ProducerCrafting.EnchantType.InvWeight);
                    if (total > 0f)
                        __result += total;
                }
                catch (Exception) { }
            }
        }

        // 에이트르 회복(악세서리).
        // Player.GetEquipmentEitrRegenModifier의 후위에서 %/100만큼 가산.
        [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
        public static class Producer_Enchant_EitrRegen_Patch
        {
            [HarmonyPriority(200)]
            public static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    float total = ProducerCrafting.GetEquippedAccessoryEnchantTotal(__instance, ProducerCrafting.EnchantType.EitrRegen);
                    if (total > 0f)
                        __result += total / 100f;
                }
                catch (Exception) { }
            }
        }

        // 높이 뛰기(악세서리).
        // Character.Jump 접두에서 m_jumpForce를 %만큼 키우고, 후위에서 캐릭터별로 보관한 원래 값으로 복원한다.
        [HarmonyPatch(typeof(Character), "Jump")]
        public static class Producer_Enchant_JumpForce_Patch
        {
            /// <summary>
            /// Keyed by character instance, this map holds the jump force from before the prefix
            /// scaled it until the matching postfix restores it.
            /// </summary>
            private static readonly Dictionary<Character, float> _originalJumpForce = new Dictionary<Character, float>();

            [HarmonyPriority(200)]
            public static void Prefix(Character __instance)
            {
                try
                {
                    if (!__instance.IsPlayer()) return;
                    Player player = __instance as Player;
                    if (player == null) return;

                    float total = ProducerCrafting.GetEquippedAccessoryEnchantTotal(player, ProducerCrafting.EnchantType.JumpForce);
                    if (total <= 0f) return;

                    // The original is stored before scaling. Example: a force of 8 with a 50 total
                    // becomes 12 during Jump and returns to 8 afterward.
                    _originalJumpForce[__instance] = __instance.m_jumpForce;
                    __instance.m_jumpForce *= 1f + total / 100f;
                }
                catch (Exception) { }
            }

            [HarmonyPriority(200)]
            public static void Postfix(Character __instance)
            {
                try
                {
                    // When the prefix returned early there is no entry and nothing changes, and
                    // removing the entry keeps the map from holding characters past their jump.
                    if (_originalJumpForce.TryGetValue(__instance, out float original))
                    {
                        __instance.m_jumpForce = original;
                        _originalJumpForce.Remove(__instance);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
