// Stand-in for the game's ObjectDB: the item prefabs and status effects of the game, looked up by name or hash.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    internal List<GameObject> m_items = new List<GameObject>();
    internal List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        // Items are built here in code as inactive objects with a blank 32x32 icon; the game's
        // ObjectDB instead lists prefabs set in the editor and indexes them by name hash.
        AddItem("SurtlingCore", "$item_surtlingcore", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, 0f);
        AddItem("CopperOre", "$item_copperore", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, 0f).m_itemData.m_shared.m_teleportable = false;
        AddItem("HelmetIron", "$item_helmetiron", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None, 0f).m_itemData.m_shared.m_armor = 20f;
        AddItem("ArmorIronLegs", "$item_legs_iron", ItemDrop.ItemData.ItemType.Legs, Skills.SkillType.None, 0f).m_itemData.m_shared.m_armor = 20f;
        AddItem("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, 0f).m_itemData.m_shared.m_blockPower = 10f;
        AddItem("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None, 0f).m_itemData.m_shared.m_armor = 1f;
        AddItem("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility, Skills.SkillType.None, 0f);
        AddItem("SledgeIron", "$item_sledgeiron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, 40f).m_itemData.m_shared.m_attack.m_attackAnimation = "swing_sledge";
        AddAtgeir("AtgeirBronze", "$item_atgeirbronze", 35f);
        AddAtgeir("AtgeirBlackmetal", "$item_atgeirblackmetal", 55f);
        AddAtgeir("AtgeirHimminAfl", "$item_atgeir_himminafl", 70f);
        AddAtgeir("AtgeirKrom", "$item_atgeir_krom", 80f);
        SE_Shield shield = ScriptableObject.CreateInstance<SE_Shield>();
        shield.name = "Staff_shield";
        shield.m_name = "$se_shield";
        shield.m_ttl = 120f;
        m_StatusEffects.Add(shield);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    private ItemDrop AddItem(string prefabName, string token, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float damage)
    {
        GameObject prefab = new GameObject(prefabName);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData = ItemDrop.ItemData.Create(token, type, skill, damage);
        Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        icon.name = prefabName;
        drop.m_itemData.m_shared.m_icons = new[] { icon };
        m_items.Add(prefab);
        return drop;
    }

    private void AddAtgeir(string prefabName, string token, float damage)
    {
        ItemDrop drop = AddItem(prefabName, token, ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, damage);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_attack.m_attackAnimation = "atgeir_attack";
        shared.m_attack.m_attackChainLevels = 3;
        shared.m_secondaryAttack = new Attack
        {
            m_attackType = Attack.AttackType.Area,
            m_attackAnimation = "atgeir_secondary",
            m_attackRange = 3.5f,
            m_attackAngle = 360f,
            m_attackStamina = 20f
        };
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    internal AudioMixerGroup m_masterMixer;
    internal AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_guiMixer;

    private void Awake()
    {
        instance = this;
        m_masterMixer = CreateMixer("Master");
        m_ambientMixer = CreateMixer("Ambient");
        m_guiMixer = CreateMixer("GUI");
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private static AudioMixerGroup CreateMixer(string name)
    {
        AudioMixerGroup group = new AudioMixerGroup();
        group.name = name;
        return group;
    }
}

public class MusicMan : MonoBehaviour
{
    internal static MusicMan instance;
    public static float m_masterMusicVolume = 1f;

    private void Awake()
    {
        // Only the instance is set here; the game's MusicMan also sets up its audio source and
        // plays music.
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
