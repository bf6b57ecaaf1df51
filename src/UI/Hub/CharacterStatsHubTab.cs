/*
 * Builds the "Stats" hub tab, which presents the local player's vitals, resistances and stat
 * modifiers as a declarative node tree that the hub renders. BuildView drives the work: it builds
 * a master column of vitals and resistance tiles, then a detail column with a category filter bar
 * over a two-column bento grid of category cards. Most rows come from a StatTrace fetched from
 * CharacterStatManager, whose flat, increased and multiplier tiers become a sorted, tone-coloured
 * breakdown. The current search query dims non-matching rows and tiles. The active category hides
 * whole cards, and the context's expansion state decides which breakdowns start open. The static
 * OnCollectVitalSources event lets outside code add its own entries to the health, stamina and
 * eitr breakdowns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Defense;
using VikingLib.Stats;
using VikingLib.UI.Hub.Core;
using VikingLib.UI.Hub.Rendering;

namespace VikingLib.UI.Hub
{
    public sealed class CharacterStatsHubTab : IStructuredHubTab, IVikingHubTab
    {
        /// <summary>
        /// Serves as the tab's Id; the hub identifies this tab by this string.
        /// </summary>
        public const string TabId = "stats";

        public string Id { get { return TabId; } }
        public string DisplayName { get { return "Stats"; } }
        public int SortOrder { get { return 10; } }

        /// <summary>
        /// Static, so the atlas lookup runs once and every instance of the tab shares the same
        /// sprite.
        /// </summary>
        private static Sprite _hubIcon;
        public Sprite HubIcon
        {
            // Lazy load on first read. If the atlas returns null, the ?? retries the lookup on
            // each later read.
            get { return _hubIcon ?? (_hubIcon = HubSpriteAtlas.GetIcon("hub_stats")); }
        }

        /// <summary>
        /// Raised once per vital bar while the vitals card is built. The string is "Health",
        /// "Stamina" or "Eitr". Handlers append their own entries to the supplied list, and those
        /// entries are added after the base and food entries.
        /// </summary>
        public static event Action<Player, string, List<StatBreakdownEntry>> OnCollectVitalSources;

        /// <summary>
        /// Produces the one-line summary shown for this tab on the hub portal, with current over
        /// maximum health and stamina plus body armor.
        /// </summary>
        public HubPortalSummary GetPortalSummary()
        {
            var p = Player.m_localPlayer;
            // With no local player there is nothing to read, so a placeholder summary is returned
            // instead.
            if (p == null)
                return new HubPortalSummary("No active character", null, "Vitals & Modifiers");

            var hp = p.GetHealth();
            var maxHp = p.GetMaxHealth();
            var stam = p.GetStamina();
            var maxStam = p.GetMaxStamina();
            // Armor is read through the stat manager rather than from the player, so it includes
            // whatever modifiers that stat carries.
            var armor = CharacterStatManager.GetStat(p, CharacterStatType.BodyArmor);

            return new HubPortalSummary(
                $"HP {hp:0}/{maxHp:0} • Stam {stam:0}/{maxStam:0} • Armor {armor:0}",
                null,
                "Vitals, Resistances & Modifiers");
        }

        /// <summary>
        /// Rebuilds the entire view from scratch on each call. Nothing is cached between calls;
        /// search text, active category and expanded rows are all read from ctx.
        /// </summary>
        public HubView BuildView(HubViewContext ctx)
        {
            var view = new HubView
            {
                ViewTitle = "Character Stats",
                ShowBackToHub = true
            };

            var player = Player.m_localPlayer;
            // Every card builder dereferences the player, so this early return is what keeps them
            // from running with no character.
            if (player == null)
            {
                view.Root = new TextNode("No active character.", TextStyle.Muted);
                return view;
            }

            // The trimmed query is passed to every card. An empty or whitespace-only query turns
            // searching off, so nothing is dimmed or marked.
            string query = ctx.SearchQuery.Trim();
            bool queryActive = query.Length > 0;

            // ──────────────────────────────────────────────────────────────
            // [ MASTER COLUMN ]
            //   1. Core Vitals
            //   2. Elemental Resistances
            var masterStack = new ScrollColumnNode
            {
                Id = "MasterStack",
                ItemGap = 12f
            };
            masterStack.Children.Add(BuildVitalsCard(player, ctx, query, queryActive));
            masterStack.Children.Add(BuildResistancesCard(player, ctx, query, queryActive));

            // Computed once here because it controls both the magic card and the magic chip in the
            // filter bar, which keeps the two consistent.
            bool showMagic = ShouldShowMagic(player);

            // ──────────────────────────────────────────────────────────────
            // [ DETAIL COLUMN ]
            // Category Filter Bar + 2-Column Bento Grid
            var detailScroll = new ScrollColumnNode
            {
                Id = "DetailScroll",
                ItemGap = 12f
            };

            // Each card sets PreferredColumn before it is added. Offense and mobility go to column
            // 0; defense, gathering, crafting and magic go to column 1.
            var bento = new BentoGridNode { Id = "StatsBento", Columns = 2 };

            // Assign col 0: Offense, Mobility
            // Assign col 1: Defense, Gathering, Crafting, Magic
            var offenseCard = BuildOffenseCard(player, ctx, query, queryActive);
            offenseCard.PreferredColumn = 0;
            // AddCategoryIfVisible applies the category filter and also drops cards that ended up
            // with no rows.
            AddCategoryIfVisible(bento, "offense", ctx, offenseCard);

            var defenseCard = BuildDefenseCard(player, ctx, query, queryActive);
            defenseCard.PreferredColumn = 1;
            AddCategoryIfVisible(bento, "defense", ctx, defenseCard);

            var mobilityCard = BuildMobilityCard(player, ctx, query, queryActive);
            mobilityCard.PreferredColumn = 0;
            AddCategoryIfVisible(bento, "mobility", ctx, mobilityCard);

            var gatheringCard = BuildGatheringCard(player, ctx, query, queryActive);
            gatheringCard.PreferredColumn = 1;
            AddCategoryIfVisible(bento, "gathering", ctx, gatheringCard);

            var craftingCard = BuildCraftingCard(player, ctx, query, queryActive);
            craftingCard.PreferredColumn = 1;
            AddCategoryIfVisible(bento, "crafting", ctx, craftingCard);

            // When magic is hidden, the magic card is never built, so choosing "magic" with no
            // eitr and no magic modifiers shows an empty grid.
            if (showMagic)
            {
                var magicCard = BuildMagicCard(player, ctx, query, queryActive);
                magicCard.PreferredColumn = 1;
                AddCategoryIfVisible(bento, "magic", ctx, magicCard);
            }

            // Built before the filter check because it returns null when no registered custom stat
            // differs from its default. It gets no PreferredColumn, so the grid decides where it
            // goes.
            var moddedCard = BuildModdedStatsCard(player, ctx, query, queryActive);
            // Custom stats appear under "All", and also under "Magic" when magic is shown. This
            // comparison is an exact string match, unlike the case-insensitive checks in
            // AddCategoryIfVisible.
            if (moddedCard != null && (ctx.ActiveCategory == "all" || (showMagic && ctx.ActiveCategory == "magic")))
            {
                bento.Items.Add(moddedCard);
            }

            detailScroll.Children.Add(bento);

            // A vertical split with the filter bar as the first pane and the scrolling bento grid
            // as the second.
            var detailContainer = new SplitPaneNode
            {
                Id = "DetailContainer",
                Horizontal = false,
                SplitRatio = 0.001f, // Collapse first pane row space
                First = BuildFilterBar(ctx, showMagic),
                Second = detailScroll
            };

            // The master pane takes 27% of the width, and the detail pane holds the filter bar and
            // the grid.
            view.Root = new MasterDetailNode
            {
                Id = "StatsMasterDetail",
                MasterRatio = 0.27f,
                Master = masterStack,
                Detail = detailContainer
            };

            return view;
        }

        /// <summary>
        /// Builds the category chips. The bar's own search field is hidden, but the current query
        /// is still passed through as SearchText.
        /// </summary>
        private static FilterBarNode BuildFilterBar(HubViewContext ctx, bool showMagic)
        {
            var bar = new FilterBarNode
            {
                Id = "StatsFilterBar",
                ShowSearch = false,
                Placeholder = string.Empty,
                SearchText = ctx.SearchQuery
            };

            var cat = ctx.ActiveCategory;
            // Each chip is marked active by a case-insensitive match against ctx.ActiveCategory.
            // An unknown category leaves every chip inactive.
            bar.Chips.Add(new FilterChip("all", "All", string.Equals(cat, "all", StringComparison.OrdinalIgnoreCase)));
            bar.Chips.Add(new FilterChip("offense", "Offense", string.Equals(cat, "offense", StringComparison.OrdinalIgnoreCase)));
            bar.Chips.Add(new FilterChip("defense", "Defense", string.Equals(cat, "defense", StringComparison.OrdinalIgnoreCase)));
            bar.Chips.Add(new FilterChip("mobility", "Mobility", string.Equals(cat, "mobility", StringComparison.OrdinalIgnoreCase)));
            bar.Chips.Add(new FilterChip("gathering", "Gathering", string.Equals(cat, "gathering", StringComparison.OrdinalIgnoreCase)));
            bar.Chips.Add(new FilterChip("crafting", "Crafting", string.Equals(cat, "crafting", StringComparison.OrdinalIgnoreCase)));

            // The magic chip only appears under the same condition as the magic card, so it can
            // never point to a card that will not be built.
            if (showMagic)
                bar.Chips.Add(new FilterChip("magic", "Magic", string.Equals(cat, "magic", StringComparison.OrdinalIgnoreCase)));

            return bar;
        }

        /// <summary>
        /// Returns true if the player has any eitr capacity. Otherwise it checks the magic-related
        /// stats, and any one that carries modifiers or has left its resting value is enough.
        /// </summary>
        private static bool ShouldShowMagic(Player player)
        {
            if (player.GetMaxEitr() > 0f)
                return true;

            // Fallback check on magic stats having modifiers or non-baseline values
            return IsStatModifiedOrNonBaseline(player, CharacterStatType.DamageMagic, 1.0f) ||
                   IsStatModifiedOrNonBaseline(player, CharacterStatType.DamageElementalMagic, 1.0f) ||
                   IsStatModifiedOrNonBaseline(player, CharacterStatType.DamageBloodMagic, 1.0f) ||
                   IsStatModifiedOrNonBaseline(player, CharacterStatType.ElementalMagicEitrEfficiency, 0.0f) ||
                   IsStatModifiedOrNonBaseline(player, CharacterStatType.BloodMagicEitrEfficiency, 0.0f) ||
                   IsStatModifiedOrNonBaseline(player, CharacterStatType.BloodMagicHealthEfficiency, 0.0f) ||
                   IsStatModifiedOrNonBaseline(player, CharacterStatType.DamageElemental, 1.0f);
        }

        /// <summary>
        /// A stat counts if its trace has any modifier, or if its final value differs from the
        /// baseline by more than 0.001. For example, a final value of 1.0005 with no modifiers
        /// against a baseline of 1.0 does not count.
        /// </summary>
        private static bool IsStatModifiedOrNonBaseline(Player player, CharacterStatType statType, float baseline)
        {
            var trace = CharacterStatManager.GetTrace(player, statType);
            return HasModifiers(trace) || Mathf.Abs(trace.FinalValue - baseline) > 0.001f;
        }

        /// <summary>
        /// Skips the card unless the active category is "all" or matches catId, ignoring case. An
        /// empty card is skipped even when its category is selected.
        /// </summary>
        private static void AddCategoryIfVisible(BentoGridNode bento, string catId, HubViewContext ctx, CardNode card)
        {
            if (!string.Equals(ctx.ActiveCategory, "all", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(ctx.ActiveCategory, catId, StringComparison.OrdinalIgnoreCase))
                return;

            if (card.Children.Count > 0)
                bento.Items.Add(card);
        }

        // ─────────────────────────────────────────────────────────────────
        // MASTER COLUMN CARDS
        // ─────────────────────────────────────────────────────────────────

        private static CardNode BuildVitalsCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            // Holds the health, stamina, optional eitr and carry-weight bars, followed by the
            // regeneration rows.
            var card = new CardNode { Id = "CoreVitals", Title = "Core Vitals" };

            // Health
            float hp = player.GetHealth();
            // The maximum is clamped to at least 1 so the bar's Max is never zero. The text then
            // shows that clamped value.
            float maxHp = Mathf.Max(1f, player.GetMaxHealth());
            card.Children.Add(new ProgressBarNode
            {
                Id = "Bar_Health",
                Label = "Health",
                Value = hp,
                Max = maxHp,
                ValueText = $"{hp:F0} / {maxHp:F0}",
                ToneKey = "health",
                IsExpanded = ctx.IsExpanded("Bar_Health"),
                Breakdown = BuildFoodVitalBreakdown(player, "Health", "Base Health", player.m_baseHP, food => food.m_health, "HP")
            });

            // Stamina
            float stam = player.GetStamina();
            // Same clamp as for health, so a zero maximum stamina shows as 1.
            float maxStam = Mathf.Max(1f, player.GetMaxStamina());
            card.Children.Add(new ProgressBarNode
            {
                Id = "Bar_Stamina",
                Label = "Stamina",
                Value = stam,
                Max = maxStam,
                ValueText = $"{stam:F0} / {maxStam:F0}",
                ToneKey = "stamina",
                IsExpanded = ctx.IsExpanded("Bar_Stamina"),
                Breakdown = BuildFoodVitalBreakdown(player, "Stamina", "Base Stamina", player.m_baseStamina, food => food.m_stamina, "pts")
            });

            // Eitr (if exists)
            float maxEitr = player.GetMaxEitr();
            // The eitr bar and the eitr regen row are both added only when the player has eitr
            // capacity.
            if (maxEitr > 0f)
            {
                float eitr = player.GetEitr();
                card.Children.Add(new ProgressBarNode
                {
                    Id = "Bar_Eitr",
                    Label = "Eitr",
                    Value = eitr,
                    Max = maxEitr,
                    ValueText = $"{eitr:F0} / {maxEitr:F0}",
                    ToneKey = "eitr",
                    IsExpanded = ctx.IsExpanded("Bar_Eitr"),
                    Breakdown = BuildFoodVitalBreakdown(player, "Eitr", "Base Eitr", 0f, food => food.m_eitr, "pts")
                });
            }

            // Carry Weight
            float weight = player.GetInventory() != null ? player.GetInventory().GetTotalWeight() : 0f;
            // Weight falls back to 0 when there is no inventory, and the maximum is clamped to at
            // least 1 like the other bars.
            float maxWeight = Mathf.Max(1f, player.GetMaxCarryWeight());
            card.Children.Add(new ProgressBarNode
            {
                Id = "Bar_Weight",
                Label = "Carry Weight",
                Value = weight,
                Max = maxWeight,
                ValueText = $"{weight:F0} / {maxWeight:F0} kg",
                ToneKey = "weight",
                IsExpanded = ctx.IsExpanded("Bar_Weight"),
                Breakdown = BuildCarryWeightBreakdown(player)
            });

            // Regens
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.HealthRegen, "Health Regen", "HP/s");
            // Regen rows always appear, even when unmodified; only modified ones get a highlight
            // and a breakdown.
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.StaminaRegen, "Stamina Regen", "pts/s");
            if (maxEitr > 0f)
            {
                AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.EitrRegen, "Eitr Regen", "pts/s");
            }

            return card;
        }

        /// <summary>
        /// Builds one tile per damage type, in a three-column physical grid and a four-column
        /// elemental grid. Each tile shows the effective multiplier on damage taken, so lower is
        /// better.
        /// </summary>
        private static CardNode BuildResistancesCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "ResistancesCard", Title = "Resistances" };

            // Fetched once and shared by every tile, both for the innate multiplier and for the
            // breakdown's fallback entry.
            var defense = EntityDefenseRegistry.GetDefense(player);

            // Physical Row (3 columns)
            var physGrid = new IconGridNode
            {
                Id = "ResistancesPhysicalGrid",
                Columns = 3,
                TileHeight = 82f
            };
            // The tile value and its breakdown are derived separately: the value multiplies the
            // innate factor by the stat-manager factors, while the breakdown lists the individual
            // gear, status and trace sources.
            AddResistanceTile(physGrid, ctx, "elem_blunt", "Blunt", GetEffectiveResistance(player, defense, DamageType.Blunt),
                BuildResistanceBreakdown(player, defense, DamageType.Blunt, CharacterStatType.ResistanceBlunt), query, hasSearch);
            AddResistanceTile(physGrid, ctx, "elem_slash", "Slash", GetEffectiveResistance(player, defense, DamageType.Slash),
                BuildResistanceBreakdown(player, defense, DamageType.Slash, CharacterStatType.ResistanceSlashing), query, hasSearch);
            AddResistanceTile(physGrid, ctx, "elem_pierce", "Pierce", GetEffectiveResistance(player, defense, DamageType.Pierce),
                BuildResistanceBreakdown(player, defense, DamageType.Pierce, CharacterStatType.ResistancePiercing), query, hasSearch);

            // Elemental Row (4 columns)
            var elemGrid = new IconGridNode
            {
                Id = "ResistancesElementalGrid",
                Columns = 4,
                TileHeight = 82f
            };
            AddResistanceTile(elemGrid, ctx, "elem_fire", "Fire", GetEffectiveResistance(player, defense, DamageType.Fire),
                BuildResistanceBreakdown(player, defense, DamageType.Fire, CharacterStatType.ResistanceFire), query, hasSearch);
            AddResistanceTile(elemGrid, ctx, "elem_frost", "Frost", GetEffectiveResistance(player, defense, DamageType.Frost),
                BuildResistanceBreakdown(player, defense, DamageType.Frost, CharacterStatType.ResistanceFrost), query, hasSearch);
            AddResistanceTile(elemGrid, ctx, "elem_lightning", "Lightning", GetEffectiveResistance(player, defense, DamageType.Lightning),
                BuildResistanceBreakdown(player, defense, DamageType.Lightning, CharacterStatType.ResistanceLightning), query, hasSearch);
            AddResistanceTile(elemGrid, ctx, "elem_poison", "Poison", GetEffectiveResistance(player, defense, DamageType.Poison),
                BuildResistanceBreakdown(player, defense, DamageType.Poison, CharacterStatType.ResistancePoison), query, hasSearch);

            card.Children.Add(physGrid);
            card.Children.Add(elemGrid);

            return card;
        }

        // ─────────────────────────────────────────────────────────────────
        // MASTER DETAIL BREAKDOWN FACTORIES (Vitals & Weight)
        // ─────────────────────────────────────────────────────────────────

        private static StatBreakdown BuildFoodVitalBreakdown(Player player, string vitalKey, string baseLabel, float baseValue, Func<Player.Food, float> selector, string unit)
        {
            var bd = new StatBreakdown();
            bd.Entries.Add(new StatBreakdownEntry(baseLabel, $"{baseValue:F0} {unit}", "flat"));

            var foods = player.GetFoods();
            if (foods != null)
            {
                for (int i = 0; i < foods.Count; i++)
                {
                    var food = foods[i];
                    if (food == null) continue;
                    float val = selector(food);
                    // Foods that give nothing, or almost nothing, to this vital are skipped. For
                    // example, a food with 0 eitr is left out of the eitr breakdown.
                    if (val <= 0.01f) continue;

                    // The shared item name is preferred, then the food's own name. If both are
                    // empty, a 1-based position such as "Food 2" is used.
                    string displayName = !string.IsNullOrEmpty(food.m_item?.m_shared?.m_name)
                        ? LocalizeSource(food.m_item.m_shared.m_name)
                        : (!string.IsNullOrEmpty(food.m_name)
                            ? LocalizeSource(food.m_name)
                            : $"Food {i + 1}");

                    bd.Entries.Add(new StatBreakdownEntry(displayName, $"+{val:F0} {unit}", "positive"));
                }
            }

            // The event is raised only when there are subscribers. Each call gets a fresh list, so
            // entries from one vital never leak into another.
            if (OnCollectVitalSources != null)
            {
                var customEntries = new List<StatBreakdownEntry>();
                OnCollectVitalSources(player, vitalKey, customEntries);
                if (customEntries.Count > 0)
                {
                    bd.Entries.AddRange(customEntries);
                }
            }

            return bd;
        }

        /// <summary>
        /// Lists the player's base carry weight, then every status effect that changes it, then the
        /// world carry-weight rate if it is not 1.
        /// </summary>
        private static StatBreakdown BuildCarryWeightBreakdown(Player player)
        {
            var bd = new StatBreakdown();
            bd.Entries.Add(new StatBreakdownEntry("Base Carry Weight", $"{player.m_maxCarryWeight:F0} kg", "flat"));

            var seMan = player.GetSEMan();
            if (seMan != null)
            {
                // Aggregating all carry weight modifications in active status effects
                var statusEffects = seMan.GetStatusEffects();
                var seModEntries = new List<StatBreakdownEntry>();
                for (int i = 0; i < statusEffects.Count; i++)
                {
                    // Only SE_Stats effects are examined, because the carry bonus is read from
                    // their m_addMaxCarryWeight field.
                    var se = statusEffects[i] as SE_Stats;
                    if (se == null) continue;

                    // Changes of 0.01 kg or less are ignored. A non-zero value gets an explicit
                    // sign; for example 150 becomes "+150 kg" and -50 becomes "-50 kg".
                    if (Mathf.Abs(se.m_addMaxCarryWeight) > 0.01f)
                    {
                        // Falls back to the effect object's name when the display name is empty.
                        string srcLabel = !string.IsNullOrEmpty(se.m_name) ? LocalizeSource(se.m_name) : se.name;
                        string pfx = se.m_addMaxCarryWeight >= 0f ? "+" : "";
                        string tone = se.m_addMaxCarryWeight > 0.01f ? "positive" : "negative";
                        seModEntries.Add(new StatBreakdownEntry(srcLabel, $"{pfx}{se.m_addMaxCarryWeight:F0} kg", tone));
                    }
                }

                // Entries are sorted by source name, ignoring case, so the list order does not
                // depend on the order the effects were applied.
                seModEntries.Sort((a, b) => string.Compare(a.Source, b.Source, StringComparison.OrdinalIgnoreCase));
                bd.Entries.AddRange(seModEntries);
            }

            // Global Weight ratio
            if (Mathf.Abs(Game.m_carryWeightRate - 1f) > 0.001f)
            {
                string tone = Game.m_carryWeightRate > 1.001f ? "positive" : "negative";
                bd.Entries.Add(new StatBreakdownEntry("World Modifier", $"x{Game.m_carryWeightRate:F2}", tone));
            }

            return bd;
        }

        // ─────────────────────────────────────────────────────────────────
        // RESISTANCE BREAKDOWNS
        // ─────────────────────────────────────────────────────────────────

        private static StatBreakdown BuildResistanceBreakdown(Player player, EntityDefenseData defense, DamageType? damageType, CharacterStatType statType)
        {
            var bd = new StatBreakdown();
            bd.Entries.Add(new StatBreakdownEntry("Base", "x1.00", "flat"));

            if (damageType.HasValue)
            {
                // Gear and status-effect damage modifiers come first. When any exist, the innate
                // line below is left out and only the individual sources are listed.
                bool hasNativeMods = AppendNativeResistanceSources(bd, player, damageType.Value);

                float baseMod = defense.GetResistanceForType(damageType.Value);
                // The innate multiplier is listed only when no native source was found and it
                // differs from 1.
                if (!hasNativeMods && Mathf.Abs(baseMod - 1f) > 0.001f)
                {
                    // Resistance values multiply incoming damage, so a value above 1 means more
                    // damage and gets the negative tone.
                    string tone = baseMod > 1.001f ? "negative" : "positive"; // Lower is better
                    bd.Entries.Add(new StatBreakdownEntry("Innate / Other", $"{baseMod:F2}x", tone));
                }
            }

            // Flat / Increased modifiers from CharacterStatManager matching the exact resistances
            AppendStatTraceModifiers(bd, CharacterStatManager.GetTrace(player, statType));

            // Generic physical/elemental fallbacks
            if (damageType.HasValue)
            {
                // Group modifiers follow the specific ones. For example, a slash breakdown lists
                // ResistanceSlashing modifiers first, then ResistancePhysical ones.
                if (damageType.Value.IsPhysical())
                {
                    AppendStatTraceModifiers(bd, CharacterStatManager.GetTrace(player, CharacterStatType.ResistancePhysical));
                }
                else if (damageType.Value.IsElemental())
                {
                    AppendStatTraceModifiers(bd, CharacterStatManager.GetTrace(player, CharacterStatType.ResistanceElemental));
                }
            }

            return bd;
        }

        /// <summary>
        /// Gathers damage modifiers from equipped items and active SE_Stats effects that cover this
        /// damage type. It adds them to bd sorted by source name and returns whether any were
        /// found.
        /// </summary>
        private static bool AppendNativeResistanceSources(StatBreakdown bd, Player player, DamageType damageType)
        {
            var entries = new List<StatBreakdownEntry>();
            // The converted type is tested against each modifier's type with a bitwise AND, so a
            // modifier whose type mask includes this type is counted.
            var hitType = ToHitDataType(damageType);

            // 1. Gear / Equipped Items
            var items = CharacterStatsHelper.GetEquippedItems(player);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item?.m_shared?.m_damageModifiers == null) continue;

                var modList = item.m_shared.m_damageModifiers;
                for (int mIdx = 0; mIdx < modList.Count; mIdx++)
                {
                    var pair = modList[mIdx];
                    // Modifiers set to Normal are skipped because they do not change damage.
                    if ((pair.m_type & hitType) != 0 && pair.m_modifier != HitData.DamageModifier.Normal)
                    {
                        string src = LocalizeSource(!string.IsNullOrEmpty(item.m_shared.m_name) ? item.m_shared.m_name : "Gear");
                        // Converts the enum modifier to a numeric factor so it can be shown as a
                        // multiplier and toned. Values within 0.001 of 1 get the flat tone.
                        float floatMod = EntityDefenseRegistry.ToFloatMultiplier(pair.m_modifier);
                        string tone = floatMod > 1.001f ? "negative" : (floatMod < 0.999f ? "positive" : "flat");
                        entries.Add(new StatBreakdownEntry(src, $"{floatMod:F2}x ({FormatDamageModifier(pair.m_modifier)})", tone));
                    }
                }
            }

            // 2. Status Effects (Runes, Sets, Blessings, etc.)
            var seMan = player.GetSEMan();
            if (seMan != null)
            {
                var statuses = seMan.GetStatusEffects();
                for (int i = 0; i < statuses.Count; i++)
                {
                    var seStats = statuses[i] as SE_Stats;
                    if (seStats?.m_mods == null) continue;

                    var modList = seStats.m_mods;
                    for (int mIdx = 0; mIdx < modList.Count; mIdx++)
                    {
                        var pair = modList[mIdx];
                        if ((pair.m_type & hitType) != 0 && pair.m_modifier != HitData.DamageModifier.Normal)
                        {
                            // Uses the effect's display name, falling back to its object name, and
                            // passes the result through localization.
                            string src = LocalizeSource(!string.IsNullOrEmpty(seStats.m_name) ? seStats.m_name : seStats.name);
                            float floatMod = EntityDefenseRegistry.ToFloatMultiplier(pair.m_modifier);
                            string tone = floatMod > 1.001f ? "negative" : (floatMod < 0.999f ? "positive" : "flat");
                            entries.Add(new StatBreakdownEntry(src, $"{floatMod:F2}x ({FormatDamageModifier(pair.m_modifier)})", tone));
                        }
                    }
                }
            }

            // The false result tells the caller to show the innate multiplier line instead.
            if (entries.Count == 0) return false;

            // Gear and status entries are merged and then sorted together by source name, ignoring
            // case.
            entries.Sort((a, b) => string.Compare(a.Source, b.Source, StringComparison.OrdinalIgnoreCase));
            bd.Entries.AddRange(entries);
            return true;
        }

        /// <summary>
        /// Maps this library's DamageType onto the game's HitData type one to one. Any value not
        /// listed maps to HitData.DamageType.Physical.
        /// </summary>
        private static HitData.DamageType ToHitDataType(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return HitData.DamageType.Blunt;
                case DamageType.Slash: return HitData.DamageType.Slash;
                case DamageType.Pierce: return HitData.DamageType.Pierce;
                case DamageType.Chop: return HitData.DamageType.Chop;
                case DamageType.Pickaxe: return HitData.DamageType.Pickaxe;
                case DamageType.Fire: return HitData.DamageType.Fire;
                case DamageType.Frost: return HitData.DamageType.Frost;
                case DamageType.Lightning: return HitData.DamageType.Lightning;
                case DamageType.Poison: return HitData.DamageType.Poison;
                case DamageType.Spirit: return HitData.DamageType.Spirit;
                default: return HitData.DamageType.Physical;
            }
        }

        /// <summary>
        /// Gives spaced labels for the four two-word modifiers. Every other value uses its enum
        /// name as it is.
        /// </summary>
        private static string FormatDamageModifier(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.VeryResistant: return "Very Resistant";
                case HitData.DamageModifier.SlightlyResistant: return "Slightly Resistant";
                case HitData.DamageModifier.VeryWeak: return "Very Weak";
                case HitData.DamageModifier.SlightlyWeak: return "Slightly Weak";
                default: return mod.ToString();
            }
        }

        /// <summary>
        /// Resistance variant of the tier listing. It shows flat values to two decimals and
        /// increased values as whole percents, for example 0.15 becoming "+15%". Tones follow the
        /// stat's lower-is-better rule.
        /// </summary>
        private static void AppendStatTraceModifiers(StatBreakdown bd, StatTrace trace)
        {
            bool lowerIsBetter = IsLowerBetterStat(trace.StatType);
            AddSortedTierEntries(bd, trace.FlatModifiers, (v) => $"{(v >= 0 ? "+" : "")}{v:F2}", (v) => GetDeltaTone(v, lowerIsBetter));
            AddSortedTierEntries(bd, trace.IncreasedModifiers, (v) => $"{(v >= 0 ? "+" : "")}{v * 100f:F0}%", (v) => GetDeltaTone(v, lowerIsBetter));
            AddSortedTierEntries(bd, trace.Multipliers, (v) => $"x{v:F2}", (v) => GetMultiplierTone(v, lowerIsBetter));
        }

        /// <summary>
        /// Multiplies the innate defense multiplier by the specific resistance stat and then by the
        /// physical or elemental group stat. For example, innate 0.5 times 1.0 times a physical
        /// stat of 0.8 gives 0.40.
        /// </summary>
        private static float GetEffectiveResistance(Player player, EntityDefenseData defense, DamageType dt)
        {
            float modValue = defense.GetResistanceForType(dt);
            float mod = 1.0f;

            var resStat = CharacterStatManager.GetResistanceStat(dt);
            // Some damage types have no specific resistance stat; those use only the innate factor
            // and the group factor.
            if (resStat.HasValue) mod *= CharacterStatManager.GetStat(player, resStat.Value);
            if (dt.IsPhysical()) mod *= CharacterStatManager.GetStat(player, CharacterStatType.ResistancePhysical);
            else if (dt.IsElemental()) mod *= CharacterStatManager.GetStat(player, CharacterStatType.ResistanceElemental);

            return modValue * mod;
        }

        /// <summary>
        /// Adds one resistance tile. Search matching only looks at the label, and a tile that does
        /// not match is dimmed rather than removed.
        /// </summary>
        private static void AddResistanceTile(IconGridNode grid, HubViewContext ctx, string iconKey, string label,
            float mult, StatBreakdown breakdown, string query, bool hasSearch)
        {
            // Resistance icon tile with its structured breakdown
            string tone = mult < 0.99f ? "positive" : (mult > 1.01f ? "negative" : string.Empty);
            bool matches = !hasSearch || label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

            // Prefixing the icon key gives each tile a stable id, which ctx.IsExpanded uses to
            // keep a tile open across rebuilds.
            string itemId = "res_" + iconKey;
            grid.Items.Add(new IconTileItem(iconKey, label, $"{mult:F2}x", string.IsNullOrEmpty(tone) ? null : tone)
            {
                Id = itemId,
                IsDimmed = hasSearch && !matches,
                IsSearchMatch = hasSearch && matches,
                IsExpanded = ctx.IsExpanded(itemId),
                Breakdown = breakdown
            });
        }

        // ─────────────────────────────────────────────────────────────────
        // DETAIL COLUMN CARDS
        // ─────────────────────────────────────────────────────────────────

        private static CardNode BuildOffenseCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "Card_Offense", Title = "Offense", IconKey = "cat_offense" };
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.AttackSpeed, "Attack Speed", "x");
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.CriticalStrikeChance, "Crit Chance", "%");
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.CriticalStrikeMultiplier, "Crit Multiplier", "x");
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageMelee, "Melee Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageOneHanded, "One-Handed Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageTwoHanded, "Two-Handed Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageRanged, "Ranged Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageSecondaryAttack, "Secondary Attack", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageComboFinisher, "Combo Finisher", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageSneak, "Sneak Attack", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.StaggerDamage, "Stagger Power", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.MeleeReach, "Melee Reach", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.BowDrawSpeed, "Bow Draw Speed", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.CrossbowReloadSpeed, "Crossbow Reload", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamagePhysical, "Physical Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageSlashing, "Slashing Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageBlunt, "Blunt Damage", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamagePiercing, "Piercing Damage", "x", 1f);
            return card;
        }

        private static CardNode BuildDefenseCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "Card_Defense", Title = "Defense", IconKey = "cat_defense" };
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.BodyArmor, "Body Armor", "pts");
            // Efficiency stats use the "+%" unit with a baseline of 0, so a row appears as soon as
            // any efficiency is gained.
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.ArmorEfficiency, "Armor Efficiency", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.BlockPowerMultiplier, "Block Power", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.ParryMultiplier, "Parry Multiplier", "x", 1f);
            // Parry window uses a 0.25 s baseline, so the row stays hidden while the window is at
            // 0.25 s and unmodified.
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.ParryWindow, "Parry Window", "s", 0.25f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.StaggerResistance, "Stagger Resistance", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.BlockStaminaEfficiency, "Block Stamina Eff.", "+%", 0f);
            return card;
        }

        /// <summary>
        /// The five speed rows turn the stat's multiplier into metres per second using the player's
        /// own base speeds. The remaining rows appear only when modified.
        /// </summary>
        private static CardNode BuildMobilityCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "Card_Mobility", Title = "Mobility", IconKey = "cat_mobility" };
            // For velocity stats, display base velocity unit (m/s)
            AddVelocityRow(card, player, ctx, query, hasSearch, CharacterStatType.JogSpeed, "Jog Speed", player.m_speed);
            AddVelocityRow(card, player, ctx, query, hasSearch, CharacterStatType.RunSpeed, "Sprint Speed", player.m_runSpeed);
            AddVelocityRow(card, player, ctx, query, hasSearch, CharacterStatType.WalkSpeed, "Walk Speed", player.m_walkSpeed);
            AddVelocityRow(card, player, ctx, query, hasSearch, CharacterStatType.CrouchSpeed, "Crouch Speed", player.m_crouchSpeed);
            AddVelocityRow(card, player, ctx, query, hasSearch, CharacterStatType.SwimSpeed, "Swim Speed", player.m_swimSpeed);
            // Jump height is compared against a 1.7 m baseline.
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.JumpHeight, "Jump Apex Height", "m", 1.7f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.Concealment, "Stealth Concealment", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.SprintEfficiency, "Sprint Efficiency", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DodgeEfficiency, "Dodge Efficiency", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.ShipSailSpeed, "Ship Sail Speed", "x", 1f);
            return card;
        }

        /// <summary>
        /// The three yield rows always appear; drop yield, harvest radius and the two efficiencies
        /// appear only when changed.
        /// </summary>
        private static CardNode BuildGatheringCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "Card_Gathering", Title = "Gathering", IconKey = "cat_gathering" };
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.MiningYield, "Mining Yield", "%");
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.WoodcuttingYield, "Woodcutting Yield", "%");
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.ForagingYield, "Foraging Yield", "%");
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.MonsterDropYield, "Monster Drop Yield", "%", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.HarvestRadius, "Harvest Radius", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.ToolStaminaEfficiency, "Tool Stamina Eff.", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DurabilityEfficiency, "Durability Eff.", "+%", 0f);
            return card;
        }

        private static CardNode BuildCraftingCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "Card_Crafting", Title = "Crafting & Food", IconKey = "cat_crafting" };
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.CraftingYield, "Crafting Yield", "%");
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.CookingYield, "Cooking Yield", "%");
            // These rows use a baseline of 1 with the "+%" unit. FormatValue shows them as the
            // percent change from 1 unless the stat manager flags the stat as an efficiency stat.
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.FoodHealthEffectiveness, "Food Health Eff.", "+%", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.FoodStaminaEffectiveness, "Food Stamina Eff.", "+%", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.FoodEitrEffectiveness, "Food Eitr Eff.", "+%", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.FoodDurationMultiplier, "Food Duration", "x", 1f);
            return card;
        }

        /// <summary>
        /// Only built when ShouldShowMagic is true. Magic damage always appears; the other rows
        /// appear only when modified or off their baseline.
        /// </summary>
        private static CardNode BuildMagicCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var card = new CardNode { Id = "Card_Magic", Title = "Magic", IconKey = "cat_magic" };
            AddStatRow(card, player, ctx, query, hasSearch, CharacterStatType.DamageMagic, "Magic Damage", "x");
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageElementalMagic, "Elemental Magic", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageBloodMagic, "Blood Magic", "x", 1f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.ElementalMagicEitrEfficiency, "Elemental Eitr Eff.", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.BloodMagicEitrEfficiency, "Blood Eitr Eff.", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.BloodMagicHealthEfficiency, "Blood Health Eff.", "+%", 0f);
            AddStatRowIfModified(card, player, ctx, query, hasSearch, CharacterStatType.DamageElemental, "Elemental Damage", "x", 1f);
            return card;
        }

        /// <summary>
        /// Lists registered custom stats whose trace has modifiers or whose final value differs
        /// from the stat's default by more than 0.001. Returns null when nothing qualifies, so
        /// BuildView can skip the card.
        /// </summary>
        private static CardNode BuildModdedStatsCard(Player player, HubViewContext ctx, string query, bool hasSearch)
        {
            var allStats = StatRegistry.GetAll();
            if (allStats.Count == 0) return null;

            var card = new CardNode { Id = "Card_Modded", Title = "Custom Stats" };
            foreach (var token in allStats)
            {
                // The token's own default is passed in as the trace's fallback and is also used
                // below as the comparison baseline.
                var trace = CharacterStatManager.GetTrace(player, token.Key, token.DefaultValue);
                if (!HasModifiers(trace) && Mathf.Abs(trace.FinalValue - token.DefaultValue) <= 0.001f)
                    continue;

                // Custom rows use "custom_" plus the stat key as their id, which keeps them apart
                // from built-in rows named "stat_" plus the enum name.
                AddRowFromTrace(card, ctx, query, hasSearch, "custom_" + token.Key, trace,
                    token.Name, token.Unit, trace.FinalValue);
            }

            return card.Children.Count > 0 ? card : null;
        }

        // ─────────────────────────────────────────────────────────────────
        // STAT ROW HELPERS
        // ─────────────────────────────────────────────────────────────────

        private static void AddStatRow(CardNode card, Player player, HubViewContext ctx, string query,
            bool hasSearch, CharacterStatType statType, string label, string unit)
        {
            var trace = CharacterStatManager.GetTrace(player, statType);
            AddRowFromTrace(card, ctx, query, hasSearch, $"stat_{statType}", trace, label, unit, trace.FinalValue);
        }

        /// <summary>
        /// Adds the row only when the trace has a modifier or its final value is more than 0.001
        /// away from the baseline.
        /// </summary>
        private static void AddStatRowIfModified(CardNode card, Player player, HubViewContext ctx, string query,
            bool hasSearch, CharacterStatType statType, string label, string unit, float baseline)
        {
            var trace = CharacterStatManager.GetTrace(player, statType);
            if (!HasModifiers(trace) && Mathf.Abs(trace.FinalValue - baseline) <= 0.001f)
                return;

            AddRowFromTrace(card, ctx, query, hasSearch, $"stat_{statType}", trace, label, unit, trace.FinalValue);
        }

        /// <summary>
        /// The row shows base velocity times the trace's final multiplier, and its Base entry shows
        /// base velocity times the trace's base value. For example, a 4 m/s jog at 1.25 shows "5.0
        /// m/s" with a base of "4.0 m/s". The modifier entries keep the trace's own units.
        /// </summary>
        private static void AddVelocityRow(CardNode card, Player player, HubViewContext ctx, string query,
            bool hasSearch, CharacterStatType statType, string label, float baseVelocity)
        {
            var trace = CharacterStatManager.GetTrace(player, statType);

            float finalVelocity = baseVelocity * trace.FinalValue;
            float baseDisplayVelocity = baseVelocity * trace.BaseValue;

            AddRowFromTrace(card, ctx, query, hasSearch, $"stat_{statType}", trace, label, "m/s", finalVelocity, baseDisplayVelocity);
        }

        /// <summary>
        /// Builds one stat row, and sets the highlight and breakdown from whether the trace has any
        /// modifier. The value comes from displayVal and the breakdown's base from baseDisplayVal,
        /// when one is given.
        /// </summary>
        private static void AddRowFromTrace(CardNode card, HubViewContext ctx, string query, bool hasSearch,
            string rowId, StatTrace trace, string label, string unit, float displayVal, float? baseDisplayVal = null)
        {
            // Whether the stat counts as an efficiency stat changes how "+%" values are formatted,
            // both in the row and in its breakdown.
            bool isEff = CharacterStatManager.IsEfficiencyStat(trace.StatType);
            string valueStr = FormatValue(displayVal, unit, isEff);
            bool hasMods = HasModifiers(trace);
            bool matches = !hasSearch || label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

            var row = new StatRowNode
            {
                Id = rowId,
                Label = label,
                Value = valueStr,
                Highlight = hasMods,
                IsDimmed = hasSearch && !matches,
                IsSearchMatch = hasSearch && matches,
                IsExpanded = hasMods && ctx.IsExpanded(rowId),
                Breakdown = hasMods ? BuildBreakdown(trace, isEff, unit, baseDisplayVal) : null
            };

            card.Children.Add(row);
        }

        /// <summary>
        /// True when any of the three tiers holds at least one entry. This is the test used
        /// throughout for "modified".
        /// </summary>
        private static bool HasModifiers(StatTrace trace)
        {
            return trace.FlatModifiers.Count > 0 ||
                   trace.IncreasedModifiers.Count > 0 ||
                   trace.Multipliers.Count > 0;
        }

        /// <summary>
        /// Lists the base value, then flat, increased and multiplier entries in that order, each
        /// tier sorted by source name. Flat values use one decimal and increased values are shown
        /// as percents, for example 0.125 becoming "+12.5%".
        /// </summary>
        private static StatBreakdown BuildBreakdown(StatTrace trace, bool isEfficiency, string unit, float? baseDisplayVal = null)
        {
            var bd = new StatBreakdown();
            // Velocity rows pass a base already converted to m/s; every other row formats the
            // trace's own base value.
            string baseStr = FormatValue(baseDisplayVal ?? trace.BaseValue, unit, isEfficiency);
            bd.Entries.Add(new StatBreakdownEntry("Base", baseStr, "flat"));

            bool lowerIsBetter = IsLowerBetterStat(trace.StatType);

            AddSortedTierEntries(bd, trace.FlatModifiers,
                (v) => $"{(v >= 0 ? "+" : "")}{v:F1}",
                (v) => GetDeltaTone(v, lowerIsBetter));

            AddSortedTierEntries(bd, trace.IncreasedModifiers,
                (v) => $"{(v >= 0 ? "+" : "")}{v * 100f:F1}%",
                (v) => GetDeltaTone(v, lowerIsBetter));

            AddSortedTierEntries(bd, trace.Multipliers,
                (v) => $"x{v:F2}",
                (v) => GetMultiplierTone(v, lowerIsBetter));

            return bd;
        }

        /// <summary>
        /// Resistance stats multiply incoming damage, so for these stats a smaller value or a
        /// negative delta is a gain when picking the tone.
        /// </summary>
        private static bool IsLowerBetterStat(CharacterStatType statType)
        {
            return statType == CharacterStatType.ResistanceElemental ||
                   statType == CharacterStatType.ResistancePhysical ||
                   statType == CharacterStatType.ResistanceBlunt ||
                   statType == CharacterStatType.ResistanceSlashing ||
                   statType == CharacterStatType.ResistancePiercing ||
                   statType == CharacterStatType.ResistanceFire ||
                   statType == CharacterStatType.ResistanceFrost ||
                   statType == CharacterStatType.ResistanceLightning ||
                   statType == CharacterStatType.ResistancePoison ||
                   statType == CharacterStatType.ResistanceFall;
        }

        private static string GetDeltaTone(float delta, bool lowerIsBetter)
        {
            // Deltas of 0.0001 or less in size get the flat tone.
            if (Mathf.Abs(delta) <= 0.0001f) return "flat";
            // For example, a delta of -0.1 on a resistance stat is positive, while the same delta
            // on attack speed is negative.
            bool gains = lowerIsBetter ? delta < 0f : delta > 0f;
            return gains ? "positive" : "negative";
        }

        private static string GetMultiplierTone(float factor, bool lowerIsBetter)
        {
            // Factors within 0.001 of 1 are flat. Otherwise a factor of 0.9 is positive for a
            // resistance and negative for any other stat.
            if (Mathf.Abs(factor - 1f) <= 0.001f) return "flat";
            bool gains = lowerIsBetter ? factor < 1f : factor > 1f;
            return gains ? "positive" : "negative";
        }

        /// <summary>
        /// Converts one modifier tier into entries, localizing each source name before sorting.
        /// Sorting therefore follows the names as displayed, and stays inside the tier so the tier
        /// order set by the caller is kept.
        /// </summary>
        private static void AddSortedTierEntries(StatBreakdown bd,
            IReadOnlyList<(string Source, float Value)> modifiers,
            Func<float, string> formatValue,
            Func<float, string> resolveTone)
        {
            // A null or empty tier adds nothing.
            if (modifiers == null || modifiers.Count == 0) return;
            var entries = new List<StatBreakdownEntry>(modifiers.Count);
            for (int i = 0; i < modifiers.Count; i++)
            {
                var (src, val) = modifiers[i];
                entries.Add(new StatBreakdownEntry(LocalizeSource(src), formatValue(val), resolveTone(val)));
            }
            entries.Sort((a, b) => string.Compare(a.Source, b.Source, StringComparison.OrdinalIgnoreCase));
            bd.Entries.AddRange(entries);
        }

        private static string LocalizeSource(string src)
        {
            // Returns the input unchanged when it is null or empty, or when no Localization
            // instance exists yet.
            if (string.IsNullOrEmpty(src) || Localization.instance == null) return src;
            return Localization.instance.Localize(src);
        }

        /// <summary>
        /// Formats a value by unit: "x" gives "1.50x", and "%" gives 0.25 as "25%". "+%" shows a
        /// signed percent, either of the value itself for efficiency stats or of its distance from
        /// 1 otherwise. For example, 0.15 efficiency gives "+15.0%", a non-efficiency 1.2 gives
        /// "+20.0%", and exactly 1 gives "0%".
        /// </summary>
        private static string FormatValue(float val, string unit, bool isEfficiency)
        {
            switch (unit)
            {
                case "x": return $"{val:F2}x";
                case "%": return $"{val * 100f:F0}%";
                case "+%":
                    // The three format sections give positive values a "+" and negative values a
                    // "-", both with one decimal, and write zero as a bare 0.
                    string fmt = "{0:+0.0;-0.0;0}%";
                    return string.Format(fmt, isEfficiency ? val * 100f : (val - 1.0f) * 100f);
                case "m": return $"{val:F2} m";
                case "s": return $"{val:F2} s";
                default:
                    // Any other unit uses one decimal followed by the unit, for example "5.0 m/s".
                    // With an empty unit only the number is shown.
                    return string.IsNullOrEmpty(unit) ? $"{val:F1}" : $"{val:F1} {unit}";
            }
        }

        /// <summary>
        /// These interface members have empty bodies, and HandleBack reports false. All of this
        /// tab's content comes from BuildView.
        /// </summary>
        public void BuildContent(RectTransform container) { }
        public void OnShow() { }
        public void OnHide() { }
        public void OnRefresh() { }
        public bool HandleBack() { return false; }
    }
}
