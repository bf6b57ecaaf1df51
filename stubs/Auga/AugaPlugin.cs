// Stand-in for the Auga UI mod (Auga.dll, namespace AugaUnity): the plugin, which builds Auga's panels when it loads.
using Auga;
using BepInEx;
using TMPro;
using UnityEngine;

namespace AugaUnity
{
    [BepInPlugin(API.AugaGuid, "Auga", "1.0.0")]
    public class AugaPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Auga Regular";
            API.RegularFont = font;
            new GameObject("AugaWorkbenchPanel").AddComponent<WorkbenchPanelController>();
        }
    }
}
