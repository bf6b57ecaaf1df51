using System;
using System.Collections.Concurrent;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingLib.Combat.Cleave
{
    /// <summary>
    /// Lookup table mapping creature prefab names to their cleave multipliers (proportion of overhead damage translated).
    /// </summary>
    public static class CreatureCleaveTable
    {
        /// <summary>
        /// Used for players, for unlisted creatures, and as the fallback when a name is empty.
        /// </summary>
        private const float DefaultCleave = 0.375f;
        private const float FullCleave = 1.00f;

        private static readonly ConcurrentDictionary<string, float> _profiles;

        static CreatureCleaveTable()
        {
            _profiles = new ConcurrentDictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            InitDefaults();
        }

        /// <summary>
        /// Registers a specific creature prefab cleave ratio dynamically.
        /// </summary>
        public static void Register(string prefabName, float cleave)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return;
            string clean = CleanPrefabName(prefabName);
            // Stored values always stay within [0,1]; an input of 1.5 is stored as 1.
            _profiles[clean] = Mathf.Clamp01(cleave);
        }

        /// <summary>
        /// Attempts to retrieve the registered cleave ratio for a prefab.
        /// </summary>
        public static bool TryGetCleave(string prefabName, out float cleave)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                // A blank name also sets the default, but returning false tells the caller that
                // nothing was found.
                cleave = DefaultCleave;
                return false;
            }
            string clean = CleanPrefabName(prefabName);
            return _profiles.TryGetValue(clean, out cleave);
        }

        /// <summary>
        /// Gets the dynamic cleave multiplier for a character.
        /// Player profile cleave is 0.375 (37.5% overhead damage translation to legs).
        /// No-player AI cleave resolves from prefab table, falling back to 0.375.
        /// Bosses always use 1.0 (cleave interrupt).
        /// </summary>
        public static float GetCleave(Character character)
        {
            if (character == null) return DefaultCleave;

            bool isPlayer = false;
            try
            {
                isPlayer = character.IsPlayer();
            }
            catch { }

            if (isPlayer)
            {
                return DefaultCleave;
            }

            // AI / Creature
            try
            {
                // Bosses always get full cleave, whatever their table entry says.
                if (character.IsBoss())
                {
                    return FullCleave;
                }
            }
            catch { }

            // Look up profile by cleaned prefab name
            string prefabName = GetCleanPrefabName(character);
            // Lookup uses the cleaned name, so a "(Clone)" instance matches its registered prefab.
            if (!string.IsNullOrEmpty(prefabName) && _profiles.TryGetValue(prefabName, out float cleave))
            {
                return cleave;
            }

            return DefaultCleave;
        }

        /// <summary>
        /// Gets the cleaned prefab name (stripping Unity's (Clone) suffix).
        /// </summary>
        public static string GetCleanPrefabName(Character character)
        {
            if (character == null) return string.Empty;
            string raw = "";
            try
            {
                if (character.gameObject != null)
                {
                    raw = Utils.GetPrefabName(character.gameObject);
                }
            }
            catch { }

            // Falls back from the prefab name, to m_name, then to the GameObject name, taking the
            // first one that is not empty.
            if (string.IsNullOrEmpty(raw))
            {
                raw = character.m_name;
            }
            if (string.IsNullOrEmpty(raw))
            {
                try
                {
                    raw = character.name;
                }
                catch { }
            }

            return CleanPrefabName(raw ?? "");
        }

        /// <summary>
        /// Strips Unity's (Clone) suffix from prefab/instance names.
        /// </summary>
        public static string CleanPrefabName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return string.Empty;
            string clean = rawName;
            int cloneIdx = clean.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIdx != -1)
            {
                // Drops everything from the first "(Clone)" onward, unlike IsBloodless, which
                // removes only the marker itself.
                clean = clean.Substring(0, cloneIdx);
            }
            return clean.Trim();
        }

        private static void InitDefaults()
        {
            // Entries are bare prefab names, stored the same way Register would store them after
            // cleaning.
            _profiles["Troll"] = 1.00f;
            _profiles["Lox"] = 1.00f;
            _profiles["Abomination"] = 1.00f;
            _profiles["StoneGolem"] = 1.00f;
            _profiles["SeekerBrute"] = 1.00f;
            _profiles["Gjall"] = 1.00f;
            _profiles["Morgen"] = 1.00f;
            _profiles["FallenValkyrie"] = 1.00f;
            _profiles["BoneMawSerpent"] = 1.00f;
            _profiles["Serpent"] = 1.00f;
        }
    }
}
