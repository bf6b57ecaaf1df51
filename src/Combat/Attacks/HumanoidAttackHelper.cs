/*
 * Reads private fields of Humanoid and Attack (the current attack, its secondary flag, attacker,
 * weapon and chain level) through Harmony field-reference delegates built once when the class
 * initializes. Each getter returns null, false or 0 for a null argument instead of reading the
 * field.
 */
using BepInEx;
using HarmonyLib;

namespace VikingLib.Combat.Attacks
{
    public static class HumanoidAttackHelper
    {
        /// <summary>
        /// FieldRefAccess binds the named field once; each later call reads it through the delegate
        /// without a fresh reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack?> CurrentAttackRef =
            AccessTools.FieldRefAccess<Humanoid, Attack?>("m_currentAttack");

        private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondaryRef =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        private static readonly AccessTools.FieldRef<Attack, Humanoid?> AttackCharacterRef =
            AccessTools.FieldRefAccess<Attack, Humanoid?>("m_character");

        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData?> AttackWeaponRef =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData?>("m_weapon");

        private static readonly AccessTools.FieldRef<Attack, int> AttackChainLevelRef =
            AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");

        public static Attack? GetCurrentAttack(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return CurrentAttackRef(humanoid);
        }

        /// <summary>
        /// DamageRollPipeline.EvaluateBounds uses this flag to choose the "secondary" attack key
        /// over a numbered primary step.
        /// </summary>
        public static bool IsCurrentAttackSecondary(Humanoid humanoid)
        {
            if (humanoid == null) return false;
            return IsSecondaryRef(humanoid);
        }

        public static Humanoid? GetCharacter(Attack attack)
        {
            if (attack == null) return null;
            return AttackCharacterRef(attack);
        }

        public static ItemDrop.ItemData? GetWeapon(Attack attack)
        {
            if (attack == null) return null;
            return AttackWeaponRef(attack);
        }

        /// <summary>
        /// The value is zero-based: EvaluateBounds adds one, so level 1 becomes key "primary_2",
        /// and a null attack yields 0 like the first hit.
        /// </summary>
        public static int GetCurrentAttackChainLevel(Attack attack)
        {
            if (attack == null) return 0;
            return AttackChainLevelRef(attack);
        }
    }
}
