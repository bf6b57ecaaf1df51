using System;
using System.Collections.Generic;

namespace VikingLib.Patches;

/// <summary>
/// Serialized state of a single status effect slice.
/// </summary>
[Serializable]
public class SavedSliceData
{
    /// <summary>
    /// Slice value with its remaining and full duration, enough to rebuild the slice on load.
    /// </summary>
    public float Value;
    public float DurationRemaining;
    public float TotalDuration;
}

/// <summary>
/// Serialized state of a single status effect.
/// </summary>
[Serializable]
public class SavedStatusEffectData
{
    public string Name = string.Empty;
    public float RemainingTtl;
    /// <summary>
    /// Default -1 matches the variant passed when no hit variant applies.
    /// </summary>
    public short Variant = -1;
    /// <summary>
    /// Defaults to one stack so effects saved without stack data restore with a single stack.
    /// </summary>
    public int Stacks = 1;
    public int Charges;
    public float ShieldCapacity;
    public List<SavedSliceData> Slices = new List<SavedSliceData>();
}

/// <summary>
/// Container for all serialized status effects of a player.
/// </summary>
[Serializable]
public class SavedStatusEffectsContainer
{
    /// <summary>
    /// Holds the list in a field so JsonUtility, which cannot serialize a bare list, can handle it.
    /// </summary>
    public List<SavedStatusEffectData> Effects = new List<SavedStatusEffectData>();
}
