// Stand-in for the game's Character: health, faction, movement and the Damage -> RPC_Damage -> ApplyDamage -> OnDeath chain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.Players;
    public HitData.DamageModifiers m_damageModifiers;
    internal bool m_boss;
    public bool m_flying;
    internal bool m_tamed;
    internal float m_health = 10f;
    internal float m_speed = 4f;
    internal float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    internal float m_radius = 0.5f;
    internal float m_height = 1.8f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected SEMan m_seman;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_dead;
    protected float m_dodgeTimer;

    private Vector3 m_currentVel = Vector3.zero;
    private float m_maxAirAltitude = -10000f;
    /// <summary>
    /// Health lives only in this field. The game reads and writes it through the object's ZDO, so
    /// other peers see the same value.
    /// </summary>
    private float m_currentHealth;
    private float m_maxHealth;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private bool m_groundContact = true;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this);
        m_maxHealth = m_health;
        m_currentHealth = m_health;
        m_lookDir = transform.forward;
        m_maxAirAltitude = transform.position.y;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_seman.Update(fixedDeltaTime);
        if (!m_nview.IsOwner())
        {
            StopBody();
            return;
        }
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= fixedDeltaTime;
        }
        if (m_dodgeTimer > 0f)
        {
            m_dodgeTimer -= fixedDeltaTime;
        }
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * fixedDeltaTime);
        if (!IsDead() && GetHealth() <= 0f)
        {
            OnDeath();
        }
        if (IsDead())
        {
            StopBody();
            return;
        }
        UpdateMotion(fixedDeltaTime);
    }

    private void StopBody()
    {
        if (m_body != null)
        {
            m_body.velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Ground is the single height ZoneSystem.GroundHeight, not terrain or colliders. Falling
    /// speeds up by a fixed 20 per second each step. Neither matches how the game moves characters.
    /// </summary>
    private void UpdateMotion(float dt)
    {
        Vector3 pos = transform.position;
        float ground = ZoneSystem.GroundHeight;
        bool grounded = !m_flying && pos.y <= ground + 0.001f;
        if (!m_flying && pos.y < ground)
        {
            pos.y = ground;
            transform.position = pos;
        }
        float speed = (m_run ? m_runSpeed : m_speed) * SpeedFactor(m_run);
        speed *= Mathf.Max(0f, 1f + m_seman.GetSpeedModifier());
        if (m_staggerTimer > 0f)
        {
            speed = 0f;
        }
        Vector3 vel = m_moveDir * speed;
        if (m_dodgeTimer > 0f)
        {
            vel.x = m_currentVel.x;
            vel.z = m_currentVel.z;
        }
        if (m_flying)
        {
            vel.y = m_moveDir.y * speed;
        }
        else
        {
            float vy = m_currentVel.y;
            vy = grounded && vy <= 0f ? 0f : vy - 20f * dt;
            vel.y = vy;
        }
        m_currentVel = vel;
        m_groundContact = grounded && vel.y <= 0f;
        if (m_body != null)
        {
            m_body.velocity = vel;
        }
        else
        {
            transform.position = pos + vel * dt;
        }
        m_maxAirAltitude = m_groundContact ? pos.y : Mathf.Max(m_maxAirAltitude, pos.y);
        Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (flat.sqrMagnitude > 0.0001f && m_staggerTimer <= 0f)
        {
            m_lookDir = flat.normalized;
            transform.rotation = Quaternion.LookRotation(m_lookDir);
        }
        if (m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().SetPosition(transform.position);
        }
    }

    internal virtual float SpeedFactor(bool run)
    {
        return 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting())
        {
            return;
        }
        if (hit.m_dodgeable && m_dodgeTimer > 0f)
        {
            return;
        }
        Humanoid humanoid = this as Humanoid;
        if (humanoid != null && hit.m_blockable && humanoid.IsBlocking())
        {
            humanoid.BlockAttack(hit);
        }
        Player player = this as Player;
        if (player != null)
        {
            hit.m_damage.ApplyArmor(player.GetBodyArmor());
        }
        float total = hit.GetTotalDamage();
        if (total > 0f)
        {
            m_staggerDamage += total * hit.m_staggerMultiplier;
            if (m_staggerDamage >= GetMaxHealth() * 0.4f)
            {
                m_staggerDamage = 0f;
                Stagger(hit.m_dir);
            }
            if (hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f)
            {
                Vector3 push = hit.m_dir.normalized * hit.m_pushForce;
                push.y = 0f;
                m_currentVel += push;
            }
        }
        // The character's m_damageModifiers are never applied to the hit before health drops. In
        // the game, resistances scale the damage first.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        if (hit.m_statusEffectHash != 0 && !IsDead() && ObjectDB.instance != null)
        {
            StatusEffect statusEffect = ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash);
            if (statusEffect != null)
            {
                StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
                copy.name = statusEffect.name;
                m_seman.AddStatusEffect(copy, true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null)
        {
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        }
        if (total <= 0f)
        {
            return;
        }
        Player player = this as Player;
        float health = GetHealth() - total;
        if (health <= 0f && player != null && player.InGodMode())
        {
            health = 1f;
        }
        SetHealth(health);
        if (GetHealth() <= 0f && !IsDead())
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        // Death only sets the flag and destroys the network object. Unlike the game, no death
        // effects are created and nothing is dropped.
        m_dead = true;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead())
        {
            return;
        }
        float before = GetHealth();
        SetHealth(Mathf.Min(before + hp, GetMaxHealth()));
        if (showText && DamageText.instance != null && GetHealth() > before)
        {
            DamageText.instance.ShowText(HitData.DamageModifier.Normal, GetCenterPoint(), -(GetHealth() - before), IsPlayer());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_nview.IsOwner())
        {
            RPC_Stagger(ZNet.GetUID(), forceDirection);
        }
        else
        {
            m_nview.InvokeRPC("RPC_Stagger", forceDirection);
        }
    }

    private void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead())
        {
            return;
        }
        m_staggerTimer = 1f;
        if (forceDirection.sqrMagnitude > 0.0001f)
        {
            Vector3 back = -forceDirection.normalized;
            back.y = 0f;
            if (back.sqrMagnitude > 0.0001f)
            {
                m_lookDir = back.normalized;
                transform.rotation = Quaternion.LookRotation(m_lookDir);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (IsDead() || m_flying || (!IsOnGround() && !force) || InAttack() || m_staggerTimer > 0f)
        {
            return;
        }
        Player player = this as Player;
        if (player != null && !force)
        {
            if (player.GetStamina() < player.m_jumpStaminaUsage)
            {
                return;
            }
            player.UseStamina(player.m_jumpStaminaUsage);
        }
        Vector3 vel = m_currentVel;
        vel.y = m_jumpForce;
        m_currentVel = vel;
        m_groundContact = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    internal void SetCurrentVel(Vector3 vel)
    {
        m_currentVel = vel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentDodgeStaminaModifier()
    {
        return 0f;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(flat.normalized);
        }
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        return false;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFirst);
        }
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        return m_damageModifiers;
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public float GetHealth()
    {
        return m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = Mathf.Max(0f, health);
        if (m_currentHealth > m_maxHealth)
        {
            m_currentHealth = m_maxHealth;
        }
    }

    public float GetHealthPercentage()
    {
        return m_maxHealth > 0f ? m_currentHealth / m_maxHealth : 0f;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up * (m_height * 0.5f);
    }

    public Vector3 GetHeadPoint()
    {
        return transform.position + Vector3.up * m_height;
    }

    public float GetRadius()
    {
        return m_radius;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetOwner() : 0L;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsOwner();
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public virtual bool IsPVPEnabled()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public bool IsOnGround()
    {
        return m_groundContact;
    }

    public bool InLiquid()
    {
        return Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All) > transform.position.y + 0.1f;
    }

    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }
}
