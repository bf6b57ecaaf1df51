// Stand-in for Valheim's ItemDrop and ItemDrop.ItemData (assembly_valheim): an item's shared prefab data, quality, durability, damage, block power and tooltip.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem, m_canBeReparied = true, m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f, m_durabilityDrain;
            public float m_armor, m_armorPerLevel = 1f;
            public float m_blockPower = 10f, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce = 30f, m_backstabBonus = 4f;
            public float m_movementModifier, m_eitrRegenModifier;
            public float m_runStaminaModifier, m_jumpStaminaModifier, m_dodgeStaminaModifier, m_sneakStaminaModifier, m_swimStaminaModifier, m_attackStaminaModifier, m_blockStaminaModifier;
            public float m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch || t == ItemType.Tool;
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is ignored here. In the game, a world level above zero raises the item's
            // damage.
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1) damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        public float GetBlockPower(int quality, float skillFactor)
        {
            float power = GetBaseBlockPower(quality);
            return power + power * skillFactor * 0.5f;
        }

        static float LocalSkillFactor(Skills.SkillType skill) => Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(skill) : 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPowerTooltip(int quality) => GetBlockPower(quality, LocalSkillFactor(Skills.SkillType.Blocking));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime()
        {
            if (!m_shared.m_attack.m_requiresReload) return 1f;
            return Mathf.Lerp(m_shared.m_attack.m_reloadTime, m_shared.m_attack.m_reloadTime * 0.5f, LocalSkillFactor(m_shared.m_skillType));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain()
        {
            float drain = m_shared.m_attack.m_drawStaminaDrain;
            return drain <= 0f ? 0f : drain - drain * 0.33f * LocalSkillFactor(m_shared.m_skillType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawEitrDrain()
        {
            float drain = m_shared.m_attack.m_drawEitrDrain;
            return drain <= 0f ? 0f : drain - drain * 0.33f * LocalSkillFactor(m_shared.m_skillType);
        }

        public static string GetDurationString(float time)
        {
            int total = Mathf.CeilToInt(time);
            int minutes = total / 60;
            int seconds = Mathf.Max(0, total - minutes * 60);
            if (minutes > 0 && seconds > 0) return minutes + "m " + seconds + "s";
            return minutes > 0 ? minutes + "m" : seconds + "s";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // The game's tooltip shows more lines than this stub builds, such as damage modifiers
            // and stamina effects.
            SharedData s = item.m_shared;
            StringBuilder sb = new StringBuilder(s.m_description);
            sb.Append("\n");
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append($"\n$item_crafter: <color=orange>{item.m_crafterName}</color>");
            if (s.m_maxQuality > 1) sb.Append($"\n$item_quality: <color=orange>{qualityLevel}</color>");
            if (s.m_useDurability) sb.Append($"\n$item_durability: <color=orange>{Mathf.CeilToInt(item.m_durability)}/{Mathf.CeilToInt(item.GetMaxDurability(qualityLevel))}</color>");
            sb.Append($"\n$item_weight: <color=orange>{(stackOverride >= 0 ? s.m_weight * stackOverride : item.GetWeight()):0.0}</color>");
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                if (s.m_food > 0f) sb.Append($"\n$item_food_health: <color=#ff8080ff>{s.m_food}</color>");
                if (s.m_foodStamina > 0f) sb.Append($"\n$item_food_stamina: <color=#ffff80ff>{s.m_foodStamina}</color>");
                if (s.m_foodEitr > 0f) sb.Append($"\n$item_food_eitr: <color=#9090ffff>{s.m_foodEitr}</color>");
                sb.Append($"\n$item_food_duration: <color=orange>{GetDurationString(s.m_foodBurnTime)}</color>");
                sb.Append($"\n$item_food_regen: <color=orange>{s.m_foodRegen} hp/tick</color>");
            }
            if (item.IsWeapon()) sb.Append(item.GetDamage(qualityLevel, worldLevel).GetTooltipString(s.m_skillType));
            if (s.m_itemType == ItemType.Shield || item.IsWeapon())
            {
                sb.Append($"\n$item_blockpower: <color=orange>{item.GetBlockPowerTooltip(qualityLevel):0}</color>");
                if (s.m_timedBlockBonus > 1f) sb.Append($"\n$item_parrybonus: <color=orange>{s.m_timedBlockBonus}x</color>");
            }
            if (s.m_armor > 0f) sb.Append($"\n$item_armor: <color=orange>{s.m_armor + Mathf.Max(0, qualityLevel - 1) * s.m_armorPerLevel}</color>");
            if (s.m_movementModifier != 0f) sb.Append($"\n$item_movement_modifier: <color=orange>{s.m_movementModifier * 100f:+0;-0}%</color>");
            return sb.ToString();
        }
    }
}
