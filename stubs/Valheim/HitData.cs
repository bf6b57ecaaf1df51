// Stand-in for Valheim's HitData (assembly_valheim): one hit's damage per type, resistances, armor, block and its network form.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }
    public enum HitType : byte { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalBlockableDamage() => GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + GetTotalBlockableDamage() + m_chop + m_pickaxe;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltipString(Skills.SkillType skillType = Skills.SkillType.None)
        {
            float min = 1f, max = 1f;
            if (Player.m_localPlayer != null) Player.m_localPlayer.GetSkills().GetRandomSkillRange(out min, out max, skillType);
            StringBuilder sb = new StringBuilder();
            void Line(string token, float value)
            {
                if (value != 0f) sb.Append($"\n${token}: <color=orange>{Mathf.RoundToInt(value * min)}-{Mathf.RoundToInt(value * max)}</color>");
            }
            Line("inventory_damage", m_damage); Line("inventory_blunt", m_blunt); Line("inventory_slash", m_slash); Line("inventory_pierce", m_pierce);
            Line("inventory_chop", m_chop); Line("inventory_pickaxe", m_pickaxe); Line("inventory_fire", m_fire); Line("inventory_frost", m_frost);
            Line("inventory_lightning", m_lightning); Line("inventory_poison", m_poison); Line("inventory_spirit", m_spirit);
            return sb.ToString();
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = Stronger(m_blunt, pair.m_modifier); break;
                    case DamageType.Slash: m_slash = Stronger(m_slash, pair.m_modifier); break;
                    case DamageType.Pierce: m_pierce = Stronger(m_pierce, pair.m_modifier); break;
                    case DamageType.Chop: m_chop = Stronger(m_chop, pair.m_modifier); break;
                    case DamageType.Pickaxe: m_pickaxe = Stronger(m_pickaxe, pair.m_modifier); break;
                    case DamageType.Fire: m_fire = Stronger(m_fire, pair.m_modifier); break;
                    case DamageType.Frost: m_frost = Stronger(m_frost, pair.m_modifier); break;
                    case DamageType.Lightning: m_lightning = Stronger(m_lightning, pair.m_modifier); break;
                    case DamageType.Poison: m_poison = Stronger(m_poison, pair.m_modifier); break;
                    case DamageType.Spirit: m_spirit = Stronger(m_spirit, pair.m_modifier); break;
                }
            }
        }

        static DamageModifier Stronger(DamageModifier current, DamageModifier added) => current == DamageModifier.Ignore || Factor(added) > Factor(current) ? current : added;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged;
    public float m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_pushForce;
    public Vector3 m_point, m_dir;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers damageMods, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        float Resist(float value, DamageModifier mod, ref DamageModifier significant)
        {
            if (value > largest) { largest = value; significant = mod; }
            return value * Factor(mod);
        }
        m_damage.m_blunt = Resist(m_damage.m_blunt, damageMods.m_blunt, ref significantModifier);
        m_damage.m_slash = Resist(m_damage.m_slash, damageMods.m_slash, ref significantModifier);
        m_damage.m_pierce = Resist(m_damage.m_pierce, damageMods.m_pierce, ref significantModifier);
        m_damage.m_chop = Resist(m_damage.m_chop, damageMods.m_chop, ref significantModifier);
        m_damage.m_pickaxe = Resist(m_damage.m_pickaxe, damageMods.m_pickaxe, ref significantModifier);
        m_damage.m_fire = Resist(m_damage.m_fire, damageMods.m_fire, ref significantModifier);
        m_damage.m_frost = Resist(m_damage.m_frost, damageMods.m_frost, ref significantModifier);
        m_damage.m_lightning = Resist(m_damage.m_lightning, damageMods.m_lightning, ref significantModifier);
        m_damage.m_poison = Resist(m_damage.m_poison, damageMods.m_poison, ref significantModifier);
        m_damage.m_spirit = Resist(m_damage.m_spirit, damageMods.m_spirit, ref significantModifier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac)
    {
        float total = m_damage.GetTotalBlockableDamage();
        if (ac <= 0f || total <= 0f) return;
        float left = ac < total / 2f ? total - ac : Mathf.Clamp01(total / (ac * 4f)) * total;
        ScaleBlockable(left / total);
    }

    public void BlockDamage(float damage)
    {
        float total = m_damage.GetTotalBlockableDamage();
        if (total > 0f) ScaleBlockable(Mathf.Max(0f, total - damage) / total);
    }

    void ScaleBlockable(float f)
    {
        m_damage.m_blunt *= f; m_damage.m_slash *= f; m_damage.m_pierce *= f; m_damage.m_fire *= f;
        m_damage.m_frost *= f; m_damage.m_lightning *= f; m_damage.m_poison *= f; m_damage.m_spirit *= f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData Clone() => (HitData)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        // The game's HitData first writes a bit mask and then only the fields that differ from
        // their defaults. This stub writes every field in a fixed order, and Deserialize reads
        // them back in that same order.
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged);
        pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier); pkg.Write(m_pushForce);
        pkg.Write(m_point); pkg.Write(m_dir);
        pkg.Write((byte)m_hitType);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle(); m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool();
        m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_pushForce = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3();
        m_hitType = (HitType)pkg.ReadByte();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
    }
}
