using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VikingLib.Stats;

/// <summary>
/// Central static registry for mod-defined stats.
/// Allows other mods to register custom stats that support Tier 1, Tier 2, and Tier 3 modifications.
/// </summary>
public static class StatRegistry
{
    /// <summary>
    /// Keys compare case-insensitively, so "Speed" and "speed" refer to the same entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CustomStatToken> _stats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers a custom stat with configurable stacking bounds.
    /// </summary>
    public static CustomStatToken Register(string key, string name, float defaultValue = 0f,
                                           bool permitsFlat = false, bool permitsAdditive = true, bool permitsMultiplier = true,
                                           string unit = "", string description = "")
    {
        // The constructor validates the key before the dictionary is touched. A blank key throws
        // and nothing is stored.
        var token = new CustomStatToken(key, name, defaultValue, permitsFlat, permitsAdditive, permitsMultiplier, unit, description);
        // The indexer overwrites. Registering a key again replaces its token, and lookups return
        // the new token while earlier references keep the old one.
        _stats[key] = token;
        return token;
    }

    /// <summary>
    /// Registers a standard physical stat (Weight, Speed, etc.)
    /// which permits Flat modifiers, Additive bonuses, and Multipliers.
    /// </summary>
    public static CustomStatToken RegisterPhysical(string key, string name, string unit, float defaultValue = 0f, string description = "")
    {
        return Register(key, name, defaultValue, permitsFlat: true, permitsAdditive: true, permitsMultiplier: true, unit: unit, description: description);
    }

    /// <summary>
    /// Registers a scaling multiplier stat (Defaults to x1.0),
    /// which permits Additive bonuses and Compounding Multipliers, but NO Flat modifiers.
    /// </summary>
    public static CustomStatToken RegisterMultiplier(string key, string name, string description = "")
    {
        // Uses unit "x" and a default of 1, so that adding no modifiers leaves a neutral factor.
        return Register(key, name, defaultValue: 1f, permitsFlat: false, permitsAdditive: true, permitsMultiplier: true, unit: "x", description: description);
    }

    /// <summary>
    /// Registers an efficiency stat (cost/cooldown reduction, defaults to 0%),
    /// which permits Additive bonuses and Multipliers, but NO Flat modifiers.
    /// </summary>
    public static CustomStatToken RegisterEfficiency(string key, string name, string description = "")
    {
        return Register(key, name, defaultValue: 0f, permitsFlat: false, permitsAdditive: true, permitsMultiplier: true, unit: "+%", description: description);
    }

    public static bool TryGet(string key, out CustomStatToken token)
    {
        // When the key is missing, this returns false and token is null.
        return _stats.TryGetValue(key, out token!);
    }

    public static CustomStatToken? Get(string key)
    {
        _stats.TryGetValue(key, out var token);
        return token;
    }

    public static IReadOnlyCollection<CustomStatToken> GetAll()
    {
        // Returns a copied array, so later registrations are not reflected in it.
        return _stats.Values.ToArray();
    }
}
