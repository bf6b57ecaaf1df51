// Stand-in for the Auga UI mod's public API (AugaAPI.dll, namespace Auga): keeps what plugins register for Auga to call back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[assembly: InternalsVisibleTo("Auga")]

namespace Auga
{
    public class PlayerPanelTabData
    {
        public int Index;
        public GameObject TabButtonGO = null!;
        public GameObject ContentGO = null!;
    }

    // Auga's player panel, set by Auga while it exists.
    internal interface IPlayerPanel
    {
        bool HasTab(string tabID);
        PlayerPanelTabData AddTab(string tabID, string tabTitleText, Action<int> onTabSelected);
    }

    public static class API
    {
        public const string AugaGuid = "randyknapp.mods.auga";

        internal static readonly HashSet<string> AutoRestyleExcluded = new HashSet<string>();
        internal static readonly List<Action<GameObject, ItemDrop.ItemData>> ItemTooltipCreatedListeners = new List<Action<GameObject, ItemDrop.ItemData>>();
        internal static readonly List<Action<GameObject, Player.Food>> FoodTooltipCreatedListeners = new List<Action<GameObject, Player.Food>>();
        internal static readonly List<Func<ItemDrop.ItemData, string, string, Tuple<string, string>>> ItemStatPreprocessors = new List<Func<ItemDrop.ItemData, string, string, Tuple<string, string>>>();
        internal static IPlayerPanel? PlayerPanel;
        internal static TMP_FontAsset? RegularFont;
        internal static readonly Color ScrollbarHandleColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        private static readonly string[] TextBoxNames = { "Divider", "CenteredTextBox", "TwoColumnTextBox" };

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(AugaGuid);

        public static void AutoRestyle_Exclude(string pluginGuid) => AutoRestyleExcluded.Add(pluginGuid);

        public static bool PlayerPanel_HasTab(string tabID) => PlayerPanel != null && PlayerPanel.HasTab(tabID);

        /// <summary>
        /// The tabIcon argument is ignored in this stub, while Auga shows the icon on the new tab's
        /// button.
        /// </summary>
        public static PlayerPanelTabData? PlayerPanel_AddTab(string tabID, Sprite? tabIcon, string tabTitleText, Action<int> onTabSelected)
            => PlayerPanel?.AddTab(tabID, tabTitleText, onTabSelected);

        public static TMP_FontAsset? GetRegularFontAsset() => RegularFont;

        // Gives the scrollbar Auga's handle colour.
        public static void Scrollbar_Restyle(Scrollbar scrollbar, bool hideWhenNotNeeded)
        {
            if (scrollbar.targetGraphic != null)
                scrollbar.targetGraphic.color = ScrollbarHandleColor;
        }

        public static void ComplexTooltip_AddItemTooltipCreatedListener(Action<GameObject, ItemDrop.ItemData> listener) => ItemTooltipCreatedListeners.Add(listener);

        public static void ComplexTooltip_AddFoodTooltipCreatedListener(Action<GameObject, Player.Food> listener) => FoodTooltipCreatedListeners.Add(listener);

        public static void ComplexTooltip_AddItemStatPreprocessor(Func<ItemDrop.ItemData, string, string, Tuple<string, string>> preprocessor) => ItemStatPreprocessors.Add(preprocessor);

        public static GameObject ComplexTooltip_AddDivider(GameObject complexTooltipGO)
            => AddBox(complexTooltipGO, "Divider", typeof(Image));

        public static GameObject ComplexTooltip_AddCenteredTextBox(GameObject complexTooltipGO)
        {
            var box = AddBox(complexTooltipGO, "CenteredTextBox");
            AddText(box, "Text").alignment = TextAlignmentOptions.Center;
            return box;
        }

        public static GameObject ComplexTooltip_AddTwoColumnTextBox(GameObject complexTooltipGO)
        {
            var box = AddBox(complexTooltipGO, "TwoColumnTextBox");
            AddText(box, "LeftColumn").alignment = TextAlignmentOptions.MidlineLeft;
            AddText(box, "RightColumn").alignment = TextAlignmentOptions.MidlineRight;
            return box;
        }

        public static void ComplexTooltip_ClearTextBoxes(GameObject complexTooltipGO)
        {
            var boxes = complexTooltipGO.transform.Cast<Transform>().Where(t => TextBoxNames.Contains(t.gameObject.name)).ToList();
            foreach (var box in boxes)
                UnityEngine.Object.Destroy(box.gameObject);
        }

        public static void TooltipTextBox_AddLine(GameObject tooltipTextBoxGO, object a, bool isHeader = false)
            => AddLine(tooltipTextBoxGO, isHeader, a);

        public static void TooltipTextBox_AddLine(GameObject tooltipTextBoxGO, object a, object b, bool isHeader = false)
            => AddLine(tooltipTextBoxGO, isHeader, a, b);

        public static void TooltipTextBox_AddLine(GameObject tooltipTextBoxGO, object a, object b, object parenthetical, bool isHeader = false)
            => AddLine(tooltipTextBoxGO, isHeader, a, $"{b} ({parenthetical})");

        private static GameObject AddBox(GameObject complexTooltipGO, string name, params Type[] components)
        {
            var box = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            box.transform.SetParent(complexTooltipGO.transform, false);
            return box;
        }

        private static TextMeshProUGUI AddText(GameObject box, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(box.transform, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.text = "";
            if (RegularFont != null)
                text.font = RegularFont;
            return text;
        }

        // One line per column, so the columns stay level; a header line has a bold label. Parts
        // beyond the last column join it.
        private static void AddLine(GameObject box, bool isHeader, params object[] parts)
        {
            var columns = box.GetComponentsInChildren<TMP_Text>(true);
            bool firstLine = columns.All(c => string.IsNullOrEmpty(c.text));
            for (int i = 0; i < columns.Length; i++)
            {
                string part = i == columns.Length - 1 ? string.Join(" ", parts.Skip(i)) : i < parts.Length ? parts[i]?.ToString() ?? "" : "";
                if (isHeader && i == 0)
                    part = $"<b>{part}</b>";
                columns[i].text = firstLine ? part : columns[i].text + "\n" + part;
            }
        }
    }
}
