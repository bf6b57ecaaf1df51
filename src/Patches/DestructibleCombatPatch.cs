/*
 * Hooks the damage RPCs of trees, logs, generic destructibles and both rock types so each hit on
 * an object this peer owns passes through DamagePipeline, and rescales the item drops by the
 * attacker's woodcutting or mining yield stat. Each prefix records the attacker and the yield stat
 * in DestructibleDropContext, builds a display name, starts a DamageContext and zeroes the hit's
 * damage if that context is cancelled. The matching postfix clears the attacker and finalizes the
 * context handed over through Harmony's __state. The GetDropList postfix reads the shared context,
 * so drop lists built while an attacker is set are regrouped per prefab with each count replaced
 * by the resolved one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches
{
    /// <summary>
    /// The bare class attribute lets Harmony find the per-method targets declared below.
    /// </summary>
    [HarmonyPatch]
    public static class DestructibleCombatPatch
    {
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        [HarmonyPrefix]
        public static void PrefixTreeBase(TreeBase __instance, HitData hit, out DamageContext __state)
        {
            // __state is an out parameter and must be assigned on every path; null tells the
            // postfix there is no context to finalize.
            __state = null;
            if (!ModConfig.ModEnabled.Value || hit == null || __instance == null) return;

            var nview = __instance.GetComponent<ZNetView>();
            // Non-owner peers return before touching DestructibleDropContext, so only the owner of
            // the ZNetView processes the hit and changes its drops; an object with no ZNetView or
            // an invalid one is processed locally.
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;

            // Set drop yield context
            DestructibleDropContext.LastAttacker = DamagePipeline.ResolveAttacker(hit) ?? Player.m_localPlayer;
            DestructibleDropContext.ActiveYieldStat = CharacterStatType.WoodcuttingYield;

            // Unity appends "(Clone)" to instantiated objects' names; stripping it gives the
            // prefab name used as the localization key, e.g. "Rock(Clone)" becomes "Rock".
            string targetName = __instance.gameObject.name.Replace("(Clone)", "");
            string localizedTargetName = Localization.instance != null ? Localization.instance.Localize(targetName) : targetName;

            __state = DamagePipeline.ProcessDestructibleHit(__instance, hit, localizedTargetName);
            // A cancelled context still lets the original RPC run, but with every damage value
            // reset to its default of zero.
            if (__state.IsCancelled)
            {
                hit.m_damage = default(HitData.DamageTypes);
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        [HarmonyPostfix]
        public static void PostfixTreeBase(DamageContext __state)
        {
            // The attacker is cleared even when the prefix returned early, so drop lists built
            // later stay unscaled; ActiveYieldStat is not reset and keeps its last value.
            DestructibleDropContext.LastAttacker = null;
            if (__state != null)
            {
                // Reached only when the prefix created a context, meaning the mod was enabled, the
                // inputs were non-null and this peer owned the target.
                DamagePipeline.FinalizeHit(__state);
            }
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        [HarmonyPrefix]
        public static void PrefixTreeLog(TreeLog __instance, HitData hit, out DamageContext __state)
        {
            __state = null;
            if (!ModConfig.ModEnabled.Value || hit == null || __instance == null) return;

            var nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;

            DestructibleDropContext.LastAttacker = DamagePipeline.ResolveAttacker(hit) ?? Player.m_localPlayer;
            // Logs count toward woodcutting yield, the same as standing trees.
            DestructibleDropContext.ActiveYieldStat = CharacterStatType.WoodcuttingYield;

            string targetName = __instance.gameObject.name.Replace("(Clone)", "");
            string localizedTargetName = Localization.instance != null ? Localization.instance.Localize(targetName) : targetName;

            __state = DamagePipeline.ProcessDestructibleHit(__instance, hit, localizedTargetName);
            if (__state.IsCancelled)
            {
                hit.m_damage = default(HitData.DamageTypes);
            }
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        [HarmonyPostfix]
        public static void PostfixTreeLog(DamageContext __state)
        {
            DestructibleDropContext.LastAttacker = null;
            if (__state != null)
            {
                DamagePipeline.FinalizeHit(__state);
            }
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        [HarmonyPrefix]
        public static void PrefixDestructible(Destructible __instance, HitData hit, out DamageContext __state)
        {
            __state = null;
            if (!ModConfig.ModEnabled.Value || hit == null || __instance == null) return;

            var nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;

            DestructibleDropContext.LastAttacker = DamagePipeline.ResolveAttacker(hit) ?? Player.m_localPlayer;
            // Generic destructibles pick the stat from their type: tree-type ones use woodcutting
            // yield and every other type uses mining yield.
            DestructibleDropContext.ActiveYieldStat = __instance.m_destructibleType == DestructibleType.Tree
                ? CharacterStatType.WoodcuttingYield
                : CharacterStatType.MiningYield;

            string targetName = __instance.gameObject.name.Replace("(Clone)", "");
            string localizedTargetName = Localization.instance != null ? Localization.instance.Localize(targetName) : targetName;

            __state = DamagePipeline.ProcessDestructibleHit(__instance, hit, localizedTargetName);
            if (__state.IsCancelled)
            {
                hit.m_damage = default(HitData.DamageTypes);
            }
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        [HarmonyPostfix]
        public static void PostfixDestructible(DamageContext __state)
        {
            DestructibleDropContext.LastAttacker = null;
            if (__state != null)
            {
                DamagePipeline.FinalizeHit(__state);
            }
        }
        /// <summary>
        /// MineRock5's RPC also receives the hit area index, which Harmony binds by parameter name
        /// and which is used only to label the chunk.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        [HarmonyPrefix]
        public static void PrefixMineRock5(MineRock5 __instance, HitData hit, int hitAreaIndex, out DamageContext __state)
        {
            __state = null;
            if (!ModConfig.ModEnabled.Value || hit == null || __instance == null) return;

            var nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;

            DestructibleDropContext.LastAttacker = DamagePipeline.ResolveAttacker(hit) ?? Player.m_localPlayer;
            DestructibleDropContext.ActiveYieldStat = CharacterStatType.MiningYield;

            string targetName = GetMineRock5DisplayName(__instance, hitAreaIndex);
            __state = DamagePipeline.ProcessDestructibleHit(__instance, hit, targetName);
            if (__state.IsCancelled)
            {
                hit.m_damage = default(HitData.DamageTypes);
            }
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        [HarmonyPostfix]
        public static void PostfixMineRock5(DamageContext __state)
        {
            DestructibleDropContext.LastAttacker = null;
            if (__state != null)
            {
                DamagePipeline.FinalizeHit(__state);
            }
        }

        /// <summary>
        /// Tries name sources in order until one gives a usable name: the localized m_name, then
        /// the localized hover text, then the localized name of the prefab found through the ZDO's
        /// prefab hash, and finally the literal "Ore Deposit".
        /// </summary>
        private static string GetMineRock5DisplayName(MineRock5 rock, int hitAreaIndex)
        {
            string baseName = "";
            if (Localization.instance != null && !string.IsNullOrEmpty(rock.m_name))
            {
                baseName = Localization.instance.Localize(rock.m_name);
            }
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = rock.GetHoverText();
                if (!string.IsNullOrEmpty(baseName) && Localization.instance != null)
                {
                    baseName = Localization.instance.Localize(baseName);
                }
            }

            var nview = rock.GetComponent<ZNetView>();
            // A name containing "m_meshFilter" is handled like an empty one and sent on to the
            // prefab lookup.
            if (string.IsNullOrEmpty(baseName) || baseName.Contains("m_meshFilter"))
            {
                if (nview != null && nview.IsValid() && nview.GetZDO() != null && ZNetScene.instance != null)
                {
                    var prefab = ZNetScene.instance.GetPrefab(nview.GetZDO().GetPrefab());
                    if (prefab != null)
                    {
                        string prefabName = prefab.name.Replace("(Clone)", "");
                        baseName = Localization.instance != null ? Localization.instance.Localize(prefabName) : prefabName;
                    }
                }
            }

            if (string.IsNullOrEmpty(baseName) || baseName.Contains("m_meshFilter"))
            {
                baseName = "Ore Deposit";
            }

            // For example, base name X with area 2 gives "X (Chunk #2)"; the index is shown
            // exactly as it was passed in.
            return $"{baseName} (Chunk #{hitAreaIndex})";
        }

        /// <summary>
        /// MineRock is hooked on RPC_Hit rather than RPC_Damage.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        [HarmonyPrefix]
        public static void PrefixMineRock(MineRock __instance, HitData hit, int hitAreaIndex, out DamageContext __state)
        {
            __state = null;
            if (!ModConfig.ModEnabled.Value || hit == null || __instance == null) return;

            var nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;

            DestructibleDropContext.LastAttacker = DamagePipeline.ResolveAttacker(hit) ?? Player.m_localPlayer;
            DestructibleDropContext.ActiveYieldStat = CharacterStatType.MiningYield;

            // The localized m_name is used when both it and Localization are available; otherwise
            // Utils.GetPrefabName supplies the name.
            string targetName = !string.IsNullOrEmpty(__instance.m_name) && Localization.instance != null
                ? Localization.instance.Localize(__instance.m_name)
                : Utils.GetPrefabName(__instance.gameObject);

            // Append the hit area index to the target name
            targetName = $"{targetName} (Area #{hitAreaIndex})";

            __state = DamagePipeline.ProcessDestructibleHit(__instance, hit, targetName);
            if (__state.IsCancelled)
            {
                hit.m_damage = default(HitData.DamageTypes);
            }
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        [HarmonyPostfix]
        public static void PostfixMineRock(DamageContext __state)
        {
            DestructibleDropContext.LastAttacker = null;
            if (__state != null)
            {
                DamagePipeline.FinalizeHit(__state);
            }
        }

        /// <summary>
        /// The empty type array selects the parameterless GetDropList overload; it runs for every
        /// drop table, so the early returns below leave it inert unless a hit prefix has set an
        /// attacker.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
        [HarmonyPostfix]
        public static void PostfixGetDropList(DropTable __instance, ref List<GameObject> __result)
        {
            // A null or empty result returns before the attacker is read, leaving the vanilla list
            // untouched.
            if (__result == null || __result.Count == 0) return;

            var attacker = DestructibleDropContext.LastAttacker;
            if (attacker == null) return;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;

            // A multiplier within 0.0001 of 1 counts as base yield, so 1.00005 returns below
            // unchanged while 1.25 rescales the drops.
            float yieldMultiplier = CharacterStatManager.GetStat(attacker, DestructibleDropContext.ActiveYieldStat);

            // If yield is base (e.g. untrained/no skilled gear), do not alter or randomize drops
            if (Mathf.Abs(yieldMultiplier - 1f) <= 0.0001f) return;

            // Any stat other than WoodcuttingYield is labelled Mining; the label is only passed on
            // to ResolveDropCount.
            string yieldTypeName = DestructibleDropContext.ActiveYieldStat == CharacterStatType.WoodcuttingYield ? "Woodcutting" : "Mining";

            // Count unique prefabs in the result
            Dictionary<GameObject, int> dropCounts = new Dictionary<GameObject, int>();
            // uniquePrefabs keeps first-appearance order, which iterating the dictionary would not
            // guarantee; null entries are skipped and so drop out of the rebuilt list.
            List<GameObject> uniquePrefabs = new List<GameObject>();

            // Example: [Wood, Resin, Wood] gives counts Wood 2 and Resin 1, in the order Wood,
            // Resin.
            for (int i = 0; i < __result.Count; i++)
            {
                GameObject prefab = __result[i];
                if (prefab == null) continue;

                if (!dropCounts.ContainsKey(prefab))
                {
                    dropCounts[prefab] = 0;
                    uniquePrefabs.Add(prefab);
                }
                dropCounts[prefab]++;
            }

            // Apply multiplications and independent rounding checks
            List<GameObject> newDropList = new List<GameObject>();

            for (int i = 0; i < uniquePrefabs.Count; i++)
            {
                GameObject prefab = uniquePrefabs[i];
                int originalCount = dropCounts[prefab];
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();

                // The per-prefab total goes in and the new count comes out; itemDrop is null for a
                // prefab without an ItemDrop component, and then null item data is passed.
                int finalCount = CharacterStatManager.ResolveDropCount(yieldMultiplier, itemDrop?.m_itemData, originalCount, yieldTypeName, prefab.name);

                // A resolved count of zero or less adds nothing, so that prefab is removed from
                // the drops.
                for (int c = 0; c < finalCount; c++)
                {
                    newDropList.Add(prefab);
                }
            }

            // Assigning the ref result hands the caller the rebuilt list, grouped by prefab; e.g.
            // [Wood, Resin, Wood] with Wood resolved to 3 becomes [Wood, Wood, Wood, Resin].
            __result = newDropList;
        }
}
}
