// Stand-in for Valheim's CharacterDrop (assembly_valheim): the loot a creature drops when it dies.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    Character m_character;

    void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    void OnDeath()
    {
        // Every drop spawns at this one point, while the game scatters drops around the body.
        Vector3 position = m_character.GetCenterPoint();
        foreach (KeyValuePair<GameObject, int> pair in GenerateDropList())
        {
            GameObject go = Instantiate(pair.Key, position, Quaternion.identity);
            if (go.TryGetComponent(out ItemDrop itemDrop)) itemDrop.m_itemData.m_stack = pair.Value;
        }
    }
}
