/*
 * UI tests that drive the game's own inventory, compendium, tooltip and enemy HUD code with the
 * plugin running, then read the text and widgets that were produced. Helpers give the player
 * items, hover them, open and click the compendium, spawn creatures beside the player and swing
 * weapons at them. Some helpers use reflection to reach private stores such as the enemy HUD map
 * and registry lists. Every change to shared state is undone when the test ends: items, modifiers,
 * spawned objects, registrations and the player's position. All tests share one player that is
 * moved far from other tests' creatures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Combat;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;
using VikingLib.StatusEffects;
using VikingLib.Stats;
using VikingLib.UI;
using VikingLib.UI.Dossiers;
using VikingLib.UI.Tooltip;
using Xunit;
using static VikingLib.Tests.PluginHost;

namespace VikingLib.Tests;

/// <summary>
/// UI jobs: tooltips, the compendium pages and the enemy HUD, read from the stand-in game's UI
/// objects after the game's own UI code ran with the plugin started.
/// </summary>
[Collection("Plugin")]
public class UiTests : IDisposable
{
    /// <summary>
    /// Source tag on every stat modifier these tests add, so Dispose can remove them all in one
    /// call.
    /// </summary>
    const string Source = "UiTests";
    readonly List<GameObject> _spawned = new();
    readonly List<ItemDrop.ItemData> _items = new();

    public UiTests()
    {
        PluginHost.Start();
        var position = P.transform.position;
        // The original position is captured in a local, so the undo action restores that value and
        // not wherever the player stands later.
        Undo.Add(() => P.transform.position = position);
        // Far from the other tests' creatures, so the enemy HUD shows only this test's.
        P.transform.position = new Vector3(-700f, 0f, 700f);
    }

    public void Dispose()
    {
        // The inventory is hidden first, so no open tooltip or grid slot still refers to items
        // that are about to be removed.
        InventoryGui.instance.Hide();
        foreach (var item in _items) P.GetInventory().RemoveItem(item);
        CharacterStatManager.RemoveModifiersFromSource(P, Source);
        foreach (var go in _spawned) if (go != null) UnityEngine.Object.Destroy(go);
        Restore();
        StandIn.Frame();
    }

    static Player P => PluginHost.Player;

    /// <summary>Takes a registration (a list entry, or a map key) out of a registry's private store when the test ends.</summary>
    void Unregister(Type registry, string field, Func<object, bool> match)
    {
        // Throws if the field is missing or null. The store is read now, but entries are only
        // removed by the deferred undo action, after the test has used them.
        var store = registry.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Undo.Add(() =>
        {
            // Matching keys are copied to a list before removal, because a dictionary cannot be
            // changed while its keys are being enumerated.
            if (store is IDictionary map) { foreach (var key in map.Keys.Cast<object>().Where(match).ToList()) map.Remove(key); }
            else { var list = (IList)store; for (int i = list.Count - 1; i >= 0; i--) if (match(list[i]!)) list.RemoveAt(i); }
        });
    }

    /// <summary>
    /// Reads a public instance property by name; a missing property makes the null-forgiving
    /// GetProperty call throw.
    /// </summary>
    static object? Prop(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);

    ItemDrop.ItemData Give(string prefab, Action<ItemDrop.ItemData.SharedData>? setup = null)
    {
        var item = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        if (setup != null)
        {
            // Setup edits a shallow MemberwiseClone assigned to this item, so its changes go to
            // that copy rather than to the SharedData object the item held before.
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
        // The frame above lets the grid build its slots. Single throws if no slot, or more than
        // one, has this item's name as its topic.
        var slot = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<UITooltip>().Single(t => t.m_topic == item.m_shared.m_name);
        slot.OnHoverStart(slot.gameObject);
        return ShownTooltip();
    }

    /// <summary>
    /// Expects exactly one tooltip clone under the UI root and returns its Text child's string.
    /// </summary>
    static string ShownTooltip() => InventoryGui.instance.transform.root.GetComponentsInChildren<Transform>()
        .Single(t => t.name == "InventoryTooltip(Clone)").Find("Text").GetComponent<TMP_Text>().text;

    /// <summary>Opens the compendium from the inventory, as its button does; returns the dialog.</summary>
    static TextsDialog OpenCompendium()
    {
        InventoryGui.instance.Show(null);
        InventoryGui.instance.m_textsButton.onClick.Invoke();
        return InventoryGui.instance.m_textsDialog;
    }

    static List<string> Topics(TextsDialog dialog) =>
        dialog.m_listRoot.GetComponentsInChildren<Button>().Select(b => b.transform.Find("name").GetComponent<TMP_Text>().text).ToList();

    /// <summary>Clicks a topic in the compendium list; returns the text shown.</summary>
    static string Read(TextsDialog dialog, string topic)
    {
        // Single throws unless exactly one list button shows this topic; clicking it fills
        // m_textArea, which is read straight away.
        dialog.m_listRoot.GetComponentsInChildren<Button>().Single(b => b.transform.Find("name").GetComponent<TMP_Text>().text == topic).onClick.Invoke();
        return dialog.m_textArea.text;
    }

    Humanoid Spawn(string prefab)
    {
        var go = ExampleHost.Spawn(prefab);
        // Placed one unit along x from the player, so a swing reaches it. Health is set to 1000 so
        // several hits cannot kill it, and it is alerted so its HUD shows.
        go.transform.position = P.transform.position + new Vector3(1f, 0f, 0f);
        _spawned.Add(go);
        var c = go.GetComponent<Humanoid>();
        c.SetMaxHealth(1000f);
        c.SetHealth(1000f);
        c.GetBaseAI().SetAlerted(true);
        StandIn.Frame();
        return c;
    }

    /// <summary>The player swings the weapon once at what stands before it, to the attack's end.</summary>
    void Swing(string weapon, Action? landed = null)
    {
        var item = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(weapon), 1);
        _items.Add(item);
        // Unequipping is deferred to the undo list, so the weapon does not stay in the shared
        // player's hands. landed is passed through to Strike.
        Undo.Add(() => P.UnequipItem(item, false));
        Assert.True(P.EquipItem(item));
        Strike(P, landed);
    }

    /// <summary>The enemy HUD object the game built for a character.</summary>
    static GameObject HudOf(Character c)
    {
        // The private map is keyed by character. A character with no HUD gives a null entry, and
        // the next line then throws.
        var huds = (IDictionary)typeof(EnemyHud).GetField("m_huds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(EnemyHud.instance)!;
        var data = huds[c]!;
        return (GameObject)data.GetType().GetField("m_gui")!.GetValue(data)!;
    }

    /// <summary>
    /// Includes inactive children, because the bar exists but is hidden until poise damage is
    /// dealt. Returns null when no bar was built.
    /// </summary>
    static GuiBar? PoiseBar(Character c) => HudOf(c).GetComponentsInChildren<GuiBar>(true).SingleOrDefault(b => b.name == "vikinglib_stagger_bar");

    /// <summary>
    /// The fraction of the bar that is filled: a 50-wide fill inside a 100-wide bar gives 0.5.
    /// </summary>
    static float Shown(GuiBar bar) => bar.m_bar.sizeDelta.x / bar.GetComponent<RectTransform>().sizeDelta.x;

    // --- Job: item tooltips ---

    [Fact]
    public void Sword_tooltip_shows_pipeline_damage_ranges_and_expands_on_the_expand_key()
    {
        Set(ModConfig.TooltipExpandBehavior, TooltipExpandBehavior.Toggle);
        Set(ModConfig.TooltipExpandKey, KeyCode.LeftShift);
        // The clone adds 20 blunt, so the sword has both a slash line and a blunt line to check.
        var sword = Give("SwordIron", s => s.m_damages.m_blunt = 20f);
        // Expected ranges come from the same preview pipeline the tooltip uses. Bleed adds the
        // config percent to the player's stat, and stagger multiplies the attack's stagger
        // multiplier by the StaggerDamage stat.
        DamagePipeline.EvaluatePreviewDamages(P, sword, sword.GetDamage(), sword.m_shared.m_skillType, out var ranges, out _, out _, "primary_1");
        var slash = ranges[DamageType.Slash];
        var blunt = ranges[DamageType.Blunt];
        float bleed = ModConfig.SlashBleedPercent.Value + CharacterStatManager.GetStat(P, CharacterStatType.SlashBleedPercent);
        float stagger = sword.m_shared.m_attack.m_staggerMultiplier * CharacterStatManager.GetStat(P, CharacterStatType.StaggerDamage);

        string compact = Hover(sword);
        Assert.Contains($"inventory_slash: <color=yellow>{TooltipEngine.FormatRange(slash.Min, slash.Max)}</color>\n    <color=#B91C1C>Bleed: +{TooltipEngine.FormatRange(slash.Min * bleed, slash.Max * bleed)}</color>", compact);
        Assert.Contains($"inventory_blunt: <color=yellow>{TooltipEngine.FormatRange(blunt.Min, blunt.Max)}</color>\n    <color=#F59E0B>Stagger: {TooltipEngine.FormatRange(blunt.Min * stagger, blunt.Max * stagger)}</color>", compact);
        Assert.EndsWith("[Shift] Press: Combat Details</color>", compact);

        Input.SimulateKeyDown(KeyCode.LeftShift);
        StandIn.Frame();
        string expanded = ShownTooltip();
        Assert.Contains("Common Properties:", expanded);
        Assert.Contains("Attack Profiles:", expanded);
        Assert.Contains("[Shift] Press: Standard View", expanded);
    }

    [Fact]
    public void Closing_the_inventory_collapses_an_expanded_tooltip()
    {
        Set(ModConfig.TooltipExpandBehavior, TooltipExpandBehavior.Toggle);
        Set(ModConfig.TooltipExpandKey, KeyCode.LeftShift);
        var sword = Give("SwordIron");
        Hover(sword);
        // The key configured is LeftShift, but RightShift also expands, so either shift key
        // counts. Hiding the inventory must then reset the view to compact.
        Input.SimulateKeyDown(KeyCode.RightShift);
        StandIn.Frame();
        Assert.Contains("Common Properties:", ShownTooltip());
        InventoryGui.instance.Hide();
        Assert.Contains("Press: Combat Details", Hover(sword));
    }

    [Fact]
    public void Hold_mode_expands_the_tooltip_only_while_the_key_is_held()
    {
        Set(ModConfig.TooltipExpandBehavior, TooltipExpandBehavior.Hold);
        Set(ModConfig.TooltipExpandKey, KeyCode.LeftAlt);
        var sword = Give("SwordIron");
        Assert.Contains("[Alt] Hold: Combat Details", Hover(sword));
        // Hold mode needs the key to be down as well as pressed. Once it is released, the next
        // frame falls back to the compact text.
        Input.SimulateKey(KeyCode.LeftAlt, true);
        Input.SimulateKeyDown(KeyCode.LeftAlt);
        StandIn.Frame();
        Assert.Contains("Common Properties:", ShownTooltip());
        Input.SimulateKey(KeyCode.LeftAlt, false);
        StandIn.Frame();
        Assert.Contains("[Alt] Hold: Combat Details", ShownTooltip());
    }

    [Fact]
    public void Shield_tooltip_adds_block_and_parry_poise_lines()
    {
        var shield = Give("ShieldWood");
        // Poise per block is block power times the shield's block multiplier. Parry also
        // multiplies by the timed-block bonus, the ParryPoiseMultiplier stat and the parry
        // multiplier, and both are shown with no decimals as the last two lines.
        float block = shield.GetBlockPower(shield.m_quality, P.GetSkillFactor(Skills.SkillType.Blocking));
        float perBlock = block * StaggerManager.GetShieldPoiseMultiplier(shield, false);
        float parry = block * shield.m_shared.m_timedBlockBonus * CharacterStatManager.GetStat(P, CharacterStatType.ParryPoiseMultiplier) * StaggerManager.GetShieldPoiseMultiplier(shield, true);
        Assert.EndsWith($"\nitem_blockarmor (poise): <color=#F59E0B>{perBlock:0}</color>\nitem_parrybonus (poise): <color=#F59E0B>{parry:0}</color>", Hover(shield));
    }

    sealed class DoubleHealth : IFoodBaseModifier
    {
        /// <summary>
        /// Doubles only health; the asserts expect 60 health, which fits a base of 30.
        /// </summary>
        public void ModifyFoodBase(ItemDrop.ItemData? food, ref float health, ref float stamina, ref float eitr, ref float regen) => health *= 2f;
    }

    [Fact]
    public void Food_tooltip_shows_modified_values_and_the_longer_duration()
    {
        var modifier = new DoubleHealth();
        FoodModifierRegistry.Register(modifier);
        Undo.Add(() => FoodModifierRegistry.Unregister(modifier));
        // A ×1.5 duration multiplier turns the 30 m shown, with +10 m extra, into a base of 20 m.
        CharacterStatManager.AddModifier(P, new StatModifier(CharacterStatType.FoodDurationMultiplier, ModifierTier.Multiplier, 1.5f, Source));
        string tooltip = Hover(Give("CookedMeat"));
        Assert.Contains("item_food_health: <color=#ff8080ff>60</color>", tooltip);
        Assert.Contains("item_food_stamina: <color=#ffff80ff>10</color>", tooltip);
        Assert.Contains("item_food_duration: <color=yellow>30m</color> (<color=#1B9B37>+10m</color>)", tooltip);
    }

    sealed class RuneSection : ITooltipSection
    {
        public string SectionName => "Runes";
        public int Priority => 10;
        /// <summary>
        /// Renders only for items named SwordIron. The asserts expect the $item_weight token to
        /// appear as item_weight.
        /// </summary>
        public bool ShouldRender(ItemTooltipContext context) => context.Item.m_shared.m_name == "SwordIron";
        public string Render(ItemTooltipContext context) => "Runes: $item_weight";
    }

    [Fact]
    public void Registered_section_and_line_provider_add_their_lines_to_a_weapon_tooltip()
    {
        var section = new RuneSection();
        TooltipEngine.RegisterSection(section);
        Unregister(typeof(TooltipEngine), "_sections", o => o == section);
        // The provider returns a name line and a line holding one space. The assert expects the
        // tooltip to end with the name line, so the blank line leaves nothing at the end.
        TooltipEngine.CustomTooltipLineProvider provider = ctx => new[] { "Forged by " + ctx.Player.GetPlayerName(), " " };
        TooltipEngine.RegisterLineProvider(provider);
        Unregister(typeof(TooltipEngine), "_customLineProviders", o => Prop(o, "Provider") == (object)provider);
        Assert.EndsWith("Combat Details</color>\nRunes: item_weight\nForged by " + P.GetPlayerName(), Hover(Give("SwordIron")));
    }

    // --- Job: Character Stats in the compendium ---

    [Fact]
    public void Compendium_lists_character_stats_with_the_players_sections_and_a_custom_category()
    {
        CharacterStatsGlossaryPanel.RegisterCustomCategory("VL Test Ledger", p => new[] { "Runes carved: 3" });
        // Registered categories appear as an upper-cased bracketed heading, as the [ VL TEST
        // LEDGER ] check shows, followed by their indented lines.
        Unregister(typeof(CharacterStatsGlossaryPanel), "_customCategories", o => (string)Prop(o, "CategoryTitle")! == "VL Test Ledger");
        var dialog = OpenCompendium();
        Assert.Contains(CharacterStatsGlossaryPanel.TopicName, Topics(dialog));
        string page = Read(dialog, "Character Stats");
        Assert.Equal("Character Stats", dialog.m_textAreaTopic.text);
        foreach (var section in new[] { "[ MAXIMUM ATTRIBUTES ]", "[ REGENERATION & RECOVERY ]", "[ DEFENSE & RESISTANCES ]", "[ VL TEST LEDGER ]</b></color>\n  Runes carved: 3" })
            Assert.Contains(section, page);
    }

    [Fact]
    public void Open_character_stats_page_refreshes_after_the_refresh_interval()
    {
        Set(ModConfig.GlossaryRefreshInterval, 0.5f);
        int carved = 1;
        CharacterStatsGlossaryPanel.RegisterCustomCategory("VL Test Tally", p => new[] { "Carved: " + carved });
        Unregister(typeof(CharacterStatsGlossaryPanel), "_customCategories", o => (string)Prop(o, "CategoryTitle")! == "VL Test Tally");
        var dialog = OpenCompendium();
        // The lambda reads carved each time it runs. After one frame the page still shows 1, and
        // only after the 0.5 refresh interval has passed over 30 frames does it show 2.
        Assert.Contains("Carved: 1", Read(dialog, "Character Stats"));
        carved = 2;
        StandIn.Frame();
        Assert.Contains("Carved: 1", dialog.m_textArea.text);
        for (int i = 0; i < 30; i++) StandIn.Frame();
        Assert.Contains("Carved: 2", dialog.m_textArea.text);
    }

    [Fact]
    public void Character_stats_topic_is_absent_while_turned_off()
    {
        Set(ModConfig.ShowStatsInGlossary, false);
        Assert.DoesNotContain(CharacterStatsGlossaryPanel.TopicName, Topics(OpenCompendium()));
    }

    // --- Job: creature dossiers ---

    [Fact]
    public void Registered_dossier_appears_in_the_compendium()
    {
        // With trophies not required, a registered dossier is listed by its display name, and its
        // page is exactly GetContent.
        Set(ModConfig.DossiersRequireTrophy, false);
        var dossier = new CreatureDossier("Skeleton", "Bone Warden", "Black Forest", "Rattles in the dark.");
        DossierRegistry.RegisterCreatureDossier(dossier);
        Unregister(typeof(DossierRegistry), "_creatureDossiers", k => (string)k == "Skeleton");
        var dialog = OpenCompendium();
        Assert.Contains("[Dossier] Bone Warden", Topics(dialog));
        Assert.Equal(dossier.GetContent(), Read(dialog, "[Dossier] Bone Warden"));
    }

    [Fact]
    public void With_trophies_required_only_creatures_whose_trophy_the_player_holds_appear()
    {
        Set(ModConfig.DossiersRequireTrophy, true);
        var dossier = new CreatureDossier("Skeleton", "Bone Warden");
        DossierRegistry.RegisterCreatureDossier(dossier);
        Unregister(typeof(DossierRegistry), "_creatureDossiers", k => (string)k == "Skeleton");
        // Only trophies the player did not already hold are added and later removed, so the shared
        // player keeps its own trophies. Boar is listed with no registration, while Bone Warden is
        // hidden because no Skeleton trophy is held.
        foreach (var trophy in new[] { "TrophyBoar", "TrophyEikthyr" })
            if (P.m_trophies.Add(trophy)) Undo.Add(() => P.m_trophies.Remove(trophy));
        var dialog = OpenCompendium();
        var topics = Topics(dialog);
        Assert.Contains("[Dossier] Boar", topics);
        Assert.DoesNotContain("[Dossier] Bone Warden", topics);
        // A boss's dossier, read from its prefab, shows the poise threshold that a hit on it uses.
        var eikthyr = ExampleHost.Spawn("Eikthyr");
        _spawned.Add(eikthyr);
        Assert.Contains($"Threshold</b>: <color=yellow>{CreatureStaggerTable.GetThreshold(eikthyr.GetComponent<Character>()):F0} pts", Read(dialog, "[Dossier] Eikthyr"));
    }

    // --- Job: enemy poise bar ---

    [Fact]
    public void Poise_bar_appears_under_the_health_bar_after_a_blunt_hit_and_shows_the_poise()
    {
        var boar = Spawn("Boar");
        var bar = PoiseBar(boar);
        Assert.NotNull(bar);
        // The bar starts hidden. One mace hit that does not stagger must show it filled to the
        // poise percentage, below the health bar, which still shows health over maximum health.
        Assert.False(bar!.gameObject.activeSelf);
        Swing("MaceBronze");
        Assert.False(boar.IsStaggering());
        float poise = StaggerManager.GetPoisePercentage(boar);
        Assert.True(poise > 0f);
        Assert.True(bar.gameObject.activeSelf);
        Assert.Equal(poise, Shown(bar), 3);
        var health = HudOf(boar).transform.Find("Health").GetComponent<GuiBar>();
        Assert.True(bar.GetComponent<RectTransform>().anchoredPosition.y < health.GetComponent<RectTransform>().anchoredPosition.y);
        Assert.Equal(boar.GetHealth() / boar.GetMaxHealth(), Shown(health), 3);
    }

    [Fact]
    public void Bosses_only_mode_gives_a_boss_a_poise_bar_and_its_staggered_tag_but_not_others()
    {
        Set(ModConfig.EnemyStaggerBarMode, StaggerBarDisplayMode.BossesOnly);
        var boss = Spawn("Eikthyr");
        var boar = Spawn("Boar");
        // The boar is moved 20 units away along z, so the swings hit only the boss. In BossesOnly
        // mode the boar gets no poise bar at all.
        boar.transform.position = P.transform.position + new Vector3(0f, 0f, 20f);
        StandIn.Frame();
        Assert.Null(PoiseBar(boar));
        var name = HudOf(boss).transform.Find("Name").GetComponent<TMP_Text>();
        string shown = "";
        int texts = DamageText.instance.m_texts.Count;
        // Swings stop at the first stagger, or after 20. The name must be plain before every
        // swing, and landed records it at the moment of impact, which must carry the staggered
        // tag.
        for (int swings = 0; swings < 20 && !boss.IsStaggering(); swings++)
        {
            Assert.Equal("Eikthyr", name.text);
            Swing("MaceBronze", () => shown = name.text);
        }
        Assert.True(boss.IsStaggering());
        Assert.Equal("Eikthyr <color=#F59E0B>[STAGGERED]</color>", shown);
        // Only damage texts added after the count taken before the swings are searched for the
        // stagger bonus text.
        Assert.Contains("Bonus: STAGGERED", DamageText.instance.m_texts.Skip(texts));
        Assert.True(PoiseBar(boss)!.gameObject.activeSelf);
        // Waits up to 1000 frames for the stagger to end, then one more frame so the HUD clears
        // the tag.
        for (int frames = 0; frames < 1000 && boss.IsStaggering(); frames++) StandIn.Frame();
        StandIn.Frame();
        Assert.Equal("Eikthyr", name.text);
    }

    // --- Job: enemy status-effect chips ---

    [Fact]
    public void Bleeding_creature_shows_a_bleed_chip_with_its_remaining_damage()
    {
        var boar = Spawn("Boar");
        // A sword hit applies SE_Bleed, and the extra frame lets the HUD build its chip row. The
        // chip shows the effect's icon and its remaining pool to one decimal.
        Swing("SwordIron");
        StandIn.Frame();
        var bleed = boar.GetSEMan().GetStatusEffects().OfType<VikingStatusEffect>().Single(se => se.Definition.Name == "SE_Bleed");
        var row = HudOf(boar).transform.Find("vikinglib_status_effects_root");
        Assert.True(row.gameObject.activeSelf);
        var chip = row.GetComponentsInChildren<Image>().Single(i => i.name == "vikinglib_status_chip").transform;
        Assert.Same(bleed.m_icon, chip.Find("Icon").GetComponent<Image>().sprite);
        Assert.Equal(bleed.TotalSliceValue.ToString("F1"), chip.Find("Text").GetComponent<TMP_Text>().text);
    }

    // --- Job: small UI fixes ---

    [Fact]
    public void Hovering_a_widget_without_a_tooltip_prefab_borrows_a_live_one()
    {
        // The widget has no tooltip prefab of its own and is parented under the inventory.
        // Hovering it must still show its text, and the tooltip is hidden again when the test
        // ends.
        var widget = new GameObject("VLTestWidget");
        _spawned.Add(widget);
        widget.transform.SetParent(InventoryGui.instance.transform, false);
        var tooltip = widget.AddComponent<UITooltip>();
        tooltip.Set("$vl_topic", "Carved by hand");
        tooltip.OnHoverStart(widget);
        Undo.Add(UITooltip.HideTooltip);
        Assert.Equal("Carved by hand", ShownTooltip());
    }

    [Fact]
    public void Hud_hover_name_wraps()
    {
        Assert.True(Hud.instance.m_hoverName.enableWordWrapping);
    }
}
