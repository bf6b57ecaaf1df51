/*
 * Routes several of the game's skill-based calculations through Harmony patches so that config
 * toggles and character stats from CharacterStatManager decide the result. Transpilers find a
 * Character.GetSkillFactor call or a Mathf.Lerp call in a game method and swap it for a static
 * method here that takes and returns the same values, so the surrounding IL keeps working. The
 * replacement methods read the VanillaSkillIntegration toggles and ModConfig flags on each call,
 * so changed settings apply without repatching. A drop-list postfix rescales monster drops, and
 * the prefixes and postfixes further down only log bonus yields for foraging, cooking and
 * crafting. The crafting logger hands a tuple from its prefix to its postfix through Harmony's
 * __state.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using VikingLib.Stats;
using VikingLib.SkillSystem;
using UnityEngine;
using Jotunn.Managers;
using VikingLib.Configuration;

namespace VikingLib.Patches.SkillChannels
{
    [HarmonyPatch]
    public static class SkillInteractionPatches
    {
        /// <summary>
        /// Replaces the first call to Character.GetSkillFactor(SkillType) in Player.GetBuildStamina
        /// with GetBuildSkillFactor. The swap needs no other edits: the instance call takes the
        /// character and skill type from the stack and pushes a float, and the static replacement
        /// takes the same two values in the same order. Any later calls in the method stay vanilla
        /// because of the break. If no call matches, the instructions come back unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetBuildStamina))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileGetBuildStamina(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var getSkillFactorMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            var customMethod = AccessTools.Method(typeof(SkillInteractionPatches), nameof(GetBuildSkillFactor));

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].Calls(getSkillFactorMethod))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, customMethod);
                    break; // Only apply once per method
                }
            }

            return codes;
        }

        /// <summary>
        /// Same first-call swap as TranspileGetBuildStamina, applied to Player.GetPlaceDurability,
        /// so this value obeys the same build-and-craft toggle.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetPlaceDurability))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileGetPlaceDurability(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var getSkillFactorMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            var customMethod = AccessTools.Method(typeof(SkillInteractionPatches), nameof(GetBuildSkillFactor));

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].Calls(getSkillFactorMethod))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, customMethod);
                    break;
                }
            }

            return codes;
        }

        /// <summary>
        /// Returns the character's skill factor for building, or 0 when
        /// build and craft scaling is disabled in the config or no character is given.
        /// </summary>
        public static float GetBuildSkillFactor(Character character, Skills.SkillType skillType)
        {
            if (!VanillaSkillIntegration.EnableBuildAndCraftScaling)
            {
                return 0f;
            }

            if (character == null)
            {
                return 0f;
            }

            return character.GetSkillFactor(skillType);
        }

        /// <summary>
        /// Two-stage match in Attack.DoMeleeAttack. First it finds the load of
        /// m_harvestRadiusMaxLevel, then the next three-float Mathf.Lerp after it, and it points
        /// that call at CalculateHarvestRadius. Anchoring on the field first keeps any earlier Lerp
        /// in the method from being replaced. The replacement has the same (float, float, float)
        /// -&gt; float shape, so the arguments already on the stack feed it directly. If either
        /// match fails, the method is left as is.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileDoMeleeAttack(IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);

            matcher.MatchForward(false, 
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Attack), nameof(Attack.m_harvestRadiusMaxLevel))));
            
            if (matcher.IsValid)
            {
                matcher.MatchForward(false, 
                    new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) })));
                
                if (matcher.IsValid)
                {
                    matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillInteractionPatches), nameof(CalculateHarvestRadius))));
                }
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Same two-stage harvest radius rewrite as TranspileDoMeleeAttack, anchored on
        /// Piece.m_harvestRadiusMaxLevel inside Piece.Awake.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspilePieceAwake(IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);

            matcher.MatchForward(false, 
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Piece), nameof(Piece.m_harvestRadiusMaxLevel))));
            
            if (matcher.IsValid)
            {
                matcher.MatchForward(false, 
                    new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) })));
                
                if (matcher.IsValid)
                {
                    matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillInteractionPatches), nameof(CalculateHarvestRadius))));
                }
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Same harvest radius rewrite, applied to Piece.OnPlaced.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.OnPlaced))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspilePieceOnPlaced(IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);

            matcher.MatchForward(false, 
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Piece), nameof(Piece.m_harvestRadiusMaxLevel))));
            
            if (matcher.IsValid)
            {
                matcher.MatchForward(false, 
                    new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) })));
                
                if (matcher.IsValid)
                {
                    matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillInteractionPatches), nameof(CalculateHarvestRadius))));
                }
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Interpolates the harvest radius by skill factor (or from the minimum radius when
        /// build and craft scaling is disabled) and applies the local player's harvest radius stat.
        /// </summary>
        public static float CalculateHarvestRadius(float minRadius, float maxRadius, float skillFactor)
        {
            // With scaling off, the factor is forced to 0, so Lerp returns minRadius whatever the
            // skill level.
            float activeFactor = VanillaSkillIntegration.EnableBuildAndCraftScaling ? skillFactor : 0f;
            float radius = Mathf.Lerp(minRadius, maxRadius, activeFactor);
            
            // Apply character stat scaling to Harvest Radius
            if (Player.m_localPlayer != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // The stat is read from the local player, since this method receives no character.
                // It acts as a multiplier floored at 0.1. Example: min 2, max 4 and factor 0.5
                // give 3; a stat of 1.2 makes that 3.6, and a stat of 0 or below makes it 0.3.
                float harvestRadiusBonus = CharacterStatManager.GetStat(Player.m_localPlayer, CharacterStatType.HarvestRadius);
                radius *= Mathf.Max(0.1f, harvestRadiusBonus);
            }

            return radius;
        }

        /// <summary>
        /// First-call GetSkillFactor swap in InventoryGui.DoCrafting, pointing at
        /// GetCraftingSkillFactor. The same method also gets PrefixDoCrafting and PostfixDoCrafting
        /// further down.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileDoCrafting(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var getSkillFactorMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            var customMethod = AccessTools.Method(typeof(SkillInteractionPatches), nameof(GetCraftingSkillFactor));

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].Calls(getSkillFactorMethod))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, customMethod);
                    break; // Only apply once
                }
            }

            return codes;
        }

        /// <summary>
        /// Same swap in InventoryGui.UpdateRecipe, so it reads the same factor that DoCrafting
        /// uses.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileUpdateRecipe(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var getSkillFactorMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            var customMethod = AccessTools.Method(typeof(SkillInteractionPatches), nameof(GetCraftingSkillFactor));

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].Calls(getSkillFactorMethod))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, customMethod);
                    break;
                }
            }

            return codes;
        }

        public static float GetCraftingSkillFactor(Character character, Skills.SkillType skillType)
        {
            // Apply character stat scaling to Crafting Yield (converts 1.0x - 1.25x back to 0.0 - 1.0 factor)
            if (character != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                float craftingYieldBonus = CharacterStatManager.GetStat(character, CharacterStatType.CraftingYield);
                // Example: a stat of 1.1 gives 0.4, and 1.0 gives 0. The result is not clamped
                // here, so 1.5 gives 2.0 and a stat below 1 gives a negative factor.
                return (craftingYieldBonus - 1.0f) / 0.25f;
            }

            // Reached only when stats are off or no character was given. The vanilla factor is
            // kept if either scaling toggle is on.
            if (!VanillaSkillIntegration.EnableDropYieldScaling && !VanillaSkillIntegration.EnableBuildAndCraftScaling)
            {
                return 0f;
            }

            if (character == null)
            {
                return 0f;
            }

            return character.GetSkillFactor(skillType);
        }

        /// <summary>
        /// In Pickable.Interact, finds the first callvirt to GetSkillFactor, which matches callvirt
        /// only. It inserts ldarg_0, which is the Pickable instance in this instance method, just
        /// before that call. The matcher stays on the inserted instruction, so Advance(1) steps
        /// back onto the original call, which then becomes a static call to GetForagingSkillFactor.
        /// The stack then holds character, skill type and pickable, matching that method's three
        /// parameters.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspilePickableInteract(IEnumerable<CodeInstruction> instructions)
        {
            var getSkillFactorMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            var customMethod = AccessTools.Method(typeof(SkillInteractionPatches), nameof(GetForagingSkillFactor));

            var matcher = new CodeMatcher(instructions);
            matcher.MatchForward(false, new CodeMatch(OpCodes.Callvirt, getSkillFactorMethod));
            
            if (matcher.IsValid)
            {
                matcher.Insert(new CodeInstruction(OpCodes.Ldarg_0));
                matcher.Advance(1); 
                matcher.SetInstruction(new CodeInstruction(OpCodes.Call, customMethod));
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// The pickable argument is the value pushed by the ldarg_0 that TranspilePickableInteract
        /// inserts.
        /// </summary>
        public static float GetForagingSkillFactor(Character character, Skills.SkillType skillType, Pickable pickable)
        {
            // Apply character stat scaling to Foraging Yield (converts 1.0x - up to maxLevelBonusChance back to 0.0 - 1.0 factor)
            if (character != null && pickable != null && pickable.m_maxLevelBonusChance > 0 && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                float foragingYieldBonus = CharacterStatManager.GetStat(character, CharacterStatType.ForagingYield);
                // The m_maxLevelBonusChance > 0 check above keeps this from dividing by zero; with
                // a zero chance the code falls through to the vanilla path. Example: a chance of
                // 0.5 and a stat of 1.25 give 0.5.
                return (foragingYieldBonus - 1.0f) / pickable.m_maxLevelBonusChance;
            }

            // Same fallback as the crafting factor: 0 when both scaling toggles are off or the
            // character is null, otherwise the vanilla factor.
            if (!VanillaSkillIntegration.EnableDropYieldScaling && !VanillaSkillIntegration.EnableBuildAndCraftScaling)
            {
                return 0f;
            }

            if (character == null)
            {
                return 0f;
            }

            return character.GetSkillFactor(skillType);
        }

        /// <summary>
        /// First-call GetSkillFactor swap in CookingStation.OnInteract, pointing at
        /// GetCookingSkillFactor.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileCookingStationOnInteract(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            var getSkillFactorMethod = AccessTools.Method(typeof(Character), nameof(Character.GetSkillFactor), new[] { typeof(Skills.SkillType) });
            var customMethod = AccessTools.Method(typeof(SkillInteractionPatches), nameof(GetCookingSkillFactor));

            for (int i = 0; i < codes.Count; i++)
            {
                if (codes[i].Calls(getSkillFactorMethod))
                {
                    codes[i] = new CodeInstruction(OpCodes.Call, customMethod);
                    break; // Only apply once
                }
            }

            return codes;
        }

        public static float GetCookingSkillFactor(Character character, Skills.SkillType skillType)
        {
            // Apply character stat scaling to Cooking Yield (converts 1.0x - 1.25x back to 0.0 - 1.0 factor)
            if (character != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                float cookingYieldBonus = CharacterStatManager.GetStat(character, CharacterStatType.CookingYield);
                // Example: a stat of 1.05 gives 0.2. As with crafting, values outside 1.0 to 1.25
                // are not clamped.
                return (cookingYieldBonus - 1.0f) / 0.25f;
            }

            if (!VanillaSkillIntegration.EnableDropYieldScaling && !VanillaSkillIntegration.EnableBuildAndCraftScaling)
            {
                return 0f;
            }

            if (character == null)
            {
                return 0f;
            }

            return character.GetSkillFactor(skillType);
        }

        /// <summary>
        /// Two-stage match in FishingFloat.FixedUpdate. It anchors on the load of
        /// m_hookedStaminaPerSecMaxSkill, then redirects the next three-float Lerp to
        /// CalculateFishingStaminaDrain, which has the same signature.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> TranspileFishingFloatFixedUpdate(IEnumerable<CodeInstruction> instructions)
        {
            var matcher = new CodeMatcher(instructions);

            matcher.MatchForward(false, 
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(FishingFloat), nameof(FishingFloat.m_hookedStaminaPerSecMaxSkill))));
            
            if (matcher.IsValid)
            {
                matcher.MatchForward(false, 
                    new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) })));
                
                if (matcher.IsValid)
                {
                    matcher.SetInstruction(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SkillInteractionPatches), nameof(CalculateFishingStaminaDrain))));
                }
            }

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Interpolates the hooked fishing stamina drain by skill factor (or from the minimum drain when
        /// build and craft scaling is disabled) and applies the local player's fishing stamina efficiency.
        /// </summary>
        public static float CalculateFishingStaminaDrain(float minDrain, float maxDrain, float skillFactor)
        {
            // With scaling off, Lerp returns minDrain no matter the skill.
            float activeFactor = VanillaSkillIntegration.EnableBuildAndCraftScaling ? skillFactor : 0f;
            float drain = Mathf.Lerp(minDrain, maxDrain, activeFactor);
            
            // Apply character stat scaling to Fishing Stamina Efficiency (reduces stamina drain cost)
            if (Player.m_localPlayer != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
            {
                // The interpolated drain and the local player's FishingStaminaEfficiency stat go
                // to GetEffectiveActionCost, and its result replaces the drain.
                drain = CharacterStatManager.GetEffectiveActionCost(drain, Player.m_localPlayer, CharacterStatType.FishingStaminaEfficiency);
            }

            return drain;
        }

        /// <summary>
        /// Rescales the generated drop list in place using the local player's MonsterDropYield
        /// stat. The character that was killed plays no part in the factor.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        [HarmonyPostfix]
        public static void PostfixGenerateDropList(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __result.Count == 0) return;
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            float yieldFactor = CharacterStatManager.GetStat(player, CharacterStatType.MonsterDropYield);
            // A multiplier within 0.0001 of 1 leaves the list untouched, which skips the per-item
            // work.
            if (Mathf.Abs(yieldFactor - 1.0f) <= 0.0001f) return;

            for (int i = 0; i < __result.Count; i++)
            {
                KeyValuePair<GameObject, int> drop = __result[i];
                // Entries with no prefab, no ItemDrop data, or items that CanScaleDrop rejects
                // keep their original count.
                if (drop.Key == null) continue;

                ItemDrop itemDrop = drop.Key.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData == null) continue;
                if (!CharacterStatManager.CanScaleDrop(itemDrop.m_itemData)) continue;

                int newAmount = CharacterStatManager.ResolveDropCount(yieldFactor, itemDrop.m_itemData, drop.Value, "Monster Slay", drop.Key.name);
                // KeyValuePair cannot be changed in place, so the entry is rebuilt and written
                // back at the same index. This keeps the list order and its prefab references.
                __result[i] = new KeyValuePair<GameObject, int>(drop.Key, newAmount);
            }
        }

        /// <summary>
        /// Cached accessor for the private m_picked field, built once when the class is
        /// initialized.
        /// </summary>
        private static readonly AccessTools.FieldRef<Pickable, bool> s_pickablePickedRef = AccessTools.FieldRefAccess<Pickable, bool>("m_picked");

        /// <summary>
        /// Logging only. The prefix does not change the RPC arguments or stop the original from
        /// running.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        [HarmonyPrefix]
        public static void PrefixPickableRPC_Pick(Pickable __instance, long sender, int bonus)
        {
            if (!ModConfig.ModEnabled.Value) return;
            if (ModConfig.LogDropYields == null || !ModConfig.LogDropYields.Value) return;
            if (__instance == null) return;
            
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Logs only on the owner of the network object, so a pick is reported by the instance
            // that handles the RPC.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // The prefix runs before the pick, so an already-picked object is skipped and writes
            // no log line.
            if (s_pickablePickedRef(__instance)) return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            float foragingYieldMult = CharacterStatManager.GetStat(localPlayer, CharacterStatType.ForagingYield);
            if (Mathf.Abs(foragingYieldMult - 1.0f) <= 0.001f) return;

            // The name falls back from the item's shared m_name to the prefab name, and to
            // "Pickable" when there is no prefab.
            string itemName = __instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : "Pickable";
            var itemDrop = __instance.m_itemPrefab?.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                var sharedData = itemDrop.m_itemData?.m_shared;
                if (sharedData?.m_name != null)
                {
                    itemName = sharedData.m_name;
                }
            }

            string localizedItemName = Localization.instance != null ? Localization.instance.Localize(itemName) : itemName;
            // Example: a multiplier of 1.3 gives 0.3, which the P0 format prints as 30%.
            float bonusChance = foragingYieldMult - 1.0f;
            // Success is decided only by the bonus argument the RPC received, not by the stat.
            string bonusStatus = bonus > 0 ? $"SUCCESS (+{bonus})" : "MISSED";

            VikingLibPlugin.Log.LogInfo($"[VikingLib Yield] [Foraging] {localizedItemName} (Yield: {foragingYieldMult:F2}x, Bonus Chance: {bonusChance:P0} -> {bonusStatus})");
        }

        /// <summary>
        /// Logs cooking bonus yield when a finished item is removed, under the same owner and stat
        /// checks as the pickable logger.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
        [HarmonyPrefix]
        public static void PrefixCookingStationRPC_RemoveDoneItem(CookingStation __instance, long sender, Vector3 userPoint, int amount)
        {
            if (!ModConfig.ModEnabled.Value) return;
            if (ModConfig.LogDropYields == null || !ModConfig.LogDropYields.Value) return;
            if (__instance == null) return;
            
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            float cookingYieldMult = CharacterStatManager.GetStat(localPlayer, CharacterStatType.CookingYield);
            if (Mathf.Abs(cookingYieldMult - 1.0f) <= 0.001f) return;

            float bonusChance = cookingYieldMult - 1.0f;
            // Any amount above 1 counts as bonus: an amount of 3 logs "SUCCESS (+2)".
            string bonusStatus = amount > 1 ? $"SUCCESS (+{amount - 1})" : "MISSED";
            // "(Clone)" is stripped only on the localized path; without Localization the raw
            // object name is printed.
            string localizedItemName = Localization.instance != null ? Localization.instance.Localize(__instance.gameObject.name.Replace("(Clone)", "")) : __instance.gameObject.name;

            VikingLibPlugin.Log.LogInfo($"[VikingLib Yield] [Cooking] {localizedItemName} (Yield: {cookingYieldMult:F2}x, Bonus Chance: {bonusChance:P0} -> {bonusStatus})");
        }

        /// <summary>
        /// Cached accessors for the private m_craftRecipe and m_multiCrafting fields of
        /// InventoryGui, shared by the crafting prefix and postfix.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_craftRecipeRef = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> s_multiCraftingRef = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");

        /// <summary>
        /// Records the inventory count of the recipe's item before DoCrafting runs, so the postfix
        /// can measure how many items appeared.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        public static void PrefixDoCrafting(InventoryGui __instance, Player player, out (string itemName, int countBefore, float yieldMult)? __state)
        {
            // A null state tells PostfixDoCrafting to skip, and every early return leaves it null.
            __state = null;
            if (!ModConfig.ModEnabled.Value) return;
            if (ModConfig.LogDropYields == null || !ModConfig.LogDropYields.Value) return;
            if (__instance == null || player == null) return;

            float craftingYieldMult = CharacterStatManager.GetStat(player, CharacterStatType.CraftingYield);
            if (Mathf.Abs(craftingYieldMult - 1.0f) <= 0.001f) return;

            Recipe craftRecipe = s_craftRecipeRef(__instance);
            if (craftRecipe == null || craftRecipe.m_item == null || craftRecipe.m_item.m_itemData?.m_shared == null) return;

            // Items that don't stack are skipped, since the before and after counts are taken by
            // item name.
            if (craftRecipe.m_item.m_itemData.m_shared.m_maxStackSize <= 1) return;

            string itemName = craftRecipe.m_item.m_itemData.m_shared.m_name;
            // A missing inventory counts as 0 items.
            int countBefore = player.GetInventory()?.CountItems(itemName) ?? 0;

            __state = (itemName, countBefore, craftingYieldMult);
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        public static void PostfixDoCrafting(InventoryGui __instance, Player player, (string itemName, int countBefore, float yieldMult)? __state)
        {
            // Compares the count after crafting with the count stored by PrefixDoCrafting and logs
            // any items beyond the recipe's normal output.
            if (!__state.HasValue || player == null) return;
            var state = __state.Value;

            int countAfter = player.GetInventory()?.CountItems(state.itemName) ?? 0;
            int generated = countAfter - state.countBefore;

            if (generated <= 0) return;

            bool isMulti = s_multiCraftingRef(__instance);
            int repeatCount = isMulti ? __instance.m_multiCraftAmount : 1;

            Recipe craftRecipe = s_craftRecipeRef(__instance);
            int craftedAmount = craftRecipe?.m_amount ?? 1;

            // Example: multi-crafting 5 times with a recipe amount of 2 means 10 intended items; a
            // rise of 12 logs a bonus of +2. A bonus of zero or below is logged as "MISSED".
            int intendedGenerated = repeatCount * craftedAmount;
            int bonus = generated - intendedGenerated;

            string localizedName = Localization.instance != null
                ? Localization.instance.Localize(state.itemName)
                : state.itemName;

            float bonusChance = state.yieldMult - 1.0f;
            string bonusStatus = bonus > 0 ? $"SUCCESS (+{bonus})" : "MISSED";

            VikingLibPlugin.Log.LogInfo($"[VikingLib Yield] [Crafting] {localizedName} x{intendedGenerated} -> x{generated} (Yield: {state.yieldMult:F2}x, Bonus Chance: {bonusChance:P0} -> {bonusStatus})");
        }
    }
}
