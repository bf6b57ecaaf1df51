// Stand-in for Valheim's EffectList and DamageText (assembly_valheim): spawned effect prefabs, and the floating combat texts kept as data.
#nullable disable
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// Scale, variant and spawnerID are ignored here, unlike the game.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerID = default)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
            if (prefab != null) created.Add(UnityEngine.Object.Instantiate(prefab, basePos, baseRot, baseParent));
        return created.ToArray();
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public List<string> m_texts = new List<string>();

    void Awake() => instance = this;

    /// <summary>
    /// Only records a string here; the game floats the text at pos.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => m_texts.Add(type + ": " + text);

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType textType = type == HitData.DamageModifier.Immune ? TextType.Immune : type == HitData.DamageModifier.Resistant || type == HitData.DamageModifier.VeryResistant ? TextType.Resistant : type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak ? TextType.Weak : TextType.Normal;
        ShowText(textType, pos, Mathf.RoundToInt(dmg).ToString(), player);
    }
}
