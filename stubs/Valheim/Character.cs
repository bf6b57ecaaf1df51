// Stand-in for Valheim's Character and IDestructible (assembly_valheim): health, damage, stagger, movement speeds, skills and status effects of every creature.
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();
    static readonly int s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode(), s_level = "level".GetStableHashCode();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_crouchSpeed = 2f, m_walkSpeed = 5f, m_speed = 10f, m_runSpeed = 20f, m_swimSpeed = 2f;
    public float m_jumpForce = 10f, m_jumpStaminaUsage = 10f;
    public float m_regenAllHPTime = 3600f;
    public float m_enemyAdrenalineMultiplier = 1f;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor = 0.3f;
    public EffectList m_critHitEffects = new EffectList();
    public Action m_onDeath;

    public Vector3 m_moveDir, m_currentVel;
    public bool m_run, m_walk, m_crouchToggled, m_swimming;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected float[] m_equipmentModifierValues = new float[6];
    public float m_backstabTime = -99999f;
    float m_staggerDamage, m_staggerTimer;
    bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = gameObject.AddComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_zanim == null) m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!m_nview.IsValid() || IsDead()) return;
        m_seman.Update(dt);
        UpdateStagger(dt);
        UpdateWalking(dt);
    }

    public bool IsOwner() => m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => (int)m_nview.GetZDO().GetLong(s_level, 1L);
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    /// <summary>
    /// Always false here, while in the game a player in the middle of a teleport reports true.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public virtual bool IsDodgeInvincible() => false;
    /// <summary>
    /// Always false here, unlike the game, where a flying creature reports true.
    /// </summary>
    public bool IsFlying() => false;
    /// <summary>
    /// Ground contact here only means not swimming, unlike the game, which takes it from the
    /// character's physics contacts.
    /// </summary>
    public bool IsOnGround() => !m_swimming;
    public bool IsSwimming() => m_swimming;
    public bool IsCrouching() => m_crouchToggled;
    public bool HaveRider() { Sadle sadle = GetComponentInChildren<Sadle>(); return sadle != null && sadle.HaveValidUser(); }
    public virtual bool IsRiding() => false;
    public virtual bool IsBlocking() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;

    public float GetHealth() => m_nview.GetZDO().GetFloat(s_health, GetMaxHealth());
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(s_maxHealth, m_health);
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void SetHealth(float health) => m_nview.GetZDO().Set(s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        float health = GetHealth();
        SetHealth(health + hp);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), Mathf.Min(hp, GetMaxHealth() - health).ToString("0"), IsPlayer());
    }

    public virtual float GetMaxStamina() => 0f;
    public virtual float GetStamina() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual float GetEitr() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void UseEitr(float eitr) { }
    public virtual void AddAdrenaline(float v) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => UnityEngine.Random.Range(0.75f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetBodyArmor() => 0f;

    public float GetEquipmentMovementModifier() => m_equipmentModifierValues[0];
    public float GetEquipmentEitrRegenModifier() => m_equipmentModifierValues[1];
    public float GetEquipmentRunStaminaModifier() => m_equipmentModifierValues[2];
    public float GetEquipmentJumpStaminaModifier() => m_equipmentModifierValues[3];
    public float GetEquipmentSneakStaminaModifier() => m_equipmentModifierValues[4];
    public float GetEquipmentSwimStaminaModifier() => m_equipmentModifierValues[5];

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    protected virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting() || InCutscene() || (hit.m_dodgeable && IsDodgeInvincible())) return;
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (IsStaggering() && !IsPlayer())
        {
            hit.ApplyModifier(2f);
            m_critHitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (IsPlayer())
        {
            hit.ApplyArmor(GetBodyArmor());
            DamageArmorDurability(hit);
        }
        else if (Game.m_worldLevel > 0)
        {
            hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
        }
        ApplyDamage(hit, true, true, mod);
        if (m_baseAI != null) m_baseAI.SetAlerted(true);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    protected virtual void DamageArmorDurability(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting() || InCutscene()) return;
        float damage = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null) DamageText.instance.ShowText(mod, hit.m_point, damage, IsPlayer());
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        SetHealth(health);
        float stagger = (hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.m_lightning) * hit.m_staggerMultiplier;
        if (stagger > 0f) AddStaggerDamage(stagger, hit.m_dir, hit);
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        if (!IsPlayer()) Destroy(gameObject, 0f); // removed after this frame, as the game's ZNetScene.Destroy does
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaggerTreshold() => GetMaxHealth() * m_staggerDamageFactor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStagger(float dt)
    {
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerTreshold() / 5f * dt);
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_staggerTimer > 0f;

    public void Stagger(Vector3 forceDirection)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Stagger", forceDirection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (!m_nview.IsOwner() || IsStaggering() || IsDead()) return;
        m_staggerTimer = 1f;
        m_zanim.SetTrigger("stagger");
        m_currentVel = forceDirection.normalized * 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetJogSpeedFactor() => 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetRunSpeedFactor() => 1f;

    protected virtual bool CheckRun(Vector3 moveDir, float dt) => m_run && !IsCrouching();
    protected virtual void OnSneaking(float dt) { }
    protected virtual void OnSwimming(Vector3 targetVel, float dt) { }
    protected virtual void OnJump() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed;
        if (IsSwimming()) speed = m_swimSpeed;
        else if (IsCrouching()) speed = m_crouchSpeed;
        else if (CheckRun(m_moveDir, dt)) speed = m_runSpeed * GetRunSpeedFactor();
        else if (m_walk) speed = m_walkSpeed;
        else speed = m_speed * GetJogSpeedFactor();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        // Velocity here is only stored in m_currentVel and moves nothing, unlike the game, which
        // drives the character's Rigidbody with it.
        m_currentVel = m_moveDir * speed;
        if (IsSwimming()) OnSwimming(m_currentVel, dt);
        else if (IsCrouching() && m_moveDir.magnitude > 0.1f) OnSneaking(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        bool onGround = IsOnGround();
        float staminaUse = m_jumpStaminaUsage;
        float skillFactor = GetSkillFactor(Skills.SkillType.Jump);
        float jumpForce = m_jumpForce;
        // Stamina is only checked here and never spent, while the game's jump uses it up.
        if ((!onGround && !force) || IsDead() || !HaveStamina(staminaUse)) return;
        m_seman.ApplyStatusEffectSpeedMods(ref jumpForce, Vector3.up);
        float jumpMult = 1f + skillFactor * 0.4f;
        m_currentVel.y = jumpForce * jumpMult;
        OnJump();
        m_zanim.SetTrigger("jump");
        RaiseSkill(Skills.SkillType.Jump, 1f);
    }
}
