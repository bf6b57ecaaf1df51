// Stand-in helper (not game API): builds the child UI objects that the game's UI prefabs would hold.
using TMPro;
using UnityEngine;

internal static class UiParts
{
    // The game's TextMeshPro font, which its UI texts use.
    internal static readonly TMP_FontAsset Font = MakeFont();

    internal static T Add<T>(Transform parent, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        T part = rect is T self ? self : go.AddComponent<T>();
        if (part is TMP_Text text) text.font = Font;
        return part;
    }

    static TMP_FontAsset MakeFont()
    {
        TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "Valheim-AveriaSansLibre";
        return font;
    }
}
