// Stand-in for Valheim's Projectile (assembly_valheim): a flying arrow or bolt that carries its hit and damages what it reaches.
#nullable disable
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f, m_rayRadius = 0.5f;
    Character m_owner;
    Vector3 m_vel;
    HitData m_damage;
    ItemDrop.ItemData m_weapon, m_ammo;
    bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        transform.position += m_vel * dt;
        foreach (Collider collider in FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (m_owner != null && collider.gameObject == m_owner.gameObject) continue;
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
        if (destructible != null && m_damage != null)
        {
            m_damage.m_point = hitPoint;
            m_damage.m_dir = m_vel.normalized;
            m_damage.m_hitCollider = collider;
            destructible.Damage(m_damage);
        }
        Destroy(gameObject);
    }
}
