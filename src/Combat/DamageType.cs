namespace VikingLib.Combat
{
    /// <summary>
    /// Logical distinctions of damage elements.
    /// Mirrors vanilla HitData.DamageTypes and adds true damage.
    /// </summary>
    public enum DamageType
    {
        /// <summary>Blunt strike.</summary>
        Blunt,

        /// <summary>Slash cut.</summary>
        Slash,

        /// <summary>Pierce thrust.</summary>
        Pierce,

        /// <summary>Axe chop.</summary>
        Chop,

        /// <summary>Pickaxe mining crush.</summary>
        Pickaxe,

        /// <summary>Fire elemental.</summary>
        Fire,

        /// <summary>Frost elemental.</summary>
        Frost,

        /// <summary>Lightning elemental.</summary>
        Lightning,

        /// <summary>Poison damage.</summary>
        Poison,

        /// <summary>Spirit damage.</summary>
        Spirit,

        /// <summary>Ignores all vanilla resistances and defenses.</summary>
        TrueDamage
    }
}
