// Stand-in for the Auga UI mod (Auga.dll, namespace AugaUnity): the plugin, which builds Auga's panels and patches the game's tooltips when it loads.
using Auga;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AugaUnity
{
    [BepInPlugin(API.AugaGuid, "Auga", "1.0.0")]
    public class AugaPlugin : BaseUnityPlugin
    {
        // Auga's tooltip, shown in place of the game's.
        internal static GameObject TooltipPrefab = null!;
        private Harmony _harmony = null!;

        private void Awake()
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Auga Regular";
            API.RegularFont = font;
            new GameObject("AugaWorkbenchPanel").AddComponent<WorkbenchPanelController>();
            TooltipPrefab = Panel("AugaTooltip", typeof(ComplexTooltip), false);
            Panel("AugaFoodBar", typeof(FoodBar), true);
            // The compendium lists the player's trophies each time it is opened.
            Panel("AugaCompendium", typeof(AugaCompendiumController), false);
            _harmony = new Harmony(API.AugaGuid);
            _harmony.PatchAll(typeof(AugaPlugin).Assembly);
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        private GameObject Panel(string name, System.Type component, bool active)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(active);
            go.transform.SetParent(transform, false);
            go.AddComponent(component);
            return go;
        }
    }
}
