/*
 * Bootstraps the library as a BepInEx plugin that requires Jotunn and can use Auga when it is
 * installed. Awake publishes the instance and logger, binds configuration, patches the whole
 * assembly with Harmony and passes that Harmony instance to the Auga bridge. It then initializes
 * status effects, registers the console commands and subscribes a logging handler to configuration
 * sync. OnDestroy removes the patches.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using VikingLib.Configuration;
using VikingLib.StatusEffects;
using VikingLib.UI.Auga;
using VikingLib.Combat.Telemetry;

namespace VikingLib
{
    [BepInPlugin(ModGuid, "VikingLib", ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("randyknapp.mods.auga", BepInDependency.DependencyFlags.SoftDependency)]
    public class VikingLibPlugin : BaseUnityPlugin
    {
        public const string ModGuid    = "com.vallerex.vikinglib";
        public const string ModName   = "VikingLib";
        public const string ModVersion = "0.3.0";

        public static VikingLibPlugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; internal set; }

        private HarmonyLib.Harmony _harmony;

        private void Awake()
        {
            // Log must be set before the first log call just below.
            Instance = this;
            Log      = Logger;

            Log.LogInfo("VikingLib v" + ModVersion + " initializing...");

            // Load configuration and BepInEx config settings binding
            ModConfig.Init(Config);

            // Apply Harmony Patches
            _harmony = new HarmonyLib.Harmony(ModGuid);
            // The same Harmony instance goes to the Auga bridge, so its patches share the ModGuid
            // id and are undone by UnpatchSelf.
            _harmony.PatchAll();

            // Initialize Auga UI integration
            AugaUIBridge.Init(_harmony);

            CanonicalStatusEffects.Init();

            // Register console commands with Jotunn
            CommandManager.Instance.AddConsoleCommand(new TraceConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new LogConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new ArmorConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new DumpAttacksConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new BuffTestConsoleCommand());
            CommandManager.Instance.AddConsoleCommand(new StatusEffectConsoleCommand());

            HookJotunnSync();

            Log.LogInfo("VikingLib v" + ModVersion + " loaded successfully. Combat pipeline and telemetry active.");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            // The handler only logs each completed synchronization.
            SynchronizationManager.OnConfigurationSynchronized += delegate (object sender, ConfigurationSynchronizationEventArgs args)
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before _harmony was created.
            _harmony?.UnpatchSelf();
        }
    }
}
