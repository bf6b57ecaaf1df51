// Stand-in for Valheim's GuiBar (assembly_valheim): a fill bar whose width follows value/max, with optional smoothing and drain delay.
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public Image m_barImage;
    public bool m_smoothDrain;
    public bool m_smoothFill;
    public float m_smoothSpeed = 1f;
    public float m_changeDelay;
    private float m_value;
    private float m_target;
    private float m_maxValue = 1f;
    private float m_delayTimer;
    private Color m_originalColor;

    private void Awake()
    {
        // Valheim's GuiBar uses the bar set on its prefab, but this stub builds its own "bar"
        // image child when none is assigned.
        if (m_bar != null) return;
        m_barImage = UiParts.Add<Image>(transform, "bar");
        m_bar = m_barImage.rectTransform;
        m_bar.sizeDelta = GetComponent<RectTransform>().sizeDelta;
        m_originalColor = m_barImage.color;
    }

    private void Update()
    {
        if (m_value == m_target) return;
        if (m_delayTimer > 0f)
        {
            m_delayTimer -= Time.deltaTime;
            return;
        }
        m_value = Mathf.MoveTowards(m_value, m_target, m_smoothSpeed * m_maxValue * Time.deltaTime);
        UpdateBar();
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        UpdateBar();
    }

    public void SetValue(float value)
    {
        bool draining = value < m_value;
        if (draining) m_delayTimer = m_changeDelay;
        m_target = value;
        if (!(draining ? m_smoothDrain : m_smoothFill)) m_value = value;
        UpdateBar();
    }

    public void SetColor(Color color) => m_barImage.color = color;

    public void ResetColor() => m_barImage.color = m_originalColor;

    private void UpdateBar()
    {
        float width = GetComponent<RectTransform>().sizeDelta.x;
        m_bar.sizeDelta = new Vector2(m_maxValue > 0f ? width * Mathf.Clamp01(m_value / m_maxValue) : 0f, m_bar.sizeDelta.y);
    }
}
