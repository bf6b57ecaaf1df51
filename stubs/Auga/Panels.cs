// Stand-in for Auga's panels (Auga.dll, namespace AugaUnity): the tab controller, the panel whose tabs plugins can add to, and the HUD's food bar.
using System;
using System.Collections.Generic;
using Auga;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AugaUnity
{
    public class AugaTabController : MonoBehaviour
    {
        public List<GameObject> TabContents = new List<GameObject>();
        public List<Button> TabButtons = new List<Button>();
        public List<TMP_Text> TabTitles = new List<TMP_Text>();
        public int SelectedIndex = -1;
        private readonly List<Action<int>?> _onTabSelected = new List<Action<int>?>();

        public PlayerPanelTabData AddTab(string tabName, string title, Action<int>? onTabSelected)
        {
            int index = TabContents.Count;
            var button = new GameObject(tabName + "TabButton", typeof(RectTransform), typeof(Button), typeof(UITooltip));
            button.transform.SetParent(transform, false);
            button.GetComponent<UITooltip>().m_text = title;
            button.GetComponent<Button>().onClick.AddListener(() => SelectTab(index));
            var titleText = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            titleText.transform.SetParent(button.transform, false);
            titleText.text = title;
            var content = new GameObject(tabName, typeof(RectTransform));
            content.transform.SetParent(transform, false);
            content.SetActive(false);

            TabButtons.Add(button.GetComponent<Button>());
            TabTitles.Add(titleText);
            TabContents.Add(content);
            _onTabSelected.Add(onTabSelected);
            return new PlayerPanelTabData { Index = index, TabButtonGO = button, ContentGO = content };
        }

        // Shows the chosen tab's content, hides the rest and tells the tab's owner.
        public void SelectTab(int index)
        {
            SelectedIndex = index;
            for (int i = 0; i < TabContents.Count; i++)
                TabContents[i].SetActive(i == index);
            _onTabSelected[index]?.Invoke(index);
        }
    }

    public class WorkbenchPanelController : MonoBehaviour, IPlayerPanel
    {
        public static WorkbenchPanelController? instance;
        public AugaTabController DefaultTabController = null!;
        private readonly HashSet<string> _addedTabs = new HashSet<string>();

        private void Awake()
        {
            instance = this;
            DefaultTabController = gameObject.AddComponent<AugaTabController>();
            DefaultTabController.AddTab("Skills", "$inventory_skills", null);
            API.PlayerPanel = this;
        }

        private void OnDestroy()
        {
            if (instance != this)
                return;
            instance = null;
            API.PlayerPanel = null;
        }

        bool IPlayerPanel.HasTab(string tabID) => _addedTabs.Contains(tabID);

        PlayerPanelTabData IPlayerPanel.AddTab(string tabID, string tabTitleText, Action<int> onTabSelected)
        {
            _addedTabs.Add(tabID);
            return DefaultTabController.AddTab(tabID, tabTitleText, onTabSelected);
        }
    }

    // Auga's HUD food bar: one icon per food the player has eaten, in eating order.
    public class FoodBar : MonoBehaviour
    {
        private void Update()
        {
            if (Player.m_localPlayer == null)
                return;
            var foods = Player.m_localPlayer.GetFoods();
            while (transform.childCount < foods.Count)
                new GameObject("Food", typeof(RectTransform), typeof(UITooltip)).transform.SetParent(transform, false);
            for (int i = 0; i < transform.childCount; i++)
            {
                var icon = transform.GetChild(i).GetComponent<UITooltip>();
                icon.gameObject.SetActive(i < foods.Count);
                icon.m_tooltipPrefab = AugaPlugin.TooltipPrefab;
                if (i < foods.Count)
                    icon.m_topic = foods[i].m_item.m_shared.m_name;
            }
        }
    }
}
