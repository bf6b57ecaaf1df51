// The start: a console host that does the game's and BepInEx's part and no more. It makes the
// stand-in game with a local player, loads the plugin through the chainloader, then runs each line
// read from standard input through the game console, advancing game frames between lines.
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using VikingLib;

public static class ExampleHost
{
    public static VikingLibPlugin? Plugin { get; private set; }
    public static Player LocalPlayer => Player.m_localPlayer;

    /// <summary>Loads the plugin if it is not loaded, then makes the world once.</summary>
    public static VikingLibPlugin Start()
    {
        if (Plugin != null) return Plugin;
        // As in the game, BepInEx loads plugins before the world and its UI exist.
        bool firstStart = ZNetScene.instance == null;
        Plugin = (VikingLibPlugin)Chainloader.LoadPlugin(typeof(VikingLibPlugin));
        if (firstStart) MakeWorld();
        StandIn.Frame();
        return Plugin;
    }

    static void MakeWorld()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Console>();
        var gui = new GameObject("_GameGUI");
        gui.AddComponent<Hud>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<EnemyHud>();
        gui.AddComponent<DamageText>();
        gui.AddComponent<TextsDialog>();
        gui.AddComponent<Menu>();

        db.m_items.Add(Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, s =>
        {
            s.m_damages.m_slash = 55f;
            s.m_skillType = Skills.SkillType.Swords;
            s.m_attack.m_attackType = Attack.AttackType.Horizontal;
            s.m_attack.m_attackAnimation = "swing_longsword";
            s.m_attack.m_attackChainLevels = 3;
        }));
        db.m_items.Add(Item("MaceBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, s =>
        {
            s.m_damages.m_blunt = 35f;
            s.m_skillType = Skills.SkillType.Clubs;
            s.m_attack.m_attackType = Attack.AttackType.Horizontal;
            s.m_attack.m_attackAnimation = "mace_secondary";
        }));
        db.m_items.Add(Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, s => { s.m_blockPower = 10f; s.m_skillType = Skills.SkillType.Blocking; }));
        db.m_items.Add(Item("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, s => s.m_armor = 4f));
        db.m_items.Add(Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, s =>
        {
            s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodRegen = 2f; s.m_foodBurnTime = 1200f;
        }));
        db.m_items.Add(Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, s => { }));

        scene.m_prefabs.Add(Creature("Boar", 20f, false));
        scene.m_prefabs.Add(Creature("Skeleton", 40f, false));
        scene.m_prefabs.Add(Creature("Eikthyr", 500f, true));
        var playerPrefab = new GameObject("Player");
        playerPrefab.SetActive(false);
        playerPrefab.AddComponent<Player>().m_playerName = "Viking";
        playerPrefab.AddComponent<Collider>();
        scene.m_prefabs.Add(playerPrefab);
        Spawn("Player");
    }

    /// <summary>Places a copy of a prefab from ZNetScene in the world, as the game spawns one.</summary>
    public static GameObject Spawn(string prefabName)
    {
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName));
        go.name = prefabName;
        go.SetActive(true);
        return go;
    }

    /// <summary>Runs one typed line through the game console, then advances a frame.</summary>
    public static void Run(string line)
    {
        Console.instance.TryRunCommand(line);
        StandIn.Frame();
    }

    public static void Stop()
    {
        if (Plugin == null) return;
        Object.Destroy(Plugin.gameObject);
        Plugin = null;
    }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, System.Action<ItemDrop.ItemData.SharedData> setup)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        setup(shared);
        return go;
    }

    static GameObject Creature(string name, float health, bool boss)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var character = go.AddComponent<Humanoid>();
        character.m_name = name;
        character.m_health = health;
        character.m_boss = boss;
        character.m_faction = boss ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        go.AddComponent<BaseAI>();
        go.AddComponent<Collider>();
        return go;
    }

    static void Main()
    {
        Start();
        string? line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length > 0) Run(line);
        }
        Stop();
    }
}
