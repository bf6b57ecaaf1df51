/*
 * Connects the library to the Auga UI in two ways when the mod and Auga integration are enabled
 * and Auga is loaded. First, it adds a scrollable Stats tab to Auga's player panel; a Harmony
 * postfix on InventoryGui.Awake creates this tab. Second, it patches Auga's compendium at runtime
 * through reflection, so clicking a bestiary entry appends a creature combat summary to the
 * description text. The tab index Auga assigns is kept in a static field, which starts at -1.
 * SelectAugaStatsTab uses this index to switch to the tab through reflection. Reflection failures
 * are logged as warnings, or pass silently when a lookup is null, and the Auga UI is left as it
 * was.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;
using Jotunn.Managers;
using VikingLib.Configuration;
using VikingLib.Core;
using VikingLib.Core.Logging;
using VikingLib.Core.Utils;
using VikingLib.Stats;
using VikingLib.Supramental;
using VikingLib.UI.Dossiers;

namespace VikingLib.UI.Auga
{
    /// <summary>
    /// Integration with the Auga UI: Character Stats tab in the player panel and bestiary enrichment.
    /// </summary>
    [HarmonyPatch]
    public static class AugaUIBridge
    {
        /// <summary>
        /// The same id is used to test for the tab and to add it, which keeps repeated Awake calls
        /// from creating duplicate tabs.
        /// </summary>
        public const string StatsTabId = "VikingLib_CharacterStats";

        /// <summary>
        /// Ensures the runtime bestiary patch is applied once even if Init is called again.
        /// </summary>
        private static bool _dynamicPatchesApplied = false;

        /// <summary>
        /// Initializes Auga compat patches.
        /// Called from the plugin preload patch.
        /// </summary>
        public static void Init(Harmony harmony)
        {
            // Both the global switch and the Auga switch must be on; otherwise no Auga hook is
            // installed.
            if (!ModConfig.ModEnabled.Value || !ModConfig.AugaIntegrationEnabled.Value)
                return;

            if (global::Auga.API.IsLoaded())
            {
                ApplyDynamicAugaPatches(harmony);
                AugaTooltipAdapter.Init();
            }
        }

        private static void ApplyDynamicAugaPatches(Harmony harmony)
        {
            if (_dynamicPatchesApplied) return;
            _dynamicPatchesApplied = true;

            try
            {
                // An assembly-qualified name makes Type.GetType return null when the Auga type
                // cannot be resolved, and then the hook is skipped without logging.
                Type controllerType = Type.GetType("AugaUnity.AugaCompendiumController, Auga");
                if (controllerType != null)
                {
                    // Picks the overload that takes a single int. Harmony then passes that
                    // argument to the postfix's index parameter by name, along with the controller
                    // as __instance.
                    MethodInfo onBestiaryItemClicked = AccessTools.Method(controllerType, "OnBestiaryItemClicked", new Type[] { typeof(int) });
                    if (onBestiaryItemClicked != null)
                    {
                        MethodInfo postfix = AccessTools.Method(typeof(AugaUIBridge), nameof(OnBestiaryItemClicked_Postfix));
                        harmony.Patch(onBestiaryItemClicked, postfix: new HarmonyMethod(postfix));
                        VikingLibPlugin.Log?.LogInfo("[Auga Bridge] Successfully hooked AugaCompendiumController.OnBestiaryItemClicked for Bestiary enrichment.");
                    }
                }
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Failed to hook Auga Bestiary: {ex.Message}");
            }
        }

        /// <summary>
        /// Priority.Last runs this after other postfixes on InventoryGui.Awake, so the panel
        /// changes they make are already in place.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void PostfixInventoryGuiAwake()
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.AugaIntegrationEnabled.Value)
                return;

            if (!global::Auga.API.IsLoaded())
                return;

            if (ModConfig.AugaPlayerStatsTabEnabled.Value)
            {
                InitializePlayerStatsTab();
            }
        }

        public static void InitializePlayerStatsTab()
        {
            // Awake runs for each InventoryGui instance; the existence check turns every call
            // after the first into a no-op.
            if (global::Auga.API.PlayerPanel_HasTab(StatsTabId))
                return;

            try
            {
                // No icon is passed; OnStatsTabSelected is the callback that receives the tab
                // index when the tab is selected.
                global::Auga.PlayerPanelTabData tabData = global::Auga.API.PlayerPanel_AddTab(StatsTabId, null, "Stats", OnStatsTabSelected);
                if (tabData == null || tabData.ContentGO == null)
                {
                    VikingLibPlugin.Log?.LogWarning("[Auga Bridge] PlayerPanel_AddTab returned null or empty ContentGO.");
                    return;
                }

                // Stored so SelectAugaStatsTab can switch to this tab later.
                _statsTabIndex = tabData.Index;

                // Strip the tooltip from the tab button
                if (tabData.TabButtonGO != null)
                {
                    var tooltip = tabData.TabButtonGO.GetComponent<UITooltip>();
                    if (tooltip != null)
                    {
                        // Unity's Destroy is deferred to the end of the frame, so the component
                        // still exists for the rest of this call.
                        UnityEngine.Object.Destroy(tooltip);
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

        /// <summary>
        /// Keeps the stored index in step with the index Auga reports on selection.
        /// </summary>
        private static void OnStatsTabSelected(int index)
        {
            _statsTabIndex = index;
        }

        /// <summary>
        /// Walks a reflection chain: the static WorkbenchPanelController.instance, then its
        /// DefaultTabController, then SelectTab(int). If any link is null, it returns without
        /// logging.
        /// </summary>
        public static void SelectAugaStatsTab()
        {
            // Still -1 when the tab was never registered, so there is nothing to select.
            if (_statsTabIndex < 0) 
            {
                return;
            }

            try
            {
                Type wbCtrlType = Type.GetType("AugaUnity.WorkbenchPanelController, Auga");
                if (wbCtrlType == null)
                {
                    return;
                }

                FieldInfo instanceField = wbCtrlType.GetField("instance", BindingFlags.Public | BindingFlags.Static);
                object augaPanelCtrl = instanceField?.GetValue(null);
                if (augaPanelCtrl == null)
                {
                    return;
                }

                FieldInfo tabsField = wbCtrlType.GetField("DefaultTabController", BindingFlags.Public | BindingFlags.Instance);
                object tabsController = tabsField?.GetValue(augaPanelCtrl);
                if (tabsController == null)
                {
                    return;
                }

                MethodInfo selectMethod = tabsController.GetType().GetMethod("SelectTab", new[] { typeof(int) });
                // If SelectTab itself throws, Invoke wraps the error in a
                // TargetInvocationException, and the catch below logs it as a warning.
                selectMethod?.Invoke(tabsController, new object[] { _statsTabIndex });
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Failed to select Stats tab via reflection: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a hierarchy of container, ScrollArea (ScrollRect), Viewport (RectMask2D), Content
        /// (vertical layout and size fitter) and StatsText, with the Scrollbar as a sibling of the
        /// Viewport. It then hands the text and scroll rect to a controller component.
        /// </summary>
        private static void BuildStatsView(GameObject container)
        {
            // Remove tooltip components without a valid tooltip prefab.
            var existingTooltips = container.GetComponentsInChildren<UITooltip>(true);
            foreach (var tip in existingTooltips)
            {
                if (tip != null && (tip.m_tooltipPrefab == null || !tip.m_tooltipPrefab))
                {
                    UnityEngine.Object.Destroy(tip);
                }
            }

            // 1. Ensure container is a RectTransform
            RectTransform containerRT = container.GetComponent<RectTransform>();
            if (containerRT == null) containerRT = container.AddComponent<RectTransform>();

            // 2. Create ScrollRect
            GameObject scrollArea = new GameObject("ScrollArea", typeof(RectTransform), typeof(ScrollRect));
            scrollArea.transform.SetParent(container.transform, false);
            ScrollRect scrollRect = scrollArea.GetComponent<ScrollRect>();
            RectTransform scrollRT = scrollArea.GetComponent<RectTransform>();
            scrollRT.anchorMin = Vector2.zero;
            scrollRT.anchorMax = Vector2.one;
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;

            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 35f;

            // 3. Create Viewport
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(scrollArea.transform, false);
            RectTransform viewportRT = viewport.GetComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = new Vector2(0f, 0f);
            // Leaves 18 px on the right; the scrollbar is 16 px wide, so there is a 2 px gap
            // between text and bar.
            viewportRT.offsetMax = new Vector2(-18f, 0f); // Space for scrollbar
            scrollRect.viewport = viewportRT;

            // 4. Create Content
            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            RectTransform contentRT = content.GetComponent<RectTransform>();
            // Anchors stretched across the top with a top-left pivot make the content grow
            // downward from the top edge as the fitter changes its height.
            contentRT.anchorMin = new Vector2(0f, 1f);
            contentRT.anchorMax = new Vector2(1f, 1f);
            contentRT.pivot = new Vector2(0f, 1f);
            contentRT.anchoredPosition = Vector2.zero;
            contentRT.sizeDelta = new Vector2(0f, 1200f); // Set large size to prevent engine clamping of Y pivot

            VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
            // Padding is 16 px on the left, right and top and 24 px at the bottom, with 10 px
            // between children.
            layout.padding = new RectOffset(16, 16, 16, 24);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
            // Content height follows the preferred height of the text, and that height gives the
            // ScrollRect its scroll range.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.content = contentRT;

            // 5. Create Text element
            GameObject textObj = new GameObject("StatsText", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObj.transform.SetParent(content.transform, false);
            TextMeshProUGUI textMesh = textObj.GetComponent<TextMeshProUGUI>();

            // Use Auga's regular font
            var augaFont = global::Auga.API.GetRegularFontAsset();
            if (augaFont != null)
            {
                textMesh.font = augaFont;
            }
            textMesh.fontSize = 15f;
            textMesh.richText = true;
            textMesh.textWrappingMode = TextWrappingModes.Normal;
            textMesh.overflowMode = TextOverflowModes.Overflow;
            textMesh.color = new Color(0.92f, 0.88f, 0.85f, 1f);

            // 6. Create Scrollbar and restyle it using Auga API
            GameObject scrollbarObj = CreateScrollbar(scrollArea.transform);
            Scrollbar scrollbar = scrollbarObj.GetComponent<Scrollbar>();
            scrollRect.verticalScrollbar = scrollbar;
            // Permanent visibility keeps the bar shown even when the text fits, so the layout does
            // not shift.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Restyling runs after the handle and sliding area exist, because it works on the
            // finished scrollbar.
            global::Auga.API.Scrollbar_Restyle(scrollbar, true);

            // 7. Add Controller
            AugaPlayerStatsPanelController controller = container.AddComponent<AugaPlayerStatsPanelController>();
            // The controller receives the text and scroll rect; this method writes no stat text
            // itself.
            controller.Setup(textMesh, scrollRect);
        }

        /// <summary>
        /// Creates a full-height 16 px strip anchored to the right edge, with a handle that fills
        /// its sliding area.
        /// </summary>
        private static GameObject CreateScrollbar(Transform parent)
        {
            GameObject scrollbarObj = new GameObject("Scrollbar", typeof(RectTransform), typeof(Scrollbar));
            scrollbarObj.transform.SetParent(parent, false);
            RectTransform scrollbarRT = scrollbarObj.GetComponent<RectTransform>();
            scrollbarRT.anchorMin = new Vector2(1f, 0f);
            scrollbarRT.anchorMax = new Vector2(1f, 1f);
            scrollbarRT.pivot = new Vector2(1f, 1f);
            scrollbarRT.offsetMin = new Vector2(-16f, 0f);
            scrollbarRT.offsetMax = new Vector2(0f, 0f);

            Image bgImg = scrollbarObj.AddComponent<Image>();
            bgImg.color = new Color(0.1f, 0.08f, 0.07f, 0.5f);

            GameObject slidingArea = new GameObject("SlidingArea", typeof(RectTransform));
            slidingArea.transform.SetParent(scrollbarObj.transform, false);
            RectTransform slidingRT = slidingArea.GetComponent<RectTransform>();
            slidingRT.anchorMin = Vector2.zero;
            slidingRT.anchorMax = Vector2.one;
            slidingRT.offsetMin = Vector2.zero;
            slidingRT.offsetMax = Vector2.zero;

            GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(slidingArea.transform, false);
            RectTransform handleRT = handle.GetComponent<RectTransform>();
            handleRT.anchorMin = Vector2.zero;
            handleRT.anchorMax = Vector2.one;
            handleRT.offsetMin = Vector2.zero;
            handleRT.offsetMax = Vector2.zero;

            Image handleImg = handle.GetComponent<Image>();
            handleImg.color = new Color(0.7f, 0.55f, 0.2f, 0.8f);

            Scrollbar sb = scrollbarObj.GetComponent<Scrollbar>();
            sb.targetGraphic = handleImg;
            sb.handleRect = handleRT;
            // BottomToTop matches a vertical ScrollRect, where a value of 1 is the top of the
            // content.
            sb.direction = Scrollbar.Direction.BottomToTop;

            return scrollbarObj;
        }

        /// <summary>
        /// Postfix for Auga's OnBestiaryItemClicked to enrich bestiary entries with a creature combat summary.
        /// </summary>
        public static void OnBestiaryItemClicked_Postfix(object __instance, int index)
        {
            // This checks the bestiary switch but not AugaIntegrationEnabled, because the patch is
            // only installed when that switch was on at Init.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnrichAugaBestiary.Value)
                return;

            if (__instance == null)
                return;

            try
            {
                Type type = __instance.GetType();
                
                // Reads Auga members by name: the public BestiaryDescription text, the private
                // _bestiaryItems list, each item's Key, and the private _trophyToMonsterCache
                // dictionary keyed by that Key.
                FieldInfo descField = type.GetField("BestiaryDescription", BindingFlags.Instance | BindingFlags.Public);
                var descText = descField?.GetValue(__instance) as TMPro.TMP_Text;
                if (descText == null)
                    return;

                FieldInfo itemsField = type.GetField("_bestiaryItems", BindingFlags.Instance | BindingFlags.NonPublic);
                System.Collections.IList items = itemsField?.GetValue(__instance) as System.Collections.IList;
                // Guards against a missing list and against an index outside its bounds before
                // indexing.
                if (items == null || index < 0 || index >= items.Count)
                    return;

                object clickedItem = items[index];
                if (clickedItem == null)
                    return;

                Type itemType = clickedItem.GetType();
                PropertyInfo keyProp = itemType.GetProperty("Key");
                string key = keyProp?.GetValue(clickedItem) as string;

                if (string.IsNullOrEmpty(key))
                    return;

                FieldInfo cacheField = type.GetField("_trophyToMonsterCache", BindingFlags.Instance | BindingFlags.NonPublic);
                System.Collections.IDictionary cache = cacheField?.GetValue(__instance) as System.Collections.IDictionary;
                
                // Only a cached Character value produces a summary; a missing key or another value
                // type leaves the description unchanged.
                if (cache != null && cache.Contains(key))
                {
                    Character character = cache[key] as Character;
                    if (character != null)
                    {
                        string summary = CreatureDossierFormatter.FormatBestiaryCombatSummary(character);
                        if (!string.IsNullOrEmpty(summary))
                        {
                            // As a postfix this runs after Auga has written the description, so
                            // the summary goes after Auga's text, separated by a blank line.
                            descText.text = descText.text + "\n\n" + summary;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Bridge] Error enriching Bestiary item: {ex.Message}");
            }
        }

        /// <summary>
        /// -1 means no tab has been registered yet; it is set from the AddTab result and from the
        /// selection callback.
        /// </summary>
        private static int _statsTabIndex = -1;
    }
}
