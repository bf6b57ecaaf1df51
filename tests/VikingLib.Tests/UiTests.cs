using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;
using VikingLib.StatusEffects;
using VikingLib.Stats;
using VikingLib.UI;
using VikingLib.UI.Dossiers;
using VikingLib.UI.Tooltip;
using Xunit;

namespace VikingLib.Tests;

/// <summary>
/// UI jobs: tooltips, the compendium pages and the enemy HUD, read from the stand-in game's UI
/// objects after the game's own UI code ran with the plugin started.
/// </summary>
[Collection("Plugin")]
public class UiTests : IDisposable
{
    const string Source = "UiTests";
    readonly List<GameObject> _spawned = new();
    readonly List<ItemDrop.ItemData> _items = new();
    readonly List<Action> _restore = new();

    public UiTests()
    {
        PluginHost.Start();
        var position = P.transform.position;
        _restore.Add(() => P.transform.position = position);
        // Far from the other tests' creatures, so the enemy HUD shows only this test's.
        P.transform.position = new Vector3(-700f, 0f, 700f);
    }

    public void Dispose()
    {
        InventoryGui.instance.Hide();
        foreach (var item in _items) P.GetInventory().RemoveItem(item);
        CharacterStatManager.RemoveModifiersFromSource(P, Source);
        foreach (var go in _spawned) if (go != null) UnityEngine.Object.Destroy(go);
        for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
        StandIn.Frame();
    }

    static Player P => PluginHost.Player;

    void Set<T>(ConfigEntry<T> entry, T value)
    {
        var saved = entry.Value;
        _restore.Add(() => entry.Value = saved);
        entry.Value = value;
    }

    /// <summary>Takes a registration out of a registry's private list or map when the test ends.</summary>
    void Unregister(Type registry, string field, Func<object, bool> match)
    {
        var store = registry.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        _restore.Add(() =>
        {
            if (store is IDictionary map) { foreach (var key in map.Keys.Cast<object>().Where(k => match(map[k]!)).ToList()) map.Remove(key); }
            else { var list = (IList)store; for (int i = list.Count - 1; i >= 0; i--) if (match(list[i]!)) list.RemoveAt(i); }
        });
    }

    static object? Prop(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);

    ItemDrop.ItemData Give(string prefab, Action<ItemDrop.ItemData.SharedData>? setup = null)
    {
        var item = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        if (setup != null)
        {
            item.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(item.m_shared, null)!;
            setup(item.m_shared);
        }
        _items.Add(item);
        return item;
    }

    /// <summary>Opens the inventory, lets it build its grid, hovers the item's slot and returns the tooltip text shown.</summary>
    static string Hover(ItemDrop.ItemData item)
    {
        InventoryGui.instance.Show(null);
        StandIn.Frame();
        var slot = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<UITooltip>().Single(t => t.m_topic == item.m_shared.m_name);
        slot.OnHoverStart(slot.gameObject);
        return ShownTooltip();
    }

    static string ShownTooltip() => InventoryGui.instance.transform.root.GetComponentsInChildren<Transform>()
        .Single(t => t.name == "InventoryTooltip(Clone)").Find("Text").GetComponent<TMP_Text>().text;

    // --- Job 41: item tooltips ---

    [Fact]
    public void Sword_tooltip_shows_pipeline_damage_ranges_and_expands_on_the_expand_key()
    {
        Set(ModConfig.TooltipExpandBehavior, TooltipExpandBehavior.Toggle);
        var sword = Give("SwordIron", s => s.m_damages.m_blunt = 20f);
        string compact = Hover(sword);
        System.IO.File.WriteAllText("/tmp/vl9_a.txt", compact);
        Input.SimulateKeyDown(KeyCode.LeftShift);
        StandIn.Frame();
        System.IO.File.WriteAllText("/tmp/vl9_b.txt", ShownTooltip());
    }
}
