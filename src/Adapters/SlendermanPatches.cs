using HarmonyLib;
using ControlCompanyModdedMonsters.Core;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// Harmony glue for SlendermanMod.SlendermanEnemyAI.
    ///
    ///   1. Start() postfix -- on the server, tells an attached adapter that the native setup has
    ///      finished, or remembers the instance when it started during a spawn before the adapter
    ///      was attached.
    ///   2. Update() and DoAIInterval() are skipped while the enemy is player-controlled.
    ///   3. Collision -- when a human is driving, the contact is routed through the adapter's
    ///      HandleCollision() instead of the native handler.
    /// </summary>
    public static class SlendermanPatches
    {
        /// <summary>
        /// Returns false only when the Slender type can't be resolved. Each hook is patched only if
        /// its method is found, so a missing method leaves that native behaviour running and still
        /// returns true.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            if (!SlendermanReflection.Initialize())
                return false;

            var start = AccessTools.Method(SlendermanReflection.SlenderAIType, "Start");
            var update = AccessTools.Method(SlendermanReflection.SlenderAIType, "Update");
            var doAi = AccessTools.Method(SlendermanReflection.SlenderAIType, "DoAIInterval");
            var onCollide = AccessTools.Method(SlendermanReflection.SlenderAIType, "OnCollideWithPlayer",
                new[] { typeof(UnityEngine.Collider) });

            if (start != null)
                harmony.Patch(start,
                    postfix: new HarmonyMethod(typeof(SlendermanPatches), nameof(StartPostfix)));
            if (update != null)
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(SlendermanPatches), nameof(UpdatePrefix)));
            if (doAi != null)
                harmony.Patch(doAi,
                    prefix: new HarmonyMethod(typeof(SlendermanPatches), nameof(DoAIIntervalPrefix)));
            if (onCollide != null)
                harmony.Patch(onCollide,
                    prefix: new HarmonyMethod(typeof(SlendermanPatches), nameof(OnCollideWithPlayerPrefix)));

            return true;
        }

        static void StartPostfix(EnemyAI __instance)
        {
            // Only the server reports setup completion or marks the instance. Clients leave the
            // native Start result untouched.
            if (!__instance.IsServer) return;
            if (ControlledEnemyTracker.TryGet(__instance, out var adapter)
                && adapter is SlendermanAdapter slenderman)
            {
                // Returning here keeps an instance that already has its adapter out of the
                // started-during-spawn set.
                slenderman.OnNativeStartCompleted();
                return;
            }

            // adapter not present yet -- remember the instance so it can be handled
            // once the adapter attaches during the spawn.
            if (ControlledEnemyTracker.IsSpawningFromControlCompany)
                ControlledEnemyTracker.MarkStartedDuringSpawn(__instance);
        }

        /// <summary>
        /// Skips the native Update() while a player controls the enemy.
        /// </summary>
        static bool UpdatePrefix(EnemyAI __instance)
            => !ControlledEnemyTracker.IsPlayerControlled(__instance);

        /// <summary>
        /// A false result from a Harmony prefix skips the native method, so the AI interval makes
        /// no decisions while a human drives.
        /// </summary>
        static bool DoAIIntervalPrefix(EnemyAI __instance)
            => !ControlledEnemyTracker.IsPlayerControlled(__instance);

        /// <summary>
        /// Route body contact through the wrapper's HandleCollision() when a human is driving.
        /// </summary>
        static bool OnCollideWithPlayerPrefix(EnemyAI __instance, UnityEngine.Collider other)
        {
            // With no adapter, or an adapter in AI mode, the native contact handler runs as
            // normal.
            if (!ControlledEnemyTracker.TryGet(__instance, out var adapter)
                || adapter.IsAIControlled)
                return true;

            if (adapter is SlendermanAdapter slenderman)
            {
                slenderman.HandleCollision(other);
                // Returning false suppresses the native handler, so only the adapter's response to
                // the contact happens.
                return false;
            }
            // Adapters of another type fall back to the native handler.
            return true;
        }
    }
}
