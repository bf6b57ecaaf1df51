// Stand-in for Valheim's Player (assembly_valheim): stamina, eitr, foods, skills, dodge, stealth, building costs, saving and the local player.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration, m_time, m_staminaDrain;
    }

    public static Player m_localPlayer;

    public float m_baseHP = 25f, m_baseStamina = 75f, m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f, m_staminaRegenTimeMultiplier = 1f, m_staminaRegenDelay = 1f, m_eiterRegen = 5f;
    public float m_runStaminaDrain = 10f, m_dodgeStaminaUsage = 10f, m_sneakStaminaDrain = 5f;
    public float m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f;
    public float m_staggerEnemyAdrenaline = 1f;
    public float m_stealthFactorTarget = 1f;
    public bool m_attackHold;
    public Sadle m_doodadController;
    public string m_playerName = "Stranger";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    public Skills m_skills;
    List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    readonly List<Food> m_foods = new List<Food>();
    float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_adrenaline;
    float m_staminaRegenTimer, m_eitrRegenTimer, m_foodUpdateTimer, m_foodRegenTimer, m_stealthFactorUpdateTimer;
    float m_runSkillImproveTimer, m_sneakSkillImproveTimer, m_swimSkillImproveTimer;
    float m_queuedDodgeTimer, m_dodgeTimer;

    /// <summary>
    /// Here the first Player to wake becomes m_localPlayer; in the game, m_localPlayer is set only
    /// when the spawned player calls SetLocalPlayer, so another player's Awake never sets it.
    /// </summary>
    protected override void Awake()
    {
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        base.Awake();
        if (m_localPlayer == null) m_localPlayer = this;
        m_faction = Faction.Players;
        UpdateFood(0f, true);
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    void Update()
    {
        if (this == m_localPlayer) UpdatePlacement(true, Time.deltaTime);
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (IsDead()) return;
        UpdateStats(dt);
        UpdateFood(dt, false);
        UpdateStealth(dt);
        UpdateActionQueue(dt);
        PlayerAttackInput(dt);
        UpdateDodge(dt);
    }

    /// <summary>Queues a dodge, as the dodge key does; it starts on the next update that allows it.</summary>
    public void Dodge(Vector3 dodgeDir) => m_queuedDodgeTimer = 0.5f;

    void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        m_dodgeTimer -= dt;
        if (m_queuedDodgeTimer <= 0f || !IsOnGround() || InAttack() || IsEncumbered() || IsDodgeInvincible() || IsStaggering()) return;
        float stamina = GetDodgeStaminaUse();
        if (!HaveStamina(stamina)) return;
        m_queuedDodgeTimer = 0f;
        m_dodgeTimer = 0.5f; // the dodge animation, the time the game's player is dodge-invincible
        m_zanim.SetTrigger("dodge");
        UseStamina(stamina);
    }

    public override bool IsDodgeInvincible() => m_dodgeTimer > 0f;

    void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (m_attackHold && weapon != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            m_attackDrawTime += dt;
            UseStamina(weapon.GetDrawStaminaDrain() * dt);
        }
        else m_attackDrawTime = 0f;
    }

    public override bool IsRiding() => m_doodadController != null && m_doodadController.HaveValidUser();
    public bool IsReloadActionQueued() => m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload);

    public static Player GetPlayer(long playerID)
    {
        foreach (Character c in GetAllCharacters())
            if (c is Player p && p.GetPlayerID() == playerID) return p;
        return null;
    }

    /// <summary>
    /// The ID here is the ZDOID's ID; the game's GetPlayerID reads a player-ID value stored in the
    /// player's ZDO, and gives 0 when the network view is not valid.
    /// </summary>
    public long GetPlayerID() => GetZDOID().ID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public List<string> GetTrophies() => new List<string>(m_trophies);
    public List<Food> GetFoods() => m_foods;
    public List<KeyValuePair<string, string>> GetKnownTexts() => new List<KeyValuePair<string, string>>(m_knownTexts);
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRandomSkillFactor(Skills.SkillType skill) => m_skills.GetRandomSkillFactor(skill);

    public override float GetMaxStamina() => m_maxStamina;
    public override float GetStamina() => m_stamina;
    public override float GetMaxEitr() => m_maxEitr;
    public override float GetEitr() => m_eitr;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public override void AddAdrenaline(float v) => m_adrenaline += v;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public override void UseStamina(float stamina)
    {
        if (stamina != 0f && m_nview.IsValid() && m_nview.IsOwner()) RPC_UseStamina(0L, stamina);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseStamina(long sender, float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        bool encumbered = IsEncumbered();
        float maxStamina = GetMaxStamina();
        float actionFactor = 1f;
        if (IsBlocking()) actionFactor *= 0.8f;
        if ((IsSwimming() && !IsOnGround()) || InAttack() || encumbered) actionFactor = 0f;
        float regen = (m_staminaRegen + (1f - m_stamina / maxStamina) * m_staminaRegen * m_staminaRegenTimeMultiplier) * actionFactor;
        float staminaMultiplier = 1f;
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        regen *= staminaMultiplier;
        m_staminaRegenTimer -= dt;
        if (m_stamina < maxStamina && m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(maxStamina, m_stamina + regen * dt);
        float maxEitr = GetMaxEitr();
        if (maxEitr <= 0f) return;
        // As in the game's method, the eitr action factor is local 10 and the eitr regen local 11
        // (PlayerStatsPatch's transpiler finds them by slot); locals 6 to 9 stand in for the game's
        // locals before them.
        float pad6 = dt, pad7 = dt, pad8 = dt, pad9 = dt;
        float eitrActionFactor = actionFactor;
        float eitrRegen = (m_eiterRegen + (1f - m_eitr / maxEitr) * m_eiterRegen) * eitrActionFactor;
        float eitrMultiplier = 1f;
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        eitrMultiplier += GetEquipmentEitrRegenModifier();
        eitrRegen *= eitrMultiplier;
        m_eitrRegenTimer -= dt;
        if (m_eitr < maxEitr && m_eitrRegenTimer <= 0f) m_eitr = Mathf.Min(maxEitr, m_eitr + eitrRegen * dt);
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        Food food = m_foods.Find(f => f.m_name == name);
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            food = new Food();
            m_foods.Add(food);
        }
        food.m_name = name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            if (!forceUpdate) m_foodUpdateTimer -= 1f;
            foreach (Food food in m_foods.ToArray())
            {
                if (!forceUpdate) food.m_time -= 1f;
                if (food.m_time <= 0f) m_foods.Remove(food);
            }
            GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            SetMaxHealth(hp);
            m_maxStamina = stamina;
            m_stamina = Mathf.Min(m_stamina, stamina);
            m_maxEitr = eitr;
            m_eitr = Mathf.Min(m_eitr, eitr);
        }
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
        if (regen <= 0f) return;
        float regenMultiplier = 1f;
        m_seman.ModifyHealthRegen(ref regenMultiplier);
        Heal(regen * regenMultiplier, true);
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearFood() => m_foods.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        UpdateModifiers();
        UpdateFood(0f, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor()
    {
        float armor = 0f;
        if (m_chestItem != null) armor += m_chestItem.GetArmor();
        if (m_legItem != null) armor += m_legItem.GetArmor();
        if (m_helmetItem != null) armor += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armor += m_shoulderItem.GetArmor();
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(limit, ref limit);
        return limit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetJogSpeedFactor() => 1f + GetEquipmentMovementModifier();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRunSpeedFactor()
    {
        float skillFactor = m_skills.GetSkillFactor(Skills.SkillType.Run);
        return (1f + skillFactor * 0.25f) * (1f + GetEquipmentMovementModifier() * 1.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++) m_equipmentModifierValues[i] = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            m_equipmentModifierValues[0] += item.m_shared.m_movementModifier;
            m_equipmentModifierValues[1] += item.m_shared.m_eitrRegenModifier;
            m_equipmentModifierValues[2] += item.m_shared.m_runStaminaModifier;
            m_equipmentModifierValues[3] += item.m_shared.m_jumpStaminaModifier;
            m_equipmentModifierValues[4] += item.m_shared.m_sneakStaminaModifier;
            m_equipmentModifierValues[5] += item.m_shared.m_swimStaminaModifier;
        }
    }

    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        UpdateModifiers();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!base.CheckRun(moveDir, dt)) return false;
        bool haveStamina = HaveStamina();
        float skillFactor = m_skills.GetSkillFactor(Skills.SkillType.Run);
        float skillMod = Mathf.Lerp(1f, 0.5f, skillFactor);
        float drain = m_runStaminaDrain * skillMod;
        drain -= drain * GetEquipmentMovementModifier();
        drain += drain * GetEquipmentRunStaminaModifier();
        m_seman.ModifyRunStaminaDrain(drain, out drain, moveDir);
        UseStamina(dt * drain);
        if (!haveStamina) return false;
        m_runSkillImproveTimer += dt;
        if (m_runSkillImproveTimer > 1f)
        {
            m_runSkillImproveTimer = 0f;
            RaiseSkill(Skills.SkillType.Run, 1f);
        }
        return HaveStamina();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnJump()
    {
        float cost = m_jumpStaminaUsage - m_jumpStaminaUsage * GetEquipmentMovementModifier() + m_jumpStaminaUsage * GetEquipmentJumpStaminaModifier();
        m_seman.ModifyJumpStaminaUsage(cost, out cost);
        UseStamina(cost);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage - m_dodgeStaminaUsage * GetEquipmentMovementModifier();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnSneaking(float dt)
    {
        float skill = Mathf.Pow(m_skills.GetSkillFactor(Skills.SkillType.Sneak), 0.5f);
        float mod = Mathf.Lerp(1f, 0.25f, skill);
        float drain = dt * m_sneakStaminaDrain * mod;
        drain += drain * GetEquipmentSneakStaminaModifier();
        m_seman.ModifySneakStaminaUsage(drain, out drain);
        UseStamina(drain);
        m_sneakSkillImproveTimer += dt;
        if (m_sneakSkillImproveTimer > 1f)
        {
            m_sneakSkillImproveTimer = 0f;
            RaiseSkill(Skills.SkillType.Sneak, 1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnSwimming(Vector3 targetVel, float dt)
    {
        if (targetVel.magnitude <= 0.1f) return;
        float skillFactor = m_skills.GetSkillFactor(Skills.SkillType.Swim);
        float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, skillFactor);
        drain += drain * GetEquipmentSwimStaminaModifier();
        m_seman.ModifySwimStaminaUsage(drain, out drain);
        UseStamina(dt * drain);
        m_swimSkillImproveTimer += dt;
        if (m_swimSkillImproveTimer > 1f)
        {
            m_swimSkillImproveTimer = 0f;
            RaiseSkill(Skills.SkillType.Swim, 1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStealth(float dt)
    {
        m_stealthFactorUpdateTimer += dt;
        if (m_stealthFactorUpdateTimer <= 0.5f) return;
        m_stealthFactorUpdateTimer = 0f;
        if (IsCrouching())
        {
            float skillFactor = m_skills.GetSkillFactor(Skills.SkillType.Sneak);
            m_stealthFactorTarget = Mathf.Lerp(0.5f, 0.2f, skillFactor);
            m_stealthFactorTarget = Mathf.Clamp01(m_stealthFactorTarget);
        }
        else
        {
            m_stealthFactorTarget = 1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        MinorActionData action = new MinorActionData();
        action.m_type = MinorActionData.ActionType.Reload;
        action.m_item = weapon;
        action.m_duration = weapon.GetWeaponLoadingTime();
        action.m_staminaDrain = weapon.m_shared.m_attack.m_reloadStaminaDrain;
        m_actionQueue.Add(action);
    }

    void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        if (action.m_time == 0f && action.m_staminaDrain > 0f) UseStamina(action.m_staminaDrain);
        action.m_time += dt;
        if (action.m_time >= action.m_duration) m_actionQueue.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLower() + ": " + (int)level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina()
    {
        float skillFactor = GetSkillFactor(Skills.SkillType.Crafting);
        float cost = m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;
        return Mathf.Lerp(cost, cost * 0.5f, skillFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPlaceDurability()
    {
        float skillFactor = GetSkillFactor(Skills.SkillType.Crafting);
        return Mathf.Lerp(0.75f, 1f, skillFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        ItemDrop.ItemData tool = m_rightItem;
        if (!takeInput || tool == null || tool.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool || !ZInput.GetButtonDown("Attack")) return;
        UseStamina(GetBuildStamina());
        if (tool.m_shared.m_useDurability) tool.m_durability -= tool.m_shared.m_useDurabilityDrain;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (toolItem == null || repairPiece == null) return;
        UseStamina(toolItem.m_shared.m_attack.m_attackStamina);
        if (toolItem.m_shared.m_useDurability) toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> armor = new List<ItemDrop.ItemData>();
        if (m_chestItem != null) armor.Add(m_chestItem);
        if (m_legItem != null) armor.Add(m_legItem);
        if (m_helmetItem != null) armor.Add(m_helmetItem);
        if (m_shoulderItem != null) armor.Add(m_shoulderItem);
        float damage = hit.GetTotalDamage();
        if (armor.Count == 0 || damage <= 0f) return;
        ItemDrop.ItemData item = armor[Random.Range(0, armor.Count)];
        item.m_durability = Mathf.Max(0f, item.m_durability - damage);
    }

    /// <summary>
    /// Only skills, foods and status effects are cleared before the base call; the game's
    /// Player.OnDeath also creates a tombstone that holds the dead player's inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_skills.OnDeath();
        m_foods.Clear();
        m_seman.RemoveAllStatusEffects(false);
        base.OnDeath();
    }

    /// <summary>
    /// Writes only max health, health, stamina, skills and custom data, with no version number in
    /// front; the game's Player.Save starts with a version and also writes the inventory, known
    /// recipes and more, so a package from one cannot be read by the other. Load must read these
    /// fields back in the same order.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        m_skills.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        SetMaxHealth(pkg.ReadSingle());
        SetHealth(pkg.ReadSingle());
        m_stamina = pkg.ReadSingle();
        m_skills.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}
