/*
 * Connects the mod to the Auga interface when Auga is loaded. Init excludes the mod from Auga's
 * restyling and, if integration is enabled, looks up Auga controller types by name and patches
 * them at runtime. One patch sends a Skills tab click into VikingHub, and another appends a combat
 * summary to the Bestiary description. A postfix on InventoryGui.Awake adds a Stats tab to Auga's
 * player panel, built as a scroll view whose text and ScrollRect go to
 * AugaPlayerStatsPanelController. The tab's index is kept in _statsTabIndex so SelectAugaStatsTab
 * can switch to the tab later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VikingLib.Configuration;
using VikingLib.UI.Hub;
using VikingLib.Combat;
using Auga;

namespace VikingLib.UI.Auga
{
    [HarmonyPatch]
    public static class AugaUIBridge
    {
        /// <summary>
        /// This key is checked through PlayerPanel_HasTab before PlayerPanel_AddTab, so a repeated
        /// InventoryGui.Awake does not add a second Stats tab.
        /// </summary>
        public const string StatsTabId = "VikingLib_CharacterStats";

        /// <summary>
        /// Set before any hook is attempted, so the runtime patches are applied at most once per
        /// process, even when a hook failed.
        /// </summary>
        private static bool _dynamicPatchesApplied;

        /// <summary>
        /// Checks run in this order: mod enabled, then Auga loaded. The restyle exclusion then runs
        /// whenever Auga is loaded, even with integration disabled. Only after that does the
        /// integration flag gate the patches and the tooltip adapter. A failed exclusion is logged
        /// and does not stop the rest.
        /// </summary>
        public static void Init(Harmony harmony)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }
            if (!global::Auga.API.IsLoaded())
            {
                return;
            }

            // Exclude this mod from Auga's automatic restyling.
            try
            {
                global::Auga.API.AutoRestyle_Exclude("com.vallerex.vikinglib");
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] AutoRestyle_Exclude failed: {ex.Message}");
            }

            if (!ModConfig.AugaIntegrationEnabled.Value)
            {
                return;
            }

            ApplyDynamicAugaPatches(harmony);
            AugaTooltipAdapter.Init();
        }

        /// <summary>
        /// Each hook sits in its own try block, so a failure in one does not prevent the other. If
        /// a type or method is not found by name, that hook is skipped without a log entry.
        /// Exceptions are logged as warnings.
        /// </summary>
        private static void ApplyDynamicAugaPatches(Harmony harmony)
        {
            if (_dynamicPatchesApplied)
            {
                return;
            }
            _dynamicPatchesApplied = true;

            // Dynamically hook Auga's Bestiary compendium
            try
            {
                // Type.GetType needs the assembly-qualified name and returns null if the type is
                // absent. AccessTools.TypeByName, used below, searches the loaded assemblies
                // instead.
                Type compendiumType = Type.GetType("AugaUnity.AugaCompendiumController, Auga");
                if (compendiumType != null)
                {
                    MethodInfo onBestiaryItemClicked = AccessTools.Method(compendiumType, "OnBestiaryItemClicked", new[] { typeof(int) });
                    if (onBestiaryItemClicked != null)
                    {
                        var postfix = AccessTools.Method(typeof(AugaUIBridge), nameof(OnBestiaryItemClicked_Postfix));
                        harmony.Patch(onBestiaryItemClicked, postfix: new HarmonyMethod(postfix));
                        VikingLibPlugin.Log?.LogInfo("[Auga Bridge] Successfully hooked AugaCompendiumController.OnBestiaryItemClicked for Bestiary enrichment.");
                    }
                }
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Failed to hook Auga Bestiary: {ex.Message}");
            }

            // Dynamically hook AugaTabController.SelectTab to route the Skills tab into VikingHub.
            try
            {
                Type tabCtrlType = AccessTools.TypeByName("AugaUnity.AugaTabController");
                if (tabCtrlType != null)
                {
                    MethodInfo selectTabMethod = AccessTools.Method(tabCtrlType, "SelectTab", new[] { typeof(int) });
                    if (selectTabMethod != null)
                    {
                        var prefixPatch = new HarmonyMethod(AccessTools.Method(typeof(AugaUIBridge), nameof(OnAugaSelectTab_Prefix)))
                        {
                            // A low priority makes this prefix run after prefixes of normal
                            // priority. If one of those has already cancelled the original, the
                            // __runOriginal check in the prefix backs off.
                            priority = Priority.Low
                        };
                        harmony.Patch(selectTabMethod, prefix: prefixPatch);
                        VikingLibPlugin.Log?.LogInfo("[Auga Bridge] Successfully hooked AugaTabController.SelectTab for VikingHub Skills tab integration.");
                    }
                }
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Failed to hook AugaTabController.SelectTab: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning true lets Auga switch tabs as usual, and returning false suppresses the switch
        /// after VikingHub has opened. Whether a tab is the Skills tab is decided by three
        /// fallbacks in turn: the content object, then the button's object name, then the title
        /// text. For example, a title of "$inventory_skills" matches even when the content and
        /// button names do not.
        /// </summary>
        private static bool OnAugaSelectTab_Prefix(object __instance, int index, bool __runOriginal)
        {
            // The prefix defers to Auga when another prefix has already skipped the original, when
            // the mod is off, when no hub tabs are registered, or when there is no local player.
            if (!__runOriginal || !ModConfig.ModEnabled.Value || !VikingHubRegistry.HasTabs || Player.m_localPlayer == null)
            {
                return true;
            }

            try
            {
                var traverse = Traverse.Create(__instance);
                // The field is read through Traverse because it is not reached through a compiled
                // reference. A missing list or an out-of-range index leaves the original call
                // untouched.
                var tabContents = traverse.Field("TabContents").GetValue<List<GameObject>>();
                if (tabContents == null || index < 0 || index >= tabContents.Count)
                {
                    return true;
                }

                GameObject tabGO = tabContents[index];
                bool isSkillsTab = false;
                if (tabGO != null)
                {
                    // The content counts as Skills if its name contains "skill" in any case, if it
                    // carries a component named SkillsPanelController, or if it has a
                    // SkillsDialog.
                    if (tabGO.name.IndexOf("skill", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tabGO.GetComponent("SkillsPanelController") != null ||
                        tabGO.GetComponent<SkillsDialog>() != null)
                    {
                        isSkillsTab = true;
                    }
                }

                if (!isSkillsTab)
                {
                    // Consulted only when the content check failed. An entry that is not a
                    // Component casts to null and is skipped.
                    var tabButtons = traverse.Field("TabButtons").GetValue<IList>();
                    if (tabButtons != null && index >= 0 && index < tabButtons.Count)
                    {
                        Component btnComp = tabButtons[index] as Component;
                        if (btnComp != null && btnComp.gameObject.name.IndexOf("skill", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isSkillsTab = true;
                        }
                    }
                }

                if (!isSkillsTab)
                {
                    var tabTitles = traverse.Field("TabTitles").GetValue<IList>();
                    if (tabTitles != null && index >= 0 && index < tabTitles.Count)
                    {
                        TMP_Text titleText = tabTitles[index] as TMP_Text;
                        if (titleText != null)
                        {
                            // A null text is treated as empty, so the IndexOf calls below never
                            // run on null.
                            string titleStr = titleText.text ?? string.Empty;
                            if (titleStr.IndexOf("skill", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                titleStr.IndexOf("$inventory_skills", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isSkillsTab = true;
                            }
                        }
                    }
                }

                if (isSkillsTab)
                {
                    VikingHubRegistry.OpenHubFromInventory();
                    return false; // Skip original Auga Tab Controller call
                }
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Error in OnAugaSelectTab_Prefix: {ex.Message}");
            }

            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void PostfixInventoryGuiAwake()
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }
            if (!ModConfig.AugaIntegrationEnabled.Value)
            {
                return;
            }
            if (!global::Auga.API.IsLoaded())
            {
                return;
            }

            if (ModConfig.AugaPlayerStatsTabEnabled.Value)
            {
                InitializePlayerStatsTab();
            }
        }

        /// <summary>
        /// Public, and guarded by HasTab so repeated calls are harmless. If Auga returns no tab
        /// data or no content object, a warning is logged and _statsTabIndex keeps its previous
        /// value. Other failures are logged as errors with the full exception.
        /// </summary>
        public static void InitializePlayerStatsTab()
        {
            if (global::Auga.API.PlayerPanel_HasTab(StatsTabId))
            {
                return;
            }

            try
            {
                var tabData = global::Auga.API.PlayerPanel_AddTab(
                    StatsTabId,
                    null, // No sprite icon, use text label
                    "Stats",
                    OnStatsTabSelected
                );

                if (tabData == null || tabData.ContentGO == null)
                {
                    VikingLibPlugin.Log?.LogWarning("[Auga Bridge] PlayerPanel_AddTab returned null or empty ContentGO.");
                    return;
                }

                // Stored here and refreshed by OnStatsTabSelected. SelectAugaStatsTab depends on
                // this value.
                _statsTabIndex = tabData.Index;

                if (tabData.TabButtonGO != null)
                {
                    // Any UITooltip on the tab button is destroyed, so the text-only button shows
                    // no tooltip.
                    UITooltip tabTip = tabData.TabButtonGO.GetComponent<UITooltip>();
                    if (tabTip != null)
                    {
                        UnityEngine.Object.Destroy(tabTip);
                    }
                }

                BuildStatsView(tabData.ContentGO);
                VikingLibPlugin.Log?.LogInfo($"[Auga Bridge] Registered Character Stats tab at index {_statsTabIndex} in Auga Player panel.");
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogError($"[Auga Bridge] Failed to initialize Character Stats tab: {ex}");
            }
        }

        private static void OnStatsTabSelected(int index)
        {
            _statsTabIndex = index;
        }

        /// <summary>
        /// Does nothing until a tab has been registered, which the -1 sentinel marks. The method
        /// walks from WorkbenchPanelController's static instance to its DefaultTabController and
        /// invokes SelectTab(int) through reflection. A missing link at any step returns silently.
        /// </summary>
        public static void SelectAugaStatsTab()
        {
            if (_statsTabIndex < 0)
            {
                return;
            }

            try
            {
                Type wbType = Type.GetType("AugaUnity.WorkbenchPanelController, Auga");
                if (wbType == null) return;

                object wbInstance = wbType.GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (wbInstance == null) return;

                object defaultCtrl = wbType.GetField("DefaultTabController", BindingFlags.Instance | BindingFlags.Public)?.GetValue(wbInstance);
                if (defaultCtrl == null) return;

                Type ctrlType = defaultCtrl.GetType();
                MethodInfo selectMethod = ctrlType.GetMethod("SelectTab", new[] { typeof(int) });
                selectMethod?.Invoke(defaultCtrl, new object[] { _statsTabIndex });
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Failed to select Stats tab via reflection: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the hierarchy container → ScrollArea (ScrollRect stretched to full size) →
        /// Viewport (RectMask2D) → Content (VerticalLayoutGroup and ContentSizeFitter) → StatsText.
        /// It then adds the scrollbar and hands the text and ScrollRect to
        /// AugaPlayerStatsPanelController.
        /// </summary>
        private static void BuildStatsView(GameObject container)
        {
            // Remove tooltips that have no valid tooltip prefab
            UITooltip[] internalTips = container.GetComponentsInChildren<UITooltip>(true);
            for (int i = 0; i < internalTips.Length; i++)
            {
                if (internalTips[i] != null)
                {
                    if (internalTips[i].m_tooltipPrefab == null || !(bool)internalTips[i].m_tooltipPrefab)
                    {
                        UnityEngine.Object.Destroy(internalTips[i]);
                    }
                }
            }

            // The stretched anchors of ScrollArea below only work under a RectTransform parent.
            if (container.GetComponent<RectTransform>() == null)
            {
                container.AddComponent<RectTransform>();
            }

            GameObject scrollAreaGO = new GameObject("ScrollArea", typeof(RectTransform), typeof(ScrollRect));
            scrollAreaGO.transform.SetParent(container.transform, false);
            var sr = scrollAreaGO.GetComponent<ScrollRect>();
            var scrollRT = scrollAreaGO.GetComponent<RectTransform>();
            scrollRT.anchorMin = Vector2.zero;
            scrollRT.anchorMax = Vector2.one;
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 35f;

            GameObject viewportGO = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewportGO.transform.SetParent(scrollAreaGO.transform, false);
            var viewportRT = viewportGO.GetComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = new Vector2(0, 0);
            // The right offset of -18 leaves a strip for the scrollbar, which is 16 wide through
            // its offsetMin of -16. The remaining 2 units form a gap between the text and the bar.
            viewportRT.offsetMax = new Vector2(-18, 0);
            sr.viewport = viewportRT;

            GameObject contentGO = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGO.transform.SetParent(viewportGO.transform, false);
            var contentRT = contentGO.GetComponent<RectTransform>();
            // Anchored to the top edge with a top-left pivot, so the content grows downward from
            // the top of the viewport. The initial height of 1200 is replaced by the
            // ContentSizeFitter.
            contentRT.anchorMin = new Vector2(0, 1);
            contentRT.anchorMax = new Vector2(1, 1);
            contentRT.pivot = new Vector2(0, 1);
            contentRT.anchoredPosition = Vector2.zero;
            contentRT.sizeDelta = new Vector2(0, 1200);

            var vlg = contentGO.GetComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(16, 16, 16, 24);
            vlg.spacing = 10f;
            // Width is controlled and expanded so the text wraps at the viewport width. Height is
            // not forced, so the content ends up exactly as tall as the text.
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            var csf = contentGO.GetComponent<ContentSizeFitter>();
            // A preferred-size height lets the content grow taller than the viewport, which is
            // what the ScrollRect scrolls. The Clamped movement set above stops scrolling at
            // either end.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            sr.content = contentRT;

            GameObject textGO = new GameObject("StatsText", typeof(RectTransform), typeof(TextMeshProUGUI));
            textGO.transform.SetParent(contentGO.transform, false);
            var tmp = textGO.GetComponent<TextMeshProUGUI>();
            // If Auga returns no font, the text keeps TextMeshPro's default font.
            var augFont = global::Auga.API.GetRegularFontAsset();
            if (augFont != null)
            {
                tmp.font = augFont;
            }
            tmp.fontSize = 15f;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // With Normal wrapping and Overflow, lines wrap horizontally and extra height goes to
            // the layout, not to truncation.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.color = new Color(0.92f, 0.88f, 0.85f, 1f);
            var defaultScrollbarGO = CreateScrollbar(scrollAreaGO.transform);
            var scrollbar = defaultScrollbarGO.GetComponent<Scrollbar>();
            sr.verticalScrollbar = scrollbar;
            // Permanent visibility keeps the bar shown even when the text fits, so the 18-unit
            // strip in the viewport is never left empty.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            global::Auga.API.Scrollbar_Restyle(scrollbar, true);

            var augaScroll = container.AddComponent<AugaPlayerStatsPanelController>();
            augaScroll.Setup(tmp, sr);
        }

        /// <summary>
        /// The scrollbar is anchored to the right edge at full height and is 16 wide. The handle
        /// fills the SlidingArea, and the Scrollbar resizes the handle from that area. BottomToTop
        /// matches a vertical ScrollRect, where a value of 1 means the top.
        /// </summary>
        private static GameObject CreateScrollbar(Transform parent)
        {
            GameObject sbGO = new GameObject("Scrollbar", typeof(RectTransform), typeof(Scrollbar));
            sbGO.transform.SetParent(parent, false);
            var sbRT = sbGO.GetComponent<RectTransform>();
            sbRT.anchorMin = new Vector2(1f, 0f);
            sbRT.anchorMax = new Vector2(1f, 1f);
            sbRT.pivot = new Vector2(1f, 1f);
            sbRT.offsetMin = new Vector2(-16, 0f);
            sbRT.offsetMax = Vector2.zero;
            var sbBg = sbGO.AddComponent<Image>();
            sbBg.color = new Color(0.1f, 0.08f, 0.07f, 0.5f);

            GameObject slideAreaGO = new GameObject("SlidingArea", typeof(RectTransform));
            slideAreaGO.transform.SetParent(sbGO.transform, false);
            var slideRT = slideAreaGO.GetComponent<RectTransform>();
            slideRT.anchorMin = Vector2.zero;
            slideRT.anchorMax = Vector2.one;
            slideRT.offsetMin = Vector2.zero;
            slideRT.offsetMax = Vector2.zero;

            GameObject handleGO = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGO.transform.SetParent(slideAreaGO.transform, false);
            var handleRT = handleGO.GetComponent<RectTransform>();
            handleRT.anchorMin = Vector2.zero;
            handleRT.anchorMax = Vector2.one;
            handleRT.offsetMin = Vector2.zero;
            handleRT.offsetMax = Vector2.zero;
            var handleImg = handleGO.GetComponent<Image>();
            handleImg.color = new Color(0.7f, 0.55f, 0.2f, 0.8f);

            var sb = sbGO.GetComponent<Scrollbar>();
            sb.targetGraphic = handleImg;
            sb.handleRect = handleRT;
            sb.direction = Scrollbar.Direction.BottomToTop;

            return sbGO;
        }

        /// <summary>
        /// Runs after Auga has handled the click. It reads the public BestiaryDescription, the
        /// private _bestiaryItems list, the clicked item's Key property and the private
        /// _trophyToMonsterCache dictionary, all by reflection. Any missing field, wrong type,
        /// empty key or out-of-range index returns without changes. The summary is appended after a
        /// blank line, so Auga's own text stays above it.
        /// </summary>
        public static void OnBestiaryItemClicked_Postfix(object __instance, int index)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }
            if (!ModConfig.EnrichAugaBestiary.Value)
            {
                return;
            }

            if (__instance == null) return;

            try
            {
                Type instType = __instance.GetType();
                var descField = instType.GetField("BestiaryDescription", BindingFlags.Instance | BindingFlags.Public);
                if (descField == null) return;

                TMP_Text descText = descField.GetValue(__instance) as TMP_Text;
                if (descText == null) return;

                var glossaryField = instType.GetField("_bestiaryItems", BindingFlags.Instance | BindingFlags.NonPublic);
                if (glossaryField == null) return;

                IList bestiaryItems = glossaryField.GetValue(__instance) as IList;
                if (bestiaryItems == null || index < 0 || index >= bestiaryItems.Count) return;

                object item = bestiaryItems[index];
                if (item == null) return;

                Type itemType = item.GetType();
                var keyProp = itemType.GetProperty("Key");
                if (keyProp == null) return;

                string prefab = keyProp.GetValue(item) as string;
                if (string.IsNullOrEmpty(prefab)) return;

                var cacheField = instType.GetField("_trophyToMonsterCache", BindingFlags.Instance | BindingFlags.NonPublic);
                if (cacheField == null) return;

                IDictionary cache = cacheField.GetValue(__instance) as IDictionary;
                // The key is checked first, so a trophy without a cached creature adds nothing.
                if (cache == null || !cache.Contains(prefab)) return;

                // A cached value that is not a Character casts to null, and no summary is added.
                Character creature = cache[prefab] as Character;
                if (creature != null)
                {
                    string summary = VikingLib.UI.Dossiers.CreatureDossierFormatter.FormatBestiaryCombatSummary(creature);
                    if (!string.IsNullOrEmpty(summary))
                    {
                        descText.text = descText.text + "\n\n" + summary;
                    }
                }
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Error enriching Bestiary item: {ex.Message}");
            }
        }

        /// <summary>
        /// -1 means no Stats tab has been registered yet. SelectAugaStatsTab tests for this value.
        /// </summary>
        private static int _statsTabIndex = -1;
    }
}
