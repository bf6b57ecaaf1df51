// Stand-in for Valheim's Hud and BuildHud (assembly_valheim): the player HUD with hover name, health bars and the build menu's search field.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public GuiBar m_healthBarFast;
    public GuiBar m_healthBarSlow;
    public TextMeshProUGUI m_healthText;
    public BuildHud m_buildUi;
    public float m_staggerFlashTime = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_rootObject = UiParts.Add<RectTransform>(transform, "hudroot").gameObject;
        m_hoverName = UiParts.Add<TextMeshProUGUI>(m_rootObject.transform, "HoverName");
        m_hoverName.textWrappingMode = TextWrappingModes.NoWrap;
        m_healthBarSlow = AddBar("health_slow");
        m_healthBarSlow.m_smoothDrain = true;
        m_healthBarSlow.m_smoothFill = true;
        m_healthBarSlow.m_changeDelay = 1f;
        m_healthBarFast = AddBar("health_fast");
        m_healthText = UiParts.Add<TextMeshProUGUI>(m_rootObject.transform, "HealthText");
        m_buildUi = UiParts.Add<BuildHud>(m_rootObject.transform, "BuildHud");
    }

    private GuiBar AddBar(string name)
    {
        RectTransform rect = UiParts.Add<RectTransform>(m_rootObject.transform, name);
        rect.sizeDelta = new Vector2(200f, 16f);
        return rect.gameObject.AddComponent<GuiBar>();
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateHealth(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(Player player)
    {
        float max = player.GetMaxHealth();
        float health = player.GetHealth();
        m_healthBarFast.SetMaxValue(max);
        m_healthBarFast.SetValue(health);
        m_healthBarSlow.SetMaxValue(max);
        m_healthBarSlow.SetValue(health);
        m_healthText.text = Mathf.CeilToInt(health).ToString();
    }

    public void StaggerBarFlash() => m_staggerFlashTime = Time.time;
}

public class BuildHud : MonoBehaviour
{
    public TMP_InputField m_searchField;

    private void Awake() => m_searchField = UiParts.Add<TMP_InputField>(transform, "Search");

    public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;
}
