/*
 * Keeps a text element filled with the local player's formatted character statistics. Setup stores
 * the UI references and forces a first fill, OnEnable forces another, and Update re-formats on an
 * unscaled-time interval only while the object is active and the inventory GUI is visible.
 * RefreshStats is the only method that writes the text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;

namespace VikingLib.UI.Auga
{
    /// <summary>
    /// MonoBehaviour controller attached to the AugaPlayerStatsPanel.
    /// Automatically refreshes character statistics at a configurable interval.
    /// </summary>
    public class AugaPlayerStatsPanelController : MonoBehaviour
    {
        private TMP_Text? _statsText;
        private ScrollRect? _scrollRect;
        private float _lastRefreshTime = 0f;
        /// <summary>
        /// Last string written to the element; RefreshStats compares against it so unchanged text
        /// is not reassigned.
        /// </summary>
        private string? _cachedText;

        /// <summary>
        /// Initializes the controller with UI references.
        /// </summary>
        public void Setup(TMP_Text statsText, ScrollRect scrollRect)
        {
            this._statsText = statsText;
            this._scrollRect = scrollRect;
            this._lastRefreshTime = 0f;
            this.RefreshStats(force: true);
        }

        private void OnEnable()
        {
            this.RefreshStats(force: true);
        }

        private void Update()
        {
            if (!base.gameObject.activeInHierarchy || this._statsText == null)
            {
                return;
            }

            // Only refresh when the inventory GUI is actually visible
            if (!InventoryGui.IsVisible())
            {
                return;
            }

            float interval = ModConfig.GlossaryRefreshInterval.Value;
            // Settings of 0.1 seconds or less fall back to one second, e.g. 0.05 becomes 1.0, so a
            // zero or tiny value does not re-format every frame.
            if (interval <= 0.1f) interval = 1.0f;

            // Unscaled time keeps the interval running while the time scale is zero, such as
            // during a pause.
            if (UnityEngine.Time.unscaledTime - this._lastRefreshTime >= interval)
            {
                this.RefreshStats(force: false);
            }
        }

        /// <summary>
        /// Updates the text display with fresh character statistics.
        /// </summary>
        public void RefreshStats(bool force = false)
        {
            if (this._statsText == null)
            {
                return;
            }

            Player? player = Player.m_localPlayer;
            if (player == null)
            {
                // The refresh time is not stamped here, so Update retries on every frame while
                // there is no player and the panel is visible.
                this._statsText.text = "No active character.";
                return;
            }

            this._lastRefreshTime = UnityEngine.Time.unscaledTime;

            string statsText = CharacterStatsGlossaryPanel.FormatCharacterStats(player);

            // Forced calls, from Setup or OnEnable, write even when the string matches the cache.
            if (force || this._cachedText != statsText)
            {
                this._cachedText = statsText;
                this._statsText.text = statsText;
            }
        }
    }
}
