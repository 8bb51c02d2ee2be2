/*
 * Sets up the plugin when it loads. It stores the logger, binds the configuration and initializes
 * the bridge. It then applies the core patches and each adapter's patches through one shared
 * Harmony instance. If the bridge fails, setup stops before anything is patched. Each adapter is
 * tried on its own, so an exception in one is logged and the rest still run. The final log line
 * lists only the adapters whose Apply returned true.
 */
using BepInEx;
using BepInEx.Logging;
using ControlCompanyModdedMonsters.Adapters;
using ControlCompanyModdedMonsters.Core;
using ControlCompanyModdedMonsters.Patches;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace ControlCompanyModdedMonsters
{
    /// <summary>
    /// The hard dependency stops the loader from loading this plugin without that one. Each soft
    /// dependency only makes the named plugin load first when it is installed. When one is absent,
    /// this plugin still loads.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("ControlCompany.ControlCompany", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ImmortalSnail", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Kittenji.DontTouchMe", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Kittenji.HerobrineMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("sparble.slendermanmod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Scopophobia", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Luxciano32.OiiaCat", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("wexop.the_thing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Surfaced", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ControlCompanyModdedMonsters";
        public const string PluginName = "ControlCompanyModdedMonsters";
        public const string PluginVersion = "1.0.3";

        /// <summary>
        /// Assigned at the start of Awake. The null! initializer only silences the nullable
        /// warning, so Log reads as null before Awake runs.
        /// </summary>
        public static ManualLogSource Log { get; private set; } = null!;

        private void Awake()
        {
            Log = Logger;

            // Binding comes before the bridge and every patch, so PluginConfig properties are
            // already set if patched code reads them.
            PluginConfig.Bind(Config);

            // A false result ends Awake here: no Harmony instance is created and no core or
            // adapter patches are applied.
            if (!ControlCompanyBridge.Initialize())
            {
                Log.LogError("ControlCompanyBridge initialization failed. Modded monster integration disabled.");
                return;
            }

            // The plugin GUID serves as the Harmony id shared by the core patches and every
            // adapter.
            var harmony = new Harmony(PluginGuid);

            // Apply core ControlCompany integration patches
            ControlCompanyPatches.Apply(harmony);

            // Filled only by TryPatch, and used solely for the summary log line.
            var activeAdapters = new List<string>();

            // Unlike the core patch call above, each adapter call is wrapped, so one failing
            // adapter still leaves the later ones to be tried.
            TryPatch("ImmortalSnail", () => SnailPatches.Apply(harmony), activeAdapters);
            TryPatch("DontTouchMe", () => DontTouchMePatches.Apply(harmony), activeAdapters);
            TryPatch("FacelessStalker (Slenderman)", () => SlendermanPatches.Apply(harmony), activeAdapters);
            TryPatch("Herobrine", () => HerobrinePatches.Apply(harmony), activeAdapters);
            TryPatch("ShyGuy (Scopophobia)", () => ShyGuyPatches.Apply(harmony), activeAdapters);
            TryPatch("OiiaCat", () => OiiaCatPatches.Apply(harmony), activeAdapters);
            TryPatch("TheThing", () => TheThingPatches.Apply(harmony), activeAdapters);
            TryPatch("Surfaced (7 monsters)", () => SurfacedPatches.Apply(harmony), activeAdapters);

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Bespoke adapters active: [{string.Join(", ", activeAdapters)}]. Generic modded EnemyAI fallback: enabled.");
        }

        /// <summary>
        /// A false return leaves the adapter unlisted and logs nothing. An exception is logged with
        /// its full text and also leaves it unlisted. So name is added only when patchAction
        /// returns true.
        /// </summary>
        private static void TryPatch(string name, Func<bool> patchAction, List<string> activeAdapters)
        {
            try
            {
                if (patchAction())
                {
                    activeAdapters.Add(name);
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to initialize adapter patches for {name}: {ex}");
            }
        }
    }
}
