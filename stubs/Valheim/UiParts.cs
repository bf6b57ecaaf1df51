// Stand-in helper (not game API): builds the child UI objects that the game's UI prefabs would hold.
using UnityEngine;

internal static class UiParts
{
    internal static T Add<T>(Transform parent, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect is T self ? self : go.AddComponent<T>();
    }
}
