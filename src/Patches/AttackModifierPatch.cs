/*
 * Harmony patches that swap the game's attack damage scaling for per-step multipliers from a
 * weapon profile, and attach a WeaponAttackInfo record to each HitData through
 * WeaponAttackRegistry. The ModifyDamage prefix sets the attack's multiplier to 1, picks the step
 * key and display name, scales the damage and creates or updates the record; its postfix restores
 * the multiplier. A transpiler on DoMeleeAttack swaps the combo constant and the
 * lower-damage-per-hit flag for config-aware calls, and injects calls that record cleave target
 * counts and log terrain hits. Projectile patches carry a record from Setup to any HitData
 * reaching Character.Damage during OnHit, and Start/Stop patches scale and reset animation speed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Attacks;
using VikingLib.Stats;

namespace VikingLib.Patches;

/// <summary>
/// A class-level HarmonyPatch with no target lets each method below name its own target method and
/// patch kind.
/// </summary>
[HarmonyPatch]
public static class AttackModifierPatch
{
    /// <summary>
    /// Each thread gets its own slot. It is set only between the Projectile.OnHit prefix and
    /// postfix, so Character.Damage calls on the same thread inside that window can pick it up. It
    /// has no initializer, so it starts as null on every thread.
    /// </summary>
    [ThreadStatic]
    private static WeaponAttackInfo _currentProjectileAttack;

    [HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
    [HarmonyPrefix]
    public static void PrefixModifyDamage(Attack __instance, HitData hitData, out float __state)
    {
        // The original multiplier is saved before any early return, so the postfix restores it on
        // every path, including when the mod is disabled.
        __state = __instance.m_damageMultiplier;

        // When disabled or given no HitData, the attack keeps its own multiplier and no record is
        // made.
        if (!Configuration.ModConfig.ModEnabled.Value || hitData == null)
        {
            return;
        }

        // The instance value is 1 only for the duration of ModifyDamage; the step multipliers
        // applied below take its place, and the postfix puts the saved value back.
        __instance.m_damageMultiplier = 1f;

        bool isSecondary = HumanoidAttackHelper.IsCurrentAttackSecondary(HumanoidAttackHelper.GetCharacter(__instance));
        int chainLvl = HumanoidAttackHelper.GetCurrentAttackChainLevel(__instance);
        ItemDrop.ItemData weapon = HumanoidAttackHelper.GetWeapon(__instance);

        string stepKey;
        if (isSecondary)
        {
            // A null weapon or shared data makes the null-conditional chain yield null, which is
            // never Unarmed, so such attacks fall back to "secondary".
            stepKey = __instance.m_attackAnimation == "knife_secondary" && weapon?.m_shared?.m_skillType == Skills.SkillType.Unarmed
                ? "secondary_pounce"
                : "secondary";
        }
        else
        {
            // The chain level is used zero-based here: level 0 gives "primary_1" and level 2 gives
            // "primary_3".
            stepKey = $"primary_{chainLvl + 1}";
        }

        WeaponAttackProfile profile = WeaponAttackRegistry.GetProfile(weapon);
        AttackStepModifiers stepMods = profile.GetStep(stepKey);

        string displayName;
        if (stepKey == "secondary_pounce")
        {
            displayName = "Claw Pounce";
        }
        else if (isSecondary)
        {
            displayName = "Secondary Attack";
        }
        else
        {
            int hitNumber = chainLvl + 1;
            // The finisher is the last chain level. With m_attackChainLevels 3 and chainLvl 2, the
            // name is "Combo Finisher (Hit 3/3)". With only 2 levels, the last hit is a finisher
            // only if its DefaultMultiplier is above 1.05: 1.1 qualifies, while 1.0 gives "Primary
            // Hit 2".
            bool hasFinisher = __instance.m_attackChainLevels > 0 && chainLvl == __instance.m_attackChainLevels - 1;
            bool hasBuff = stepMods.DefaultMultiplier > 1.05f;
            displayName = hasFinisher && (__instance.m_attackChainLevels >= 3 || hasBuff)
                ? $"Combo Finisher (Hit {hitNumber}/{__instance.m_attackChainLevels})"
                : $"Primary Hit {hitNumber}";
        }

        // This runs in the prefix, so the original ModifyDamage body sees damage already scaled by
        // the step multipliers.
        ApplyAttackStepBaseDamage(ref hitData.m_damage, stepMods);

        // A record may already exist, for example one registered by LogTerrainHit before it
        // invokes ModifyDamage. Only the step identity is refreshed, so target count, index and
        // pickaxe fields set earlier are kept.
        if (WeaponAttackRegistry.TryGetHitAttack(hitData, out WeaponAttackInfo existing))
        {
            existing.StepKey = stepKey;
            existing.DisplayName = displayName;
            existing.Weapon = weapon;
            existing.Profile = profile;
            return;
        }

        WeaponAttackInfo attack = new(stepKey, displayName, weapon, profile);
        WeaponAttackRegistry.RegisterHitAttack(hitData, attack);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
    [HarmonyPostfix]
    public static void PostfixModifyDamage(Attack __instance, float __state)
    {
        // Runs after the original even if the prefix returned early; it writes back the value
        // captured before the prefix changed anything.
        __instance.m_damageMultiplier = __state;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyPrefix]
    public static void PrefixDoAreaAttack(Attack __instance, out float __state)
    {
        // Same save-and-restore pattern as ModifyDamage. When enabled, m_lastChainDamageMultiplier
        // is 1 while DoAreaAttack runs.
        __state = __instance.m_lastChainDamageMultiplier;

        if (Configuration.ModConfig.ModEnabled.Value)
        {
            __instance.m_lastChainDamageMultiplier = 1f;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyPostfix]
    public static void PostfixDoAreaAttack(Attack __instance, float __state)
    {
        __instance.m_lastChainDamageMultiplier = __state;
    }

    /// <summary>
    /// Called by transpiled DoMeleeAttack code in place of the constant 2.0 passed to
    /// DamageTypes.Modify. When enabled it returns 1, so that Modify call leaves damage unchanged;
    /// when disabled it returns the same 2.
    /// </summary>
    public static float GetMeleeComboMultiplier()
    {
        if (Configuration.ModConfig.ModEnabled.Value)
        {
            return 1f;
        }

        return 2f; // Default vanilla multiplier
    }

    /// <summary>
    /// Replaces DoMeleeAttack's read of m_lowerDamagePerHit. When enabled it returns false so that
    /// branch of vanilla code is skipped; otherwise it returns the field as the original did.
    /// </summary>
    public static bool ShouldVanillaLowerDamagePerHit(Attack attack)
    {
        if (Configuration.ModConfig.ModEnabled.Value)
        {
            return false;
        }

        return attack.m_lowerDamagePerHit;
    }

    /// <summary>
    /// Injected into DoMeleeAttack right after HitData.m_hitCollider is stored, so it runs for each
    /// hit DoMeleeAttack builds. It records how many targets the swing reached and this hit's
    /// position among them.
    /// </summary>
    public static void AssignHitTargetCount(Attack attack, HitData hitData, List<Attack.HitPoint> hitPoints, IDestructible target, Attack.HitPoint hitPoint)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || hitData == null || hitPoints == null || attack == null)
        {
            return;
        }

        // Counts the hit points whose object has a MineRock5 or MineRock component; the count is
        // only made for pickaxe-special attacks and stays 0 otherwise.
        bool isPickaxeSpecial = attack.m_pickaxeSpecial;
        int pickaxeChunkCount = 0;
        if (isPickaxeSpecial)
        {
            for (int i = 0; i < hitPoints.Count; i++)
            {
                GameObject go = hitPoints[i].go;
                if (go != null)
                {
                    if (go.GetComponent<MineRock5>() != null || go.GetComponent<MineRock>() != null)
                    {
                        pickaxeChunkCount++;
                    }
                }
            }
        }

        // Targets are hit points with an IDestructible, plus terrain (Heightmap) objects when the
        // config flag is on. Two enemies plus the ground count 3 with the flag and 2 without.
        bool terrainReducesCleaveDamage = Configuration.ModConfig.TerrainReducesCleaveDamage.Value;
        List<Attack.HitPoint> allTargets = new List<Attack.HitPoint>();
        for (int i = 0; i < hitPoints.Count; i++)
        {
            Attack.HitPoint hp = hitPoints[i];
            if (hp.go != null)
            {
                if (hp.go.GetComponent<IDestructible>() != null)
                {
                    allTargets.Add(hp);
                }
                else if (terrainReducesCleaveDamage && hp.go.GetComponent<Heightmap>() != null)
                {
                    allTargets.Add(hp);
                }
            }
        }

        // Clamped so TargetCount is never zero, even when no hit point qualifies.
        int targetCount = allTargets.Count;
        if (targetCount < 1)
        {
            targetCount = 1;
        }

        // A direct match is tried first. Failing that, the first candidate whose collider equals
        // the HitData's collider, or whose object is the target's GameObject, is used; if nothing
        // matches, the index is 0.
        int targetIndex = allTargets.IndexOf(hitPoint);
        if (targetIndex < 0)
        {
            Component targetComponent = target as Component;
            if (targetComponent != null)
            {
                GameObject targetGo = targetComponent.gameObject;
                for (int i = 0; i < allTargets.Count; i++)
                {
                    Attack.HitPoint candidate = allTargets[i];
                    if (hitData.m_hitCollider != null && candidate.collider == hitData.m_hitCollider)
                    {
                        targetIndex = i;
                        break;
                    }

                    if (candidate.go == targetGo)
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }
        }
        if (targetIndex < 0)
        {
            targetIndex = 0;
        }

        Component targetComp = target as Component;
        bool hasMineRockComponent = targetComp != null && (
            targetComp.GetComponent<MineRock5>() != null ||
            targetComp.GetComponent<MineRock>() != null);
        // True only when the attack is pickaxe-special, at least one rock chunk was hit, and this
        // target itself carries a mine rock component.
        bool isPickaxeSpecialTarget = isPickaxeSpecial && pickaxeChunkCount > 0 && hasMineRockComponent;

        // An existing record for this HitData gets its cleave fields updated in place, keeping its
        // step key and name.
        if (WeaponAttackRegistry.TryGetHitAttack(hitData, out WeaponAttackInfo existing))
        {
            existing.TargetCount = targetCount;
            existing.TargetIndex = targetIndex;
            existing.IsPickaxeSpecial = isPickaxeSpecialTarget;
            existing.PickaxeChunkCount = pickaxeChunkCount;
            return;
        }

        // Fallback record with a coarse step key and a generic name. If the ModifyDamage prefix
        // later sees this HitData, it overwrites both while keeping the target fields set here.
        ItemDrop.ItemData weapon = HumanoidAttackHelper.GetWeapon(attack);
        WeaponAttackProfile profile = WeaponAttackRegistry.GetProfile(weapon);
        string stepKey = HumanoidAttackHelper.IsCurrentAttackSecondary(HumanoidAttackHelper.GetCharacter(attack))
            ? "secondary"
            : "primary_1";
        WeaponAttackInfo attackInfo = new(stepKey, "Primary Hit", weapon, profile)
        {
            TargetCount = targetCount,
            TargetIndex = targetIndex,
            IsPickaxeSpecial = isPickaxeSpecialTarget,
            PickaxeChunkCount = pickaxeChunkCount
        };

        WeaponAttackRegistry.RegisterHitAttack(hitData, attackInfo);
    }

    /// <summary>
    /// Injected into DoMeleeAttack's terrain branch. It does nothing unless combat tracing is on
    /// for the attacker. It builds a HitData for the ground hit, registers a record, runs
    /// ModifyDamage on it, and hands it to DamagePipeline.
    /// </summary>
    public static void LogTerrainHit(Attack attack, GameObject terrainGo, Attack.HitPoint hitPoint, List<Attack.HitPoint> hitPoints)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || attack == null || terrainGo == null || hitPoints == null)
        {
            return;
        }

        Humanoid attacker = HumanoidAttackHelper.GetCharacter(attack);
        if (!DamagePipeline.ShouldLogCombatTrace(attacker))
        {
            return;
        }

        bool terrainReducesCleaveDamage = Configuration.ModConfig.TerrainReducesCleaveDamage.Value;
        List<Attack.HitPoint> allTargets = new List<Attack.HitPoint>();
        for (int i = 0; i < hitPoints.Count; i++)
        {
            Attack.HitPoint hp = hitPoints[i];
            if (hp.go != null)
            {
                if (hp.go.GetComponent<IDestructible>() != null)
                {
                    allTargets.Add(hp);
                }
                else if (terrainReducesCleaveDamage && hp.go.GetComponent<Heightmap>() != null)
                {
                    allTargets.Add(hp);
                }
            }
        }

        int targetCount = allTargets.Count;
        if (targetCount < 1)
        {
            targetCount = 1;
        }

        int targetIndex = allTargets.IndexOf(hitPoint);
        if (targetIndex < 0)
        {
            // Terrain is only in the candidate list when the config flag is on, so the fallback
            // search only makes sense then; otherwise the index stays at the default 0.
            if (terrainReducesCleaveDamage)
            {
                for (int i = 0; i < allTargets.Count; i++)
                {
                    Attack.HitPoint candidate = allTargets[i];
                    if (hitPoint.collider != null && candidate.collider == hitPoint.collider)
                    {
                        targetIndex = i;
                        break;
                    }

                    if (candidate.go == terrainGo)
                    {
                        targetIndex = i;
                        break;
                    }
                }
            }
        }
        if (targetIndex < 0)
        {
            targetIndex = 0;
        }

        ItemDrop.ItemData weapon = HumanoidAttackHelper.GetWeapon(attack);
        WeaponAttackProfile profile = WeaponAttackRegistry.GetProfile(weapon);
        string stepKey = HumanoidAttackHelper.IsCurrentAttackSecondary(HumanoidAttackHelper.GetCharacter(attack))
            ? "secondary"
            : "primary_1";

        // The point is the mean of the accumulated points when there are any: three points summed
        // into avgPoint with count 3 give their average. Otherwise the first recorded point is
        // used.
        HitData hitData = new()
        {
            m_point = hitPoint.count > 0 ? hitPoint.avgPoint / hitPoint.count : hitPoint.firstPoint,
            m_hitCollider = hitPoint.collider
        };
        if (attacker != null)
        {
            hitData.SetAttacker(attacker);
        }
        // Uses the weapon's damage with no step scaling yet. Without a weapon the damage is all
        // zero and the skill is None.
        hitData.m_damage = weapon != null ? weapon.GetDamage() : default;
        hitData.m_skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.None;

        WeaponAttackInfo attackInfo = new(stepKey, "Terrain Hit", weapon, profile)
        {
            TargetCount = targetCount,
            TargetIndex = targetIndex
        };

        // Registered before ModifyDamage runs, so the prefix takes its existing-record branch and
        // keeps TargetCount and TargetIndex.
        WeaponAttackRegistry.RegisterHitAttack(hitData, attackInfo);

        // Run ModifyDamage to apply step base modifiers and resolve the display name
        InvokeModifyDamage(attack, hitData, 1f);

        DamagePipeline.ProcessTerrainHit(attacker, hitData, "Terrain (Ground)");
    }

    /// <summary>
    /// Built once at type initialization as an open-instance delegate whose first argument is the
    /// Attack. Calling it goes through the patched ModifyDamage, so the prefix and postfix above
    /// run.
    /// </summary>
    private static readonly Action<Attack, HitData, float> InvokeModifyDamage =
        AccessTools.MethodDelegate<Action<Attack, HitData, float>>(
            AccessTools.Method(typeof(Attack), nameof(Attack.ModifyDamage), new Type[] { typeof(HitData), typeof(float) }));

    /// <summary>
    /// Multiplies all eleven damage channels by the step's per-type multiplier. With slash 20 and a
    /// Slash multiplier of 1.5, slash becomes 30.
    /// </summary>
    public static void ApplyAttackStepBaseDamage(ref HitData.DamageTypes damage, AttackStepModifiers stepMods)
    {
        damage.m_blunt *= stepMods.GetMultiplier(DamageType.Blunt);
        damage.m_slash *= stepMods.GetMultiplier(DamageType.Slash);
        damage.m_pierce *= stepMods.GetMultiplier(DamageType.Pierce);
        damage.m_chop *= stepMods.GetMultiplier(DamageType.Chop);
        damage.m_pickaxe *= stepMods.GetMultiplier(DamageType.Pickaxe);
        damage.m_fire *= stepMods.GetMultiplier(DamageType.Fire);
        damage.m_frost *= stepMods.GetMultiplier(DamageType.Frost);
        damage.m_lightning *= stepMods.GetMultiplier(DamageType.Lightning);
        damage.m_poison *= stepMods.GetMultiplier(DamageType.Poison);
        damage.m_spirit *= stepMods.GetMultiplier(DamageType.Spirit);
        damage.m_damage *= stepMods.GetMultiplier(DamageType.TrueDamage);

        // With an override, the summed physical damage moves into one channel. For example, blunt
        // 10, slash 20, pierce 0 and fire 5 with a Fire override end as 0/0/0 physical and fire
        // 35. For a physical override the sum is assigned, which equals adding because all three
        // were just zeroed.
        if (stepMods.OverrideDamageType.HasValue)
        {
            DamageType overrideType = stepMods.OverrideDamageType.Value;
            // Migrate any existing physical amounts into the override type.
            float physTotal = damage.m_blunt + damage.m_slash + damage.m_pierce;
            damage.m_blunt = 0f;
            damage.m_slash = 0f;
            damage.m_pierce = 0f;

            switch (overrideType)
            {
                case DamageType.Blunt: damage.m_blunt = physTotal; break;
                case DamageType.Slash: damage.m_slash = physTotal; break;
                case DamageType.Pierce: damage.m_pierce = physTotal; break;
                case DamageType.Fire: damage.m_fire += physTotal; break;
                case DamageType.Frost: damage.m_frost += physTotal; break;
                case DamageType.Lightning: damage.m_lightning += physTotal; break;
                case DamageType.Poison: damage.m_poison += physTotal; break;
                case DamageType.Spirit: damage.m_spirit += physTotal; break;
                case DamageType.TrueDamage: damage.m_damage += physTotal; break;
                case DamageType.Chop: damage.m_chop += physTotal; break;
                case DamageType.Pickaxe: damage.m_pickaxe += physTotal; break;
            }
        }
    }

    /// <summary>
    /// Turns a captured stloc or ldloc into a load of the same local: stloc.2 becomes ldloc.2 and
    /// stloc.s V_7 becomes ldloc.s V_7. Any other opcode falls back to a long-form ldloc carrying
    /// the same operand.
    /// </summary>
    private static CodeInstruction CreateMatchingLdloc(CodeInstruction sourceInst)
    {
        if (sourceInst.opcode == OpCodes.Stloc_S || sourceInst.opcode == OpCodes.Ldloc_S)
            return new CodeInstruction(OpCodes.Ldloc_S, sourceInst.operand);
        if (sourceInst.opcode == OpCodes.Stloc_0 || sourceInst.opcode == OpCodes.Ldloc_0)
            return new CodeInstruction(OpCodes.Ldloc_0);
        if (sourceInst.opcode == OpCodes.Stloc_1 || sourceInst.opcode == OpCodes.Ldloc_1)
            return new CodeInstruction(OpCodes.Ldloc_1);
        if (sourceInst.opcode == OpCodes.Stloc_2 || sourceInst.opcode == OpCodes.Ldloc_2)
            return new CodeInstruction(OpCodes.Ldloc_2);
        if (sourceInst.opcode == OpCodes.Stloc_3 || sourceInst.opcode == OpCodes.Ldloc_3)
            return new CodeInstruction(OpCodes.Ldloc_3);
            
        return new CodeInstruction(OpCodes.Ldloc, sourceInst.operand);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> TranspileDoMeleeAttack(IEnumerable<CodeInstruction> instructions)
    {
        // Handles to match against: the Modify(float) call, the field and method reads to replace,
        // and the calls used to locate locals and insertion points.
        MethodInfo m_modify = AccessTools.Method(typeof(HitData.DamageTypes), "Modify", new Type[] { typeof(float) });
        MethodInfo m_getMultiplier = AccessTools.Method(typeof(AttackModifierPatch), nameof(GetMeleeComboMultiplier));
        FieldInfo f_lowerDamagePerHit = AccessTools.Field(typeof(Attack), nameof(Attack.m_lowerDamagePerHit));
        MethodInfo m_shouldVanillaLower = AccessTools.Method(typeof(AttackModifierPatch), nameof(ShouldVanillaLowerDamagePerHit));
        MethodInfo m_counterCount = AccessTools.PropertyGetter(typeof(List<Attack.HitPoint>), nameof(List<Attack.HitPoint>.Count));
        MethodInfo m_getDestructible = AccessTools.Method(typeof(GameObject), nameof(GameObject.GetComponent), Type.EmptyTypes, new Type[] { typeof(IDestructible) });
        MethodInfo m_getTerrain = AccessTools.Method(typeof(GameObject), nameof(GameObject.GetComponent), Type.EmptyTypes, new Type[] { typeof(Heightmap) });
        FieldInfo f_hitCollider = AccessTools.Field(typeof(HitData), nameof(HitData.m_hitCollider));
        FieldInfo f_hitPointGo = AccessTools.Field(typeof(Attack.HitPoint), nameof(Attack.HitPoint.go));
        MethodInfo m_assignTargetCount = AccessTools.Method(typeof(AttackModifierPatch), nameof(AssignHitTargetCount),
            new Type[] { typeof(Attack), typeof(HitData), typeof(List<Attack.HitPoint>), typeof(IDestructible), typeof(Attack.HitPoint) });
        MethodInfo m_logTerrain = AccessTools.Method(typeof(AttackModifierPatch), nameof(LogTerrainHit),
            new Type[] { typeof(Attack), typeof(GameObject), typeof(Attack.HitPoint), typeof(List<Attack.HitPoint>) });

        // Copied into a list so instructions can be replaced by index and new ones inserted.
        var insts = new List<CodeInstruction>(instructions);
        CodeInstruction? instanceLoad = null;
        CodeInstruction? hitDataLoad = null;
        CodeInstruction? targetCountLoad = null;
        CodeInstruction? hitPointLoadCurrent = null;
        CodeInstruction? hitPointLoadGo = null;
        int assignInsertIndex = -1;
        int terrainInsertIndex = -1;

        // A single pass; each capture keeps its last match, because later matches overwrite
        // earlier ones.
        for (int i = 0; i < insts.Count; i++)
        {
            // Capture the IDestructible local stored after GetComponent<IDestructible>()
            if (insts[i].Calls(m_getDestructible))
            {
                // Holds the store of the GetComponent<IDestructible>() result; a load of this
                // local becomes the IDestructible argument of AssignHitTargetCount.
                if (i + 1 < insts.Count && insts[i + 1].IsStloc())
                {
                    targetCountLoad = insts[i + 1];
                }
            }
            
            // Capture the hit point list load before Count
            if (i + 1 < insts.Count && insts[i + 1].Calls(m_counterCount))
            {
                // The local loaded just before List.Count is the hit-point list; it is passed as
                // the list argument to both injected calls.
                if (insts[i].IsLdloc())
                {
                    instanceLoad = insts[i];
                }
            }

            // Capture HitPoint variable from hitPoints.Current (before assigned to local)
            if (insts[i].operand is MethodInfo mi && mi.Name == "get_Current" && mi.ReturnType == typeof(Attack.HitPoint))
            {
                if (i + 1 < insts.Count && insts[i + 1].IsStloc())
                {
                    hitPointLoadCurrent = insts[i + 1];
                }
            }

            // Capture the GameObject local stored from HitPoint.go
            if (insts[i].LoadsField(f_hitPointGo))
            {
                if (i + 1 < insts.Count && insts[i + 1].IsStloc())
                {
                    hitPointLoadGo = insts[i + 1];
                }
            }

            // ldfld pops the Attack reference and pushes a bool. The replacement call takes that
            // same Attack as its argument and returns a bool, so the stack stays the same.
            if (insts[i].LoadsField(f_lowerDamagePerHit))
            {
                insts[i] = new CodeInstruction(OpCodes.Call, m_shouldVanillaLower);
            }

            // Capture HitData instance load before stloc
            if (insts[i].opcode == OpCodes.Newobj && insts[i].operand is ConstructorInfo ctor && ctor.DeclaringType == typeof(HitData))
            {
                if (i + 1 < insts.Count && insts[i + 1].IsStloc())
                {
                    hitDataLoad = insts[i + 1];
                }
            }

            // Remember where m_hitCollider is stored
            if (insts[i].StoresField(f_hitCollider))
            {
                // The insertion goes right after the last store of m_hitCollider found in the
                // method.
                assignInsertIndex = i;
            }

            // Find the terrain logging insertion point after GetComponent<Heightmap>()
            if (insts[i].Calls(m_getTerrain))
            {
                // Looks within 25 instructions of the Heightmap lookup for the first ldc.i4.1
                // followed by a store; the terrain call is inserted after that store.
                for (int j = i; j < i + 25 && j < insts.Count; j++)
                {
                    if (insts[j].opcode == OpCodes.Ldc_I4_1)
                    {
                        if (j + 1 < insts.Count && insts[j + 1].IsStloc())
                        {
                            terrainInsertIndex = j + 1;
                            break;
                        }
                    }
                }
            }

            // Only a 2.0 constant directly feeding DamageTypes.Modify(float) is replaced. The call
            // pushes a float just as the constant did, so Modify receives 1 or 2.
            if (insts[i].opcode == OpCodes.Ldc_R4 && Mathf.Approximately((float)insts[i].operand, 2.0f) && i + 1 < insts.Count && insts[i + 1].Calls(m_modify))
            {
                insts[i] = new CodeInstruction(OpCodes.Call, m_getMultiplier);
            }
        }

        // The loads match LogTerrainHit's parameter order (Attack, GameObject, HitPoint, List).
        // The void call consumes all four, so the stack is balanced after it. If any capture is
        // missing, nothing is injected.
        if (terrainInsertIndex >= 0 && hitPointLoadGo != null && hitPointLoadCurrent != null && instanceLoad != null)
        {
            var patch = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_0), // this (Attack instance)
                CreateMatchingLdloc(hitPointLoadGo),
                CreateMatchingLdloc(hitPointLoadCurrent),
                CreateMatchingLdloc(instanceLoad), // list
                new CodeInstruction(OpCodes.Call, m_logTerrain)
            };
            // Inserted before the target-count patch. Both use absolute indexes, so the second
            // insertion index is moved past this patch when it lies after it.
            insts.InsertRange(terrainInsertIndex + 1, patch);
            if (assignInsertIndex > terrainInsertIndex)
            {
                assignInsertIndex += patch.Count;
            }
        }

        // Argument order matches AssignHitTargetCount's parameters (Attack, HitData, List,
        // IDestructible, HitPoint). If any capture or the index is missing, this injection is
        // skipped without error.
        if (assignInsertIndex >= 0 && hitDataLoad != null && instanceLoad != null && targetCountLoad != null && hitPointLoadCurrent != null)
        {
            var patch = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_0), // this (Attack instance)
                CreateMatchingLdloc(hitDataLoad),
                CreateMatchingLdloc(instanceLoad), // list
                CreateMatchingLdloc(targetCountLoad),
                CreateMatchingLdloc(hitPointLoadCurrent),
                new CodeInstruction(OpCodes.Call, m_assignTargetCount)
            };
            insts.InsertRange(assignInsertIndex + 1, patch);
        }

        return insts;
    }

    /// <summary>
    /// Copies the record of the HitData given to Setup onto the projectile itself, so the later
    /// OnHit can recover it.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    [HarmonyPostfix]
    public static void PostfixProjectileSetup(Projectile __instance, HitData hitData)
    {
        if (hitData != null && WeaponAttackRegistry.TryGetHitAttack(hitData, out WeaponAttackInfo attack))
        {
            // ConditionalWeakTable.Add throws on a duplicate key, so any earlier entry for this
            // projectile is removed first.
            _projectileAttacks.Remove(__instance);
            _projectileAttacks.Add(__instance, attack);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyPrefix]
    public static void PrefixProjectileOnHit(Projectile __instance)
    {
        // Exposes the record to Character.Damage calls made during this OnHit. A projectile with
        // no record leaves the slot untouched.
        if (_projectileAttacks.TryGetValue(__instance, out WeaponAttackInfo attack))
        {
            _currentProjectileAttack = attack;
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyPostfix]
    public static void PostfixProjectileOnHit()
    {
        // Cleared after every OnHit, so the record cannot leak into unrelated damage later on this
        // thread.
        _currentProjectileAttack = null;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyPrefix]
    public static void PrefixCharacterDamage(HitData hit)
    {
        // The same record object is shared by every hit from this projectile. A record already
        // registered on the HitData takes precedence.
        if (hit != null && _currentProjectileAttack != null)
        {
            if (!WeaponAttackRegistry.TryGetHitAttack(hit, out WeaponAttackInfo existing))
            {
                WeaponAttackRegistry.RegisterHitAttack(hit, _currentProjectileAttack);
            }
        }
    }

    /// <summary>
    /// Keys are held weakly, so an entry goes away once its projectile is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Projectile, WeaponAttackInfo> _projectileAttacks = new();

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    [HarmonyPostfix]
    public static void PostfixAttackStart(Attack __instance, bool __result, Humanoid character, ZSyncAnimation zanim)
    {
        // Speed is only changed for attacks that Start reports as actually begun.
        if (!Configuration.ModConfig.ModEnabled.Value || !__result || character == null || zanim == null)
        {
            return;
        }

        // The general attack speed stat is multiplied by the weapon-skill speed stat when the
        // skill maps to one: 1.2 × 0.9 gives 1.08.
        float speed = CharacterStatManager.GetStat(character, CharacterStatType.AttackSpeed);
        
        // Falls back to the character's current weapon when the attack reports none.
        ItemDrop.ItemData weapon = __instance.GetWeapon() ?? character.GetCurrentWeapon();
        if (weapon?.m_shared != null)
        {
            CharacterStatType? typeNullable = CharacterStatManager.GetWeaponAttackSpeedStat(weapon.m_shared.m_skillType);
            if (typeNullable.HasValue)
            {
                float weaponSpeed = CharacterStatManager.GetStat(character, typeNullable.Value);
                speed *= weaponSpeed;
            }
        }

        // Floored at 0.1. Values within 0.001 of 1 are left alone, so animation speed is not set
        // at all.
        speed = Mathf.Max(0.1f, speed);
        if (Mathf.Abs(speed - 1f) > 0.001f)
        {
            zanim.SetSpeed(speed);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    [HarmonyPostfix]
    public static void PostfixAttackStop(Attack __instance)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || __instance == null)
        {
            return;
        }

        // Resets animation speed to 1 after every attack while enabled, whether or not Start
        // changed it.
        Humanoid? character = HumanoidAttackHelper.GetCharacter(__instance);
        if (character != null)
        {
            ZSyncAnimation zanim = character.GetZAnim();
            if (zanim != null)
            {
                zanim.SetSpeed(1.0f);
            }
        }
    }
}
