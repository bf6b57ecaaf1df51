/*
 * Keeps a text element filled with the local player's formatted character stats while the
 * inventory screen is open. Setup and OnEnable force a fill. Update polls at a configured
 * interval, and RefreshStats reassigns the text only when forced or when the newly formatted
 * string differs from the cached one.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;
using VikingLib.Localization;
using VikingLib.UI;
using VikingLib.UI.Auga;

namespace VikingLib.UI.Auga
{
    public class AugaPlayerStatsPanelController : MonoBehaviour
    {
        private TMP_Text _statsText;
        private ScrollRect _scrollRect;
        private float _lastRefreshTime = 0f;
        private string _cachedText; // 🔥 CACHE

        public void Setup(TMP_Text statsText, ScrollRect scrollRect)
        {
            _statsText = statsText;
            _scrollRect = scrollRect;
            _lastRefreshTime = 0f;
            RefreshStats(force: true);
        }

        private void OnEnable()
        {
            RefreshStats(force: true);
        }

        private void Update()
        {
            if (!gameObject.activeInHierarchy || _statsText == null) return;
            // 🔥 ONLY run while inventory is open
            if (!InventoryGui.IsVisible()) return;

            float interval = VikingLib.Configuration.ModConfig.GlossaryRefreshInterval.Value;
            // Intervals of 0.1 seconds or less fall back to 1 second, so a setting of 0.05, zero
            // or a negative value refreshes once per second.
            if (interval <= 0.1f) interval = 1.0f;

            // Unscaled time keeps the countdown running while game time is paused or slowed.
            if (Time.unscaledTime - _lastRefreshTime >= interval)
            {
                RefreshStats(force: false);
            }
        }

        public void RefreshStats(bool force = false)
        {
            if (_statsText == null) return;
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // The refresh timestamp is not updated here, so Update retries on every frame
                // until a player exists.
                _statsText.text = "No active character.";
                return;
            }

            _lastRefreshTime = Time.unscaledTime;
            // The string is formatted on each refresh and is only compared against the cache.
            string newText = CharacterStatsGlossaryPanel.FormatCharacterStats(p);

            // 🔥 ONLY update if changed
            if (force || _cachedText != newText)
            {
                _cachedText = newText;
                _statsText.text = newText;
            }
        }
    }
}
