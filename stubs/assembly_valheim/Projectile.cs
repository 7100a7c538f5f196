// Stand-in for the game's Projectile: flies under gravity, hits the first valid character or the ground, deals its damage.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    internal float m_gravity = 5f;
    internal float m_rayRadius = 0.2f;
    internal float m_ttl = 4f;
    internal bool m_blockable = true;
    internal bool m_dodgeable = true;

    private Character m_owner;
    private int m_statusEffectHash;
    private ZNetView m_nview;
    private Vector3 m_vel = Vector3.zero;
    private float m_pushForce;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private ItemDrop.ItemData m_spawnItem;
    private bool m_didHit;
    private bool m_launched;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        m_launched = true;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_skill = hitData.m_skill;
            m_statusEffectHash = hitData.m_statusEffectHash;
            m_pushForce = hitData.m_pushForce;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
        }
        if (item != null && item.m_shared.m_skillType == Skills.SkillType.Spears)
        {
            m_spawnItem = item;
        }
        if (velocity.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidTarget(IDestructible destr)
    {
        Character character = destr as Character;
        if (character == null)
        {
            return true;
        }
        if (character == m_owner || character.IsDead())
        {
            return false;
        }
        if (m_owner != null)
        {
            if (m_owner.IsPlayer() && character.IsPlayer() && !m_owner.IsPVPEnabled())
            {
                return false;
            }
            if (!m_owner.IsPlayer() && !character.IsPlayer() && m_owner.GetFaction() == character.GetFaction())
            {
                return false;
            }
        }
        return true;
    }

    private void FixedUpdate()
    {
        if (!m_launched || m_didHit)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_ttl -= dt;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        // Targets come from a geometric test of the step segment against each character's height
        // and radius, not from the physics sphere cast the game uses, so only characters, water
        // and the ground stop this projectile.
        Character target = FindTarget(from, to, out Vector3 hitPoint);
        if (target != null)
        {
            transform.position = hitPoint;
            OnHit(target.GetComponentInChildren<Collider>(), hitPoint, false, -m_vel.normalized);
            return;
        }
        if (Floating.GetLiquidLevel(to, 1f, LiquidType.All) > to.y)
        {
            transform.position = to;
            OnHit(null, to, true, Vector3.up);
            return;
        }
        // The ground is one flat height from ZoneSystem here rather than the real terrain under
        // the projectile.
        float ground = ZoneSystem.GroundHeight;
        if (to.y <= ground)
        {
            to.y = ground;
            transform.position = to;
            OnHit(ZoneSystem.instance != null ? ZoneSystem.instance.GetTerrainCollider() : null, to, false, Vector3.up);
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        if (m_ttl <= 0f)
        {
            m_didHit = true;
            DestroyNow();
        }
    }

    private Character FindTarget(Vector3 from, Vector3 to, out Vector3 hitPoint)
    {
        hitPoint = to;
        Character best = null;
        float bestT = float.MaxValue;
        Vector3 seg = to - from;
        float len2 = seg.sqrMagnitude;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || !IsValidTarget(c))
            {
                continue;
            }
            Vector3 bottom = c.transform.position;
            Vector3 center = c.GetCenterPoint();
            float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(center - from, seg) / len2) : 0f;
            Vector3 p = from + seg * t;
            Vector3 flat = new Vector3(p.x - center.x, 0f, p.z - center.z);
            bool inHeight = p.y >= bottom.y - m_rayRadius && p.y <= bottom.y + c.m_height + m_rayRadius;
            if (inHeight && flat.magnitude <= c.GetRadius() + m_rayRadius && t < bestT)
            {
                best = c;
                bestT = t;
                hitPoint = p;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        if (water)
        {
            m_hitWaterEffects.Create(hitPoint, Quaternion.identity);
            DestroyNow();
            return;
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        GameObject hitObject = collider != null ? collider.gameObject : null;
        Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
        // Only characters take damage in this stub; the game's projectile also damages other
        // destructible objects it hits.
        if (character != null && IsValidTarget(character))
        {
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward;
            hit.m_pushForce = m_pushForce;
            hit.m_skill = m_skill;
            hit.m_ranged = true;
            hit.m_blockable = m_blockable;
            hit.m_dodgeable = m_dodgeable;
            hit.m_statusEffectHash = m_statusEffectHash;
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }
        if (m_spawnItem != null)
        {
            SpawnOnHit(hitObject, collider, normal);
        }
        DestroyNow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnItem == null)
        {
            return;
        }
        // The dropped spear is a bare GameObject carrying only ItemDrop, not an instance of the
        // item's drop prefab as in the game.
        GameObject drop = new GameObject(m_spawnItem.m_shared.m_name);
        drop.transform.position = transform.position + normal * 0.2f;
        ItemDrop itemDrop = drop.AddComponent<ItemDrop>();
        itemDrop.m_itemData = m_spawnItem.Clone();
        m_spawnItem = null;
    }

    private void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}
