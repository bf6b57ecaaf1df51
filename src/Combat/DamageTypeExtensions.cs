/*
 * Groups damage types into broader categories and tests them for physical and elemental
 * membership.
 */
namespace VikingLib.Combat;

public static class DamageTypeExtensions
{
    /// <summary>
    /// Any value not listed, including future enum members, falls into Physical.
    /// </summary>
    public static DamageCategory GetCategory(this DamageType type)
    {
        return type switch
        {
            DamageType.Blunt or DamageType.Slash or DamageType.Pierce => DamageCategory.Physical,
            DamageType.Fire or DamageType.Frost or DamageType.Lightning => DamageCategory.Elemental,
            DamageType.Chop or DamageType.Pickaxe => DamageCategory.Utility,
            DamageType.Poison or DamageType.Spirit => DamageCategory.Biological,
            DamageType.TrueDamage => DamageCategory.Pure,
            _ => DamageCategory.Physical
        };
    }

    /// <summary>
    /// Chop and pickaxe are not physical here, matching their Utility category.
    /// </summary>
    public static bool IsPhysical(this DamageType type)
    {
        return type is DamageType.Blunt or DamageType.Slash or DamageType.Pierce;
    }

    public static bool IsElemental(this DamageType type)
    {
        return type is DamageType.Fire or DamageType.Frost or DamageType.Lightning;
    }
}
