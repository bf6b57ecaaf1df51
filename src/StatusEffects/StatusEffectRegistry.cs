using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingLib.Combat;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// Central static registry of VikingLib status effect definitions and their prefabs, with the
    /// API that applies, removes, charges and absorbs them on characters.
    /// </summary>
    public static class StatusEffectRegistry
    {
        /// <summary>
        /// Keys are definition names and compare case-insensitively, so "se_bleed" finds "SE_Bleed".
        /// </summary>
        private static readonly ConcurrentDictionary<string, VikingStatusEffectDefinition> _definitions = new ConcurrentDictionary<string, VikingStatusEffectDefinition>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, VikingStatusEffect> _prefabs = new ConcurrentDictionary<string, VikingStatusEffect>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Finds a definition by its name, or else by its display name; null if unknown.</summary>
        public static VikingStatusEffectDefinition? GetDefinition(string nameOrId)
        {
            if (_definitions.TryGetValue(nameOrId, out var def))
            {
                return def;
            }

            return _definitions.Values.FirstOrDefault(d => string.Equals(d.DisplayName, nameOrId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Returns a copy of all definitions, sorted by name.</summary>
        public static IReadOnlyCollection<VikingStatusEffectDefinition> GetAllDefinitions()
        {
            return _definitions.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Stores the definition and its prefab, and adds the prefab to the game's ObjectDB when one
        /// exists, so lookups by name hash find it. Registering a name again replaces the old entry.
        /// </summary>
        public static VikingStatusEffect Register(VikingStatusEffectDefinition definition)
        {
            var prefab = CreateInstance();
            prefab.Initialize(definition);
            _definitions[definition.Name] = definition;
            _prefabs[definition.Name] = prefab;

            var db = ObjectDB.instance;
            if (db != null)
            {
                db.m_StatusEffects.RemoveAll(se => se != null && se.name == definition.Name);
                db.m_StatusEffects.Add(prefab);
            }

            return prefab;
        }

        /// <summary>Creates an uninitialized effect; the caller runs Initialize on it.</summary>
        public static VikingStatusEffect CreateInstance()
        {
            return ScriptableObject.CreateInstance<VikingStatusEffect>();
        }

        /// <summary>The registered prefab for a name, or null.</summary>
        public static VikingStatusEffect? GetStatusEffect(string name)
        {
            _prefabs.TryGetValue(name, out var prefab);
            return prefab;
        }

        /// <summary>
        /// Adds the effect to the target, or reapplies it when active: each stack is one more
        /// application under the stack policy (one default slice for slice effects). A duration
        /// above 0 replaces the default lifetime. Returns null when the name is unknown or the game
        /// refused the effect.
        /// </summary>
        public static VikingStatusEffect? Apply(Character target, string nameOrId, int stacks, float duration)
        {
            var def = GetDefinition(nameOrId);
            if (def == null)
            {
                return null;
            }

            if (def.IsMultiSlice)
            {
                VikingStatusEffect? result = null;
                float value = def.InitialShieldCapacity > 0 ? def.InitialShieldCapacity : def.DefaultSliceValue;
                for (int i = 0; i < Mathf.Max(1, stacks); i++)
                {
                    result = ApplySlice(target, def.Name, value, duration > 0 ? duration : -1f);
                }
                return result;
            }

            var existing = FindActive(target, def);
            var vse = existing ?? AddToTarget(target, def);
            if (vse == null)
            {
                return null;
            }

            // A newly added effect already holds its first stack.
            for (int i = existing == null ? 1 : 0; i < stacks; i++)
            {
                vse.ResetTime();
            }

            if (duration > 0)
            {
                vse.m_ttl = duration;
                vse.m_time = 0;
            }

            return vse;
        }

        /// <summary>Removes the active effect from the target; false when it was not active.</summary>
        public static bool Remove(Character target, string nameOrId)
        {
            var def = GetDefinition(nameOrId);
            var vse = def != null ? FindActive(target, def) : null;
            if (vse == null)
            {
                return false;
            }

            return target.GetSEMan().RemoveStatusEffect(vse, false);
        }

        /// <summary>
        /// Adds one slice to a multi-slice effect, adding the effect first when it is not active (the
        /// default slice that Setup seeds is dropped, so only this slice counts). A negative duration
        /// uses the definition's default. Returns null for unknown or non-slice effects and for bleed on
        /// a target that cannot bleed.
        /// </summary>
        public static VikingStatusEffect? ApplySlice(Character target, string nameOrId, float value, float duration, Character? source = null)
        {
            var def = GetDefinition(nameOrId);
            // Bleed's own Setup refuses a target that cannot bleed, so no slice goes on one either.
            if (def == null || !def.IsMultiSlice || (def.Name == "SE_Bleed" && !VikingLib.Combat.Defense.EntityDefenseRegistry.CanBleed(target)))
            {
                return null;
            }

            var vse = FindActive(target, def);
            if (vse == null)
            {
                vse = AddToTarget(target, def);
                if (vse == null)
                {
                    return null;
                }
                vse.ClearSlices();
            }

            vse.AddSlice(value, duration, source);
            return vse;
        }

        /// <summary>
        /// Offers the trigger to every VikingLib effect on the character; each matching effect
        /// consumes count times its charges per trigger.
        /// </summary>
        public static void ConsumeCharges(Character? character, ChargeConsumeTrigger trigger, int count)
        {
            var sem = character?.GetSEMan();
            if (sem == null)
            {
                return;
            }

            // A copy, because an effect that runs out of charges removes itself from the list.
            foreach (var vse in sem.GetStatusEffects().OfType<VikingStatusEffect>().ToList())
            {
                vse.TryConsumeCharge(trigger, count * vse.Definition.ChargesConsumedPerTrigger);
            }
        }

        /// <summary>
        /// Lets each barrier effect on the hit's target absorb what is left of the damage, in the
        /// order the effects were added.
        /// </summary>
        public static void AbsorbDamage(DamageContext ctx)
        {
            var sem = ctx.Target?.GetSEMan();
            if (sem == null)
            {
                return;
            }

            foreach (var vse in sem.GetStatusEffects().OfType<VikingStatusEffect>().ToList())
            {
                float incoming = ctx.GetTotalDamage();
                if (incoming <= 0.001f)
                {
                    break;
                }

                if (vse.Definition.InitialShieldCapacity > 0f)
                {
                    ctx.AbsorbDamage(vse.AbsorbDamage(incoming), vse.m_name);
                }
            }
        }

        private static VikingStatusEffect? FindActive(Character target, VikingStatusEffectDefinition def)
        {
            return target.GetSEMan()?.GetStatusEffects().OfType<VikingStatusEffect>()
                .FirstOrDefault(se => string.Equals(se.Definition.Name, def.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Hands the game a fresh instance rather than the prefab, so the copy the game keeps never
        /// shares its slice list with the prefab or with other characters.
        /// </summary>
        private static VikingStatusEffect? AddToTarget(Character target, VikingStatusEffectDefinition def)
        {
            var fresh = CreateInstance();
            fresh.Initialize(def);
            return target.GetSEMan()?.AddStatusEffect(fresh, false, 0, 0f, 0) as VikingStatusEffect;
        }
    }
}
