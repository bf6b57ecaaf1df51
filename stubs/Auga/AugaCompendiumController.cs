// Stand-in for Auga's compendium (Auga.dll, namespace AugaUnity): the Bestiary list of the trophies the player holds and the creatures they stand for.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AugaUnity
{
    public class AugaCompendiumController : MonoBehaviour
    {
        public TMP_Text BestiaryDescription = null!;
        // Trophy prefab name and its description, in list order.
        private readonly List<KeyValuePair<string, string>> _bestiaryItems = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, Character> _trophyToMonsterCache = new Dictionary<string, Character>();
        private Transform _bestiaryList = null!;

        private void Awake()
        {
            var description = new GameObject("BestiaryDescription", typeof(RectTransform), typeof(TextMeshProUGUI));
            description.transform.SetParent(transform, false);
            BestiaryDescription = description.GetComponent<TextMeshProUGUI>();
            _bestiaryList = new GameObject("BestiaryList", typeof(RectTransform)).transform;
            _bestiaryList.SetParent(transform, false);
        }

        // Opening the compendium lists each trophy the player holds whose creature is known, with a
        // button that shows its entry.
        private void OnEnable()
        {
            _bestiaryItems.Clear();
            _trophyToMonsterCache.Clear();
            foreach (Transform entry in _bestiaryList)
                Destroy(entry.gameObject);
            foreach (string trophy in Player.m_localPlayer.GetTrophies())
            {
                GameObject creature = ZNetScene.instance.GetPrefab(trophy.Replace("Trophy", ""));
                if (creature == null)
                    continue;
                GameObject trophyItem = ObjectDB.instance.GetItemPrefab(trophy);
                int index = _bestiaryItems.Count;
                _bestiaryItems.Add(new KeyValuePair<string, string>(trophy, trophyItem != null ? trophyItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_description : ""));
                _trophyToMonsterCache[trophy] = creature.GetComponent<Character>();
                var button = new GameObject(trophy, typeof(RectTransform), typeof(Button), typeof(TextMeshProUGUI));
                button.transform.SetParent(_bestiaryList, false);
                button.GetComponent<TextMeshProUGUI>().text = creature.GetComponent<Character>().m_name;
                button.GetComponent<Button>().onClick.AddListener(() => OnBestiaryItemClicked(index));
            }
        }

        public void OnBestiaryItemClicked(int index)
        {
            BestiaryDescription.text = _bestiaryItems[index].Value;
        }
    }
}
