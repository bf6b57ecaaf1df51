/*
 * Tests for the hub dialog and its layout solver. They cover opening and closing the hub by
 * hotkey, Escape or the inventory's Skills button, the pause and inventory-visible state it
 * reports, theme and font switches, filter chips, and tab unregistration. Each test starts with
 * the inventory hidden and the hub force-closed after one frame, so none inherits the open state
 * of another. The last test calls LayoutSolver directly and checks the rects and diagnostics it
 * returns for a fixed 400 by 300 view.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;
using VikingLib.UI.Hub;
using VikingLib.UI.Hub.Core;
using VikingLib.UI.Hub.Rendering;
using Xunit;

namespace VikingLib.Tests;

[Collection("Plugin")]
public class VikingHubTests
{
    public VikingHubTests()
    {
        PluginHost.Start();
        InventoryGui.instance.Hide();
        VikingHubDialog.ForceClose();
        StandIn.Frame();
    }

    /// <summary>
    /// The key is pressed and then a frame runs, because the hub reacts to input only during a
    /// frame update.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.SimulateKeyDown(key);
        StandIn.Frame();
    }

    /// <summary>
    /// Searches inactive objects too and returns null when no object has that name. It throws if
    /// the hub has no instance.
    /// </summary>
    private static GameObject? Find(string name) => VikingHubDialog.Instance!
        .GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(go => go.name == name);

    /// <summary>
    /// Joins the text of every label, including hidden ones, so Contains checks match a value
    /// anywhere in the dialog.
    /// </summary>
    private static string Texts() => string.Join("\n", VikingHubDialog.Instance!
        .GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));

    // --- Job: the hub hotkey opens the Character Stats tab; K again or Escape closes it ---

    [Fact]
    public void Hotkey_opens_the_stats_tab_with_its_sections_and_hotkey_or_escape_closes_it()
    {
        var player = PluginHost.Player;
        Press(KeyCode.K);
        Assert.True(VikingHubDialog.IsOpen);
        Assert.Equal(CharacterStatsHubTab.TabId, VikingHubDialog.ActiveTabId);
        var texts = Texts();
        Assert.Contains("CORE VITALS", texts);
        // The expected maximum is clamped to at least 1, matching the value the stats tab shows.
        Assert.Contains($"{player.GetHealth():F0} / {Mathf.Max(1f, player.GetMaxHealth()):F0}", texts);
        Assert.Contains("RESISTANCES", texts);
        Assert.NotNull(Find("Card_Offense"));
        Assert.NotNull(Find("Card_Defense"));

        Press(KeyCode.K);
        Assert.False(VikingHubDialog.IsOpen);
        // The inventory is hidden again before reopening, so the Escape check starts from a closed
        // inventory. After that frame, Escape must leave the inventory closed.
        InventoryGui.instance.Hide();
        StandIn.Frame();

        Press(KeyCode.K);
        Assert.True(VikingHubDialog.IsOpen);
        Press(KeyCode.Escape);
        Assert.False(VikingHubDialog.IsOpen);
        StandIn.Frame();
        Assert.False(InventoryGui.IsVisible());
    }

    // --- Job: the inventory's Skills button opens the hub, which counts as open inventory and pauses ---

    [Fact]
    public void Skills_button_opens_the_hub_reported_as_visible_inventory_and_paused_game()
    {
        InventoryGui.instance.Show(null);
        StandIn.Frame();
        InventoryGui.instance.m_skillsButton.onClick.Invoke();

        Assert.True(VikingHubDialog.IsOpen);
        // The button opens the hub instead of the game's skills dialog. The hub then counts as a
        // visible inventory and, by default, pauses the game.
        Assert.False(InventoryGui.instance.m_skillsDialog.gameObject.activeSelf);
        Assert.True(InventoryGui.IsVisible());
        Assert.True(Game.IsPaused());

        // Turning PauseInSingleplayer off must unpause at once. The finally restores it because
        // the config is shared between tests.
        ModConfig.PauseInSingleplayer.Value = false;
        try { Assert.False(Game.IsPaused()); }
        finally { ModConfig.PauseInSingleplayer.Value = true; }
    }

    [Fact]
    public void Escape_from_a_hub_opened_by_the_skills_button_returns_to_the_inventory()
    {
        InventoryGui.instance.Show(null);
        StandIn.Frame();
        InventoryGui.instance.m_skillsButton.onClick.Invoke();
        StandIn.Frame();

        // Escape unpauses straight away, but the inventory only reappears after a further frame.
        Press(KeyCode.Escape);
        Assert.False(VikingHubDialog.IsOpen);
        Assert.False(Game.IsPaused());
        StandIn.Frame();
        Assert.True(InventoryGui.IsVisible());
    }

    // --- Job: theme/font switches re-render the open hub; the stats filter narrows the cards ---

    [Fact]
    public void Switching_theme_or_font_while_open_re_renders_the_hub_with_it()
    {
        VikingHubRegistry.OpenHub();
        // The default OakBronze theme draws cards with the CardBg sprite.
        Assert.Same(HubSpriteAtlas.CardBg, Find("CoreVitals")!.GetComponent<Image>().sprite);
        // The game's own Averia font, which its UI texts use.
        var averia = Hud.instance.m_hoverName.font;
        Assert.Contains("Averia", averia.name);
        Assert.Same(averia, Find("CoreVitals")!.GetComponentsInChildren<TMP_Text>(true)[0].font);
        try
        {
            // Changing the config while the hub is open re-renders it with no frame between.
            // BasicPrototype draws a white pixel tinted to that theme's card colour.
            ModConfig.HubTheme.Value = HubThemePreset.BasicPrototype;
            var card = Find("CoreVitals")!.GetComponent<Image>();
            Assert.Same(HubSpriteAtlas.WhitePixel, card.sprite);
            Assert.Equal(UnityWidgetRenderer.ToUnityColor(new BasicPrototypeTheme().CardBg), card.color);

            ModConfig.HubFont.Value = HubFontPreset.LiberationSans;
            // LiberationSans maps to TextMeshPro's default font asset.
            Assert.Same(TMP_Settings.defaultFontAsset, Find("CoreVitals")!.GetComponentsInChildren<TMP_Text>(true)[0].font);
        }
        finally
        {
            // Both settings are reset in finally, and the asserts after it check that switching
            // back restores the sprite and the Averia font.
            ModConfig.HubTheme.Value = HubThemePreset.OakBronze;
            ModConfig.HubFont.Value = HubFontPreset.Averia;
        }
        Assert.Same(HubSpriteAtlas.CardBg, Find("CoreVitals")!.GetComponent<Image>().sprite);
        Assert.Same(averia, Find("CoreVitals")!.GetComponentsInChildren<TMP_Text>(true)[0].font);
    }

    [Fact]
    public void A_filter_chip_narrows_the_stat_cards_to_its_category()
    {
        VikingHubRegistry.OpenHub();
        try
        {
            // The offense chip hides the defense card but keeps the core vitals. The finally
            // clicks the all chip so every card is shown again.
            Find("Chip_offense")!.GetComponent<Button>().onClick.Invoke();
            Assert.NotNull(Find("Card_Offense"));
            Assert.Null(Find("Card_Defense"));
            Assert.NotNull(Find("CoreVitals"));
        }
        finally
        {
            Find("Chip_all")!.GetComponent<Button>().onClick.Invoke();
        }
        Assert.NotNull(Find("Card_Defense"));
    }

    [Fact]
    public void Unregistering_the_shown_tab_closes_the_hub_when_no_tab_is_left()
    {
        VikingHubRegistry.OpenHub();
        try
        {
            // Removing the only tab closes the hub and clears the active tab. A fresh tab is
            // registered afterwards so later tests still find one.
            VikingHubRegistry.UnregisterTab(CharacterStatsHubTab.TabId);
            Assert.False(VikingHubDialog.IsOpen);
            Assert.Null(VikingHubRegistry.ActiveTabId);
        }
        finally
        {
            VikingHubRegistry.RegisterTab(new CharacterStatsHubTab());
        }
    }

    // --- Job: the layout solver hands back each node's rect, the chrome rects and its diagnostics ---

    [Fact]
    public void Solve_returns_the_rects_and_one_diagnostic_per_layout_problem()
    {
        var column = new ScrollColumnNode { Id = "col" };
        column.Children.Add(new TextNode(new string('W', 40)) { Id = "long" });
        // A zero-height text node and a 40-character line that cannot fit are each expected to
        // raise one diagnostic.
        column.Children.Add(new TextNode("") { Id = "gap", FixedHeight = 0f });
        var view = new HubView { Root = column };

        // The content rect is inset 20 on each side, giving 360 by 260. The top bar is the first
        // 60 of that height. The panel is inset a further 16 below the bar, giving x 36, y 96,
        // width 328 and height 260 − 60 − 32 = 168.
        var result = new LayoutSolver().Solve(view, 400f, 300f, new OakBronzeTheme());

        // The long text sits at the panel's top left and is one line high, 16 × 1.4.
        Assert.Equal(new LayoutRect(36f, 96f, 328f, 16f * 1.4f), result.Rects[column.Children[0]]);
        Assert.Equal(new LayoutRect(20f, 20f, 360f, 260f), result.Content);
        Assert.Equal(new LayoutRect(20f, 20f, 360f, 60f), result.TopBar);
        Assert.Equal(new LayoutRect(36f, 96f, 328f, 168f), result.PanelContent);
        // Labels are the node's type name, then #, then its Id. The gap's diagnostic is expected
        // before the long text's.
        Assert.Equal(new[] { (DiagnosticKind.ZeroSizeNode, "TextNode#gap"), (DiagnosticKind.TextOverflow, "TextNode#long") },
            result.Diagnostics.Select(d => (d.Kind, d.NodeLabel)));
    }
}
