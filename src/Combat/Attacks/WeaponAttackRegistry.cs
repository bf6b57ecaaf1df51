/*
 * Resolves the attack profile used for a weapon and tracks the attack details of each hit. A
 * static constructor seeds category and per-item profiles. GetProfile looks up a weapon by drop
 * prefab name, then item name token, then skill category; if none matches, it builds a profile
 * from the weapon's attack data and caches it. The stored shared instance is returned, except for
 * weapons lacking a secondary attack, which receive a copy without secondary steps. Separately,
 * RegisterHitAttack and TryGetHitAttack attach a WeaponAttackInfo to an individual HitData object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VikingLib.Combat.Attacks
{
    public static class WeaponAttackRegistry
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Club" and "club" are one entry. The map holds
        /// category keys, prefab names, item name tokens and cached synthesized profiles, and a
        /// single profile object may sit under several keys.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WeaponAttackProfile> _registeredProfiles = new ConcurrentDictionary<string, WeaponAttackProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by HitData object identity. The table does not keep a HitData alive, so an entry
        /// goes away once its hit is garbage-collected.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, WeaponAttackInfo> _activeHitAttacks = new ConditionalWeakTable<HitData, WeaponAttackInfo>();

        static WeaponAttackRegistry()
        {
            // Runs once before the first static member is used, so GetProfile always sees the
            // canonical entries.
            RegisterCanonicalProfiles();
        }

        public static void Register(string key, WeaponAttackProfile profile)
        {
            // Invalid calls are ignored. A valid key replaces any existing profile, including a
            // canonical one or one cached by GetProfile.
            if (string.IsNullOrEmpty(key) || profile == null) return;
            _registeredProfiles[key] = profile;
        }

        public static void RegisterHitAttack(HitData hit, WeaponAttackInfo info)
        {
            if (hit == null || info == null) return;
            // ConditionalWeakTable.Add throws when the key already exists. Removing the old entry
            // first lets a second registration for the same hit replace the first.
            _activeHitAttacks.Remove(hit);
            _activeHitAttacks.Add(hit, info);
        }

        public static bool TryGetHitAttack(HitData hit, out WeaponAttackInfo info)
        {
            info = null;
            // Returns false, with info left null, for a null hit or one that was never registered.
            if (hit == null) return false;
            return _activeHitAttacks.TryGetValue(hit, out info);
        }

        public static WeaponAttackProfile GetProfile(ItemDrop.ItemData weapon)
        {
            // A null weapon or null shared data yields a fresh one-step profile (primary_1 at 1
            // with cleave 0.375). That profile is neither cached nor stripped.
            if (weapon?.m_shared == null)
            {
                var fallback = new WeaponAttackProfile();
                fallback.AddStep("primary_1", 1f, 0.375f);
                return fallback;
            }

            WeaponAttackProfile profile = null;

            string prefabName = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            // The lookup order is drop prefab name, then the m_name token, then the category key.
            // The first match wins, so a per-item entry overrides its category profile.
            if (string.IsNullOrEmpty(prefabName) || !_registeredProfiles.TryGetValue(prefabName, out profile))
            {
                string localizedName = weapon.m_shared.m_name;
                if (string.IsNullOrEmpty(localizedName) || !_registeredProfiles.TryGetValue(localizedName, out profile))
                {
                    string categoryKey = GetCategoryKey(weapon);
                    // An empty category key, returned for an unlisted skill, skips straight to
                    // synthesis.
                    if (string.IsNullOrEmpty(categoryKey) || !_registeredProfiles.TryGetValue(categoryKey, out profile))
                    {
                        profile = SynthesizeFromNativeAttack(weapon);
                        // Only synthesized profiles are cached, under the prefab name or else the
                        // m_name token, so later calls for that item match at the first or second
                        // lookup. Category matches are not cached per item.
                        string cacheKey = !string.IsNullOrEmpty(prefabName) ? prefabName : localizedName;
                        if (!string.IsNullOrEmpty(cacheKey))
                        {
                            _registeredProfiles[cacheKey] = profile;
                        }
                    }
                }
            }

            // If the selected weapon has no secondary attack, strip any "secondary" step from the profile
            if (!weapon.HaveSecondaryAttack() && profile.HasSecondary)
            {
                // A new profile is built on each such call, so the shared registered profile is
                // never modified. Only a plain "secondary" key triggers this branch, but once it
                // runs, keys starting with "secondary_" are dropped as well.
                var stripped = new WeaponAttackProfile();
                foreach (var kvp in profile.Steps)
                {
                    if (!kvp.Key.Equals("secondary", StringComparison.OrdinalIgnoreCase) && !kvp.Key.StartsWith("secondary_", StringComparison.OrdinalIgnoreCase))
                    {
                        // AddStep copies only the multiplier and cleave. The assignments below
                        // copy the other listed properties, and any property not listed is not
                        // carried over.
                        stripped.AddStep(kvp.Key, kvp.Value.DefaultMultiplier, kvp.Value.Cleave);
                        // Copy overrides from source step
                        var srcStep = kvp.Value;
                        // GetStep returns the instance that AddStep just stored, so these writes
                        // land in the stripped profile.
                        var dstStep = stripped.GetStep(kvp.Key);
                        dstStep.OverrideDamageType = srcStep.OverrideDamageType;
                        dstStep.OnHitStatusEffect = srcStep.OnHitStatusEffect;
                        dstStep.StatusEffectDuration = srcStep.StatusEffectDuration;
                        dstStep.StatusEffectValue = srcStep.StatusEffectValue;
                        dstStep.ForceMultiplier = srcStep.ForceMultiplier;
                        dstStep.StaggerMultiplier = srcStep.StaggerMultiplier;
                        dstStep.StaminaCost = srcStep.StaminaCost;
                        dstStep.EitrCost = srcStep.EitrCost;
                        dstStep.TraitLabel = srcStep.TraitLabel;
                        dstStep.TraitValue = srcStep.TraitValue;
                        foreach (var m in srcStep.TypeMultipliers)
                        {
                            // Per-type overrides are reapplied onto the new step one entry at a
                            // time.
                            dstStep.SetMultiplier(m.Key, m.Value);
                        }
                    }
                }
                return stripped;
            }

            // The stored instance itself is returned. Changes a caller makes to it therefore
            // affect every later lookup that resolves to that key or to any key sharing the
            // object.
            return profile;
        }

        /// <summary>
        /// Requires weapon.m_shared to be non-null. The result is not cached here; only GetProfile
        /// caches it.
        /// </summary>
        public static WeaponAttackProfile SynthesizeFromNativeAttack(ItemDrop.ItemData weapon)
        {
            var profile = new WeaponAttackProfile();

            var prim = weapon.m_shared.m_attack;
            var sec = weapon.m_shared.m_secondaryAttack;

            if (prim != null)
            {
                int chainLevels = prim.m_attackChainLevels;
                // Multipliers at or below 0.01 are treated as unset: the base falls back to 1 and
                // the finisher to 2.
                float baseMult = prim.m_damageMultiplier > 0.01f ? prim.m_damageMultiplier : 1f;
                float finisherMult = prim.m_lastChainDamageMultiplier > 0.01f ? prim.m_lastChainDamageMultiplier : 2f;

                // Cleave is 0 for projectile attacks and for bow or crossbow weapons. Otherwise it
                // is 0.375 when m_lowerDamagePerHit is set and 1 when it is not.
                float defaultPrimCleave = (prim.m_attackType == Attack.AttackType.Projectile ||
                                           prim.m_attackType == Attack.AttackType.TriggerProjectile ||
                                           prim.m_attackProjectile != null ||
                                           weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                                           weapon.m_shared.m_skillType == Skills.SkillType.Bows ||
                                           weapon.m_shared.m_skillType == Skills.SkillType.Crossbows) ? 0f :
                                          (prim.m_lowerDamagePerHit ? 0.375f : 1f);

                // For example, chain levels 3, damage multiplier 1.2 and last-chain multiplier 2.5
                // give primary_1 = 1.2, primary_2 = 1.2 and primary_3 = 2.5. Chain levels of 0 or
                // 1 give only primary_1 at the base multiplier and ignore the finisher.
                if (chainLevels > 1)
                {
                    for (int i = 1; i < chainLevels; i++)
                    {
                        profile.AddStep($"primary_{i}", baseMult, defaultPrimCleave);
                    }
                    profile.AddStep($"primary_{chainLevels}", finisherMult, defaultPrimCleave);
                }
                else
                {
                    profile.AddStep("primary_1", baseMult, defaultPrimCleave);
                }
            }
            else
            {
                // A missing primary attack still produces primary_1, so every synthesized profile
                // has at least that step.
                profile.AddStep("primary_1", 1f, 0.375f);
            }

            // A secondary attack counts only when it has an animation name. Its cleave check looks
            // at projectile settings but not at the weapon's item or skill type.
            if (sec != null && !string.IsNullOrEmpty(sec.m_attackAnimation))
            {
                float secMult = sec.m_damageMultiplier > 0.01f ? sec.m_damageMultiplier : 1f;

                float defaultSecCleave = (sec.m_attackType == Attack.AttackType.Projectile ||
                                          sec.m_attackType == Attack.AttackType.TriggerProjectile ||
                                          sec.m_attackProjectile != null) ? 0f :
                                         (sec.m_lowerDamagePerHit ? 0.375f : 1f);

                profile.AddStep("secondary", secMult, defaultSecCleave);
            }

            return profile;
        }

        private static string GetCategoryKey(ItemDrop.ItemData weapon)
        {
            // The Torch item type is checked before the skill switch, so a torch maps to
            // category_torch whatever its skill.
            if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                return "category_torch";

            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords: return "category_sword";
                // Clubs and axes split on the two-handed item type: sledge versus mace, and
                // battleaxe versus axe.
                case Skills.SkillType.Clubs: return weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? "category_sledge" : "category_mace";
                case Skills.SkillType.Knives: return "category_knife";
                case Skills.SkillType.Polearms: return "category_atgeir";
                case Skills.SkillType.Axes: return weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ? "category_battleaxe" : "category_axe";
                case Skills.SkillType.Spears: return "category_spear";
                case Skills.SkillType.Bows: return "category_bow";
                case Skills.SkillType.Crossbows: return "category_crossbow";
                case Skills.SkillType.Unarmed: return "category_unarmed";
                // Unlisted skills return an empty key, which GetProfile treats as having no
                // category.
                default: return "";
            }
        }

        /// <summary>
        /// Every non-final primary step gets 1. A secondaryMult of 0 adds no secondary step, which
        /// applies to club, torch, bow, crossbow and sledge.
        /// </summary>
        private static void RegisterCanonicalProfiles()
        {
            var sword = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 3f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            _registeredProfiles["category_sword"] = sword;

            var mace = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 2.5f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            _registeredProfiles["category_mace"] = mace;

            var club = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 0f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            // The club profile is one instance under two keys, so a change through either key
            // affects both. The torch profile is shared the same way across four keys.
            _registeredProfiles["Club"] = club;
            _registeredProfiles["$item_club"] = club;

            var torch = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 0f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            _registeredProfiles["category_torch"] = torch;
            _registeredProfiles["Torch"] = torch;
            _registeredProfiles["$item_torch"] = torch;
            _registeredProfiles["$item_torchmist"] = torch;

            var knife = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 3f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            _registeredProfiles["category_knife"] = knife;

            var atgeir = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 1f, primaryCleave: 0.375f, secondaryCleave: 1f);
            _registeredProfiles["category_atgeir"] = atgeir;

            var battleaxe = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 0.5f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            _registeredProfiles["category_battleaxe"] = battleaxe;

            var axe = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 1.5f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            // This works only because secondaryMult is above 0.01, so CreateProfile added the
            // "secondary" step. With a zero multiplier, this indexer would throw
            // KeyNotFoundException.
            axe.Steps["secondary"].OverrideDamageType = DamageType.Slash;
            _registeredProfiles["category_axe"] = axe;

            // A chain level of 1 gives a single primary_1 at 1, so finisherMult has no effect
            // here.
            var spear = CreateProfile(chainLevels: 1, finisherMult: 1f, secondaryMult: 1.5f, primaryCleave: 0.375f, secondaryCleave: 0f);
            _registeredProfiles["category_spear"] = spear;

            var bow = CreateProfile(chainLevels: 1, finisherMult: 1f, secondaryMult: 0f, primaryCleave: 0f, secondaryCleave: 0f);
            _registeredProfiles["category_bow"] = bow;

            var crossbow = CreateProfile(chainLevels: 1, finisherMult: 1f, secondaryMult: 0f, primaryCleave: 0f, secondaryCleave: 0f);
            _registeredProfiles["category_crossbow"] = crossbow;

            var sledge = CreateProfile(chainLevels: 1, finisherMult: 1f, secondaryMult: 0f, primaryCleave: 1f, secondaryCleave: 1f);
            _registeredProfiles["category_sledge"] = sledge;

            var unarmed = CreateProfile(chainLevels: 3, finisherMult: 2f, secondaryMult: 2f, primaryCleave: 0.375f, secondaryCleave: 0.375f);
            // Depends, like the axe override, on secondaryMult 2 having created the "secondary"
            // step.
            unarmed.Steps["secondary"].OverrideDamageType = DamageType.Blunt;
            _registeredProfiles["category_unarmed"] = unarmed;
        }

        /// <summary>
        /// Unlike SynthesizeFromNativeAttack, non-final primary steps always get 1 and no fallback
        /// applies to small values. For example, chainLevels 3, finisherMult 2 and secondaryMult 3
        /// give primary_1 = 1, primary_2 = 1, primary_3 = 2 and secondary = 3.
        /// </summary>
        private static WeaponAttackProfile CreateProfile(int chainLevels, float finisherMult, float secondaryMult, float primaryCleave = 0.375f, float secondaryCleave = 0.375f)
        {
            var profile = new WeaponAttackProfile();

            if (chainLevels > 1)
            {
                for (int i = 1; i < chainLevels; i++)
                {
                    profile.AddStep($"primary_{i}", 1f, primaryCleave);
                }
                profile.AddStep($"primary_{chainLevels}", finisherMult, primaryCleave);
            }
            else
            {
                profile.AddStep("primary_1", 1f, primaryCleave);
            }

            // A multiplier at or below 0.01 means the profile gets no secondary step.
            if (secondaryMult > 0.01f)
            {
                profile.AddStep("secondary", secondaryMult, secondaryCleave);
            }

            return profile;
        }
    }
}
