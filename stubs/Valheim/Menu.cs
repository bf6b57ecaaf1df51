// Stand-in for Valheim's overlay screens (assembly_valheim): Menu, TextInput, TextViewer, StoreGui, Minimap and SkillsDialog, each shown through its root object.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = UiParts.Add<RectTransform>(transform, "Menu").gameObject;
        m_root.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    private void Awake()
    {
        instance = this;
        m_panel = UiParts.Add<RectTransform>(transform, "panel").gameObject;
        m_panel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        m_root = UiParts.Add<RectTransform>(transform, "root").gameObject;
        m_root.SetActive(false);
    }

    public bool IsVisible() => m_root.activeSelf;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    private void Awake()
    {
        instance = this;
        m_rootPanel = UiParts.Add<RectTransform>(transform, "Store").gameObject;
        m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public bool m_wasFocused;

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => IsOpen() && instance.m_wasFocused;
}

public class SkillsDialog : MonoBehaviour
{
    /// <summary>
    /// Setup only shows the dialog and ignores the player; the game's SkillsDialog fills its list
    /// with that player's skills and levels.
    /// </summary>
    public void Setup(Player player) => gameObject.SetActive(true);
}
