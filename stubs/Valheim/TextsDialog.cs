// Stand-in for Valheim's TextsDialog (assembly_valheim): the compendium listing the player's known texts and showing the selected one.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TextsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;
    public Scrollbar m_rightScrollbar;
    private readonly List<TextInfo> m_texts = new List<TextInfo>();
    private int m_selectionIndex;

    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public GameObject m_listElement;
        public GameObject m_selected;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private void Awake()
    {
        // The list root, text areas and scrollbar are built in code here. The game's dialog has
        // them set in its prefab.
        m_listRoot = UiParts.Add<RectTransform>(transform, "TextList");
        m_textAreaTopic = UiParts.Add<TextMeshProUGUI>(transform, "Topic");
        m_textArea = UiParts.Add<TextMeshProUGUI>(transform, "Text");
        m_rightScrollbar = UiParts.Add<Scrollbar>(transform, "Scrollbar");
    }

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        FillTextList();
        if (m_texts.Count > 0) ShowText(m_texts[0]);
    }

    private void FillTextList()
    {
        foreach (TextInfo text in m_texts) Destroy(text.m_listElement);
        UpdateTextsList();
        foreach (TextInfo text in m_texts)
        {
            Button element = UiParts.Add<Button>(m_listRoot, "TextElement");
            UiParts.Add<TextMeshProUGUI>(element.transform, "name").text = text.m_topic;
            text.m_listElement = element.gameObject;
            text.m_selected = UiParts.Add<RectTransform>(element.transform, "selected").gameObject;
            text.m_selected.SetActive(false);
            element.onClick.AddListener(() => ShowText(text));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        foreach (KeyValuePair<string, string> known in Player.m_localPlayer.GetKnownTexts())
            m_texts.Add(new TextInfo(Localization.instance.Localize(known.Key), Localization.instance.Localize(known.Value)));
        m_texts.Sort((a, b) => string.CompareOrdinal(a.m_topic, b.m_topic));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextInfo text)
    {
        m_selectionIndex = m_texts.IndexOf(text);
        m_textAreaTopic.text = text.m_topic;
        m_textArea.text = text.m_text;
        m_rightScrollbar.value = 1f;
        foreach (TextInfo other in m_texts) other.m_selected?.SetActive(other == text);
    }

    private void Update()
    {
        int step = Input.GetKeyDown(KeyCode.DownArrow) ? 1 : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
        int index = m_selectionIndex + step;
        if (step != 0 && index >= 0 && index < m_texts.Count) ShowText(m_texts[index]);
    }
}
