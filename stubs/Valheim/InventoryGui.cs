// Stand-in for Valheim's InventoryGui and InventoryGrid (assembly_valheim): the inventory screen with item grids, crafting, skills and compendium.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_craftButton;
    public Button m_skillsButton;
    public Button m_textsButton;
    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public GameObject m_tooltipPrefab;
    public Recipe m_craftRecipe;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public float m_craftDuration = 2f;
    private float m_craftTimer = -1f;
    private Inventory m_currentContainer;

    public InventoryGrid ContainerGrid => m_containerGrid;

    public bool IsSkillsPanelOpen
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => m_skillsDialog.gameObject.activeSelf;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_tooltipPrefab = UiParts.Add<RectTransform>(transform, "InventoryTooltip").gameObject;
        UiParts.Add<TextMeshProUGUI>(m_tooltipPrefab.transform, "Topic");
        UiParts.Add<TextMeshProUGUI>(m_tooltipPrefab.transform, "Text");
        m_tooltipPrefab.SetActive(false);
        m_inventoryRoot = UiParts.Add<RectTransform>(transform, "root").gameObject;
        m_playerGrid = AddGrid("PlayerGrid");
        m_containerGrid = AddGrid("ContainerGrid");
        m_craftButton = UiParts.Add<Button>(m_inventoryRoot.transform, "Craft");
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = m_tooltipPrefab;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_skillsButton = UiParts.Add<Button>(m_inventoryRoot.transform, "Skills");
        m_skillsButton.onClick.AddListener(OnOpenSkills);
        m_textsButton = UiParts.Add<Button>(m_inventoryRoot.transform, "Texts");
        m_textsButton.onClick.AddListener(OnOpenTexts);
        m_skillsDialog = UiParts.Add<SkillsDialog>(m_inventoryRoot.transform, "SkillsDialog");
        m_skillsDialog.gameObject.SetActive(false);
        m_textsDialog = UiParts.Add<TextsDialog>(m_inventoryRoot.transform, "TextsDialog");
        m_textsDialog.gameObject.SetActive(false);
        m_inventoryRoot.SetActive(false);
    }

    private InventoryGrid AddGrid(string name)
    {
        InventoryGrid grid = UiParts.Add<InventoryGrid>(m_inventoryRoot.transform, name);
        grid.m_tooltipPrefab = m_tooltipPrefab;
        return grid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        bool toggle = ZInput.GetButtonDown("Inventory");
        if (!m_inventoryRoot.activeSelf)
        {
            if (toggle && player != null && !player.IsDead()) Show(null);
            return;
        }
        if (player == null || player.IsDead() || toggle)
        {
            Hide();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (m_skillsDialog.gameObject.activeSelf) m_skillsDialog.gameObject.SetActive(false);
            else if (m_textsDialog.gameObject.activeSelf) m_textsDialog.gameObject.SetActive(false);
            else Hide();
            return;
        }
        UpdateRecipe(player, Time.deltaTime);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (IsContainerOpen()) m_containerGrid.UpdateInventory(m_currentContainer, player, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    public void Show(Inventory container)
    {
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
        m_containerGrid.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_inventoryRoot.SetActive(false);
        m_skillsDialog.gameObject.SetActive(false);
        m_textsDialog.gameObject.SetActive(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
        UITooltip.HideTooltip();
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenSkills()
    {
        if (Player.m_localPlayer == null) return;
        m_skillsDialog.Setup(Player.m_localPlayer);
    }

    private void OnOpenTexts()
    {
        if (Player.m_localPlayer == null) return;
        m_textsDialog.Setup(Player.m_localPlayer);
    }

    private void OnCraftPressed()
    {
        if (m_craftRecipe != null) m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || m_craftRecipe == null) return;
        m_craftTimer += dt;
        // A skilled crafter works faster.
        float duration = m_craftDuration * (1f - 0.5f * player.GetSkillFactor(Skills.SkillType.Crafting));
        if (m_craftTimer < duration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // In the game, crafting checks the recipe's requirements and takes its resources from the
        // inventory. This stub only adds the crafted items.
        if (m_craftRecipe == null) return;
        // Each craft has a chance, growing with the crafting skill, to yield a second batch.
        float bonusChance = player.GetSkillFactor(Skills.SkillType.Crafting) * 0.25f;
        int crafts = m_multiCrafting ? m_multiCraftAmount : 1;
        for (int i = 0; i < crafts; i++)
        {
            int amount = Random.value < bonusChance ? m_craftRecipe.m_amount * 2 : m_craftRecipe.m_amount;
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, amount);
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    private Inventory m_inventory;
    private readonly List<UITooltip> m_elements = new List<UITooltip>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        while (m_elements.Count < items.Count)
        {
            UITooltip element = UiParts.Add<UITooltip>(transform, "Element");
            element.m_tooltipPrefab = m_tooltipPrefab;
            m_elements.Add(element);
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            bool used = i < items.Count;
            m_elements[i].gameObject.SetActive(used);
            if (used) m_elements[i].Set(items[i].m_shared.m_name, ItemDrop.ItemData.GetTooltip(items[i], items[i].m_quality, false, Game.m_worldLevel, -1, false));
        }
    }
}
