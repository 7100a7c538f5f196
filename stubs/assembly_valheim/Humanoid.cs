// Stand-in for the game's Humanoid: equipment slots, inventory, attacks and blocking on top of Character.
using UnityEngine;

public class Humanoid : Character
{
    internal float m_blockStaminaDrain = 10f;

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory;
    protected Attack m_currentAttack;
    protected bool m_blocking;

    private ItemDrop.ItemData m_unarmedWeapon;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_unarmedWeapon = ItemDrop.ItemData.Create("Unarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 2f);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon;
    }

    public bool IsBlocking()
    {
        return m_blocking && !IsDead() && GetCurrentBlocker() != null && !InAttack();
    }

    public override bool InAttack()
    {
        return m_currentAttack != null && !m_currentAttack.IsDone();
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsTeleporting())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None)
        {
            return false;
        }
        Attack attack = template.Clone();
        // The attack state begins with the attack, so the stamina it draws is drawn in attack.
        Attack previous = m_currentAttack;
        m_currentAttack = attack;
        if (!attack.Start(this, weapon))
        {
            m_currentAttack = previous;
            return false;
        }
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsDead())
        {
            return false;
        }
        if (!m_inventory.ContainsItem(item))
        {
            m_inventory.AddItem(item);
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    Unequip(ref m_rightItem);
                }
                if (m_leftItem != null && IsTwoHanded(m_leftItem))
                {
                    Unequip(ref m_leftItem);
                }
                Unequip(ref m_rightItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Unequip(ref m_rightItem);
                Unequip(ref m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Unequip(ref m_rightItem);
                Unequip(ref m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    Unequip(ref m_rightItem);
                }
                Unequip(ref m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                Unequip(ref m_helmetItem);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Unequip(ref m_chestItem);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Unequip(ref m_legItem);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Unequip(ref m_shoulderItem);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                Unequip(ref m_utilityItem);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                Unequip(ref m_ammoItem);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetItems(m_rightItem, m_leftItem);
        }
        return true;
    }

    internal ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return m_leftItem;
        }
        return GetCurrentWeapon();
    }

    internal void BlockAttack(HitData hit)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null)
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        // The skill factor is always 0 here, so block power is just the item's base power plus its
        // per-level power, and the blocking skill has no effect; in the game, blocking is scaled
        // by the character's blocking skill.
        float blocked = Mathf.Min(total, blocker.GetBlockPower(0f));
        hit.m_damage.Modify((total - blocked) / total);
        Player player = this as Player;
        if (player != null)
        {
            player.UseStamina(m_blockStaminaDrain);
        }
    }

    internal ItemDrop.ItemData[] GetArmorItems()
    {
        return new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem };
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
    }

    private static void Unequip(ref ItemDrop.ItemData slot)
    {
        if (slot != null)
        {
            slot.m_equipped = false;
            slot = null;
        }
    }
}
