/*
 * Gives stat code typed access to private fields of Valheim's Character, Humanoid, BaseAI, SEMan
 * and TextsDialog classes, and to the private Humanoid.BlockAttack method. Each field is read
 * through a Harmony FieldRef delegate that is built once in a static initializer, so the name
 * lookup happens once instead of on every call. Every public getter first checks its argument for
 * null and returns a fixed value instead of reading: null for references, -1 for the selection
 * index and -1f for the block timer. The class keeps no state beyond these delegates, so the
 * getters can be called in any order.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingLib.Stats;

public static class CharacterStatsHelper
{
    // ===== Core Character components =====
    private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNViewRef = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    /// <summary>
    /// These delegates read private fields by name; the getters below only read through them and
    /// never assign the game's fields.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> CharacterZAnimRef = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimatorRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

    /// <summary>
    /// Returns null for a null character rather than calling the delegate on it.
    /// </summary>
    public static ZNetView GetNView(Character character)
    {
        if (character == null) return null;
        return CharacterNViewRef(character);
    }

    public static ZSyncAnimation GetZAnim(Character character)
    {
        if (character == null) return null;
        return CharacterZAnimRef(character);
    }

    public static Animator GetAnimator(Character character)
    {
        if (character == null) return null;
        return CharacterAnimatorRef(character);
    }

    // ===== Humanoid equipment slots =====
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    /// <summary>
    /// The eight slot refs cover right hand, left hand, chest, legs, helmet, shoulder, utility and
    /// trinket, in the order GetEquippedItems adds them.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItemRef = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

    public static ItemDrop.ItemData GetRightItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return RightItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetLeftItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return LeftItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetChestItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return ChestItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetLegItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return LegItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetHelmetItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return HelmetItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetShoulderItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return ShoulderItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetUtilityItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return UtilityItemRef(humanoid);
    }

    public static ItemDrop.ItemData GetTrinketItem(Humanoid humanoid)
    {
        if (humanoid == null) return null;
        return TrinketItemRef(humanoid);
    }

    /// <summary>
    /// For a non-null humanoid the list always has exactly 8 entries in the fixed slot order, with
    /// slot values added unfiltered, so callers must null-check each entry; a null humanoid gives
    /// an empty list, never null.
    /// </summary>
    public static List<ItemDrop.ItemData> GetEquippedItems(Humanoid humanoid)
    {
        // Capacity 8 matches the slot count, so the adds below never grow the list.
        var all = new List<ItemDrop.ItemData>(8);
        if (humanoid == null) return all;

        all.Add(RightItemRef(humanoid));
        all.Add(LeftItemRef(humanoid));
        all.Add(ChestItemRef(humanoid));
        all.Add(LegItemRef(humanoid));
        all.Add(HelmetItemRef(humanoid));
        all.Add(ShoulderItemRef(humanoid));
        all.Add(UtilityItemRef(humanoid));
        all.Add(TrinketItemRef(humanoid));

        return all;
    }

    /// <summary>
    /// The left-hand item wins when set; otherwise the result of GetCurrentWeapon is used. Example:
    /// a shield in the left hand and a sword in the right returns the shield, while an empty left
    /// hand returns the weapon result.
    /// </summary>
    public static ItemDrop.ItemData GetCurrentBlocker(Humanoid humanoid)
    {
        if (humanoid == null) return null;

        // Check left hand first (shield), then the wielded right hand.
        return GetLeftItem(humanoid) ?? humanoid.GetCurrentWeapon();
    }

    // ===== Humanoid private =====
    private static readonly AccessTools.FieldRef<Humanoid, float> HumanoidBlockTimerRef = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

    /// <summary>
    /// The first parameter is the Humanoid the call runs on, so BlockAttackInvoker(h, hit,
    /// attacker) calls h.BlockAttack(hit, attacker) and returns its bool without reflection Invoke
    /// on each call.
    /// </summary>
    public delegate bool BlockAttackDelegate(Humanoid humanoid, HitData hit, Character attacker);

    /// <summary>
    /// Pre-compiled IL invoker for Humanoid.BlockAttack — replaces per-call Invoke reflection.
    /// </summary>
    public static readonly BlockAttackDelegate BlockAttackInvoker =
        AccessTools.MethodDelegate<BlockAttackDelegate>(
            AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }));

    /// <summary>
    /// Returns -1f for a null humanoid instead of reading the private block timer.
    /// </summary>
    public static float GetBlockTimer(Humanoid humanoid)
    {
        if (humanoid == null) return -1f;
        return HumanoidBlockTimerRef(humanoid);
    }

    // ===== BaseAI private =====
    private static readonly AccessTools.FieldRef<BaseAI, Character> BaseAICharacterRef = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    /// <summary>
    /// Returns the Character this AI belongs to, or null when the AI is null.
    /// </summary>
    public static Character GetCharacter(BaseAI baseAI)
    {
        if (baseAI == null) return null;
        return BaseAICharacterRef(baseAI);
    }

    // ===== SEMan private =====
    private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacterRef = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

    /// <summary>
    /// Overload for the status effect manager; it follows the same null rule as the BaseAI version.
    /// </summary>
    public static Character GetCharacter(SEMan seMan)
    {
        if (seMan == null) return null;
        return SEManCharacterRef(seMan);
    }

    // ===== TextsDialog private (Valheim's in-game dialog UI) =====
    private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextsListRef = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
    private static readonly AccessTools.FieldRef<TextsDialog, int> SelectionIndexRef = AccessTools.FieldRefAccess<TextsDialog, int>("m_selectionIndex");

    /// <summary>
    /// Returns the dialog's own list object, not a copy, so adding or removing entries changes what
    /// the dialog shows.
    /// </summary>
    public static List<TextsDialog.TextInfo> GetTexts(TextsDialog dialog)
    {
        if (dialog == null) return null;
        return TextsListRef(dialog);
    }

    /// <summary>
    /// -1 stands for a null dialog and lies outside every valid index of the texts list.
    /// </summary>
    public static int GetSelectionIndex(TextsDialog dialog)
    {
        if (dialog == null) return -1;
        return SelectionIndexRef(dialog);
    }
}
