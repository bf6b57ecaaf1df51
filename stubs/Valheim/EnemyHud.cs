// Stand-in for Valheim's EnemyHud (assembly_valheim): a health bar and name above each character near the local player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public TextMeshProUGUI m_healthText;
        public TextMeshProUGUI m_name;
    }

    private void Awake()
    {
        instance = this;
        m_hudRoot = UiParts.Add<RectTransform>(transform, "huds").gameObject;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (c != player && !c.IsDead() && InRange(player, c)) ShowHud(c, false);
        }
        UpdateHuds(player, null, Time.deltaTime);
    }

    private bool InRange(Player player, Character c) => (c.transform.position - player.transform.position).magnitude <= m_maxShowDistance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        HudData hud = new HudData();
        hud.m_character = c;
        hud.m_gui = UiParts.Add<RectTransform>(m_hudRoot.transform, "EnemyHud").gameObject;
        RectTransform bar = UiParts.Add<RectTransform>(hud.m_gui.transform, "Health");
        bar.sizeDelta = new Vector2(100f, 10f);
        hud.m_healthFast = bar.gameObject.AddComponent<GuiBar>();
        hud.m_healthText = UiParts.Add<TextMeshProUGUI>(hud.m_gui.transform, "HealthText");
        hud.m_name = UiParts.Add<TextMeshProUGUI>(hud.m_gui.transform, "Name");
        hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
        m_huds.Add(c, hud);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            Character c = pair.Value.m_character;
            if (c == null || c.IsDead() || player == null || !InRange(player, c))
            {
                gone.Add(pair.Key);
                continue;
            }
            // Huds here are never placed over their character, unlike the game, which moves each
            // one to the character's screen position every frame.
            pair.Value.m_healthFast.SetMaxValue(c.GetMaxHealth());
            pair.Value.m_healthFast.SetValue(c.GetHealth());
            pair.Value.m_healthText.text = Mathf.CeilToInt(c.GetHealth()).ToString();
        }
        foreach (Character c in gone) RemoveCharacterHud(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCharacterHud(Character character)
    {
        if (!m_huds.TryGetValue(character, out HudData hud)) return;
        Destroy(hud.m_gui);
        m_huds.Remove(character);
    }
}
