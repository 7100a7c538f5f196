// Stand-in for the game's Attack: one swing or shot of a weapon, hitting characters in front or firing projectiles.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public EffectList m_startEffect = new EffectList();
    internal float m_attackStamina = 10f;
    internal float m_attackRange = 2f;
    internal float m_attackAngle = 90f;
    internal float m_damageMultiplier = 1f;
    internal float m_attackPushForce = 10f;
    internal float m_projectileVel = 30f;
    internal int m_projectiles = 1;
    internal float m_duration = 0.6f;

    internal GameObject m_attackProjectile;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_startTime = -1000f;

    internal Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    internal bool IsDone()
    {
        return Time.time >= m_startTime + m_duration;
    }

    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        Player player = character as Player;
        if (player != null && player.GetStamina() < m_attackStamina)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_stamina");
            return false;
        }
        m_startTime = Time.time;
        if (player != null)
        {
            player.UseStamina(m_attackStamina);
        }
        Transform t = character.transform;
        m_startEffect.Create(t.position, t.rotation, t);
        // The hit lands here, at once, in Start. In the game, an animation event triggers the hit
        // later in the swing. Melee targets are also chosen differently: DoMeleeAttack checks
        // every entry of Character.GetAllCharacters by distance and cone angle, while the game
        // finds them with physics casts.
        if (m_attackType == AttackType.Projectile)
        {
            FireProjectileBurst();
        }
        else if (m_attackType != AttackType.None)
        {
            DoMeleeAttack();
        }
        return true;
    }

    private HitData CreateHit()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_pushForce = m_attackPushForce;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.SetAttacker(m_character);
        return hit;
    }

    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.GetCenterPoint();
        Vector3 forward = m_character.GetLookDir();
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : m_character.transform.forward;
        List<Character> targets = new List<Character>(Character.GetAllCharacters());
        foreach (Character target in targets)
        {
            if (target == null || target == m_character || target.IsDead())
            {
                continue;
            }
            Vector3 delta = target.GetCenterPoint() - origin;
            if (delta.magnitude - target.GetRadius() > m_attackRange)
            {
                continue;
            }
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f)
            {
                continue;
            }
            if (m_character.IsPlayer() && target.IsPlayer() && !(m_character.IsPVPEnabled() && target.IsPVPEnabled()))
            {
                continue;
            }
            HitData hit = CreateHit();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = delta.sqrMagnitude > 0.0001f ? delta.normalized : forward;
            target.Damage(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        Vector3 dir = m_character.GetLookDir();
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : m_character.transform.forward;
        Vector3 spawn = m_character.GetCenterPoint() + dir * (m_character.GetRadius() + 0.3f);
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject go;
            if (m_attackProjectile != null)
            {
                go = Object.Instantiate(m_attackProjectile, spawn, Quaternion.LookRotation(dir));
                go.SetActive(true);
            }
            else
            {
                go = new GameObject(m_weapon.m_shared.m_name + "_projectile");
                go.SetActive(false);
                go.transform.position = spawn;
                go.transform.rotation = Quaternion.LookRotation(dir);
                go.AddComponent<ZNetView>();
                go.AddComponent<Projectile>();
                go.SetActive(true);
            }
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile == null)
            {
                projectile = go.AddComponent<Projectile>();
            }
            HitData hit = CreateHit();
            hit.m_ranged = true;
            projectile.Setup(m_character, dir * m_projectileVel, -1f, hit, m_weapon, null);
        }
    }

    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }
}
