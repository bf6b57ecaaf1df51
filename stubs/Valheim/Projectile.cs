// Stand-in for Valheim's Projectile (assembly_valheim): a flying arrow or bolt that carries its attack's damage values and hits what it reaches with a new HitData.
#nullable disable
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f, m_rayRadius = 0.5f;
    Character m_owner;
    Vector3 m_vel;
    HitData.DamageTypes m_damage;
    float m_attackForce, m_backstabBonus;
    bool m_dodgeable, m_blockable;
    Skills.SkillType m_skill;
    ItemDrop.ItemData m_weapon, m_ammo;
    bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // hitNoise is ignored in this stub, unlike the game's Projectile, which keeps it for the
        // noise its hit makes.
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData == null) return;
        m_damage = hitData.m_damage;
        m_attackForce = hitData.m_pushForce;
        m_backstabBonus = hitData.m_backstabBonus;
        m_dodgeable = hitData.m_dodgeable;
        m_blockable = hitData.m_blockable;
        m_skill = hitData.m_skill;
    }

    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        transform.position += m_vel * dt;
        foreach (Collider collider in FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (m_owner != null && collider.gameObject == m_owner.gameObject) continue;
            // A hit is judged only by the distance to each collider's transform position, and the
            // path has no gravity. The game's Projectile instead sweeps a sphere of m_rayRadius
            // along its path.
            if (Vector3.Distance(collider.transform.position, transform.position) > m_rayRadius + m_vel.magnitude * dt) continue;
            OnHit(collider, transform.position, false, -m_vel.normalized);
            return;
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        IDestructible destructible = collider != null ? collider.gameObject.GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            HitData hitData = new HitData();
            hitData.m_hitCollider = collider;
            hitData.m_damage = m_damage;
            hitData.m_pushForce = m_attackForce;
            hitData.m_backstabBonus = m_backstabBonus;
            hitData.m_ranged = true;
            hitData.m_point = hitPoint;
            hitData.m_dir = m_vel.normalized;
            hitData.m_dodgeable = m_dodgeable;
            hitData.m_blockable = m_blockable;
            hitData.m_skill = m_skill;
            hitData.SetAttacker(m_owner);
            destructible.Damage(hitData);
        }
        Destroy(gameObject);
    }
}
