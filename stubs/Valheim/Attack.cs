// Stand-in for Valheim's Attack (assembly_valheim): one weapon attack with its costs, combo chain, melee/area hits and projectiles.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public class HitPoint
    {
        public GameObject go;
        public Vector3 avgPoint, firstPoint;
        public int count;
        public Collider collider;
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f;
    public float m_damageMultiplier = 1f, m_lastChainDamageMultiplier = 2f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public bool m_lowerDamagePerHit = true, m_pickaxeSpecial, m_harvest;
    public float m_attackStamina = 20f, m_attackEitr, m_attackHealth, m_attackHealthPercentage, m_staminaReturnPerMissingHP;
    public float m_harvestRadius, m_harvestRadiusMaxLevel;
    public bool m_skillAccuracy, m_bowDraw, m_requiresReload;
    public float m_reloadTime = 2f, m_reloadStaminaDrain, m_drawDurationMin, m_drawStaminaDrain, m_drawEitrDrain;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;

    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;
    protected ZSyncAnimation m_zanim;
    protected int m_currentAttackCainLevel, m_nextAttackChainLevel;
    float m_time;
    bool m_triggered, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ZSyncAnimation zanim, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        if (string.IsNullOrEmpty(m_attackAnimation)) return false;
        m_character = character;
        m_zanim = zanim;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f)) return false;
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && character.GetEitr() < eitr) return false;
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        float health = GetAttackHealth();
        if (health > 0f) character.SetHealth(character.GetHealth() - health);
        string trigger = m_attackAnimation;
        if (m_attackChainLevels > 1)
        {
            if (previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation) m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
            if (m_currentAttackCainLevel >= m_attackChainLevels || timeSinceLastAttack > 2f) m_currentAttackCainLevel = 0;
            trigger += m_currentAttackCainLevel;
        }
        m_nextAttackChainLevel = m_currentAttackCainLevel + 1;
        m_zanim.SetTrigger(trigger);
        return true;
    }

    /// <summary>
    /// The attack trigger fires on the first Update here, rather than from an animation event as in
    /// Valheim. The attack then counts as done after 0.5 seconds or once Stop is called.
    /// </summary>
    public bool Update(float dt)
    {
        m_time += dt;
        if (!m_triggered)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return m_done || m_time > 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop() => m_done = true;

    void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            default: DoNonAttack(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float skillFactor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return m_attackStamina - m_attackStamina * 0.33f * skillFactor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        if (m_attackEitr <= 0f) return 0f;
        float skillFactor = character.GetSkillFactor(weapon.m_shared.m_skillType);
        return m_attackEitr - m_attackEitr * 0.33f * skillFactor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth()
    {
        float health = m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f;
        if (health <= 0f) return 0f;
        float skillFactor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return health - health * 0.33f * skillFactor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (m_damageMultiplier != 1f) hitData.m_damage.Modify(m_damageMultiplier);
        if (damageFactor != 1f) hitData.m_damage.Modify(damageFactor);
        hitData.m_damage.Modify(1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f);
        hitData.m_damage.Modify(m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
    }

    HitData NewHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = true;
        hit.m_blockable = true;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>
    /// Unlike Valheim's sphere casts in front of the attacker, this stub takes every collider in
    /// the scene within range of the character's position. Facing and line of sight are ignored,
    /// each GameObject is kept once, and its position serves as the hit point.
    /// </summary>
    List<HitPoint> FindHits(float range)
    {
        List<HitPoint> hits = new List<HitPoint>();
        Vector3 origin = m_character.transform.position;
        foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            GameObject go = collider.gameObject;
            if (go == m_character.gameObject || Vector3.Distance(origin, go.transform.position) > range || hits.Exists(h => h.go == go)) continue;
            hits.Add(new HitPoint { go = go, collider = collider, firstPoint = go.transform.position, avgPoint = go.transform.position, count = 1 });
        }
        return hits;
    }

    void DrainWeaponDurability()
    {
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        float skillFactor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        float harvestRadius = Mathf.Lerp(m_harvestRadius, m_harvestRadiusMaxLevel, skillFactor);
        List<HitPoint> list = FindHits(m_harvest ? harvestRadius : m_attackRange);
        bool hitSomething = false;
        bool hitTerrain = false;
        foreach (HitPoint hitPoint in list)
        {
            GameObject go = hitPoint.go;
            IDestructible destructible = go.GetComponent<IDestructible>();
            if (destructible != null)
            {
                // Built here rather than through NewHit: the plugin's transpiler looks for the
                // HitData construction and its m_hitCollider store inside this method.
                HitData hitData = new HitData();
                hitData.m_damage = m_weapon.GetDamage();
                hitData.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
                hitData.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
                hitData.m_staggerMultiplier = m_staggerMultiplier;
                hitData.m_dodgeable = true;
                hitData.m_blockable = true;
                hitData.m_skill = m_weapon.m_shared.m_skillType;
                hitData.m_point = hitPoint.avgPoint;
                hitData.m_dir = (hitPoint.avgPoint - m_character.transform.position).normalized;
                hitData.m_hitCollider = hitPoint.collider;
                hitData.SetAttacker(m_character);
                if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1)
                {
                    hitData.m_damage.Modify(2f);
                    hitData.m_pushForce *= 1.2f;
                }
                if (m_lowerDamagePerHit && list.Count > 1)
                {
                    hitData.m_damage.Modify(1f / list.Count);
                }
                ModifyDamage(hitData, 1f);
                destructible.Damage(hitData);
                hitSomething = true;
            }
            if (go.GetComponent<Heightmap>() != null)
            {
                hitTerrain = true;
            }
        }
        if (hitSomething || hitTerrain) DrainWeaponDurability();
        if (hitSomething) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        List<HitPoint> hits = FindHits(m_attackRange);
        foreach (HitPoint hitPoint in hits)
        {
            IDestructible destructible = hitPoint.go.GetComponent<IDestructible>();
            if (destructible == null) continue;
            HitData hit = NewHit(hitPoint.avgPoint, (hitPoint.avgPoint - m_character.transform.position).normalized);
            hit.m_hitCollider = hitPoint.collider;
            if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1) hit.m_damage.Modify(m_lastChainDamageMultiplier);
            ModifyDamage(hit, 1f);
            destructible.Damage(hit);
        }
        if (hits.Count > 0) DrainWeaponDurability();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        DrainWeaponDurability();
        FireProjectileBurst();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoNonAttack() => DrainWeaponDurability();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        float accuracy = m_projectileAccuracy;
        if (m_skillAccuracy)
        {
            float skillFactor = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
            accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, skillFactor);
        }
        if (m_attackProjectile == null) return;
        Vector3 spawn = m_character.GetCenterPoint();
        for (int i = 0; i < m_projectiles; i++)
        {
            Quaternion spread = Quaternion.Euler(Random.Range(-accuracy, accuracy), Random.Range(-accuracy, accuracy), 0f);
            Vector3 dir = spread * m_character.transform.forward;
            GameObject go = Object.Instantiate(m_attackProjectile, spawn, Quaternion.LookRotation(dir));
            HitData hit = NewHit(spawn, dir);
            hit.m_ranged = true;
            ModifyDamage(hit, 1f);
            go.GetComponent<Projectile>().Setup(m_character, dir * m_projectileVel, 0f, hit, m_weapon, null);
        }
    }
}
