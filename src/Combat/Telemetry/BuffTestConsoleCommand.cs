/*
 * Applies, toggles or clears a fixed set of stat modifiers on the local player from the console.
 * Every modifier is tagged with the BuffOwner string, which is the handle
 * CharacterStatManager.RemoveModifiersByOwner uses to strip them as one group. The "laststand"
 * argument subscribes or unsubscribes a handler on DamagePipeline.OnLethalHit that calls DefyDeath
 * when the local player is the target. The static flag _lastStandActive records which of those two
 * states is in force, so each such call flips it.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingLib.Stats;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// In-game console command to gut-check secondary/utility stat integration at runtime.
    /// </summary>
    public class BuffTestConsoleCommand : ConsoleCommand
    {
        /// <summary>
        /// Public so other code can remove or identify the same group of test modifiers by this
        /// owner tag.
        /// </summary>
        public const string BuffOwner = "VikingLibTestBuff";
        /// <summary>
        /// Static, so it lasts across command calls; ToggleLastStand picks += or -= from this flag
        /// alone, so it must stay in step with the real subscription.
        /// </summary>
        private static bool _lastStandActive = false;

        public override string Name => "vl_buff";

        public override string Help => "Applies or clears test buffs across offensive, defensive, and efficiency tags. Usage: vl_buff [on | off | clear]";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Without a local player there is nothing to buff, so the command stops before
            // touching any stats.
            if (player == null)
            {
                Console.instance?.Print("[VikingLib] No local player active in world.");
                return;
            }

            // A missing argument becomes the empty string, which takes the toggle path below just
            // like an unknown word such as "xyz".
            string toggle = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : string.Empty;

            // Handle LastStand toggle command
            if (toggle == "laststand")
            {
                // Handled first and returned from, so "laststand" never adds or removes stat
                // buffs.
                ToggleLastStand();
                return;
            }

            if (toggle == "off" || toggle == "clear")
            {
                // "off" and "clear" behave the same and report how many modifiers the removal
                // returned, which is 0 when none were applied.
                int removed = CharacterStatManager.RemoveModifiersByOwner(player, BuffOwner);
                Console.instance?.Print($"[VikingLib] Cleared {removed} test buffs from local player.");
                return;
            }

            // If toggle is "on" or not provided, check if we should toggle off
            int cleared = CharacterStatManager.RemoveModifiersByOwner(player, BuffOwner);
            // Removal runs before this check, so a bare call with buffs present turns them off:
            // the first bare call clears 0 and applies, the second clears them and stops. With
            // "on", old buffs are removed and a fresh set applied, so repeated "on" never stacks
            // duplicates.
            if (cleared > 0 && toggle != "on")
            {
                Console.instance?.Print($"[VikingLib] Toggled test buffs OFF (cleared {cleared} modifiers).");
                return;
            }

            // Apply test buffs to every taxonomy branch!
            // 1. Offensive
            CharacterStats.DamageMelee.AddIncreased(player, 0.25f, "Test Delivery (Melee +25%)", owner: BuffOwner);
            CharacterStats.DamageOneHanded.AddIncreased(player, 0.15f, "Test Stance (1H +15%)", owner: BuffOwner);
            CharacterStats.DamageMagic.AddIncreased(player, 0.20f, "Test Stance (Magic +20%)", owner: BuffOwner);
            CharacterStats.CriticalStrikeChance.AddFlat(player, 0.15f, "Test Style (Crit Chance +15%)", owner: BuffOwner);
            // Crit multiplier is added as a factor (1.33), while AddIncreased values are fractions
            // whose labels show them as percentages, e.g. 0.25 labeled "+25%".
            CharacterStats.CriticalStrikeMultiplier.AddMultiplier(player, 1.33f, "Test Style (Crit Mult x1.33)", owner: BuffOwner);
            CharacterStats.DamageSecondaryAttack.AddIncreased(player, 0.30f, "Test Style (Secondary +30%)", owner: BuffOwner);
            CharacterStats.DamageComboFinisher.AddIncreased(player, 0.25f, "Test Style (Finisher +25%)", owner: BuffOwner);
            CharacterStats.StaggerDamage.AddIncreased(player, 0.50f, "Test Style (Stagger Power +50%)", owner: BuffOwner);
            CharacterStats.BowDrawSpeed.AddIncreased(player, 0.20f, "Test Style (Bow Draw Speed +20%)", owner: BuffOwner);
            CharacterStats.DamageAgainstBosses.AddIncreased(player, 0.35f, "Test Hunter (Boss +35%)", owner: BuffOwner);
            CharacterStats.DamageAgainstStaggered.AddIncreased(player, 0.25f, "Test Executioner (Staggered +25%)", owner: BuffOwner);
            CharacterStats.DamageExecute.AddIncreased(player, 0.40f, "Test Cull (Execute +40%)", owner: BuffOwner);
            CharacterStats.DamageSwords.AddIncreased(player, 0.20f, "Test Mastery (Swords +20%)", owner: BuffOwner);
            CharacterStats.DamageBows.AddIncreased(player, 0.15f, "Test Mastery (Bows +15%)", owner: BuffOwner);
            CharacterStats.DamageUnarmed.AddIncreased(player, 0.25f, "Test Mastery (Unarmed +25%)", owner: BuffOwner);
            CharacterStats.DamageFire.AddIncreased(player, 0.20f, "Test Elemental (Fire +20%)", owner: BuffOwner);
            CharacterStats.DamageSlashing.AddIncreased(player, 0.15f, "Test Physical (Slashing +15%)", owner: BuffOwner);

            // 2. Efficiency
            CharacterStats.MeleeStaminaEfficiency.AddIncreased(player, 0.20f, "Test Endurance (Melee Eff +20%)", owner: BuffOwner);
            CharacterStats.SecondaryAttackStaminaEfficiency.AddIncreased(player, 0.25f, "Test Technique (Secondary Eff +25%)", owner: BuffOwner);
            CharacterStats.CrossbowReloadStaminaEfficiency.AddIncreased(player, 0.30f, "Test Reload (Crossbow Reload Eff +30%)", owner: BuffOwner);
            CharacterStats.AttackEitrEfficiency.AddIncreased(player, 0.20f, "Test Mystic (Attack Eitr Eff +20%)", owner: BuffOwner);
            CharacterStats.SprintEfficiency.AddIncreased(player, 0.25f, "Test Athletics (Sprint Eff +25%)", owner: BuffOwner);

            // 3. Defensive
            CharacterStats.ResistanceFire.AddMultiplier(player, 0.80f, "Test Ward (Fire Taken x0.80)", owner: BuffOwner);
            CharacterStats.ResistancePhysical.AddMultiplier(player, 0.85f, "Test Ironclad (Physical Taken x0.85)", owner: BuffOwner);
            CharacterStats.ResistancePoison.AddMultiplier(player, 0.50f, "Test Antidote (Poison Taken x0.50)", owner: BuffOwner);
            CharacterStats.ArmorEfficiency.AddIncreased(player, 0.20f, "Test Plating (Armor Eff +20%)", owner: BuffOwner);
            CharacterStats.SlashArmorEfficiency.AddIncreased(player, 0.15f, "Test Mail (Slash Armor Eff +15%)", owner: BuffOwner);

            // 4. Utility / Combat Outcome
            CharacterStats.HealthOnKill.AddFlat(player, 5f, "Test Feast (Health On Kill +5)", owner: BuffOwner);
            CharacterStats.StaminaOnKill.AddFlat(player, 10f, "Test Momentum (Stamina On Kill +10)", owner: BuffOwner);
            CharacterStats.EitrOnKill.AddFlat(player, 5f, "Test Siphon (Eitr On Kill +5)", owner: BuffOwner);
            CharacterStats.StaminaOnCauseStagger.AddFlat(player, 8f, "Test Breaker (Stamina On Cause Stagger +8)", owner: BuffOwner);
            CharacterStats.HealthOnDamageTaken.AddFlat(player, 4f, "Test Retribution (Health On Damage Taken +4)", owner: BuffOwner);

            Console.instance?.Print("[VikingLib] Applied test buffs across combat taxonomy tags! Open Hugin's Compendium or hover weapons to inspect.");
        }

        /// <summary>
        /// Acts only when the target is the local player; lethal hits on any other character are
        /// left alone by this handler.
        /// </summary>
        private static void TestLastStandHandler(DamageContext ctx)
        {
            if (ctx.Target == Player.m_localPlayer)
            {
                ctx.DefyDeath("Test Last Stand");
            }
        }

        private static void ToggleLastStand()
        {
            // The flag is flipped first, so its new value decides whether to subscribe or
            // unsubscribe.
            _lastStandActive = !_lastStandActive;
            if (_lastStandActive)
            {
                // Only this method adds the handler, and the flag blocks a second += while it is
                // on, so the handler is never attached twice.
                DamagePipeline.OnLethalHit += TestLastStandHandler;
            }
            else
            {
                // Removing the same method delegate detaches the handler added above.
                DamagePipeline.OnLethalHit -= TestLastStandHandler;
            }

            Console.instance?.Print($"[VikingLib] Test Last Stand is now {(_lastStandActive ? "ON (lethal hits leave you at 1 HP)" : "OFF")}.");
        }
    }
}
