using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using VikingLib.SkillSystem;

namespace VikingLib.Patches.SkillChannels
{
    // =======================================================================
    // SKILL INTERCEPTION PATCHES
    // =======================================================================

    /// <summary>
    /// Patches that intercept Valheim's vanilla skill operations.
    ///   - RaiseSkill and OnDeath can be blocked through SkillEvents.
    ///   - Dead entries (null skill or null <c>.m_info</c>) are removed from the
    ///     skill dictionary before Save() serialises it, and when GetSkill meets them.
    ///   - GetSkill returns a transient Skill object for skill types that have no
    ///     definition, without adding it to the dictionary.
    /// </summary>
    [HarmonyPatch]
    public static class SkillInterceptionPatches
    {
        // ---- Reflection helpers ------------------------------------------
        // ---- field for accessing the dictionary directly (static, read-only) -----
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> _skillDataRef =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        // ---- MethodInfo helper (cached at class load, non-per-call) ---------
        private static readonly MethodInfo _getSkillDefMethod =
            AccessTools.Method(typeof(Skills), "GetSkillDef", new[] { typeof(Skills.SkillType) });

        // ---- RaiseSkill: block vanilla accumulation --------------------

        // Lets SkillEvents block or adjust vanilla experience gain.
        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        [HarmonyPrefix]
        public static bool PrefixRaiseSkill(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            // GetComponent returns null when the Skills object has no Player on it; such skills
            // are not gated and the vanilla method runs.
            Player player = __instance.GetComponent<Player>();
            if (player != null && !SkillEvents.ShouldRaiseSkill(player, skillType, ref factor))
            {
                // Returning false skips the vanilla method, so no experience is added.
                // ShouldRaiseSkill may also have changed factor by ref, and that change takes
                // effect when true is returned.
                return false; // Block vanilla execution
            }

            return true;
        }

        // Forward vanilla skill level-ups to SkillEvents
        [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
        [HarmonyPostfix]
        public static void PostfixOnSkillLevelup(Player __instance, Skills.SkillType skill, float level)
        {
            // This is a postfix, so the event fires only after vanilla has applied the new level.
            SkillEvents.InvokeSkillLevelChanged(__instance, skill, level);

            // Resync equipment stats after a level-up.
            VikingLib.Stats.VanillaEquipmentAdapter.SyncEquipment(__instance);
        }

        // =======================================================================
        // DEATH / SAVE / GET PATCHES
        // =======================================================================

        // ---- OnDeath: optionally disable vanilla skill loss -----------------------

        // SkillEvents decides whether vanilla skill loss applies
        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
        [HarmonyPrefix]
        public static bool PrefixOnDeath(Skills __instance)
        {
            Player player = __instance.GetComponent<Player>();
            // A null player means the vanilla death penalty always applies.
            if (player != null && !SkillEvents.ShouldApplyDeathPenalty(player))
            {
                return false;
            }

            return true;
        }

        // ---- Save: remove dead skill keys ------------------------------

        // Skills.Save() is a private method, so we patch it here with Prefix to remove dead skill keys before serialization.
        [HarmonyPatch(typeof(Skills), "Save")]
        [HarmonyPrefix]
        public static void PrefixSaveSkills(Skills __instance)
        {
            var skillDictionary = _skillDataRef(__instance);
            if (skillDictionary == null) return;

            // The list is created lazily, so a dictionary with no dead entries allocates nothing.
            List<Skills.SkillType> deadKeys = null;
            foreach (var kv in skillDictionary)
            {
                // An entry with a null skill or a null m_info is treated as dead.
                if (kv.Value == null || kv.Value.m_info == null)
                {
                    if (deadKeys == null) deadKeys = new List<Skills.SkillType>();
                    deadKeys.Add(kv.Key);
                }
            }

            // Keys are removed after the loop, because removing them while enumerating would throw
            // on the Dictionary enumerator.
            if (deadKeys != null)
            {
                foreach (var key in deadKeys)
                {
                    skillDictionary.Remove(key);
                }
            }
        }

        // ---- GetSkill: create transient instance instead of mutating shared data ------
        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkill))]
        [HarmonyPrefix]
        public static bool PrefixGetSkill(Skills __instance, Skills.SkillType skillType, ref Skills.Skill __result)
        {
            var skillDictionary = _skillDataRef(__instance);
            Skills.Skill skill;
            // A null dictionary falls through to the definition lookup without a cache check.
            if (skillDictionary != null && skillDictionary.TryGetValue(skillType, out skill))
            {
                if (skill != null && skill.m_info != null)
                {
                    __result = skill;
                    return false;
                }

                // A dead entry is dropped so that the vanilla path, if it runs, can add a fresh
                // one under the same key.
                skillDictionary.Remove(skillType);
            }

            // Without a skill definition, return a transient Skill object and
            // don't add it to the shared dictionary.
            var skillDef = (Skills.SkillDef)_getSkillDefMethod.Invoke(__instance, new object[] { skillType });
            // Without a definition the Skill is built from a bare SkillDef and never stored, so
            // repeated calls return separate objects and any level or experience set on them is
            // lost.
            if (skillDef == null)
            {
                skillDef = new Skills.SkillDef { m_skill = skillType };
                __result = new Skills.Skill(skillDef);
                return false;
            }

            // When a definition exists, vanilla GetSkill runs and adds its own entry to the
            // dictionary.
            return true;
        }
    }
}
