using System;
using System.Collections.Generic;
using System.Linq;
using Auga;
using AugaUnity;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;
using VikingLib.Stats;
using VikingLib.UI;
using VikingLib.UI.Auga;
using VikingLib.UI.Hub;
using Xunit;

namespace VikingLib.Tests;

/// <summary>
/// Loads the Auga stand-in before the plugin (as BepInEx orders a soft dependency) for the Auga
/// tests, and afterwards takes Auga out again and restarts the plugin, so other tests see none.
/// </summary>
public sealed class AugaLoaded : IDisposable
{
    public readonly int LogStart;
    public readonly InventoryGui Gui;
    readonly InventoryGui _gameGui;
    readonly GameObject _auga;

    public AugaLoaded()
    {
        PluginHost.Start();
        ExampleHost.Stop();
        _auga = Chainloader.LoadPlugin(typeof(AugaPlugin)).gameObject;
        LogStart = PluginHost.Log.Count;
        PluginHost.Start();
        // The Stats tab is added when the game makes its inventory screen.
        _gameGui = InventoryGui.instance;
        Gui = new GameObject("_AugaGameGUI").AddComponent<InventoryGui>();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Gui.gameObject);
        InventoryGui.instance = _gameGui;
        ExampleHost.Stop();
        UnityEngine.Object.Destroy(WorkbenchPanelController.instance!.gameObject);
        UnityEngine.Object.Destroy(_auga);
        Chainloader.PluginInfos.Remove(API.AugaGuid);
        // What the plugin registered with Auga goes with it.
        foreach (var field in new[] { "ItemTooltipCreatedListeners", "FoodTooltipCreatedListeners", "ItemStatPreprocessors", "AutoRestyleExcluded" })
        {
            var store = AccessTools.Field(typeof(API), field).GetValue(null)!;
            store.GetType().GetMethod("Clear")!.Invoke(store, null);
        }
        AccessTools.Field(typeof(AugaTooltipAdapter), "_initialized").SetValue(null, false);
        AccessTools.Field(typeof(AugaUIBridge), "_dynamicPatchesApplied").SetValue(null, false);
        PluginHost.Start();
    }
}

[Collection("Plugin")]
public class AugaTests : IClassFixture<AugaLoaded>, IDisposable
{
    const string Source = "AugaTests";
    readonly AugaLoaded _auga;

    public AugaTests(AugaLoaded auga)
    {
        _auga = auga;
        _auga.Gui.Hide();
    }

    public void Dispose()
    {
        VikingHubDialog.ForceClose();
        _auga.Gui.Hide();
        CharacterStatManager.RemoveModifiersFromSource(P, Source);
        PluginHost.Restore();
        StandIn.Frame();
    }

    static Player P => PluginHost.Player;
    static AugaTabController Tabs => WorkbenchPanelController.instance!.DefaultTabController;
    static ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    static string[] Rows(GameObject tooltip, string column) =>
        tooltip.GetComponentsInChildren<TMP_Text>(true).Where(t => t.gameObject.name == column).SelectMany(t => t.text.Split('\n')).ToArray();

    static string Value(GameObject tooltip, string label)
    {
        var labels = Rows(tooltip, "LeftColumn");
        return Rows(tooltip, "RightColumn")[Array.FindIndex(labels, l => l.Contains(label))];
    }

    // --- Job: the bridge hooks Auga and adds a Stats tab, filled with the player's stats and refreshed while the inventory is open ---

    [Fact]
    public void Stats_tab_is_registered_and_shows_the_players_stats_refreshed_while_the_inventory_is_open()
    {
        var log = PluginHost.Log.Skip(_auga.LogStart).ToList();
        Assert.Contains(log, l => l.Contains("[Auga Bridge] Successfully hooked AugaCompendiumController.OnBestiaryItemClicked"));
        Assert.Contains(log, l => l.Contains("[Auga Bridge] Registered Character Stats tab at index 1 in Auga Player panel."));
        Assert.True(API.PlayerPanel_HasTab(AugaUIBridge.StatsTabId));

        Tabs.TabButtons[1].onClick.Invoke();
        Assert.False(VikingHubDialog.IsOpen);
        Assert.Equal(1, Tabs.SelectedIndex);
        var text = Tabs.TabContents[1].GetComponentsInChildren<TMP_Text>().Single(t => t.gameObject.name == "StatsText");
        Assert.Contains("Max Health", text.text);
        Assert.Equal(CharacterStatsGlossaryPanel.FormatCharacterStats(P), text.text);

        CharacterStatManager.AddModifier(P, StatModifier.Flat(CharacterStatType.MaxHealth, 7f, Source));
        StandIn.Frame(2f);
        Assert.DoesNotContain(Source, text.text);
        _auga.Gui.Show(null);
        StandIn.Frame(2f);
        Assert.Contains(Source, text.text);
    }

    // --- Job: a clicked Bestiary entry gets the creature's combat summary ---

    static Transform Auga => Chainloader.PluginInfos[API.AugaGuid].Instance.transform;

    /// <summary>Clicks a creature in Auga's open Bestiary; returns the entry shown.</summary>
    static string Entry(AugaCompendiumController compendium, string creature)
    {
        compendium.GetComponentsInChildren<Button>().Single(b => b.GetComponent<TMP_Text>().text == creature).onClick.Invoke();
        return compendium.BestiaryDescription.text;
    }

    [Fact]
    public void Bestiary_entry_gets_the_combat_summary_only_while_EnrichAugaBestiary_is_on()
    {
        var added = new[] { "TrophyBoar", "TrophyEikthyr" }.Where(P.m_trophies.Add).ToList();
        var eikthyr = ExampleHost.Spawn("Eikthyr");
        var compendium = Auga.GetComponentInChildren<AugaCompendiumController>(true);
        try
        {
            compendium.gameObject.SetActive(true);
            string boar = Entry(compendium, "Boar");
            Assert.StartsWith("\n\n<color=#FFCC00><b>[ VIKINGLIB COMBAT DOSSIER ]", boar);
            Assert.Matches(@"<b>Poise Stagger</b>: .* pts</color> \(\d+% HP, [\d.]+s stun\)", boar);
            Assert.Contains("<b>Physical Armor</b>", boar);
            // A boss's card shows the poise threshold that a hit on it uses.
            Assert.Contains($"{CreatureStaggerTable.GetThreshold(eikthyr.GetComponent<Character>()):F0} pts", Entry(compendium, "Eikthyr"));

            PluginHost.Set(ModConfig.EnrichAugaBestiary, false);
            Assert.Equal("", Entry(compendium, "Boar"));
        }
        finally
        {
            compendium.gameObject.SetActive(false);
            foreach (var trophy in added) P.m_trophies.Remove(trophy);
            UnityEngine.Object.Destroy(eikthyr);
        }
    }

    // --- Job: Auga's Skills tab opens the VikingHub instead ---

    [Fact]
    public void Selecting_Augas_Skills_tab_opens_the_hub_instead()
    {
        _auga.Gui.Show(null);
        int selected = Tabs.SelectedIndex;
        Tabs.TabButtons[0].onClick.Invoke();
        Assert.True(VikingHubDialog.IsOpen);
        Assert.Equal(selected, Tabs.SelectedIndex);
        Assert.False(Tabs.TabContents[0].activeSelf);
    }

    // --- Job: Auga's item and food tooltips get the plugin's lines ---

    static GameObject Shown => (GameObject)AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null)!;

    /// <summary>Opens the inventory, hovers the item's slot and returns the tooltip Auga shows.</summary>
    GameObject Hover(string item)
    {
        _auga.Gui.Show(null);
        StandIn.Frame();
        var slot = _auga.Gui.m_playerGrid.GetComponentsInChildren<UITooltip>().First(t => t.m_topic == item);
        slot.OnHoverStart(slot.gameObject);
        return Shown;
    }

    [Fact]
    public void Auga_item_tooltips_get_damage_ranges_with_bleed_and_stagger_shield_poise_and_the_hint()
    {
        var items = new[] { "SwordIron", "MaceBronze", "ShieldWood" }.Select(n => P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(n), 1)).ToList();
        try
        {
            var tooltip = Hover("SwordIron");
            Assert.NotNull(tooltip.GetComponent<ComplexTooltip>());
            Assert.Matches(@"^[\d.]+ - [\d.]+ <color=#B91C1C>\(\+[\d.]+ - [\d.]+ Bleed\)</color>$", Value(tooltip, "$inventory_slash"));
            Assert.Contains(tooltip.GetComponentsInChildren<TMP_Text>(), t => t.text.Contains("Press: Extended Combat Dossier"));

            Assert.Matches(@"^[\d.]+ - [\d.]+ <color=#F59E0B>\([\d.]+ - [\d.]+ Stagger\)</color>$", Value(Hover("MaceBronze"), "$inventory_blunt"));

            tooltip = Hover("ShieldWood");
            Assert.Contains(Rows(tooltip, "LeftColumn"), l => l.Contains("Block Poise"));
            Assert.Contains(Rows(tooltip, "LeftColumn"), l => l.Contains("Parry Poise"));
        }
        finally { foreach (var item in items) P.GetInventory().RemoveItem(item); }
    }

    /// <summary>Lets the given seconds of game time pass, then hovers the eaten food on Auga's food bar; returns its duration row.</summary>
    static string FoodTimeAfter(float seconds)
    {
        PluginHost.Frames(seconds, 0.75f);
        var icon = Auga.GetComponentInChildren<FoodBar>().GetComponentsInChildren<UITooltip>().Single(t => t.m_topic == "CookedMeat");
        icon.OnHoverStart(icon.gameObject);
        return Value(Shown, "$item_food_duration");
    }

    [Fact]
    public void Auga_food_tooltip_duration_follows_the_food_duration_multiplier()
    {
        try
        {
            // An eaten food shows the real time it has left: 30 s after eating, 20:00 becomes 19:30.
            Assert.True(P.EatFood(Item("CookedMeat")));
            Assert.Equal("19:30", FoodTimeAfter(30f));

            // At x1.5 it lasts 30:00 and its timer runs slower, so 29:30 are left after 30 s.
            CharacterStatManager.AddModifier(P, StatModifier.Increased(CharacterStatType.FoodDurationMultiplier, 0.5f, Source));
            Assert.True(P.EatFood(Item("CookedMeat")));
            Assert.Equal("29:30 / <color=yellow>30:00</color>", FoodTimeAfter(30f));
        }
        finally
        {
            P.ClearFood();
            P.UpdateFood(0f, true);
        }
    }

    // --- Rule: with Auga loaded, the plugin leaves item tooltips and the Compendium page to Auga ---

    [Fact]
    public void With_Auga_the_own_tooltip_and_compendium_page_give_way_unless_ShowStatsInAugaCompendium()
    {
        Assert.DoesNotContain("Combat Details", ItemDrop.ItemData.GetTooltip(Item("SwordIron"), 1, false, 0));
        Assert.DoesNotContain(CharacterStatsGlossaryPanel.TopicName, CompendiumTopics());
        PluginHost.Set(ModConfig.ShowStatsInAugaCompendium, true);
        Assert.Contains(CharacterStatsGlossaryPanel.TopicName, CompendiumTopics());
    }

    internal static string[] CompendiumTopics()
    {
        InventoryGui.instance.m_textsButton.onClick.Invoke();
        return InventoryGui.instance.m_textsDialog.m_listRoot.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();
    }
}

[Collection("Plugin")]
public class AugaAbsentTests
{
    // --- Job: without Auga none of the bridge runs; the plugin's own tooltip and Compendium page are used ---

    [Fact]
    public void Without_Auga_the_plugins_own_tooltip_and_compendium_page_are_used()
    {
        PluginHost.Start();
        Assert.False(API.IsLoaded());
        var sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
        Assert.Contains("Combat Details", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0));
        Assert.Contains(CharacterStatsGlossaryPanel.TopicName, AugaTests.CompendiumTopics());
        var selectTab = Harmony.GetPatchInfo(AccessTools.Method(typeof(AugaTabController), "SelectTab"));
        Assert.DoesNotContain(VikingLibPlugin.ModGuid, selectTab?.Owners ?? (IEnumerable<string>)Array.Empty<string>());
        InventoryGui.instance.Hide();
    }
}
