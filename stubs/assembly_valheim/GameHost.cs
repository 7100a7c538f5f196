// Stand-in only: the host-facing API that spawns players and monsters, delivers remote RPCs and records the ones sent out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

public static class GameHost
{
    public static long LocalPeerId = 1;
    public static bool LocalIsAdmin;
    public static long ServerPeerId;             // 0: the local peer hosts the world; else the local peer is a client of that server
    public static string ProfilePath;
    public static readonly List<(long target, string method, object[] args)> SentRpcs = new List<(long target, string method, object[] args)>();

    // Raised at the end of ZNetScene.Awake, once the prefab table is filled (what Jotunn hooks there).
    public static event Action<ZNetScene> ZNetSceneAwake;

    internal static void RaiseZNetSceneAwake(ZNetScene scene)
    {
        ZNetSceneAwake?.Invoke(scene);
    }

    public static Player SpawnLocalPlayer(string name, Vector3 position)
    {
        Dictionary<string, string> customData = null;
        if (!string.IsNullOrEmpty(ProfilePath) && File.Exists(ProfilePath))
        {
            Game.PlayerProfileData data = JsonSerializer.Deserialize<Game.PlayerProfileData>(File.ReadAllText(ProfilePath));
            if (data != null)
            {
                if (!string.IsNullOrEmpty(data.name))
                {
                    name = data.name;
                }
                customData = data.customData;
            }
        }
        if (Player.m_localPlayer != null)
        {
            UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        }
        Player player = CreatePlayer(name, ZNet.GetUID(), position);
        if (customData != null)
        {
            foreach (KeyValuePair<string, string> kv in customData)
            {
                player.m_customData[kv.Key] = kv.Value;
            }
        }
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    public static Player JoinPeer(string name, long peerId, Vector3 position)
    {
        Player player = CreatePlayer(name, peerId, position);
        ZNetPeer peer = new ZNetPeer(peerId, name, ZNet.HostNameOf(peerId));
        peer.m_characterID = player.GetZDOID();
        if (ZNet.instance != null)
        {
            ZNet.instance.AddPeer(peer);
        }
        return player;
    }

    public static Character SpawnMonster(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        AddBodyCollider(go);
        go.AddComponent<ZSyncAnimation>();
        Character monster = go.AddComponent<Character>();
        monster.m_name = name;
        monster.m_faction = Character.Faction.ForestMonsters;
        monster.m_health = 100f;
        go.SetActive(true);
        return monster;
    }

    // A built cooking station (m_name as the piece token, e.g. "$piece_cookingstation") with the item prefabs put on it to cook.
    public static CookingStation SpawnCookingStation(string name, Vector3 position, params string[] items)
    {
        GameObject go = new GameObject(name.TrimStart('$'));
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        CookingStation station = go.AddComponent<CookingStation>();
        station.m_name = name;
        go.SetActive(true);
        foreach (string item in items)
        {
            station.AddItem(item);
        }
        return station;
    }

    public static Character FindCharacter(string name)
    {
        Player local = Player.m_localPlayer;
        if (local != null && Matches(local, name))
        {
            return local;
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && Matches(c, name))
            {
                return c;
            }
        }
        return null;
    }

    // True when a handler is registered under that routed RPC name.
    public static bool IsRpcRegistered(string method)
    {
        return ZRoutedRpc.instance != null && ZRoutedRpc.instance.GetParameterTypes(method) != null;
    }

    public static void DeliverRpc(long sender, string method, params object[] args)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        args = args ?? new object[0];
        Type[] types = ZRoutedRpc.instance.GetParameterTypes(method);
        if (types != null)
        {
            args = args.Select((a, i) => i < types.Length && a is string s && types[i] != typeof(string) ? ParseArg(s, types[i]) : a).ToArray();
        }
        ZRoutedRpc.instance.Deliver(sender, ZDOID.None, method, RpcArgs.Pack(args));
    }

    // Wears the inventory's item of that name when it holds one (a picked-up item, say), else a new one of that type and damage.
    public static void Equip(Player player, string itemName, string type, float damage)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        string token = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : itemName;
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == token && !i.m_equipped && IsEquippable(i.m_shared.m_itemType))
            ?? BuildItem(itemName, type, damage);
        if (IsEquippable(item.m_shared.m_itemType))
        {
            player.EquipItem(item);
        }
        else
        {
            player.GetInventory().AddItem(item);
        }
    }

    public static void Hit(Character attacker, Character target, float damage)
    {
        HitData hit = new HitData();
        hit.m_damage.m_slash = damage;
        hit.m_point = target.GetCenterPoint();
        Vector3 dir = attacker != null ? target.GetCenterPoint() - attacker.GetCenterPoint() : target.transform.forward;
        hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.m_skill = Skills.SkillType.Swords;
        Humanoid humanoid = attacker as Humanoid;
        if (humanoid != null && humanoid.GetCurrentWeapon() != null)
        {
            hit.m_skill = humanoid.GetCurrentWeapon().m_shared.m_skillType;
        }
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    internal static void RecordSent(long target, string method, object[] args)
    {
        SentRpcs.Add((target, method, args));
        System.Console.WriteLine("[rpc->" + target + "] " + method + (args.Length > 0 ? " " + string.Join(" ", args.Select(FormatArg)) : ""));
    }

    private static object ParseArg(string text, Type type)
    {
        if (type == typeof(Vector3))
        {
            float[] v = text.Trim('(', ')').Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }
        if (type == typeof(ZDOID))
        {
            string[] parts = text.Split(':');
            return new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture));
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static string FormatArg(object arg)
    {
        switch (arg)
        {
            case null: return "null";
            case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
            case double d: return d.ToString("0.###", CultureInfo.InvariantCulture);
            case string s: return "\"" + s + "\"";
            case Vector3 v: return "(" + FormatArg(v.x) + ", " + FormatArg(v.y) + ", " + FormatArg(v.z) + ")";
            case ZPackage p: return "ZPackage[" + p.GetArray().Length + " bytes]";
            case byte[] b: return "byte[" + b.Length + "]";
            case HitData h: return "HitData(damage " + FormatArg(h.GetTotalDamage()) + ")";
            default: return Convert.ToString(arg, CultureInfo.InvariantCulture);
        }
    }

    private static Player CreatePlayer(string name, long owner, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer(owner == ZNet.GetUID() ? "character" : "character_net");
        go.transform.position = position;
        ZDOMan zdoMan = ZDOMan.instance;
        if (zdoMan != null)
        {
            zdoMan.CreatorOverride = owner;
        }
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        AddBodyCollider(go);
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        Player player = go.AddComponent<Player>();
        try
        {
            go.SetActive(true);
        }
        finally
        {
            if (zdoMan != null)
            {
                zdoMan.CreatorOverride = 0L;
            }
        }
        player.SetPlayerIdentity(name, PlayerIdFor(owner, name));
        return player;
    }

    private static void AddBodyCollider(GameObject go)
    {
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
    }

    private static long PlayerIdFor(long owner, string name)
    {
        return (owner << 32) ^ (uint)name.GetStableHashCode();
    }

    private static bool Matches(Character c, string name)
    {
        if (string.Equals(c.m_name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        Player p = c as Player;
        return p != null && string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase);
    }

    private static ItemDrop.ItemData BuildItem(string itemName, string type, float damage)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (Enum.TryParse(type, true, out Skills.SkillType skill) && skill != Skills.SkillType.None)
        {
            ItemDrop.ItemData weapon = drop != null ? drop.m_itemData.Clone() : ItemDrop.ItemData.Create(itemName, WeaponTypeFor(skill), skill, damage);
            if (drop != null)
            {
                weapon.m_shared = weapon.m_shared.Clone();
                weapon.m_shared.m_skillType = skill;
                weapon.m_shared.m_damages = ItemDrop.ItemData.Create(itemName, weapon.m_shared.m_itemType, skill, damage).m_shared.m_damages;
            }
            return weapon;
        }
        if (!Enum.TryParse(type, true, out ItemDrop.ItemData.ItemType itemType))
        {
            throw new ArgumentException("Unknown item type '" + type + "': use a Skills.SkillType or an ItemDrop.ItemData.ItemType name");
        }
        ItemDrop.ItemData item = drop != null ? drop.m_itemData.Clone() : ItemDrop.ItemData.Create(itemName, itemType, Skills.SkillType.None, 0f);
        if (drop != null)
        {
            item.m_shared = item.m_shared.Clone();
        }
        item.m_shared.m_itemType = itemType;
        switch (itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                item.m_shared.m_skillType = Skills.SkillType.Blocking;
                item.m_shared.m_blockPower = damage;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
                item.m_shared.m_armor = damage;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                item.m_shared.m_skillType = Skills.SkillType.Bows;
                item.m_shared.m_damages.m_pierce = damage;
                break;
            default:
                item.m_stack = Math.Max(1, (int)damage);
                break;
        }
        return item;
    }

    private static ItemDrop.ItemData.ItemType WeaponTypeFor(Skills.SkillType skill)
    {
        switch (skill)
        {
            case Skills.SkillType.Bows:
            case Skills.SkillType.Crossbows:
                return ItemDrop.ItemData.ItemType.Bow;
            case Skills.SkillType.Polearms:
                return ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            default:
                return ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }
    }

    private static bool IsEquippable(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return true;
            default:
                return false;
        }
    }
}
