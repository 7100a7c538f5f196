/*
 * Tests the Producer crafting job on a shared game host. Tests enchant equipped gear directly or
 * through a cooking station, then read the effect back from the cooldown registry, the food eitr
 * total and shield block power. NewPlayer clears every stored skill-tree level, so levels set by
 * other tests in the same collection do not leak in. Tests that change config values restore them
 * in finally blocks, because the config objects outlive the test.
 */
using System.Linq;
using JaldaRel.SkillTree;
using UnityEngine;
using Xunit;
using EnchantType = JaldaRel.SkillTree.ProducerCrafting.EnchantType;
using ItemType = ItemDrop.ItemData.ItemType;

namespace JaldaRel.Tests;

/// <summary>
/// Tests in the host collection share one HostFixture, and xUnit runs a collection's tests one
/// after another, so game state left by one test is seen by the next.
/// </summary>
[Collection("host")]
public class ProducerTests
{
    private readonly HostFixture _host;

    public ProducerTests(HostFixture host)
    {
        _host = host;
    }

    // A fresh local player with no learned nodes, or a Producer of the given level.
    private Player NewPlayer(int producerLevel = 0)
    {
        Player player = GameHost.SpawnLocalPlayer("Player", Vector3.zero);
        // ToList copies the matching keys first, because removing entries from m_customData while
        // enumerating its Keys would throw.
        foreach (string key in player.m_customData.Keys.Where(k => k.StartsWith(SkillTreeManager.LevelKeyPrefix)).ToList())
            player.m_customData.Remove(key);
        if (producerLevel > 0)
            player.m_customData[SkillTreeManager.LevelKeyPrefix + ProducerSkills.JobId] = producerLevel.ToString();
        return player;
    }

    private static ItemDrop.ItemData Equipped(Player player, ItemType type) =>
        player.GetInventory().GetEquippedItems().Single(i => i.m_shared.m_itemType == type);

    [Fact]
    public void EnchantedGearChangesWhatTheGameComputes()
    {
        Player player = NewPlayer();
        _host.Session.Run("equip HelmetIron Helmet 20");
        _host.Session.Run("equip CapeLinen Shoulder 1");
        _host.Session.Run("equip ShieldWood Shield 10");
        ItemDrop.ItemData shield = player.GetLeftItem();
        float blockBefore = shield.GetBlockPower(0f);
        player.GetTotalFoodValue(out _, out _, out float eitrBefore);

        // ApplyEnchantment returns true when the item type takes an enchant. The level-5 enchants
        // on helmet and cape together produce the cooldown and eitr changes asserted below.
        Assert.True(ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(Equipped(player, ItemType.Helmet), 5));
        Assert.True(ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(Equipped(player, ItemType.Shoulder), 5));
        // SetEnchant writes a value directly, with no level or chance roll. The 50 is read as a
        // percentage, so the shield's block power must come out 1.5 times higher.
        ProducerCrafting.SetEnchant(shield, EnchantType.BlockPower, 50f);

        ActiveSkillCooldownRegistry.SetCooldown("PRODUCER_TEST", 100f);
        // A 100-second cooldown reads back as 70, so the enchants cut cooldowns by 30 % in total.
        // The cooldown is then set back to 0 so the test key is not left running.
        Assert.Equal(70f, ActiveSkillCooldownRegistry.GetCooldownRemaining("PRODUCER_TEST"), 1);
        ActiveSkillCooldownRegistry.SetCooldown("PRODUCER_TEST", 0f);
        player.GetTotalFoodValue(out _, out _, out float eitr);
        // Eitr rises by a flat 30 over the value taken before enchanting.
        Assert.Equal(eitrBefore + 30f, eitr, 2);
        Assert.Equal(blockBefore * 1.5f, shield.GetBlockPower(0f), 2);
    }

    [Fact]
    public void AProducerWearsTheEnchantedItemItTakesFromTheFrostFoundry()
    {
        Player player = NewPlayer(3);
        float chance = Producer_Config.EnchantChanceBase.Value;
        // At 100 the enchant roll cannot fail, so the helmet taken from the station is enchanted.
        // The old value is restored in finally.
        Producer_Config.EnchantChanceBase.Value = 100f;
        CookingStation foundry = GameHost.SpawnCookingStation("$piece_frostfoundry", player.transform.position + new Vector3(0f, 0f, 1.5f), "HelmetIron");
        try
        {
            _host.Session.Run("wait 26");
            _host.Session.Run("key E");
            // A level-3 Producer gets 18, which matches the 6 per level seen in the value test
            // below.
            Assert.Equal("Enchanted! Skill cooldowns -18%", HostFixture.LastCenterMessage());

            // The player picks the helmet up and wears that very item.
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("HelmetIron"));
            _host.Session.Run("equip HelmetIron Helmet 20");
            ItemDrop.ItemData helmet = Equipped(player, ItemType.Helmet);
            Assert.Equal(EnchantType.CooldownReduce, ProducerCrafting.GetEnchantType(helmet));
            Assert.Equal(18f, ProducerCrafting.GetEnchantValue(helmet));
            ActiveSkillCooldownRegistry.SetCooldown("PRODUCER_TEST", 100f);
            // 18 % off a 100-second cooldown leaves 82.
            Assert.Equal(82f, ActiveSkillCooldownRegistry.GetCooldownRemaining("PRODUCER_TEST"), 1);
            ActiveSkillCooldownRegistry.SetCooldown("PRODUCER_TEST", 0f);
        }
        finally
        {
            Producer_Config.EnchantChanceBase.Value = chance;
            Object.Destroy(foundry.gameObject);
        }
    }

    [Fact]
    public void EnchantTotalsCountOnlyEquippedItemsOfTheAskedSlots()
    {
        Player player = NewPlayer();
        _host.Session.Run("equip LegsOld Legs 5");
        ItemDrop.ItemData oldLegs = Equipped(player, ItemType.Legs);
        ProducerCrafting.SetEnchant(oldLegs, EnchantType.MoveSpeed, 30f);
        _host.Session.Run("equip LegsNew Legs 5");
        _host.Session.Run("equip ShieldWood Shield 10");
        _host.Session.Run("equip HelmetIron Helmet 20");
        _host.Session.Run("equip BeltStrength Utility 0");
        ProducerCrafting.SetEnchant(Equipped(player, ItemType.Legs), EnchantType.MoveSpeed, 8f);
        ProducerCrafting.SetEnchant(player.GetLeftItem(), EnchantType.MoveSpeed, 12f);
        ProducerCrafting.SetEnchant(Equipped(player, ItemType.Helmet), EnchantType.MoveSpeed, 50f);
        ProducerCrafting.SetEnchant(Equipped(player, ItemType.Utility), EnchantType.InvWeight, 100f);

        // The unequipped legs in the bag and the helmet (not a move-speed slot) add nothing.
        ItemType[] moveSlots = { ItemType.Legs, ItemType.Shield };
        // Only the new legs' 8 and the shield's 12 are summed, giving 20.
        Assert.Equal(20f, ProducerCrafting.GetEquippedSlotEnchantTotal(player, EnchantType.MoveSpeed, moveSlots));
        Assert.Equal(0f, ProducerCrafting.GetEquippedSlotEnchantTotal(player, EnchantType.DodgeRoll, moveSlots));
        // The utility belt counts as an accessory, so its 100 inventory-weight enchant comes back
        // in full. An enchant type that no item carries sums to 0.
        Assert.Equal(100f, ProducerCrafting.GetEquippedAccessoryEnchantTotal(player, EnchantType.InvWeight));
        Assert.Equal(0f, ProducerCrafting.GetEquippedAccessoryEnchantTotal(player, EnchantType.JumpForce));
        // A null player yields 0 rather than throwing.
        Assert.Equal(0f, ProducerCrafting.GetEquippedSlotEnchantTotal(null, EnchantType.MoveSpeed, moveSlots));
    }

    [Fact]
    public void TheEnchantChanceAndValueGrowWithTheProducerLevel()
    {
        float baseChance = Producer_Config.EnchantChanceBase.Value;
        float perLevel = Producer_Config.EnchantChancePerLevel.Value;
        try
        {
            Producer_Config.EnchantChanceBase.Value = 10f;
            Producer_Config.EnchantChancePerLevel.Value = 5f;
            // With base 10 and 5 per level, level 0 gives 0 and level 1 gives the base 10. Level 3
            // gives 10 + 2 × 5 = 20, and level 5 gives 30, which level 8 does not exceed.
            Assert.Equal(0f, Producer_Config.GetEnchantChance(0));
            Assert.Equal(10f, Producer_Config.GetEnchantChance(1));
            Assert.Equal(20f, Producer_Config.GetEnchantChance(3));
            Assert.Equal(30f, Producer_Config.GetEnchantChance(5));
            Assert.Equal(30f, Producer_Config.GetEnchantChance(8));
            Producer_Config.EnchantChanceBase.Value = 90f;
            // Base 90 at level 5 would be 90 + 4 × 5 = 110, which is held at 100.
            Assert.Equal(100f, Producer_Config.GetEnchantChance(5));
        }
        finally
        {
            Producer_Config.EnchantChanceBase.Value = baseChance;
            Producer_Config.EnchantChancePerLevel.Value = perLevel;
        }

        var helmet = new ItemDrop.ItemData();
        helmet.m_shared.m_itemType = ItemType.Helmet;
        // Level 0 enchants nothing and returns false.
        Assert.False(ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(helmet, 0));
        Assert.True(ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(helmet, 1));
        Assert.Equal(6f, ProducerCrafting.GetEnchantValue(helmet));
        // Level 9 yields 30, the same as level 5 at 6 per level, so the value stops growing at 30.
        Assert.True(ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(helmet, 9));
        Assert.Equal(30f, ProducerCrafting.GetEnchantValue(helmet));
        var chest = new ItemDrop.ItemData();
        chest.m_shared.m_itemType = ItemType.Chest;
        // A chest piece takes no enchant even at level 5, and its value stays 0.
        Assert.False(ProducerCrafting.Producer_InventoryGui_DoCrafting_Patch.ApplyEnchantment(chest, 5));
        Assert.Equal(0f, ProducerCrafting.GetEnchantValue(chest));
    }
}
