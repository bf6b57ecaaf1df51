using System.Collections.Generic;

namespace VikingLib.Stats;

// ReSharper disable once CheckNamespace

/// <summary>
///     Global registry for food buff modifiers. Other mods can register
///     modifiers that alter the base stat bonuses of edible food items
///     before they are displayed in equipment tooltips.
/// </summary>
/// <example>
///     <code>
/// using VikingLib.Stats;
///
/// public class MyFoodMod : IFoodBaseModifier
/// {
///     public void ModifyFoodBase(ItemDrop.ItemData? food, ref float health, ref float stamina, ref float eitr, ref float regen)
///     {
///         health *= 2f;
///     }
/// }
///
/// // Register at startup:
/// FoodModifierRegistry.Register(new MyFoodMod(), priority: 200);
///     </code>
/// </example>
public static class FoodModifierRegistry
{
    /// <summary>
    /// Kept sorted by ascending Priority after every Register call. EvaluateBaseValues relies on
    /// this order.
    /// </summary>
    private static readonly List<ModifierEntry> _entries = new();

    private readonly struct ModifierEntry
    {
        public readonly IFoodBaseModifier Modifier;
        public readonly int Priority;

        public ModifierEntry(IFoodBaseModifier modifier, int priority)
        {
            Modifier = modifier;
            Priority = priority;
        }
    }

    /// <summary>
    ///     Gets whether any modifiers have been registered.
    /// </summary>
    public static bool HasModifiers => _entries.Count > 0;

    /// <summary>
    ///     Registers a food base modifier at the specified priority.
    ///     Higher priority numbers execute later in the chain.
    /// </summary>
    public static void Register(IFoodBaseModifier modifier, int priority = 0)
    {
        // A null modifier is ignored without an error.
        if (modifier == null) return;

        // Avoid duplicates
        for (var i = 0; i < _entries.Count; i++)
        {
            // == on an interface type compares references. Registering the same instance again
            // only updates its priority and never adds a second entry.
            if (_entries[i].Modifier == modifier)
            {
                _entries[i] = new ModifierEntry(modifier, priority);
                SortEntries();
                return;
            }
        }

        _entries.Add(new ModifierEntry(modifier, priority));
        // List.Sort is not stable, so modifiers with equal priority have no guaranteed order
        // relative to each other.
        SortEntries();
    }

    /// <summary>
    ///     Unregisters a previously registered modifier.
    /// </summary>
    public static bool Unregister(IFoodBaseModifier modifier)
    {
        if (modifier == null) return false;

        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Modifier == modifier)
            {
                // Removing an entry keeps the remaining ones in order, so no re-sort is needed.
                _entries.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Removes all registered food modifiers (e.g. on plugin unload).
    /// </summary>
    public static void Clear()
    {
        _entries.Clear();
    }

    /// <summary>
    ///     Evaluates the base food values through the full modifier chain.
    ///     Reads raw values from SharedData and passes them through each modifier.
    /// </summary>
    public static void EvaluateBaseValues(
        ItemDrop.ItemData? item,
        out float health,
        out float stamina,
        out float eitr,
        out float regen)
    {
        var shared = item?.m_shared;
        if (shared == null)
        {
            // A null item or null shared data gives all zeros without running any modifier.
            health = stamina = eitr = regen = 0f;
            return;
        }

        health = shared.m_food;
        stamina = shared.m_foodStamina;
        eitr = shared.m_foodEitr;
        regen = shared.m_foodRegen;

        var count = _entries.Count;
        if (count == 0) return;

        // Each modifier receives the previous one's output. For example, with base health 20, a
        // priority-0 "+10" followed by a priority-200 "x2" gives 60. In the reverse order it would
        // give 50.
        for (var i = 0; i < count; i++)
            try
            {
                _entries[i].Modifier.ModifyFoodBase(item, ref health, ref stamina, ref eitr, ref regen);
            }
            catch (System.Exception ex)
            {
                // Values a modifier already changed through ref before throwing stay changed, and
                // the chain continues with the next modifier.
                VikingLibPlugin.Log?.LogWarning(
                    $"[FoodModifierRegistry] Modifier '{_entries[i].Modifier.GetType().Name}' threw an exception: {ex.Message}");
            }

        // Negatives are clamped only after the whole chain, so intermediate steps may go below
        // zero. For example, a final -5 becomes 0.
        if (health < 0f) health = 0f;
        if (stamina < 0f) stamina = 0f;
        if (eitr < 0f) eitr = 0f;
        if (regen < 0f) regen = 0f;
    }

    private static void SortEntries()
    {
        _entries.Sort((a, b) => a.Priority.CompareTo(b.Priority));
    }
}
