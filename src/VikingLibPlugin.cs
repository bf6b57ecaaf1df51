/*
 * Loads the library as a BepInEx plugin: Awake runs a fixed start-up sequence that publishes the
 * static Instance and Log, initializes configuration, applies Harmony patches, hands the Harmony
 * object to the Auga bridge, registers a hub tab, initializes status effects, adds six console
 * commands and subscribes to Jotunn configuration sync. OnDestroy closes the hub dialog, removes
 * the tab and unpatches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using VikingLib.Combat;
using VikingLib.Combat.Telemetry;
using VikingLib.StatusEffects;
using VikingLib.Configuration;
using VikingLib.UI;
using VikingLib.UI.Auga;
using VikingLib.UI.Hub;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace VikingLib
{
    #region Plugin Assembly

    /// <summary>
    /// VikingLib plugin entry point: sets up configuration, Harmony patches, the Auga bridge,
    /// the shared hub tabs, canonical status effects and the telemetry console commands.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.auga", BepInDependency.DependencyFlags.SoftDependency)]
    public class VikingLibPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf only removes patches created under this id.
        /// </summary>
        public const string ModGuid = "com.vallerex.vikinglib";
        public const string ModName = "VikingLib";
        public const string ModVersion = "0.4.0";

        public static VikingLibPlugin? Instance { get; private set; }
        /// <summary>
        /// Holds null until Awake assigns it, so any use before then throws.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log { get; internal set; } = null!;

        private Harmony? _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Log.LogInfo($"VikingLib v{ModVersion} initializing...");

            // 0. Initialize Framework Configuration
            ModConfig.Init(Config);

            // 1. Initialize Harmony & Auto-Patch
            _harmony = new Harmony(ModGuid);
            // PatchAll with no arguments applies every Harmony patch class found in the calling
            // assembly.
            _harmony.PatchAll();

            // 2. Initialize Cross-Coexistence Bridges (Auga UI Hub / SDK)
            AugaUIBridge.Init(_harmony);

            // 3. Register Centralized Viking Hub Shared Framework Tabs
            VikingHubRegistry.RegisterTab(new CharacterStatsHubTab());

            // 4. Initialize Canonical Status Effects Library
            CanonicalStatusEffects.Init();


            // 5. Register Developer Console Telemetry Commands
            CommandManager.Instance.AddConsoleCommand(new TraceConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new LogConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new ArmorConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpAttacksConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new BuffTestConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new StatusEffectConsoleCommand());

            // 6. Hook Jotunn configuration sync events
            HookJotunnSync();

            Log.LogInfo($"VikingLib v{ModVersion} loaded successfully. Combat pipeline and telemetry active.");
        }

        /// <summary>
        /// NoInlining keeps this method's SynchronizationManager reference out of Awake's compiled
        /// body, so that type is resolved only when the method is called.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            // The lambda is never unsubscribed, and it only logs.
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            VikingHubDialog.ForceClose(false);
            // Removal is by id string, so it undoes the Awake registration only if
            // CharacterStatsHubTab uses the id "stats".
            VikingHubRegistry.UnregisterTab("stats");
            // The null check covers Awake never reaching Harmony creation.
            _harmony?.UnpatchSelf();
        }
    }

    #endregion
}
