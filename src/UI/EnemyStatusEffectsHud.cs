/*
 * Shows a row of small status-effect chips under each enemy's fast health bar by hooking three
 * EnemyHud methods with Harmony postfixes. The ShowHud postfix reads the private hud table through
 * cached reflection and builds an empty, inactive container under the health bar. It stores that
 * container in a dictionary keyed by Character. The UpdateHuds postfix then walks every stored
 * container each call, turns each active status effect into display data and fills chips it reuses
 * or creates (at most six). The RemoveCharacterHud postfix destroys the container and drops its
 * entry, so chips only exist between a ShowHud and a RemoveCharacterHud for the same character.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;
using VikingLib.StatusEffects;

namespace VikingLib.UI
{
    /// <summary>
    /// Displays a row of status-effect chips below each enemy's main HP bar.
    /// Patches EnemyHud.ShowHud (postfix) to lazily inject a chip
    /// container GameObject, then drives per-frame element creation in
    /// EnemyHud.UpdateHuds (postfix) without requiring a UGUI prefab.
    /// </summary>
    [HarmonyPatch]
    public static class EnemyStatusEffectsHud
    {
        // ------------------------------------------------------------------ reflection cache

        private static FieldInfo _mHudsField;
        /// <summary>
        /// Fields of the nested HudData type, filled together once the inner type resolves; only
        /// the fast health bar is required, the two text fields are used just to borrow a font.
        /// </summary>
        private static FieldInfo _mHealthFastField;
        private static FieldInfo _mHealthTextField;
        private static FieldInfo _mNameField;

        /// <summary>
        /// Resolves the private fields lazily and returns whether the two required ones exist;
        /// while a lookup keeps failing it is retried on every call because the cached values stay
        /// null.
        /// </summary>
        private static bool EnsureReflected()
        {
            if (_mHudsField == null)
                _mHudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");

            if (_mHealthFastField == null)
            {
                // HudData is a nested type that is not reachable at compile time, so it is looked
                // up by name before its fields can be read.
                var hudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (hudDataType != null)
                {
                    _mHealthFastField = AccessTools.Field(hudDataType, "m_healthFast");
                    _mHealthTextField = AccessTools.Field(hudDataType, "m_healthText");
                    _mNameField = AccessTools.Field(hudDataType, "m_name");
                }
            }

            return _mHudsField != null && _mHealthFastField != null;
        }

        /// <summary>
        /// Cached rounded-rectangle sprite shared by every chip; built on first use by
        /// GetChipBackgroundSprite.
        /// </summary>
        private static Sprite? _chipBgSprite;

        /// <summary>
        /// Draws a 16x16 white texture whose 3-pixel corners are rounded with a soft edge and wraps
        /// it as a 9-sliced sprite; later calls return the cached sprite.
        /// </summary>
        private static Sprite? GetChipBackgroundSprite()
        {
            if (_chipBgSprite != null)
                return _chipBgSprite;

            try
            {
                var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        // Distance in pixels to the nearest left or right edge, e.g. x=1 and x=14
                        // both give 1, so all four corners are handled by one formula.
                        float dx = Mathf.Min(x, 15 - x);
                        float dy = Mathf.Min(y, 15 - y);

                        float distance = 0f;
                        // Only pixels inside a 3x3 corner square get a distance from the arc
                        // centre at (3,3); every other pixel keeps 0, which gives alpha 1 below.
                        if (dx < 3f && dy < 3f)
                        {
                            distance = Vector2.Distance(new Vector2(dx, dy), new Vector2(3f, 3f));
                        }

                        // Worked corner values: (0,0) is 4.24 from the centre and becomes clear,
                        // (1,1) is 2.83 and gets alpha 0.67, (2,2) is 1.41 and is fully opaque,
                        // (0,2) is 3.16 and is clear.
                        if (distance > 3f)
                        {
                            tex.SetPixel(x, y, Color.clear);
                        }
                        else
                        {
                            float alpha = Mathf.Clamp01((3.5f - distance));
                            tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                        }
                    }
                }
                // Apply uploads the SetPixel changes to the GPU; without it the sprite would show
                // the texture's initial contents.
                tex.Apply();

                // A 4-pixel border on every side lets a sliced Image stretch the middle while the
                // rounded corners keep their size; the pivot is centred and the texture is 100
                // pixels per unit.
                _chipBgSprite = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4f, 4f, 4f, 4f));
            }
            catch
            {
                // On any failure the cache stays null, so the next call tries again and CreateChip
                // falls back to a plain untextured Image.
                _chipBgSprite = null;
            }

            return _chipBgSprite;
        }

        // ------------------------------------------------------------------ display data

        /// <summary>
        /// Resolves display metadata for a status effect. Returns false when the
        /// effect should be hidden from the chip row (hidden, expired, etc.).
        /// </summary>
        public static bool TryGetDisplayData(StatusEffect se, bool showText, out StatusEffectDisplayData data)
        {
            // out must be assigned before the early return; callers must ignore data when false
            // comes back.
            data = default;
            if (se == null || se.m_hidden || se.IsDone())
                return false;

            // ---- Viking-status-effect fast path ----
            if (se is VikingStatusEffect vse)
            {
                // Known definitions are matched by name ignoring case, so "se_bleed" and
                // "SE_Bleed" pick the same style.
                var id = vse.Definition.Name;
                if (string.Equals(id, "SE_Bleed", StringComparison.OrdinalIgnoreCase))
                {
                    // Bleed shows its accumulated slice value with one decimal instead of icon
                    // text, e.g. 12.345 becomes "12.3".
                    data = new StatusEffectDisplayData
                    {
                        EffectName      = "Bleed",
                        DisplayText     = showText ? vse.TotalSliceValue.ToString("F1") : string.Empty,
                        FallbackSymbol  = "🩸",
                        Icon            = vse.m_icon,
                        AccentColor     = new Color(0.94f, 0.27f, 0.27f),
                        BackgroundColor = new Color(0.18f, 0.05f, 0.05f, 0.88f),
                    };
                }
                else if (string.Equals(id, "SE_Vulnerable", StringComparison.OrdinalIgnoreCase))
                {
                    data = new StatusEffectDisplayData
                    {
                        EffectName      = "Vulnerable",
                        DisplayText     = showText ? vse.GetIconText() : string.Empty,
                        FallbackSymbol  = "⚔",
                        Icon            = vse.m_icon,
                        AccentColor     = new Color(0.75f, 0.52f, 0.99f),
                        BackgroundColor = new Color(0.12f, 0.04f, 0.18f, 0.88f),
                    };
                }
                else if (string.Equals(id, "SE_Cripple", StringComparison.OrdinalIgnoreCase))
                {
                    data = new StatusEffectDisplayData
                    {
                        EffectName      = "Crippled",
                        DisplayText     = showText ? vse.GetIconText() : string.Empty,
                        FallbackSymbol  = "🦵",
                        Icon            = vse.m_icon,
                        AccentColor     = new Color(0.96f, 0.62f, 0.04f),
                        BackgroundColor = new Color(0.18f, 0.11f, 0.03f, 0.88f),
                    };
                }
                else if (string.Equals(id, "SE_Ward", StringComparison.OrdinalIgnoreCase))
                {
                    data = new StatusEffectDisplayData
                    {
                        EffectName      = "Ward",
                        DisplayText     = showText ? vse.GetIconText() : string.Empty,
                        FallbackSymbol  = "🛡",
                        Icon            = vse.m_icon,
                        AccentColor     = new Color(0.22f, 0.74f, 0.97f),
                        BackgroundColor = new Color(0.03f, 0.18f, 0.29f, 0.88f),
                    };
                }
                else if (string.Equals(id, "SE_EmpoweredStrike", StringComparison.OrdinalIgnoreCase))
                {
                    data = new StatusEffectDisplayData
                    {
                        EffectName      = "Empowered",
                        DisplayText     = showText ? vse.GetIconText() : string.Empty,
                        FallbackSymbol  = "⚡",
                        Icon            = vse.m_icon,
                        AccentColor     = new Color(0.98f, 0.75f, 0.14f),
                        BackgroundColor = new Color(0.15f, 0.12f, 0.03f, 0.88f),
                    };
                }
                else
                {
                    // Generic viking SE — use GetIconText if available, else ttl.
                    string text = vse.GetIconText();
                    // With no icon text but a positive ttl, the remaining time is rounded up, e.g.
                    // 4.2 seconds left gives "5s".
                    if (string.IsNullOrEmpty(text) && vse.m_ttl > 0f)
                        text = $"{Mathf.CeilToInt(vse.GetRemaningTime())}s";

                    // The fallback symbol is the first three letters of the id in upper case, e.g.
                    // "SE_Foo" gives "SE_"; ids shorter than three characters use "FX".
                    data = new StatusEffectDisplayData
                    {
                        EffectName      = vse.Definition.DisplayName,
                        DisplayText     = showText ? text : string.Empty,
                        FallbackSymbol  = id.Length >= 3 ? id.Substring(0, 3).ToUpper() : "FX",
                        Icon            = vse.m_icon,
                        AccentColor     = new Color(0.89f, 0.91f, 0.94f),
                        BackgroundColor = new Color(0.09f, 0.09f, 0.11f, 0.88f),
                    };
                }
                // Any VikingStatusEffect that got past the hidden and done checks is shown, even
                // when it has no icon and no text.
                return true;
            }

            // ---- Fallback: keyword inference from SE name ----
            var rawName = string.IsNullOrEmpty(se.m_name)
                ? (se.name ?? string.Empty)
                : se.m_name;
            // Plain status effects are styled by keywords in m_name, or in the object name when
            // m_name is empty; the checks run in order, so a name with both "burn" and "poison" is
            // shown as Burning.
            var lowerRaw = rawName.ToLowerInvariant();

            if (lowerRaw.IndexOf("burn", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                data = new StatusEffectDisplayData
                {
                    EffectName      = "Burning",
                    DisplayText     = showText && se.m_ttl > 0f ? $"{Mathf.CeilToInt(se.GetRemaningTime())}s" : string.Empty,
                    FallbackSymbol  = "🔥",
                    Icon            = se.m_icon,
                    AccentColor     = new Color(0.98f, 0.45f, 0.09f),
                    BackgroundColor = new Color(0.18f, 0.08f, 0.03f, 0.88f),
                };
            }
            else if (lowerRaw.IndexOf("poison", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                data = new StatusEffectDisplayData
                {
                    EffectName      = "Poison",
                    DisplayText     = showText && se.m_ttl > 0f ? $"{Mathf.CeilToInt(se.GetRemaningTime())}s" : string.Empty,
                    FallbackSymbol  = "☠",
                    Icon            = se.m_icon,
                    AccentColor     = new Color(0.13f, 0.77f, 0.37f),
                    BackgroundColor = new Color(0.02f, 0.13f, 0.05f, 0.88f),
                };
            }
            else if (lowerRaw.IndexOf("frost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                data = new StatusEffectDisplayData
                {
                    EffectName      = "Frost",
                    DisplayText     = showText && se.m_ttl > 0f ? $"{Mathf.CeilToInt(se.GetRemaningTime())}s" : string.Empty,
                    FallbackSymbol  = "❄",
                    Icon            = se.m_icon,
                    AccentColor     = new Color(0.22f, 0.74f, 0.97f),
                    BackgroundColor = new Color(0.02f, 0.10f, 0.15f, 0.88f),
                };
            }
            else
            {
                // Unmatched effects get a neutral grey chip; the timer text only appears when the
                // effect has a positive ttl.
                data = new StatusEffectDisplayData
                {
                    EffectName      = !string.IsNullOrEmpty(se.m_name) ? se.m_name : rawName,
                    DisplayText     = showText && se.m_ttl > 0f ? $"{Mathf.CeilToInt(se.GetRemaningTime())}s" : string.Empty,
                    FallbackSymbol  = rawName.Length >= 3 ? rawName.Substring(0, 3).ToUpper() : "FX",
                    Icon            = se.m_icon,
                    AccentColor     = new Color(0.89f, 0.91f, 0.94f),
                    BackgroundColor = new Color(0.09f, 0.09f, 0.11f, 0.88f),
                };
            }
            // Plain effects are always shown once they are neither hidden nor done.
            return true;
        }

        // ------------------------------------------------------------------ chip container

        private sealed class StatusEffectChip
        {
            /// <summary>
            /// References into one chip's GameObject tree as built by CreateChip; Root is toggled
            /// active to show or hide the chip.
            /// </summary>
            public GameObject     Root            { get; }
            public RectTransform  Rect            { get; }
            public Image          BackgroundImage { get; }
            public Image          IconImage       { get; }
            public TextMeshProUGUI ValueText      { get; }

            public StatusEffectChip(
                GameObject root,
                RectTransform rect,
                Image bg,
                Image icon,
                TextMeshProUGUI text)
            {
                Root             = root;
                Rect             = rect;
                BackgroundImage  = bg;
                IconImage        = icon;
                ValueText        = text;
            }

            /// <summary>
            /// Restyles a reused chip from display data on each update; every field is set in both
            /// branches so nothing from a previous effect is left behind.
            /// </summary>
            public void Setup(StatusEffectDisplayData data)
            {
                BackgroundImage.color = data.BackgroundColor;

                if (data.Icon != null)
                {
                    // With an icon, the sprite carries the meaning and the text shows only the
                    // value, tinted with the accent colour.
                    IconImage.gameObject.SetActive(true);
                    IconImage.sprite = data.Icon;
                    IconImage.color = Color.white;
                    ValueText.text = data.DisplayText;
                    ValueText.color = data.AccentColor;
                }
                else
                {
                    // Without an icon the image is hidden and the symbol takes its place, e.g. "🔥"
                    // with "5s" becomes "🔥 5s", or just "🔥" when there is no text.
                    IconImage.gameObject.SetActive(false);
                    if (string.IsNullOrEmpty(data.DisplayText))
                        ValueText.text = data.FallbackSymbol;
                    else
                        ValueText.text = $"{data.FallbackSymbol} {data.DisplayText}";
                    ValueText.color = data.AccentColor;
                }
            }
        }

        /// <summary>
        /// Per-character chip row: the root layout object, the font taken from the enemy's hud
        /// text, and a chip list that only grows and is reused by index.
        /// </summary>
        private sealed class StatusEffectsHudContainer
        {
            public GameObject Root { get; }
            public RectTransform Rect { get; }
            public TMP_FontAsset? Font { get; set; }

            public List<StatusEffectChip> Chips { get; } = new List<StatusEffectChip>();

            public StatusEffectsHudContainer(GameObject root, RectTransform rect, TMP_FontAsset? font)
            {
                Root = root;
                Rect = rect;
                Font = font;
            }
        }

        /// <summary>
        /// Entries are added by ShowHudPostfix and removed by RemoveCharacterHudPostfix, or by
        /// UpdateHudsPostfix once their root has been destroyed.
        /// </summary>
        private static readonly Dictionary<Character, StatusEffectsHudContainer> _containers = new Dictionary<Character, StatusEffectsHudContainer>();

        // ------------------------------------------------------------------ HUD lifecycle
        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        [HarmonyPostfix]
        public static void ShowHudPostfix(EnemyHud __instance, Character c, bool isMount)
        {
            // Every config gate that stops UpdateHuds from showing chips also stops a container
            // from being built here, so no unused objects are created.
            if (!ModConfig.ModEnabled.Value || c == null || __instance == null)
                return;
            if (ModConfig.EnemyStatusEffectsMode.Value == StaggerBarDisplayMode.Off)
                return;
            if (ModConfig.EnemyStatusEffectsMode.Value == StaggerBarDisplayMode.BossesOnly && !c.IsBoss())
                return;
            if (!EnsureReflected())
                return;

            // A live container is kept as is; an entry whose root was destroyed falls through and
            // is replaced at the assignment below.
            if (_containers.TryGetValue(c, out var existing) && existing?.Root != null)
                return;

            try
            {
                // The table is read through the non-generic IDictionary because its value type is
                // the nested HudData that is only known through reflection.
                var hudsIDict = (IDictionary)_mHudsField.GetValue(__instance);
                if (hudsIDict == null || !hudsIDict.Contains(c))
                    return;

                var hudData = hudsIDict[c];
                if (hudData == null)
                    return;

                var healthFast = (GuiBar)_mHealthFastField.GetValue(hudData);
                if (healthFast == null)
                    return;

                var healthFastRect = healthFast.GetComponent<RectTransform>();
                if (healthFastRect == null)
                    return;

                // The font comes from the health text, then from the name text, so chip text
                // matches the hud; if both are missing the chips keep the TextMeshPro default.
                TMP_FontAsset? font = null;
                if (_mHealthTextField != null)
                {
                    var healthText = (TextMeshProUGUI?)_mHealthTextField.GetValue(hudData);
                    if (healthText != null)
                        font = healthText.font;
                }
                if (font == null && _mNameField != null)
                {
                    var name = (TextMeshProUGUI?)_mNameField.GetValue(hudData);
                    if (name != null)
                        font = name.font;
                }

                var go   = new GameObject("vikinglib_status_effects_root");
                // Parented beside the health bar so anchoredPosition values share its coordinate
                // space; false keeps the local values instead of world position.
                go.transform.SetParent(healthFast.transform.parent, false);

                var rect = go.AddComponent<RectTransform>();
                // Anchors at bottom centre with a top-centre pivot, so the row hangs downward from
                // its position and is as wide as the health bar, 18 units tall.
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot     = new Vector2(0.5f, 1f);
                rect.sizeDelta = new Vector2(healthFastRect.sizeDelta.x, 18f);

                float barHeight = 13f;
                // Placed 13 units below the bar's anchored position, e.g. a bar at (0, 10) puts
                // the row's top edge at (0, -3).
                rect.anchoredPosition = new Vector2(
                    healthFastRect.anchoredPosition.x,
                    healthFastRect.anchoredPosition.y - barHeight);

                // The row only centres its chips and leaves their size alone; each chip sizes
                // itself with its own ContentSizeFitter.
                var layout = go.AddComponent<HorizontalLayoutGroup>();
                layout.childAlignment                 = TextAnchor.MiddleCenter;
                layout.spacing                        = 3f;
                layout.childControlWidth              = false;
                layout.childControlHeight             = false;
                layout.childForceExpandWidth          = false;
                layout.childForceExpandHeight         = false;

                var container = new StatusEffectsHudContainer(go, rect, font);
                // Starts hidden; UpdateHudsPostfix activates it only when at least one chip is
                // filled.
                go.SetActive(false);
                _containers[c] = container;
            }
            catch (Exception ex)
            {
                // No entry is stored on failure, so the next ShowHud call for this character tries
                // again.
                VikingLibPlugin.Log?.LogWarning(
                    $"[VikingLib EnemyStatusEffectsHud] Failed to attach status effect container for '{c.name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one chip: sliced background, a 13x13 icon and bold 10-point text; the fitter
        /// sizes the chip to padding plus content, e.g. 4 + 13 + 2 + 20 wide text + 4 gives 43
        /// units.
        /// </summary>
        private static StatusEffectChip CreateChip(StatusEffectsHudContainer container)
        {
            var go = new GameObject("vikinglib_status_chip");
            go.transform.SetParent(container.Root.transform, false);
            var rect = go.AddComponent<RectTransform>();
            rect.pivot = new Vector2(0.5f, 0.5f);

            var bg = go.AddComponent<Image>();
            var chipBgSprite = GetChipBackgroundSprite();
            if (chipBgSprite != null)
            {
                bg.sprite = chipBgSprite;
                // Sliced mode uses the sprite's 4-pixel border so wide chips keep round corners.
                bg.type = Image.Type.Sliced;
            }

            var csf = go.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(4, 4, 1, 1);
            layout.spacing = 2f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            // The inner layout sizes the icon from its LayoutElement and the text from its
            // preferred size; when the icon is inactive it is skipped, so a text-only chip is 8
            // units plus the text width.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Icon image
            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(go.transform, false);
            iconGo.AddComponent<RectTransform>();
            var icon = iconGo.AddComponent<Image>();
            var iconLE = iconGo.AddComponent<LayoutElement>();
            iconLE.preferredWidth = 13f;
            iconLE.preferredHeight = 13f;
            iconLE.minWidth = 13f;
            iconLE.minHeight = 13f;

            // Text
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            textGo.AddComponent<RectTransform>();

            var text = textGo.AddComponent<TextMeshProUGUI>();
            // The font captured at ShowHud is applied only when one was found.
            if (container.Font != null)
                text.font = container.Font;
            text.fontSize = 10f;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;

            // The text reports its own preferred size so the chip's fitter can grow with longer
            // strings.
            var textCsf = textGo.AddComponent<ContentSizeFitter>();
            textCsf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            textCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return new StatusEffectChip(go, rect, bg, icon, text);
        }
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        public static void UpdateHudsPostfix(EnemyHud __instance)
        {
            // No container exists before a qualifying ShowHud, so the per-frame work is skipped
            // entirely.
            if (!ModConfig.ModEnabled.Value || __instance == null || _containers.Count == 0)
                return;

            var mode = ModConfig.EnemyStatusEffectsMode.Value;
            bool showText = ModConfig.EnemyStatusEffectsShowText.Value;

            // Broken entries are collected and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            var toRemove = new List<Character>();

            foreach (var kvp in _containers)
            {
                var c = kvp.Key;
                var container = kvp.Value;

                // A null key is skipped and its entry is left in the dictionary.
                if (c == null)
                    continue;

                // Unity reports destroyed objects as null, so a root destroyed elsewhere marks the
                // entry for removal.
                if (container == null || container.Root == null)
                {
                    toRemove.Add(c);
                    continue;
                }

                // The mode is read on every update, so a config change hides existing rows without
                // destroying them.
                if (mode == StaggerBarDisplayMode.Off || (mode == StaggerBarDisplayMode.BossesOnly && !c.IsBoss()))
                {
                    if (container.Root.activeSelf)
                        container.Root.SetActive(false);
                    continue;
                }

                var seMan = c.GetSEMan();
                // No effect manager or an empty list hides the row but keeps its chips for later
                // reuse.
                var effects = seMan?.GetStatusEffects();

                if (effects == null || effects.Count == 0)
                {
                    if (container.Root.activeSelf)
                        container.Root.SetActive(false);
                    continue;
                }

                // count is both the next chip index and the number of visible chips; effects that
                // TryGetDisplayData rejects take no slot.
                int count = 0;
                foreach (var se in effects)
                {
                    if (TryGetDisplayData(se, showText, out var data))
                    {
                        // A chip is only created when every existing one is already in use this
                        // frame, so the list grows to the largest count seen.
                        if (count >= container.Chips.Count)
                        {
                            var newChip = CreateChip(container);
                            container.Chips.Add(newChip);
                        }

                        var chip = container.Chips[count];
                        chip.Setup(data);
                        if (!chip.Root.activeSelf)
                            chip.Root.SetActive(true);

                        count++;
                        // At most six chips are shown; any further effects are not listed.
                        if (count >= 6)
                            break;
                    }
                }

                // Hide extra chips
                for (int i = count; i < container.Chips.Count; i++)
                {
                    // Surplus chips are deactivated, not destroyed, so they can be reused when
                    // more effects appear again.
                    if (container.Chips[i].Root.activeSelf)
                        container.Chips[i].Root.SetActive(false);
                }

                // If every effect was rejected, count stays 0 and the whole row is hidden even
                // though the effect list was not empty.
                if (count > 0)
                {
                    if (!container.Root.activeSelf)
                        container.Root.SetActive(true);
                }
                else
                {
                    if (container.Root.activeSelf)
                        container.Root.SetActive(false);
                }
            }

            foreach (var c in toRemove)
            {
                // Removal runs only after enumeration has finished.
                _containers.Remove(c);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "RemoveCharacterHud")]
        [HarmonyPostfix]
        public static void RemoveCharacterHudPostfix(Character character)
        {
            // Destroying the root also destroys its child chips, so removing the entry leaves no
            // chip object behind.
            if (character != null && _containers.TryGetValue(character, out var container))
            {
                if (container?.Root != null)
                    UnityEngine.Object.Destroy(container.Root);
                _containers.Remove(character);
            }
        }
    }
}
