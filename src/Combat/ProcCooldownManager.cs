using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Globalization;
using UnityEngine;

namespace VikingLib.Combat
{
    /// <summary>
    /// Provides persistent and memory-based trigger cooldown tracking for items, skills, and traits.
    /// </summary>
    public static class ProcCooldownManager
    {
        private const string CustomDataPrefix = "VL_CD_";

        // Thread-safe memory fallback cooldowns (weak table to prevent memory leaks)
        private static readonly ConditionalWeakTable<Character, ConcurrentDictionary<string, float>> _memoryCooldowns =
            new ConditionalWeakTable<Character, ConcurrentDictionary<string, float>>();

        /// <summary>
        /// Attempts to trigger an effect and verifies it against cooldowns.
        /// If successful, records the current time/epoch seconds to block future triggers within the cooldown period.
        /// </summary>
        /// <param name="character">Character target.</param>
        /// <param name="key">Unique key string (e.g., "sword_cd", "VikingLib.Trait.Round of Protection").</param>
        /// <param name="cooldownSeconds">Duration of cooldown in seconds.</param>
        /// <param name="persist">If true, checks/saves to Player.m_customData (only works for Player).</param>
        /// <returns>True if the proc is allowed to trigger; false if still on cooldown.</returns>
        public static bool TryTrigger(Character character, string key, float cooldownSeconds, bool persist = false)
        {
            // An empty key or a cooldown of 0.001 seconds or less is refused outright. It returns
            // false, so the effect does not fire, rather than firing without limit.
            if (character == null || string.IsNullOrEmpty(key) || cooldownSeconds <= 0.001f)
                return false;

            // 1. Check persistent Player.m_customData
            if (persist && character is Player player)
            {
                // Saved values come from ZNet time when a world is loaded and from Time.time
                // otherwise. Entries written under one clock and read under the other give a
                // meaningless elapsed time.
                double currentEpoch = GetCurrentEpochSeconds();
                string dataKey = CustomDataPrefix + key;

                if (player.m_customData.TryGetValue(dataKey, out string lastUsedStr))
                {
                    // A saved value that is missing or unparsable counts as "not on cooldown", so
                    // the effect fires and the entry is overwritten.
                    if (double.TryParse(lastUsedStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lastUsed))
                    {
                        double elapsed = currentEpoch - lastUsed;
                        // A negative elapsed time counts as not on cooldown. This happens
                        // when the saved time is later than the current clock.
                        if (elapsed >= 0 && elapsed < cooldownSeconds)
                        {
                            // Proc is still on cooldown
                            return false;
                        }
                    }
                }

                // Proc triggered! Save the new cooldown time to player custom data.
                player.m_customData[dataKey] = currentEpoch.ToString("F1", CultureInfo.InvariantCulture);

                // Also reflect to memory cooldown table for symmetry
                var mem = _memoryCooldowns.GetOrCreateValue(character);
                // The memory entry uses Time.time, not the saved clock, so later non-persistent
                // checks on the same key use it.
                mem[key] = Time.time;
                return true;
            }

            // 2. Fallback: Memory-based cooldown tracker (thread-safe)
            var memCooldowns = _memoryCooldowns.GetOrCreateValue(character);
            float currentTime = Time.time;

            // Keys are case-sensitive and are shared between persistent and memory checks, so the
            // same key in both modes shares one memory entry.
            if (memCooldowns.TryGetValue(key, out float lastTriggerTime))
            {
                if (currentTime - lastTriggerTime < cooldownSeconds)
                {
                    return false;
                }
            }

            // The read-then-write pair is not atomic. Two concurrent triggers can both see the key
            // as off cooldown and both succeed.
            memCooldowns[key] = currentTime;
            return true;
        }

        /// <summary>
        /// Gets the remaining cooldown duration in seconds.
        /// </summary>
        public static float GetRemainingCooldown(Character character, string key, float cooldownSeconds, bool persist = false)
        {
            // Remaining time is worked out from the given cooldownSeconds, not a stored duration.
            // Example: fired at 100 s, asked at 103 s with 10 s gives 7 s.
            if (character == null || string.IsNullOrEmpty(key) || cooldownSeconds <= 0.001f)
                return 0f;

            // 1. Check Player.m_customData
            if (persist && character is Player player)
            {
                double currentEpoch = GetCurrentEpochSeconds();
                string dataKey = CustomDataPrefix + key;

                if (player.m_customData.TryGetValue(dataKey, out string lastUsedStr))
                {
                    if (double.TryParse(lastUsedStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lastUsed))
                    {
                        double elapsed = currentEpoch - lastUsed;
                        if (elapsed >= 0 && elapsed < cooldownSeconds)
                        {
                            return (float)(cooldownSeconds - elapsed);
                        }
                    }
                }
                // In persistent mode for a Player, the memory table is never consulted, even when
                // it holds an entry.
                return 0f;
            }

            // 2. Fallback: Memory-based lookup
            if (_memoryCooldowns.TryGetValue(character, out var memCooldowns))
            {
                if (memCooldowns.TryGetValue(key, out float lastTriggerTime))
                {
                    float elapsed = UnityEngine.Time.time - lastTriggerTime;
                    if (elapsed < cooldownSeconds)
                    {
                        return cooldownSeconds - elapsed;
                    }
                }
            }

            return 0f;
        }

        /// <summary>
        /// Clears the cooldown record for a given proc key.
        /// </summary>
        public static void ResetCooldown(Character character, string key, bool persist = false)
        {
            if (character == null || string.IsNullOrEmpty(key))
                return;

            if (_memoryCooldowns.TryGetValue(character, out var memCooldowns))
            {
                // Memory entries are removed even when persist is false. Saved entries are removed
                // only when persist is true and the character is a Player.
                memCooldowns.TryRemove(key, out _);
            }

            if (persist && character is Player player)
            {
                string dataKey = CustomDataPrefix + key;
                player.m_customData.Remove(dataKey);
            }
        }

        private static double GetCurrentEpochSeconds()
        {
            // Use ZNet time if available (it allows compatibility across server restarts and clients)
            if (ZNet.instance != null)
            {
                // Seconds from ZNet's clock, as opposed to Time.time, which counts from
                // application start.
                return ZNet.instance.GetTimeSeconds();
            }

            // Fallback: Use Unity Time.time
            return UnityEngine.Time.time;
        }
    }
}
