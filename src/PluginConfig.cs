/*
 * Declares the plugin's settings as static ConfigEntry properties and binds them to the config
 * file. The entries are grouped into a General section plus one section per adapter. Bind must run
 * before any property is read; until then every property is null despite the null! initializer.
 * Each Bind call pairs a section and key with a default value and a description. The returned
 * entry holds the value found in the file, or the default when the key is missing.
 */
using BepInEx.Configuration;

namespace ControlCompanyModdedMonsters
{
    public static class PluginConfig
    {
        /// <summary>
        /// These General flags default to true. They are bound as plain bools with no extra
        /// validation.
        /// </summary>
        public static ConfigEntry<bool> AutoAllowlistAllModdedEnemies { get; private set; } = null!;
        public static ConfigEntry<bool> AllowModdedEnemiesOutdoors { get; private set; } = null!;
        public static ConfigEntry<bool> EnsureAllModdedEnemiesOnEveryMoon { get; private set; } = null!;

        /// <summary>
        /// Each adapter has a pair of float speeds, walk for normal movement and run for sprinting.
        /// Both are read from the entry's Value.
        /// </summary>
        public static ConfigEntry<float> SnailWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> SnailRunSpeed { get; private set; } = null!;
        public static ConfigEntry<bool> SnailKillAnyPlayerWhileControlled { get; private set; } = null!;

        public static ConfigEntry<float> DtmWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> DtmRunSpeed { get; private set; } = null!;
        /// <summary>
        /// Measured in seconds rather than a rate. The 0.15 default works out to about 6.7 syncs
        /// per second while moving.
        /// </summary>
        public static ConfigEntry<float> DtmSyncIntervalSeconds { get; private set; } = null!;

        public static ConfigEntry<float> SlenderWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> SlenderRunSpeed { get; private set; } = null!;

        public static ConfigEntry<float> HerobrineWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> HerobrineRunSpeed { get; private set; } = null!;
        public static ConfigEntry<bool> HerobrineVisibleToAllClientsWithAddon { get; private set; } = null!;

        public static ConfigEntry<float> ShyGuyWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> ShyGuyRunSpeed { get; private set; } = null!;

        public static ConfigEntry<float> TheThingWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> TheThingRunSpeed { get; private set; } = null!;

        public static ConfigEntry<float> OiiaCatWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> OiiaCatRunSpeed { get; private set; } = null!;

        /// <summary>
        /// These properties are named after Bruce but are bound under the Surfaced section.
        /// </summary>
        public static ConfigEntry<float> BruceWalkSpeed { get; private set; } = null!;
        public static ConfigEntry<float> BruceRunSpeed { get; private set; } = null!;

        /// <summary>
        /// No call here passes an AcceptableValueRange, so zero, negative or run-below-walk values
        /// in the file come through unchanged. Speed keys such as WalkSpeed repeat across sections
        /// without clashing, because a key is scoped by its section name.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AutoAllowlistAllModdedEnemies = config.Bind("General", "AutoAllowlistAllModdedEnemies", true,
                "Automatically allow all modded EnemyAI monsters in ControlCompany without requiring Extended Mode.");

            AllowModdedEnemiesOutdoors = config.Bind("General", "AllowModdedEnemiesOutdoors", true,
                "Include modded indoor enemies in the outdoor spawn list so you can spawn them outside too.");

            EnsureAllModdedEnemiesOnEveryMoon = config.Bind("General", "EnsureAllModdedEnemiesOnEveryMoon", true,
                "Ensure every loaded modded enemy (Immortal Snail, Don't Touch Me, Herobrine, Faceless Stalker, etc.) appears in ControlCompany on every moon.");

            // With these defaults, sprinting is 2.6 times walking speed (6.5 / 2.5).
            SnailWalkSpeed = config.Bind("ImmortalSnail", "WalkSpeed", 2.5f, "Walking speed when controlling the Immortal Snail.");
            SnailRunSpeed = config.Bind("ImmortalSnail", "RunSpeed", 6.5f, "Sprinting speed when controlling the Immortal Snail.");
            // A bool switch, independent of the two speeds above.
            SnailKillAnyPlayerWhileControlled = config.Bind("ImmortalSnail", "KillAnyPlayerWhileControlled", true,
                "Allow touching any living player (not only targetPlayer) to kill them while manually controlling the Immortal Snail.");

            DtmWalkSpeed = config.Bind("DontTouchMe", "WalkSpeed", 4.0f, "Walking speed when controlling Don't Touch Me.");
            DtmRunSpeed = config.Bind("DontTouchMe", "RunSpeed", 7.5f, "Sprinting speed when controlling Don't Touch Me.");
            DtmSyncIntervalSeconds = config.Bind("DontTouchMe", "SyncIntervalSeconds", 0.15f, "How often (in seconds) position/disguise is synced to clients while moving Don't Touch Me.");

            SlenderWalkSpeed = config.Bind("FacelessStalker", "WalkSpeed", 5.0f, "Walking speed when controlling the Faceless Stalker (Slenderman).");
            // At 12.0 against 5.0, the default run is 2.4 times the walk.
            SlenderRunSpeed = config.Bind("FacelessStalker", "RunSpeed", 12.0f, "Sprinting speed when controlling the Faceless Stalker (Slenderman) outside of Chase Mode.");

            HerobrineWalkSpeed = config.Bind("Herobrine", "WalkSpeed", 5.3f, "Walking speed when controlling Herobrine.");
            HerobrineRunSpeed = config.Bind("Herobrine", "RunSpeed", 8.5f, "Sprinting speed when controlling Herobrine.");
            // A bool like the snail switch, and the only Herobrine setting that is not a speed.
            HerobrineVisibleToAllClientsWithAddon = config.Bind("Herobrine", "VisibleToAllClientsWithAddon", true,
                "When friends also have this addon installed, keep host-controlled Herobrine visible and smoothly puppeted for all players.");

            ShyGuyWalkSpeed = config.Bind("ShyGuy", "WalkSpeed", 4.5f, "Walking speed when controlling Shy Guy (SCP-096).");
            // This is the largest run default in the file, 15.0 against a 4.5 walk, about 3.3
            // times faster.
            ShyGuyRunSpeed = config.Bind("ShyGuy", "RunSpeed", 15.0f, "Sprinting speed when controlling Shy Guy (SCP-096).");

            TheThingWalkSpeed = config.Bind("TheThing", "WalkSpeed", 5.0f, "Walking speed when controlling The Thing.");
            TheThingRunSpeed = config.Bind("TheThing", "RunSpeed", 10.5f, "Sprinting speed when controlling The Thing.");

            OiiaCatWalkSpeed = config.Bind("OiiaCat", "WalkSpeed", 5.5f, "Walking speed when controlling OIIA Cat.");
            OiiaCatRunSpeed = config.Bind("OiiaCat", "RunSpeed", 11.0f, "Sprinting speed when controlling OIIA Cat.");

            // The section is named after the adapter, not a single monster, so these keys carry a
            // Bruce prefix. Bruce is the only monster in this section with speed entries.
            BruceWalkSpeed = config.Bind("Surfaced", "BruceWalkSpeed", 6.5f, "Walking speed when controlling Bruce (Shark).");
            BruceRunSpeed = config.Bind("Surfaced", "BruceRunSpeed", 13.5f, "Sprinting speed when controlling Bruce (Shark).");
        }
    }
}
