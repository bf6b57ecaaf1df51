using System;
using System.Collections.Concurrent;

namespace VikingLib.Combat.Stagger
{
    /// <summary>
    /// Represents specific stagger profile parameters to apply as an offset to the global base formula.
    /// </summary>
    public sealed class CreaturePoiseOffset
    {
        public float Multiplier { get; }
        public float? DurationMultiplier { get; }
        public bool HasNativeAnimation { get; }

        public CreaturePoiseOffset(
            float multiplier = 1f,
            float? durationMultiplier = null,
            bool hasNativeAnimation = true)
        {
            // Multipliers at or below 0.001, including zero and negatives, become a neutral 1 so a
            // threshold can never collapse to nothing.
            Multiplier = multiplier > 0.001f ? multiplier : 1f;
            DurationMultiplier = durationMultiplier;
            HasNativeAnimation = hasNativeAnimation;
        }
    }

    /// <summary>
    /// Serves as a singleton offset and fallback registry for custom creature poise multipliers keyed by prefab name.
    /// </summary>
    public static class CreatureStaggerTable
    {
        /// <summary>
        /// Keys are matched case-insensitively, so "greyling" and "Greyling" reach the same entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CreaturePoiseOffset> _offsets
            = new ConcurrentDictionary<string, CreaturePoiseOffset>(StringComparer.OrdinalIgnoreCase);

        static CreatureStaggerTable()
        {
            InitDefaults();
        }

        // ── Registration API ──────────────────────────────────────────────────────

        /// <summary>
        /// Registers a specific multiplier and optional duration overrides for a creature prefab.
        /// </summary>
        public static void RegisterOffset(string prefabName, float multiplier = 1f, float? durationMultiplier = null, bool hasNativeAnimation = true)
        {
            // Null or empty names are silently ignored.
            if (string.IsNullOrEmpty(prefabName)) return;
            string key = CleanPrefabName(prefabName);
            // Registering a name again replaces the earlier offset; the last registration wins.
            _offsets[key] = new CreaturePoiseOffset(multiplier, durationMultiplier, hasNativeAnimation);
        }

        /// <summary>
        /// Legacy backward-compatible helper.
        /// </summary>
        public static void Register(string prefabName, float poiseThreshold, float durationMultiplier = 1f, bool hasNativeAnimation = true)
        {
            // poiseThreshold is ignored and the multiplier is forced to 1.0; only the duration and
            // animation flag take effect.
            RegisterOffset(prefabName, 1.0f, durationMultiplier, hasNativeAnimation);
        }

        // ── Lookup API ────────────────────────────────────────────────────────────

        /// <summary>
        /// Attempts to retrieve the custom poise offset associated with a prefab name.
        /// </summary>
        public static bool TryGetOffset(string prefabName, out CreaturePoiseOffset offset)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                offset = null;
                return false;
            }
            string key = CleanPrefabName(prefabName);
            return _offsets.TryGetValue(key, out offset);
        }

        /// <summary>
        /// Gets the associated offset or returns a neutral multiplier (1.0).
        /// </summary>
        public static CreaturePoiseOffset GetOffset(string prefabName)
        {
            if (TryGetOffset(prefabName, out var offset)) return offset;
            // A fresh neutral offset is returned on each miss and never stored in the table.
            return new CreaturePoiseOffset(1f, null, true);
        }

        /// <summary>
        /// Resolves the clean prefab name from a character entity.
        /// </summary>
        public static string ResolvePrefabName(Character character)
        {
            if (character == null) return string.Empty;
            string raw = string.Empty;
            try
            {
                // Each lookup is guarded, so a failing or destroyed object falls through to m_name
                // and then to the object name.
                if (character.gameObject != null) raw = Utils.GetPrefabName(character.gameObject);
            }
            catch { }
            if (string.IsNullOrEmpty(raw)) raw = character.m_name;
            if (string.IsNullOrEmpty(raw))
            {
                try { raw = character.name; } catch { }
            }
            // Strips the "(Clone)" suffix so that spawned instances map to their prefab key.
            return CleanPrefabName(raw ?? string.Empty);
        }

        // ── Base Formula Helpers ──────────────────────────────────────────────────

        /// <summary>
        /// Calculates the base poise threshold using the quadratic (sqrt) formula:
        /// Threshold = SqrtCoefficient * sqrt( max(1.0f, maxHealth) ).
        /// </summary>
        public static float CalculateBaseFormula(float maxHealth)
        {
            // A missing or near-zero coefficient falls back to 7.
            float coeff = Configuration.ModConfig.CreatureStaggerCoefficient?.Value ?? 7f;
            if (coeff <= 0.001f) coeff = 7f;
            // Health is floored at 1 before the square root. With coeff 7 and 400 HP, 7 * 20 =
            // 140.
            return coeff * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(1f, maxHealth));
        }

        // ── Profile resolution ────────────────────────────────────────────────────

        /// <summary>
        /// Resolves the final stagger threshold and duration for a character by applying
        /// custom offset profile shifts over the quadratic/sqrt base equation.
        /// </summary>
        public static StaggerProfile GetProfile(Character character)
        {
            // A null character gets a fixed profile: threshold 50, duration 0.5.
            if (character is null)
                return new StaggerProfile(50f, 0.5f);

            bool isPlayer = false;
            try { isPlayer = character.IsPlayer(); } catch { }

            if (isPlayer)
            {
                float playerMaxHealth = 50f;
                try
                {
                    // m_health is the fallback; only the owner reads GetMaxHealth, so non-owners
                    // use the current health value.
                    playerMaxHealth = character.m_health > 0.001f ? character.m_health : 50f;
                    if (character.IsOwner()) playerMaxHealth = character.GetMaxHealth();
                }
                catch { playerMaxHealth = character.m_health > 0.001f ? character.m_health : 50f; }

                // A player's threshold is half of max health with a floor of 25, for example 200
                // HP gives 100 and 30 HP gives 25. Duration is always 0.4, and the base formula
                // and offsets are not used.
                return new StaggerProfile(UnityEngine.Mathf.Max(25f, playerMaxHealth * 0.5f), 0.4f, true);
            }

            float maxHealth = 100f;
            bool isBoss = false;
            try
            {
                isBoss = character.IsBoss();
                maxHealth = character.m_health > 0.001f ? character.m_health : 100f;
                if (character.IsOwner()) maxHealth = character.GetMaxHealth();
                // Guards against a max-health result of zero or less on the owner.
                if (maxHealth <= 0.001f) maxHealth = character.m_health > 0.001f ? character.m_health : 100f;
            }
            catch { maxHealth = character.m_health > 0.001f ? character.m_health : 100f; }

            string prefabName = ResolvePrefabName(character);
            CreaturePoiseOffset offset = GetOffset(prefabName);

            float baseFormula = CalculateBaseFormula(maxHealth);
            // With coeff 7, 100 HP and the 0.65 Greyling multiplier: 70 * 0.65 = 45.5.
            float finalPoise = baseFormula * offset.Multiplier;

            // Ensure purely defensive bounds with variable top limits:
            // Minions/Weak enemies: Soft floor of 10.0 points, absolute max of 1000.
            // Bosses: Hard floor of 120.0 points, absolute max of 2000.
            float minPoise = isBoss ? 120f : 10f;
            float maxPoise = isBoss ? 2000f : 1000f;
            // A boss with 100 HP computes 70 and is raised to 120.
            float clampedPoise = UnityEngine.Mathf.Clamp(finalPoise, minPoise, maxPoise);

            // Stagger duration fraction based on max hp and offset fractions
            float durationFraction;
            // A per-prefab duration always wins over the boss and health tiers.
            if (offset.DurationMultiplier.HasValue)
            {
                durationFraction = offset.DurationMultiplier.Value;
            }
            else if (isBoss)
            {
                durationFraction = 1.00f;
            }
            else if (maxHealth <= 60f)
            {
                durationFraction = 0.40f;
            }
            else if (maxHealth <= 300f)
            {
                durationFraction = 0.55f;
            }
            else
            {
                durationFraction = 0.80f;
            }

            // Bosses are never given the native animation, whatever the offset says.
            return new StaggerProfile(clampedPoise, durationFraction, offset.HasNativeAnimation && !isBoss);
        }

        public static float GetThreshold(Character character)
        {
            return GetProfile(character).PoiseThreshold;
        }

        public static StaggerProfile GetProfile(string prefabName)
        {
            // Blank names get the same fixed profile as a null character.
            if (string.IsNullOrWhiteSpace(prefabName))
                return new StaggerProfile(50f, 0.5f);

            // Try to resolve the actual character instance from the scene first
            if (ZNetScene.instance != null)
            {
                // With a live scene, the prefab's Character component is resolved through the full
                // character path.
                var prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null)
                {
                    var character = prefab.GetComponent<Character>();
                    if (character != null) return GetProfile(character);
                }
            }

            // Fallback: evaluate default enemy max health: 100 HP
            CreaturePoiseOffset offset = GetOffset(CleanPrefabName(prefabName));
            // Without a scene, 100 HP is assumed and the non-boss clamp is used, so a boss looked
            // up this way is not given the 120 floor.
            float basePoise = CalculateBaseFormula(100f) * offset.Multiplier;
            float clampedPoise = UnityEngine.Mathf.Clamp(basePoise, 10f, 1000f);
            float duration = offset.DurationMultiplier ?? 0.55f;
            return new StaggerProfile(clampedPoise, duration, offset.HasNativeAnimation);
        }

        public static float GetThreshold(string prefabName)
        {
            return GetProfile(prefabName).PoiseThreshold;
        }

        private static string CleanPrefabName(string rawName)
        {
            // Throws on null; every caller passes a non-null string.
            string name = rawName;
            const string cloneSuffix = "(Clone)";
            int idx = name.IndexOf(cloneSuffix, StringComparison.OrdinalIgnoreCase);
            // Everything from "(Clone)" onward is dropped, including any text that follows it.
            if (idx >= 0) name = name.Substring(0, idx);
            return name.Trim();
        }

        private static void InitDefaults()
        {
            // Overridden offsets map directly to custom compact multiplier offsets over base stats.
            RegisterOffset("Eikthyr", 0.75f, 1.00f, false);
            RegisterOffset("gd_king", 1.00f, 1.00f, false);
            RegisterOffset("Bonemass", 1.00f, 1.00f, false);
            RegisterOffset("Dragon", 1.00f, 1.00f, false);
            RegisterOffset("GoblinKing", 1.00f, 1.00f, false);
            RegisterOffset("SeekerQueen", 1.00f, 1.00f, false);
            RegisterOffset("Fader", 1.00f, 1.00f, false);
            RegisterOffset("Greyling", 0.65f, 0.40f, true);
            RegisterOffset("StoneGolem", 1.25f, 0.85f, false);
            RegisterOffset("SeekerBrute", 1.15f, 0.85f, true);
            RegisterOffset("FallenValkyrie", 0.85f, 0.85f, true);
        }
    }
}
