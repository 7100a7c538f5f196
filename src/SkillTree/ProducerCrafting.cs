using System;
using System.Collections.Generic;
using System.Globalization;
using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.SkillTree;

/// <summary>
/// Producer enchants: at most one on an item, kept in the item's m_customData so it stays with the
/// item when it is saved, dropped or traded. ProducerCrafting_Effects applies them while worn.
/// </summary>
public static class ProducerCrafting
{
    // The numbers travel as (int) in the RPC CST_FoundryEnchant: add new kinds at the end only.
    public enum EnchantType
    {
        CooldownReduce,
        DodgeRoll,
        MoveSpeed,
        BlockPower,
        Eitr,
        InvWeight,
        EitrRegen,
        JumpForce
    }

    internal const string EnchantTypeKey = "JaldaRel_EnchantType";
    internal const string EnchantValueKey = "JaldaRel_EnchantValue";
    internal const int MaxProducerLevel = 5;

    private static readonly Color EnchantColor = new Color(1f, 0.82f, 0.3f);

    private static readonly ItemDrop.ItemData.ItemType[] AccessorySlots =
    {
        ItemDrop.ItemData.ItemType.Utility,
        ItemDrop.ItemData.ItemType.Trinket
    };

    // The enchants an item of each slot can get: the slots ProducerCrafting_Effects reads them from.
    private static readonly Dictionary<ItemDrop.ItemData.ItemType, EnchantType[]> SlotEnchants = new Dictionary<ItemDrop.ItemData.ItemType, EnchantType[]>
    {
        { ItemDrop.ItemData.ItemType.Helmet, new[] { EnchantType.CooldownReduce } },
        { ItemDrop.ItemData.ItemType.Legs, new[] { EnchantType.DodgeRoll, EnchantType.MoveSpeed } },
        { ItemDrop.ItemData.ItemType.Shield, new[] { EnchantType.MoveSpeed, EnchantType.BlockPower } },
        { ItemDrop.ItemData.ItemType.Shoulder, new[] { EnchantType.Eitr } },
        { ItemDrop.ItemData.ItemType.Utility, new[] { EnchantType.InvWeight, EnchantType.EitrRegen, EnchantType.JumpForce } },
        { ItemDrop.ItemData.ItemType.Trinket, new[] { EnchantType.InvWeight, EnchantType.EitrRegen, EnchantType.JumpForce } },
    };

    /// <summary>Sum of the enchants of this type on the player's equipped items of the given slots.</summary>
    public static float GetEquippedSlotEnchantTotal(Player p, EnchantType t, ItemDrop.ItemData.ItemType[] slots)
    {
        Inventory inventory = p != null ? p.GetInventory() : null;
        if (inventory == null || slots == null) return 0f;
        float total = 0f;
        foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
        {
            if (item?.m_shared == null || Array.IndexOf(slots, item.m_shared.m_itemType) < 0) continue;
            if (HasEnchant(item) && GetEnchantType(item) == t)
                total += GetEnchantValue(item);
        }
        return total;
    }

    /// <summary>Sum of the enchants of this type on the player's equipped accessories (utility and trinket).</summary>
    public static float GetEquippedAccessoryEnchantTotal(Player p, EnchantType t)
    {
        return GetEquippedSlotEnchantTotal(p, t, AccessorySlots);
    }

    /// <summary>The item's enchant value (percent, or flat eitr and carry weight); 0 when it has none.</summary>
    public static float GetEnchantValue(ItemDrop.ItemData item)
    {
        if (item?.m_customData == null || !item.m_customData.TryGetValue(EnchantValueKey, out string stored)) return 0f;
        return float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
    }

    /// <summary>The item's enchant type; only meaningful when GetEnchantValue is above 0.</summary>
    public static EnchantType GetEnchantType(ItemDrop.ItemData item)
    {
        if (item?.m_customData != null && item.m_customData.TryGetValue(EnchantTypeKey, out string stored) &&
            Enum.TryParse(stored, false, out EnchantType type) && Enum.IsDefined(typeof(EnchantType), type))
            return type;
        return default;
    }

    /// <summary>The enchant value a Producer of this level (1..5) gives: the level's share of the level-5 value.</summary>
    internal static float GetLevelValue(EnchantType t, int producerLevel)
    {
        int level = Mathf.Clamp(producerLevel, 1, MaxProducerLevel);
        return MaxLevelValue(t) * level / MaxProducerLevel;
    }

    internal static void SetEnchant(ItemDrop.ItemData item, EnchantType t, float value)
    {
        item.m_customData[EnchantTypeKey] = t.ToString();
        item.m_customData[EnchantValueKey] = value.ToString("R", CultureInfo.InvariantCulture);
    }

    private static bool HasEnchant(ItemDrop.ItemData item) => GetEnchantValue(item) > 0f;

    // Percent, except Eitr and InvWeight, which are flat points.
    private static float MaxLevelValue(EnchantType t)
    {
        switch (t)
        {
            case EnchantType.CooldownReduce: return 30f;
            case EnchantType.DodgeRoll: return 25f;
            case EnchantType.MoveSpeed: return 20f;
            case EnchantType.BlockPower: return 50f;
            case EnchantType.Eitr: return 30f;
            case EnchantType.InvWeight: return 100f;
            case EnchantType.EitrRegen: return 20f;
            case EnchantType.JumpForce: return 20f;
            default: return 0f;
        }
    }

    /// <summary>
    /// The enchant helpers of a Producer's crafting. Named after the game's InventoryGui.DoCrafting,
    /// but no job patches it yet: the Frost Foundry (ProducerCrafting_Foundry) is the only caller.
    /// </summary>
    public static class Producer_InventoryGui_DoCrafting_Patch
    {
        /// <summary>The centre message and floating text that tell the Producer what the item got.</summary>
        public static void ShowEnchantFeedback(Player p, EnchantType t, float value)
        {
            if (p == null) return;
            string effect = L.Get("producer_enchant_" + t.ToString().ToLowerInvariant(), value);
            string text = L.Get("producer_enchant_success", effect);
            SkillEffect.ShowSkillEffectText(p, text, EnchantColor, SkillEffect.SkillEffectTextType.Standard);
            SkillEffect.DrawFloatingText(p, effect, EnchantColor);
        }

        /// <summary>
        /// Gives the item one of its slot's enchants, picked at random, worth the Producer level's
        /// value; replaces an earlier one. False when the item's slot takes no enchant.
        /// </summary>
        public static bool ApplyEnchantment(ItemDrop.ItemData item, int producerLevel)
        {
            if (item?.m_shared == null || producerLevel <= 0) return false;
            if (!SlotEnchants.TryGetValue(item.m_shared.m_itemType, out EnchantType[] types)) return false;
            EnchantType t = types[UnityEngine.Random.Range(0, types.Length)];
            SetEnchant(item, t, GetLevelValue(t, producerLevel));
            return true;
        }
    }
}
