namespace VikingLib.Stats;

/// <summary>
/// Changes the base values of a food before they are applied or shown. Registered in
/// FoodModifierRegistry, which chains modifiers in ascending priority, each receiving the
/// previous one's output.
/// </summary>
public interface IFoodBaseModifier
{
    void ModifyFoodBase(ItemDrop.ItemData? food, ref float health, ref float stamina, ref float eitr, ref float regen);
}
