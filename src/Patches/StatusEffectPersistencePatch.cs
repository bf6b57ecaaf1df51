/*
 * Saves the local player's timed status effects into m_customData when Player.Save runs, and
 * brings them back when the player spawns. The save prefix walks SEMan's active effects, strips
 * the clone suffix from their names, and skips excluded environmental or rest effects and ones
 * about to expire. It writes the rest as JSON under CustomDataKey, or removes the key when nothing
 * qualifies or the player is dead. The spawn postfix reads and removes the key, finds each
 * effect's prefab by name, re-adds it, and restores its elapsed time and custom state. The death
 * postfix deletes the key.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.StatusEffects;
using VikingLib.Stats;

namespace VikingLib.Patches;

/// <summary>
/// Custom Harmony patch for persisting status effects across player logout and login sessions.
/// </summary>
[HarmonyPatch]
public static class StatusEffectPersistencePatch
{
    /// <summary>
    /// The save, restore and death paths all use this single m_customData key.
    /// </summary>
    public const string CustomDataKey = "VikingLib_StatusEffects";

    /// <summary>
    /// Prefix patch on Player.Save to serialize active status effects into CustomData before saving.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    [HarmonyPrefix]
    public static void PrefixPlayerSave(Player __instance)
    {
        // Turning off either setting stops new saves and leaves any stored JSON as it is.
        if (!ModConfig.ModEnabled.Value || !ModConfig.PersistStatusEffectsAcrossLogout.Value) return;

        // Only the local player's effects are saved.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (__instance.m_customData == null) return;

        // Clear any previous saved effects and skip saving if player is dead (softdeath)
        if (__instance.IsDead())
        {
            // A save made while dead removes the stored effects, so they don't carry past death.
            __instance.m_customData.Remove(CustomDataKey);
            return;
        }

        SEMan seman = __instance.GetSEMan();
        if (seman == null) return;

        List<StatusEffect> activeEffects = seman.GetStatusEffects();
        if (activeEffects == null || activeEffects.Count == 0)
        {
            // Stale JSON from an earlier save is removed when no effects are active, so an old set
            // is not restored later.
            __instance.m_customData.Remove(CustomDataKey);
            return;
        }

        var container = new SavedStatusEffectsContainer();

        for (int i = 0; i < activeEffects.Count; i++)
        {
            StatusEffect se = activeEffects[i];
            if (se == null) continue;

            string seName = se.name;
            if (seName.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                // The 7 is the length of "(Clone)". For example, "Rested(Clone)" becomes "Rested",
                // the name that restore hashes to find the prefab.
                seName = seName.Substring(0, seName.Length - 7);
            }

            // The comparison against the exclusion list ignores case.
            if (ExcludedEffects.Contains(seName)) continue;

            if (se is VikingStatusEffect vse)
            {
                // A multi-slice effect is kept while any slice is active, whatever its main timer
                // says. A single effect needs a positive total ttl and more than 0.5 seconds left,
                // so permanent and nearly expired effects are not saved.
                if (vse.Definition.IsMultiSlice)
                {
                    if (vse.ActiveSliceCount == 0) continue;
                }
                else
                {
                    if (vse.m_ttl <= 0f || vse.GetRemaningTime() <= 0.5f) continue;
                }

                var saved = new SavedStatusEffectData
                {
                    Name = seName,
                    RemainingTtl = vse.GetRemaningTime(),
                    Variant = vse.m_hitVariant,
                    Stacks = vse.CurrentStacks,
                    Charges = vse.CurrentCharges,
                    ShieldCapacity = vse.CurrentShieldCapacity
                };

                if (vse.Definition.IsMultiSlice)
                {
                    // Each slice is saved with its value, remaining time and total duration, so
                    // the restore can rebuild it exactly.
                    for (int j = 0; j < vse.Slices.Count; j++)
                    {
                        StatusEffectSlice slice = vse.Slices[j];
                        saved.Slices.Add(new SavedSliceData
                        {
                            Value = slice.Value,
                            DurationRemaining = slice.DurationRemaining,
                            TotalDuration = slice.TotalDuration
                        });
                    }
                }

                container.Effects.Add(saved);
            }
            else
            {
                // Standard vanilla StatusEffects
                if (se.m_ttl <= 0f) continue;
                float ttl = se.GetRemaningTime();
                if (ttl <= 0.5f) continue;

                var saved = new SavedStatusEffectData
                {
                    Name = seName,
                    RemainingTtl = ttl,
                    Variant = se.m_hitVariant
                };
                container.Effects.Add(saved);
            }
        }

        if (container.Effects.Count > 0)
        {
            try
            {
                // JsonUtility writes the public fields of the [Serializable] container classes.
                string json = JsonUtility.ToJson(container);
                __instance.m_customData[CustomDataKey] = json;
            }
            catch (Exception ex)
            {
                // If serialization fails, the key keeps whatever value it held before this save.
                VikingLibPlugin.Log?.LogWarning($"[VikingLib] Failed to serialize status effects: {ex.Message}");
            }
        }
        else
        {
            // The key is also removed when every active effect was filtered out.
            __instance.m_customData.Remove(CustomDataKey);
        }
    }

    /// <summary>
    /// Postfix patch on Player.OnSpawned to deserialize and restore saved status effects after the player is fully spawned.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    [HarmonyPostfix]
    public static void PostfixPlayerOnSpawned(Player __instance)
    {
        if (!ModConfig.ModEnabled.Value || !ModConfig.PersistStatusEffectsAcrossLogout.Value) return;

        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (__instance.m_customData == null) return;
        // A missing or empty value means there is nothing to restore.
        if (!__instance.m_customData.TryGetValue(CustomDataKey, out string json) || string.IsNullOrEmpty(json))
        {
            return;
        }

        // Remove the key immediately to prevent duplicates on rapid recalls
        __instance.m_customData.Remove(CustomDataKey);

        SavedStatusEffectsContainer container;
        try
        {
            // Malformed JSON is logged and dropped. The key is already gone, so it will not be
            // tried again.
            container = JsonUtility.FromJson<SavedStatusEffectsContainer>(json);
        }
        catch (Exception ex)
        {
            VikingLibPlugin.Log?.LogWarning($"[VikingLib] Failed to deserialize saved status effects: {ex.Message}");
            return;
        }

        if (container == null || container.Effects == null || container.Effects.Count == 0) return;

        SEMan seman = __instance.GetSEMan();
        if (seman == null) return;

        bool appliedAny = false;

        for (int i = 0; i < container.Effects.Count; i++)
        {
            SavedStatusEffectData saved = container.Effects[i];
            if (string.IsNullOrEmpty(saved.Name)) continue;
            
            // Effects with 0.5 seconds or less and no slices are skipped, while sliced effects are
            // restored even when their main timer is low.
            if (saved.RemainingTtl <= 0.5f && (saved.Slices == null || saved.Slices.Count == 0)) continue;

            int hash = saved.Name.GetStableHashCode();
            // The name's stable hash is the lookup key. An effect the player already has is not
            // added a second time.
            if (seman.HaveStatusEffect(hash)) continue;

            StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            if (prefab == null)
            {
                // Effects not in ObjectDB are looked up by name in StatusEffectRegistry.
                prefab = StatusEffectRegistry.GetStatusEffect(saved.Name);
            }

            if (prefab == null)
            {
                VikingLibPlugin.Log?.LogWarning($"[VikingLib] Could not find prefab for persisted status effect '{saved.Name}'. Skipping.");
                continue;
            }

            // The effect is re-added with its saved hit variant.
            StatusEffect liveSe = seman.AddStatusEffect(prefab, false, 0, 0f, saved.Variant);
            if (liveSe != null)
            {
                appliedAny = true;
                float timeOffset = 0f;

                if (liveSe.m_ttl > 0f)
                {
                    // timeOffset is the part of the full ttl already used. For example, a ttl of
                    // 300 with 120 saved gives 180. The clamp keeps the offset between 0 and ttl,
                    // so a saved time longer than the prefab's ttl gives 0.
                    timeOffset = Mathf.Clamp(liveSe.m_ttl - saved.RemainingTtl, 0f, liveSe.m_ttl);
                    liveSe.SetDuration(timeOffset);
                }

                // Effects without a ttl pass an offset of 0 to RestoreState.
                if (liveSe is VikingStatusEffect vse)
                {
                    // Restore custom states and capacities
                    vse.RestoreState(saved.Stacks, saved.Charges, saved.ShieldCapacity, timeOffset);

                    // Restore custom slices if any
                    if (saved.Slices != null && saved.Slices.Count > 0)
                    {
                        // Existing slices are cleared first, so only the saved slices remain.
                        vse.ClearSlices();
                        for (int j = 0; j < saved.Slices.Count; j++)
                        {
                            SavedSliceData sliceData = saved.Slices[j];
                            StatusEffectSlice restored = vse.AddSlice(sliceData.Value, sliceData.DurationRemaining);
                            // AddSlice takes only the value and remaining time, so the total
                            // duration is written afterwards.
                            restored.TotalDuration = sliceData.TotalDuration;
                        }
                    }
                }
            }
        }

        if (appliedAny)
        {
            // The adapters sync only when at least one effect was re-added.
            VanillaStatusEffectAdapter.SyncStatusEffects(__instance);
            VanillaFoodAdapter.SyncFood(__instance);
        }
    }

    /// <summary>
    /// Postfix patch on Character.OnDeath to wipe saved status effects on player death (softdeath penalty).
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPostfix]
    public static void PostfixCharacterOnDeath(Character __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        if (__instance is Player player && player.m_customData != null)
        {
            // Deleting the key on death means a later spawn restores nothing from before the
            // death.
            player.m_customData.Remove(CustomDataKey);
        }
    }

    /// <summary>
    /// Entries are compared with the clone-stripped name, ignoring case. Any effect in this list is
    /// never saved.
    /// </summary>
    private static readonly HashSet<string> ExcludedEffects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Wet",
        "Cold",
        "Freezing",
        "Shelter",
        "CampFire",
        "Resting",
        "Rested",
        "Smoked",
        "Encumbered",
        "SoftDeath",
        "Corpse",
        "Frost",
        "Tarred",
        "Tared"
    };
}
