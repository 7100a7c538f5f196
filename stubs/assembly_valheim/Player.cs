// Stand-in for the game's Player: the local or a remote player with name, id, custom data, stamina, eitr, food and controls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    internal float m_baseHP = 25f;
    internal float m_baseStamina = 50f;
    internal float m_staminaRegen = 6f;
    internal float m_staminaRegenDelay = 1f;
    internal float m_eitrRegen = 2f;
    internal float m_jumpStaminaUsage = 10f;
    internal float m_dodgeStaminaUsage = 10f;
    internal float m_maxCarryWeight = 300f;
    internal float m_autoPickupRange = 2f;

    private string m_playerName = "";
    private long m_playerID;
    private float m_stamina;
    private float m_maxStamina;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private bool m_pvp;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_debugFly;
    private bool m_attached;
    private bool m_inCutscene;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private readonly List<Food> m_foods = new List<Food>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_name = "Human";
        m_faction = Faction.Players;
        UpdateFood(true);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateFood(false);
        UpdateStats(dt);
        if (this == m_localPlayer)
        {
            UpdateInput();
            AutoPickup();
        }
    }

    // As the game does: items lying within reach of the local player go into its inventory, the very item with its data.
    private void AutoPickup()
    {
        Vector3 center = transform.position + Vector3.up;
        foreach (ItemDrop drop in ItemDrop.GetInstances())
        {
            if (drop != null && drop.gameObject.activeInHierarchy && Vector3.Distance(drop.transform.position, center) <= m_autoPickupRange)
            {
                // Added with no check of free inventory space or the drop's auto-pickup flag, both
                // of which the game checks before picking up.
                m_inventory.AddItem(drop.m_itemData);
                Destroy(drop.gameObject);
            }
        }
    }

    private void UpdateInput()
    {
        bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || InventoryGui.IsVisible();
        Vector3 forward = GameCamera.instance != null ? GameCamera.instance.transform.forward : Vector3.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = Vector3.zero;
        bool attack = false;
        bool secondary = false;
        bool block = false;
        bool jump = false;
        bool run = false;
        bool dodge = false;
        if (!typing)
        {
            // Keys are read directly here, while the game reads its rebindable controls through
            // its own input layer and also supports gamepads.
            if (Input.GetKey(KeyCode.W))
            {
                move += forward;
            }
            if (Input.GetKey(KeyCode.S))
            {
                move -= forward;
            }
            if (Input.GetKey(KeyCode.D))
            {
                move += right;
            }
            if (Input.GetKey(KeyCode.A))
            {
                move -= right;
            }
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }
            attack = Input.GetMouseButtonDown(0);
            secondary = Input.GetMouseButtonDown(2);
            block = Input.GetKey(KeyCode.Mouse1);
            jump = Input.GetKeyDown(KeyCode.Space);
            run = Input.GetKey(KeyCode.LeftShift);
            dodge = block && jump;
            if (dodge)
            {
                jump = false;
            }
            if (Input.GetKeyDown(KeyCode.E))
            {
                Interact();
            }
        }
        SetControls(move, attack, attack, secondary, secondary, block, block, jump, false, run, false, dodge);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || InCutscene() || IsTeleporting())
        {
            m_moveDir = Vector3.zero;
            m_blocking = false;
            return;
        }
        m_moveDir = movedir;
        m_run = (run || autoRun) && !IsEncumbered() && m_stamina > 0f;
        if (m_run && movedir.sqrMagnitude > 0f)
        {
            m_staminaRegenTimer = m_staminaRegenDelay;
        }
        m_blocking = block || blockHold;
        if (dodge)
        {
            Dodge(movedir);
        }
        else if (jump)
        {
            Jump();
        }
        if (attack)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack)
        {
            StartAttack(null, true);
        }
    }

    private void Interact()
    {
        // Only the nearest CookingStation within 3 units is used; the game interacts with whatever
        // hoverable object the player is looking at.
        CookingStation nearest = null;
        float best = 3f;
        foreach (CookingStation station in Object.FindObjectsOfType<CookingStation>())
        {
            float d = Vector3.Distance(station.transform.position, transform.position);
            if (d <= best)
            {
                best = d;
                nearest = station;
            }
        }
        if (nearest != null)
        {
            nearest.Interact(this, false, false);
        }
    }

    private void Dodge(Vector3 dir)
    {
        if (m_dodgeTimer > 0f || !IsOnGround() || InAttack())
        {
            return;
        }
        float cost = m_dodgeStaminaUsage * (1f + GetEquipmentDodgeStaminaModifier());
        if (m_stamina < cost)
        {
            return;
        }
        UseStamina(cost);
        m_dodgeTimer = 0.7f;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude < 0.0001f)
        {
            flat = -new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        }
        SetCurrentVel(flat.normalized * 8f);
    }

    private void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else if (m_stamina < m_maxStamina)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
        if (m_eitr < m_maxEitr)
        {
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * (1f + GetEquipmentEitrRegenModifier()) * dt);
        }
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f)
            {
                m_foods.RemoveAt(i);
            }
        }
    }

    private void UpdateFood(bool fill)
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = Mathf.Max(0f, stamina);
        m_maxEitr = Mathf.Max(0f, eitr);
        if (fill)
        {
            SetHealth(hp);
            m_stamina = m_maxStamina;
            m_eitr = m_maxEitr;
        }
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        // A fixed wait of 2 seconds for distant teleports, or none otherwise, is all that is done
        // here; the game also waits until the target area has loaded.
        if (m_teleportTimer < (m_distantTeleport ? 2f : 0f))
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_lookDir = m_teleportTargetRot * Vector3.forward;
        if (m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().SetPosition(m_teleportTargetPos);
        }
        m_teleporting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored in this stub; in the game a true value starts the valkyrie
        // arrival.
        m_localPlayer = this;
        m_dead = false;
        UpdateFood(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        m_blocking = false;
        // No tombstone holding the inventory is created here, unlike the game's death handling.
        m_foods.Clear();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().Set("dead".GetStableHashCode(), 1);
        }
        Message(MessageHud.MessageType.Center, "You died");
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    internal void SetPlayerIdentity(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
        gameObject.name = name;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public override bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead())
        {
            return false;
        }
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool InCutscene()
    {
        return m_inCutscene;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public bool IsDebugFlying()
    {
        return m_debugFly;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        if (v == 0f || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_stamina = Mathf.Clamp(m_stamina - v, 0f, m_maxStamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void UseEitr(float v)
    {
        if (v == 0f)
        {
            return;
        }
        m_eitr = Mathf.Clamp(m_eitr - v, 0f, m_maxEitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    internal void EatFood(string name, float health, float stamina, float eitr, float seconds)
    {
        m_foods.Add(new Food { m_name = name, m_health = health, m_stamina = stamina, m_eitr = eitr, m_time = seconds });
        UpdateFood(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor()
    {
        // Fixed at 1 in this stub; the game adds the movement modifiers of equipped items, so
        // armour never slows the player here.
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor()
    {
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        // Status effects do not raise this in the stub, as a strength belt's effect does in the
        // game.
        return m_maxCarryWeight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentEitrRegenModifier()
    {
        // Always 0 here; the game sums the eitr regen modifiers of equipped items.
        return 0f;
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        float worldLevel = Game.m_worldLevel;
        foreach (ItemDrop.ItemData item in GetArmorItems())
        {
            if (item != null)
            {
                armor += item.GetArmor(item.m_quality, worldLevel);
            }
        }
        return armor;
    }

    internal override float SpeedFactor(bool run)
    {
        return run ? GetRunSpeedFactor() : GetJogSpeedFactor();
    }

    private bool IsEncumbered()
    {
        return m_inventory != null && m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    private class Food
    {
        public string m_name;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public float m_time;
    }
}
