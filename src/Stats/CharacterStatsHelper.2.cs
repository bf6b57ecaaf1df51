using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VikingLib.Stats
{
    /// <summary>
    /// Provides safe, cached access to Valheim Character and ZNetView fields using HarmonyX FieldRefAccess.
    /// These delegates are resolved once and bypass reflection overhead on every call.
    /// </summary>
    public static class CharacterStatsHelper
    {
        /// <summary>
        /// Each FieldRef is bound once when the class is first touched, so a renamed or retyped
        /// game field fails at type initialization rather than on a later call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNViewRef = 
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> CharacterZAnimRef = 
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimatorRef = 
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItemRef = 
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        private static readonly AccessTools.FieldRef<Humanoid, float> HumanoidBlockTimerRef = 
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        /// <summary>
        /// Delegate bound to Humanoid.BlockAttack.
        /// </summary>
        public delegate bool BlockAttackDelegate(Humanoid humanoid, HitData hit, Character attacker);
        /// <summary>
        /// Binding by name and parameter types picks the overload taking (HitData, Character); the
        /// invoker takes the Humanoid as its first argument, so the call runs like an instance call
        /// with no reflection per use.
        /// </summary>
        public static readonly BlockAttackDelegate BlockAttackInvoker = AccessTools.MethodDelegate<BlockAttackDelegate>(
            AccessTools.Method(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) }));

        /// <summary>
        /// Safe getter for the ZNetView instance of a Character.
        /// </summary>
        public static ZNetView GetNView(Character character)
        {
            // Each getter below returns null for a null owner instead of calling the FieldRef,
            // which would otherwise run against a null instance.
            if (character == null) return null;
            return CharacterNViewRef(character);
        }

        /// <summary>
        /// Safe getter for the ZSyncAnimation component of a Character.
        /// </summary>
        public static ZSyncAnimation GetZAnim(Character character)
        {
            if (character == null) return null;
            return CharacterZAnimRef(character);
        }

        /// <summary>
        /// Safe getter for the Animator component of a Character.
        /// </summary>
        public static Animator GetAnimator(Character character)
        {
            if (character == null) return null;
            return CharacterAnimatorRef(character);
        }

        /// <summary>
        /// Safely retrieves the item in Humanoid's right hand (m_rightItem).
        /// </summary>
        public static ItemDrop.ItemData GetRightItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return RightItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the item in Humanoid's left hand (m_leftItem).
        /// </summary>
        public static ItemDrop.ItemData GetLeftItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return LeftItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the chest item of the Humanoid.
        /// </summary>
        public static ItemDrop.ItemData GetChestItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return ChestItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the leg item of the Humanoid.
        /// </summary>
        public static ItemDrop.ItemData GetLegItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return LegItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the helmet item of the Humanoid.
        /// </summary>
        public static ItemDrop.ItemData GetHelmetItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return HelmetItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the shoulder item of the Humanoid.
        /// </summary>
        public static ItemDrop.ItemData GetShoulderItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return ShoulderItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the utility item of the Humanoid.
        /// </summary>
        public static ItemDrop.ItemData GetUtilityItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return UtilityItemRef(humanoid);
        }

        /// <summary>
        /// Safely retrieves the trinket item of the Humanoid.
        /// </summary>
        public static ItemDrop.ItemData GetTrinketItem(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            return TrinketItemRef(humanoid);
        }

        /// <summary>
        /// Collects the item in every equipment slot of a Humanoid into a new list (empty slots are null).
        /// </summary>
        public static List<ItemDrop.ItemData> GetEquippedItems(Humanoid humanoid)
        {
            // Capacity 8 matches the eight slots read below. A null humanoid yields an empty list,
            // not null, so callers can always iterate.
            var list = new List<ItemDrop.ItemData>(8);
            if (humanoid == null) return list;
            // Slot order is fixed (right, left, chest, legs, helmet, shoulder, utility, trinket)
            // and empty slots stay as null entries, so an index always maps to the same slot.
            list.Add(RightItemRef(humanoid));
            list.Add(LeftItemRef(humanoid));
            list.Add(ChestItemRef(humanoid));
            list.Add(LegItemRef(humanoid));
            list.Add(HelmetItemRef(humanoid));
            list.Add(ShoulderItemRef(humanoid));
            list.Add(UtilityItemRef(humanoid));
            list.Add(TrinketItemRef(humanoid));
            return list;
        }

        /// <summary>
        /// Retrieves the current blocker of a Humanoid (prioritizing the left hand shield, then the right hand weapon).
        /// </summary>
        public static ItemDrop.ItemData GetCurrentBlocker(Humanoid humanoid)
        {
            if (humanoid == null) return null;
            // The left hand wins whenever it holds anything; the current weapon is consulted only
            // when the left slot is empty.
            return GetLeftItem(humanoid) ?? humanoid.GetCurrentWeapon();
        }

        /// <summary>
        /// Retrieves the active block timer of a Humanoid.
        /// </summary>
        public static float GetBlockTimer(Humanoid humanoid)
        {
            // A null humanoid yields -1 so callers can tell a missing humanoid apart from a real
            // timer value.
            if (humanoid == null) return -1f;
            return HumanoidBlockTimerRef(humanoid);
        }

        private static readonly AccessTools.FieldRef<BaseAI, Character> BaseAICharacterRef = 
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacterRef = 
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// Safely retrieves the character of a BaseAI.
        /// </summary>
        public static Character GetCharacter(BaseAI baseAI)
        {
            if (baseAI == null) return null;
            return BaseAICharacterRef(baseAI);
        }

        /// <summary>
        /// Safely retrieves the character of an SEMan.
        /// </summary>
        public static Character GetCharacter(SEMan seMan)
        {
            if (seMan == null) return null;
            return SEManCharacterRef(seMan);
        }

        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextsListRef = 
            AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

        private static readonly AccessTools.FieldRef<TextsDialog, int> SelectionIndexRef = 
            AccessTools.FieldRefAccess<TextsDialog, int>("m_selectionIndex");

        /// <summary>
        /// Safely retrieves the list of dialog texts inside a TextsDialog.
        /// </summary>
        public static List<TextsDialog.TextInfo> GetTexts(TextsDialog dialog)
        {
            if (dialog == null) return null;
            return TextsListRef(dialog);
        }

        /// <summary>
        /// Safely retrieves the current selected choice index in a TextsDialog.
        /// </summary>
        public static int GetSelectionIndex(TextsDialog dialog)
        {
            // A null dialog yields -1, which callers should treat as no valid selection rather
            // than as an index.
            if (dialog == null) return -1;
            return SelectionIndexRef(dialog);
        }
    }
}
