// Stand-in for Valheim's Humanoid (assembly_valheim): inventory, equipment slots, attacks, blocking and item durability drain.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public float m_blockStaminaDrain = 10f;
    public bool m_blocking;

    protected Inventory m_inventory;
    protected Attack m_currentAttack, m_previousAttack;
    protected bool m_currentAttackIsSecondary;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    protected float m_blockTimer = -1f, m_attackDrawTime, m_timeSinceLastAttack = 999f;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public bool InAttack() => m_currentAttack != null;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return null;
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && !IsStaggering();

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (IsDead()) return;
        m_blockTimer = m_blocking ? Mathf.Max(m_blockTimer, 0f) + dt : -1f;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null && m_currentAttack.Update(dt))
        {
            m_currentAttack.Stop();
            m_currentAttack = null;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
            if (item.m_shared.m_useDurability && item.m_shared.m_durabilityDrain > 0f) DrainEquipedItemDurability(item, dt);
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsStaggering()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_zanim, weapon, m_previousAttack, m_timeSinceLastAttack)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_previousAttack = attack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float skillFactor = GetSkillFactor(weapon.m_shared.m_skillType);
        float duration = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * 0.2f, skillFactor);
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null ? m_leftItem : GetCurrentWeapon();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float skillFactor = GetSkillFactor(Skills.SkillType.Blocking);
        float blockPower = blocker.GetBlockPower(skillFactor);
        if (parry) blockPower *= blocker.m_shared.m_timedBlockBonus;
        float damage = hit.m_damage.GetTotalBlockableDamage();
        float blocked = Mathf.Min(damage, blockPower);
        float ratio = blockPower > 0f ? Mathf.Clamp01(blocked / blockPower) : 1f;
        float stamina = parry ? m_blockStaminaDrain : m_blockStaminaDrain * ratio;
        m_seman.ModifyBlockStaminaUsage(stamina, ref stamina);
        UseStamina(stamina);
        bool haveStamina = HaveStamina();
        if (haveStamina)
        {
            hit.BlockDamage(blocked);
            if (DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, blocked.ToString("0"), IsPlayer());
        }
        if (blocker.m_shared.m_useDurability) blocker.m_durability -= blocker.m_shared.m_useDurabilityDrain * ratio;
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        if (parry)
        {
            hit.m_pushForce *= ratio;
            if (attacker != null && !hit.m_ranged && attacker.m_staggerWhenBlocked)
            {
                attacker.Stagger(-hit.m_dir);
            }
        }
        else if (!haveStamina || damage > blockPower)
        {
            Stagger(hit.m_dir);
        }
        m_zanim.SetTrigger("block_hit");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= item.m_shared.m_durabilityDrain * dt;
        if (item.m_durability > 0f) return;
        item.m_durability = 0f;
        UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    static bool IsTwoHanded(ItemDrop.ItemData item) => item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, so equipping never plays any equip effect. In
    /// Valheim this flag decides whether the item's equip effects are triggered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || InAttack() || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = item;
                else m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here too, so unequipping never plays any effect, unlike
    /// Valheim.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    protected virtual void SetupEquipment()
    {
        List<StatusEffect> wanted = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
            if (item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!wanted.Exists(w => w.NameHash() == se.NameHash())) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in wanted)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = wanted;
    }

    List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) mods.Apply(item.m_shared.m_damageModifiers);
    }
}
