// Stand-in for Valheim's Game, EnvMan, MessageHud, Heightmap and TimedDestruction (assembly_valheim): world settings, time of day and HUD messages as data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_carryWeightRate = 1f;
    public static int m_worldLevel;
    public static bool m_pause;
    public float m_worldLevelEnemyBaseAC = 2f;
    public List<ItemDrop.ItemData.ItemType> m_nonScaledDropTypes = new List<ItemDrop.ItemData.ItemType>();

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPaused() => m_pause && CanPause();

    static bool CanPause() => instance != null;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayFraction = 0.5f;

    void Awake() => instance = this;

    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    void Awake() => instance = this;

    /// <summary>
    /// Only stores the text, ignoring type, amount and icon, unlike the game, which shows it on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite? icon = null) => m_messages.Add(text);
}

public class Heightmap : MonoBehaviour { }

public class TimedDestruction : MonoBehaviour { }
