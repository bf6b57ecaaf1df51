using System;
using System.Collections.Concurrent;
using BepInEx;
using HarmonyLib;
using VikingLib.Combat.Roll;
using VikingLib.Configuration;
using VikingLib.SkillSystem;
using VikingLib.Stats;

namespace VikingLib.Combat.Defense
{
    /// <summary>
    /// Registry of entity defense profiles keyed by prefab name (e.g. "Golem", "Boar", "Player").
    /// </summary>
    public static class EntityDefenseRegistry
    {
        private static readonly ConcurrentDictionary<string, EntityDefenseData> _registry =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys compare case-insensitively and must be bare prefab names, since lookups strip
        /// "(Clone)" before checking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _bloodlessPrefabs =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Skeleton"] = 1,
                ["Skeleton_Poison"] = 1,
                ["Skeleton_NoArcher"] = 1,
                ["Skeleton_Hildir"] = 1,
                ["Ghost"] = 1,
                ["Wraith"] = 1,
                ["StoneGolem"] = 1,
                ["Blob"] = 1,
                ["BlobElite"] = 1,
                ["BlobTar"] = 1,
                ["Surtling"] = 1,
                ["Charred_Melee"] = 1,
                ["Charred_Archer"] = 1,
                ["Charred_Mage"] = 1,
                ["Charred_Twitcher"] = 1
            };

        /// <summary>
        /// Explicitly marks a prefab name as bloodless/unbleedable.
        /// </summary>
        public static void RegisterBloodless(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return;
            _bloodlessPrefabs[prefabName.Trim()] = 1;
        }

        /// <summary>
        /// Determines if a prefab name, creature name, or display name is explicitly bloodless.
        /// </summary>
        public static bool IsBloodless(string? nameOrPrefab)
        {
            if (string.IsNullOrWhiteSpace(nameOrPrefab)) return false;
            // Removes every "(Clone)" occurrence, not just a trailing one, before trimming.
            string cleaned = nameOrPrefab!.Replace("(Clone)", "").Trim();
            return _bloodlessPrefabs.ContainsKey(cleaned);
        }

        /// <summary>
        /// Determines if a character is bloodless based on its prefab name, internal name, or slash damage immunity.
        /// </summary>
        public static bool IsBloodless(Character? character)
        {
            if (character == null) return false;

            // Check prefab name
            try
            {
                if (character.gameObject != null)
                {
                    string prefabName = Utils.GetPrefabName(character.gameObject);
                    if (IsBloodless(prefabName)) return true;
                }
            }
            catch (Exception) { }

            // Check creature name
            if (IsBloodless(character.m_name)) return true;

            // Check Unity GameObject name
            try
            {
                if (IsBloodless(character.name)) return true;
            }
            catch (Exception) { }

            // Check slash damage modifier immunity
            try
            {
                // Any character immune to slash counts as bloodless even if its name is not
                // listed.
                if (character.GetDamageModifiers().m_slash == HitData.DamageModifier.Immune)
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Determines if a character can bleed (has blood, not dead, and has a positive bleeding resistance stat).
        /// </summary>
        public static bool CanBleed(Character? character)
        {
            if (character == null) return false;

            // 1. Dead characters cannot bleed
            try
            {
                // If IsDead throws, the check is skipped and the character is treated as alive.
                if (character.IsDead()) return false;
            }
            catch (Exception) { }

            // 2. Bloodless characters are immune
            if (IsBloodless(character)) return false;

            // 3. Check bleeding resistance stat (CharacterStatType.ResistanceBleed)
            var bleedingResistance = CharacterStatManager.Evaluate(character, CharacterStatType.ResistanceBleed);
            // The threshold treats a bleed resistance stat at or near 0 as immune; it has to be
            // positive to bleed.
            return bleedingResistance > 0.001f;
        }

        /// <summary>
        /// Registers a defense profile for a given prefab.
        /// </summary>
        public static void Register(string prefabName, EntityDefenseData defenseData)
        {
            if (string.IsNullOrWhiteSpace(prefabName) || defenseData == null)
                return;

            // Keys are trimmed and case-insensitive; registering the same name again replaces the
            // earlier profile.
            _registry[prefabName.Trim()] = defenseData;
        }

        /// <summary>
        /// Attempts to get a registered defense profile by prefab name.
        /// </summary>
        public static bool TryGet(string prefabName, out EntityDefenseData? data)
        {
            // The name is not trimmed or stripped of "(Clone)" here, unlike in Register and
            // IsBloodless.
            return _registry.TryGetValue(prefabName, out data);
        }

        /// <summary>
        /// Retrieves the resolved defense profile for any Character instance.
        /// Automatically derives player armor, world-level scaled base creature AC, and elemental armor proxies.
        /// </summary>
        public static EntityDefenseData GetDefense(Character? character)
        {
            if (character == null)
            {
                return new EntityDefenseData(0f, 0f);
            }

            string prefabName = Utils.GetPrefabName(character.gameObject);

            // 1. Registered explicit defense overrides take the highest priority
            if (_registry.TryGetValue(prefabName, out EntityDefenseData? registered) && registered != null)
            {
                // The stored profile is never returned directly, so callers can edit the result
                // without changing the registry.
                return CloneWithLiveCharacterState(registered, character);
            }

            // 2. Vanilla derived defense
            EntityDefenseData data = new EntityDefenseData(0f, 0f);

            if (character.IsPlayer())
            {
                data.PhysicalArmor = character.GetBodyArmor();
                float ratio = ModConfig.ElementalArmorAbsorptionRatio?.Value ?? 1.0f;
                // Example: 40 body armor at ratio 0.5 gives 20 magic armor; a missing config entry
                // falls back to ratio 1.
                data.MagicArmor = data.PhysicalArmor * ratio;
            }
            else if (Game.m_worldLevel > 0 && Game.instance != null)
            {
                // World level scaling for AI entities
                data.PhysicalArmor = Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC;
                float ratio = ModConfig.ElementalArmorAbsorptionRatio?.Value ?? 1.0f;
                data.MagicArmor = data.PhysicalArmor * ratio;
            }

            // Populate vanilla damage modifiers mapping
            try
            {
                var mods = GetSafeDamageModifiers(character);
                // Vanilla modifiers write all ten types, so every resistance key is present after
                // this unless it throws.
                PopulateFromVanillaModifiers(data, mods);
            }
            catch
            {
                // Ignore damage modifier extraction errors gracefully
            }

            return data;
        }

        /// <summary>
        /// Retrieves the resolved defense profile for a WearNTear structure.
        /// </summary>
        public static EntityDefenseData GetDefense(WearNTear? wearNTear)
        {
            if (wearNTear == null)
            {
                return new EntityDefenseData(0f, 0f);
            }

            EntityDefenseData data = new EntityDefenseData(0f, 0f);

            try
            {
                var mods = wearNTear.m_damages;
                PopulateFromVanillaModifiers(data, mods);
            }
            catch
            {
                // Ignore errors
            }

            // Apply explicit overrides
            string prefabName = Utils.GetPrefabName(wearNTear.gameObject);
            if (_registry.TryGetValue(prefabName, out EntityDefenseData? overrides) && overrides != null)
            {
                // For structures the registry entry is merged on top of the vanilla values rather
                // than replacing them.
                MergeOverrides(data, overrides);
            }

            return data;
        }

        /// <summary>
        /// Retrieves the resolved defense profile for any IDestructible (TreeBase, TreeLog, Destructible, MineRock, MineRock5).
        /// </summary>
        public static EntityDefenseData GetDefense(IDestructible? destructible)
        {
            if (destructible == null)
            {
                return new EntityDefenseData(0f, 0f);
            }

            // Dispatch to specialized methods if possible
            if (destructible is Character character)
            {
                // Characters and structures are sent to their own overloads, so they get the same
                // result as calling those directly.
                return GetDefense(character);
            }
            if (destructible is WearNTear wnt)
            {
                return GetDefense(wnt);
            }

            // Fallback static/resource defense profile for vanilla destructible types without armor
            EntityDefenseData data = new EntityDefenseData(0f, 0f);
            HitData.DamageModifiers? mods = null;

            if (destructible is TreeBase tb)
            {
                mods = tb.m_damageModifiers;
            }
            else if (destructible is TreeLog tl)
            {
                mods = tl.m_damages;
            }
            else if (destructible is Destructible d)
            {
                mods = d.m_damages;
            }
            else if (destructible is MineRock mr)
            {
                mods = mr.m_damageModifiers;
            }
            else if (destructible is MineRock5 mr5)
            {
                mods = mr5.m_damageModifiers;
            }

            // Types not listed above keep mods null and get only zero armor plus any registry
            // override.
            if (mods.HasValue)
            {
                try
                {
                    PopulateFromVanillaModifiers(data, mods.Value);
                }
                catch
                {
                    // Ignore errors
                }
            }

            // Apply explicit overrides
            if (destructible is UnityEngine.Component comp)
            {
                string prefabName = Utils.GetPrefabName(comp.gameObject);
                if (_registry.TryGetValue(prefabName, out EntityDefenseData? overrides) && overrides != null)
                {
                    MergeOverrides(data, overrides);
                }
            }

            return data;
        }

        /// <summary>
        /// Converts a vanilla Valheim HitData.DamageModifier to a VikingLib standard float multiplier.
        /// </summary>
        public static float ToFloatMultiplier(HitData.DamageModifier mod)
        {
            return mod switch
            {
                HitData.DamageModifier.Immune => 0f,
                HitData.DamageModifier.Ignore => 0f,
                HitData.DamageModifier.VeryResistant => 0.25f,
                HitData.DamageModifier.Resistant => 0.50f,
                HitData.DamageModifier.SlightlyResistant => 0.75f,
                HitData.DamageModifier.Normal => 1.00f,
                HitData.DamageModifier.SlightlyWeak => 1.25f,
                HitData.DamageModifier.Weak => 1.50f,
                HitData.DamageModifier.VeryWeak => 2.00f,
                _ => 1.00f
            };
        }

        /// <summary>
        /// Converts a VikingLib standard float multiplier to a vanilla Valheim HitData.DamageModifier enum.
        /// Uses thresholds to resolve closest enum match.
        /// </summary>
        public static HitData.DamageModifier ToVanillaModifier(float multiplier)
        {
            // The checks run in order, so a multiplier in (0.75, 1.25) maps to Normal. Example:
            // 0.3 maps to VeryResistant, 1.5 maps to Weak.
            if (multiplier <= 0.05f) return HitData.DamageModifier.Immune;
            if (multiplier <= 0.35f) return HitData.DamageModifier.VeryResistant;
            if (multiplier <= 0.75f) return HitData.DamageModifier.Resistant;
            if (multiplier >= 1.75f) return HitData.DamageModifier.VeryWeak;
            if (multiplier >= 1.25f) return HitData.DamageModifier.Weak;
            return HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// Overwrites each of the ten types, so it must run before any registry values are merged
        /// in.
        /// </summary>
        private static void PopulateFromVanillaModifiers(EntityDefenseData data, HitData.DamageModifiers mods)
        {
            data.SetResistance(DamageType.Blunt, ToFloatMultiplier(mods.m_blunt));
            data.SetResistance(DamageType.Slash, ToFloatMultiplier(mods.m_slash));
            data.SetResistance(DamageType.Pierce, ToFloatMultiplier(mods.m_pierce));
            data.SetResistance(DamageType.Chop, ToFloatMultiplier(mods.m_chop));
            data.SetResistance(DamageType.Pickaxe, ToFloatMultiplier(mods.m_pickaxe));
            data.SetResistance(DamageType.Fire, ToFloatMultiplier(mods.m_fire));
            data.SetResistance(DamageType.Frost, ToFloatMultiplier(mods.m_frost));
            data.SetResistance(DamageType.Lightning, ToFloatMultiplier(mods.m_lightning));
            data.SetResistance(DamageType.Poison, ToFloatMultiplier(mods.m_poison));
            data.SetResistance(DamageType.Spirit, ToFloatMultiplier(mods.m_spirit));
        }

        private static EntityDefenseData Clone(EntityDefenseData source)
        {
            var clone = new EntityDefenseData(source.PhysicalArmor, source.MagicArmor);
            foreach (var kvp in source.TypeArmorOverrides)
            {
                clone.TypeArmorOverrides[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in source.Resistances)
            {
                clone.Resistances[kvp.Key] = kvp.Value;
            }
            return clone;
        }

        private static HitData.DamageModifiers GetSafeDamageModifiers(Character character)
        {
            try
            {
                // Character.GetDamageModifiers uses status effects when a SEMan is available.
                if (character.GetSEMan() != null)
                {
                    return character.GetDamageModifiers();
                }
            }
            catch
            {
                // Fall back to the character's instance modifiers.
            }

            // The clone keeps the defaults from the character's own modifiers without any status
            // effect changes.
            return character.m_damageModifiers.Clone();
        }

        private static EntityDefenseData CloneWithLiveCharacterState(EntityDefenseData registered, Character character)
        {
            var data = new EntityDefenseData(0f, 0f);

            float ratio = ModConfig.ElementalArmorAbsorptionRatio?.Value ?? 1.0f;

            if (character.IsPlayer())
            {
                // For players, registered armor is added to worn body armor, and magic armor falls
                // back to the ratio when none is registered.
                data.PhysicalArmor = registered.PhysicalArmor + character.GetBodyArmor();
                data.MagicArmor = registered.MagicArmor > 0f ? registered.MagicArmor : data.PhysicalArmor * ratio;
            }
            else
            {
                data.PhysicalArmor = registered.PhysicalArmor;
                data.MagicArmor = registered.MagicArmor;

                // A creature registered with no physical armor still gets world-level armor, the
                // same as an unregistered one.
                if (data.PhysicalArmor <= 0f && Game.m_worldLevel > 0 && Game.instance != null)
                {
                    data.PhysicalArmor = Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC;
                }

                if (data.MagicArmor <= 0f && data.PhysicalArmor > 0f && ratio > 0f)
                {
                    data.MagicArmor = data.PhysicalArmor * ratio;
                }
            }

            try
            {
                PopulateFromVanillaModifiers(data, GetSafeDamageModifiers(character));
            }
            catch
            {
                // Keep registered resistances if live Character modifiers are unavailable.
            }

            // Merging last lets registered resistances and type overrides beat live vanilla
            // modifiers.
            float physicalArmor = data.PhysicalArmor;
            float magicArmor = data.MagicArmor;
            MergeOverrides(data, registered);
            data.PhysicalArmor = physicalArmor;
            data.MagicArmor = magicArmor;
            return data;
        }

        private static void MergeOverrides(EntityDefenseData target, EntityDefenseData overrides)
        {
            // Zero or negative registered armor never overwrites a target value, so a registry
            // entry cannot force armor down to 0.
            if (overrides.PhysicalArmor > 0f) target.PhysicalArmor = overrides.PhysicalArmor;
            if (overrides.MagicArmor > 0f) target.MagicArmor = overrides.MagicArmor;

            foreach (var kvp in overrides.TypeArmorOverrides)
            {
                target.TypeArmorOverrides[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in overrides.Resistances)
            {
                target.Resistances[kvp.Key] = kvp.Value;
            }
        }
    }
}
