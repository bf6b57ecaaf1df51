// Stand-in for Valheim's UITooltip (assembly_valheim): on hover, shows one tooltip object built from the widget's prefab with its topic and text.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    private static UITooltip m_current;
    private static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
        if (m_current == this) UpdateTextElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        HideTooltip();
        if (m_tooltipPrefab == null || (m_text == "" && m_topic == "")) return;
        // The tooltip is made at once and is never placed. The game's UITooltip also moves it
        // beside the pointer.
        m_tooltip = Instantiate(m_tooltipPrefab, transform.root);
        m_tooltip.SetActive(true);
        m_current = this;
        UpdateTextElements();
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    private void UpdateTextElements()
    {
        Transform topic = m_tooltip.transform.Find("Topic"), text = m_tooltip.transform.Find("Text");
        if (topic != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        if (text != null) text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}
