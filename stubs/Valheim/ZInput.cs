// Stand-in for Valheim's ZInput (assembly_valheim): named buttons mapped to keys of the Unity input stand-in.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode> { { "Inventory", KeyCode.Tab }, { "Attack", KeyCode.Mouse0 } };
    static readonly Dictionary<string, int> s_resetFrame = new Dictionary<string, int>();

    /// <summary>
    /// Only these two buttons exist here, on fixed keys. The game defines many more, which players
    /// can rebind.
    /// </summary>
    public static bool GetButtonDown(string name) =>
        s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key)
        && !(s_resetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount);

    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}
