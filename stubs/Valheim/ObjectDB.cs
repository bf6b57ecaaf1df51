// Stand-in for Valheim's ObjectDB and Recipe (assembly_valheim): the item, status effect and recipe prefabs, found by name or hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    /// <summary>
    /// Every lookup scans m_items, so an item added to the list is found at once; the game looks
    /// items up in a hash table that it fills from m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_items.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.name.GetStableHashCode() == nameHash);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public int m_minStationLevel = 1;
}
