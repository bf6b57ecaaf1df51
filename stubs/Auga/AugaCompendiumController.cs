// Stand-in for Auga's compendium (Auga.dll, namespace AugaUnity): the Bestiary list of trophies and the creatures they stand for.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace AugaUnity
{
    public class AugaCompendiumController : MonoBehaviour
    {
        public TMP_Text BestiaryDescription = null!;
        // Trophy prefab name and its description, in list order.
        private readonly List<KeyValuePair<string, string>> _bestiaryItems = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, Character> _trophyToMonsterCache = new Dictionary<string, Character>();

        private void Awake()
        {
            var description = new GameObject("BestiaryDescription", typeof(RectTransform), typeof(TextMeshProUGUI));
            description.transform.SetParent(transform, false);
            BestiaryDescription = description.GetComponent<TextMeshProUGUI>();
        }

        // Lists a trophy the player has found, with the creature that drops it.
        public void AddBestiaryItem(string trophyPrefab, string description, Character creature)
        {
            _bestiaryItems.Add(new KeyValuePair<string, string>(trophyPrefab, description));
            _trophyToMonsterCache[trophyPrefab] = creature;
        }

        public void OnBestiaryItemClicked(int index)
        {
            BestiaryDescription.text = _bestiaryItems[index].Value;
        }
    }
}
