/*
 * Installs Harmony prefixes that stop the modded enemies' own Update and DoAIInterval from running
 * while ControlledEnemyTracker reports the instance as player-controlled. Apply first runs
 * SurfacedReflection.Initialize and patches only the types and methods it finds. The bell crab
 * gets its own Update prefix that still lets Update run while the crab is attached. The urchin's
 * player-collision handler is filtered so a controlled urchin only reacts to other living players.
 */
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public static class SurfacedPatches
    {
        public static bool Apply(Harmony harmony)
        {
            // Fails only when none of the seven enemy types could be found, and in that case
            // nothing is patched.
            if (!SurfacedReflection.Initialize()) return false;

            HarmonyMethod suppressWhileControlled = new HarmonyMethod(typeof(SurfacedPatches), nameof(SuppressWhileControlledPrefix));

            // BellCrabAIType is left out here because its Update needs a different prefix, patched
            // below.
            var types = new[] { SurfacedReflection.BruceAIType, SurfacedReflection.HorseAIType, SurfacedReflection.MantisshrimpAIType, SurfacedReflection.NemoAIType, SurfacedReflection.UrchinAIType, SurfacedReflection.ScaryAIType };
            foreach (var type in types)
            {
                // Each absent type or method is skipped on its own, so a partial install still
                // patches the rest.
                if (type == null) continue;
                MethodInfo update = AccessTools.Method(type, "Update");
                MethodInfo doInterval = AccessTools.Method(type, "DoAIInterval");
                if (update != null) harmony.Patch(update, prefix: suppressWhileControlled);
                if (doInterval != null) harmony.Patch(doInterval, prefix: suppressWhileControlled);
            }

            if (SurfacedReflection.BellCrabAIType != null)
            {
                MethodInfo update = AccessTools.Method(SurfacedReflection.BellCrabAIType, "Update");
                MethodInfo doInterval = AccessTools.Method(SurfacedReflection.BellCrabAIType, "DoAIInterval");
                if (update != null) harmony.Patch(update, prefix: new HarmonyMethod(typeof(SurfacedPatches), nameof(BellCrabUpdatePrefix)));
                if (doInterval != null) harmony.Patch(doInterval, prefix: suppressWhileControlled);
            }

            if (SurfacedReflection.UrchinAIType != null)
            {
                MethodInfo collide = AccessTools.Method(SurfacedReflection.UrchinAIType, "OnCollideWithPlayer", new[] { typeof(Collider) });
                if (collide != null) harmony.Patch(collide, prefix: new HarmonyMethod(typeof(SurfacedPatches), nameof(UrchinCollidePrefix)));
            }

            return true;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so AI logic stops only
        /// for controlled instances.
        /// </summary>
        private static bool SuppressWhileControlledPrefix(EnemyAI __instance)
        {
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }

        private static bool BellCrabUpdatePrefix(EnemyAI __instance)
        {
            if (!ControlledEnemyTracker.IsPlayerControlled(__instance)) return true;
            // While controlled, Update runs only if isAttached is true. If that field was not
            // resolved, this returns false and Update is skipped.
            return SurfacedReflection.IsBellCrabAttached(__instance);
        }

        private static bool UrchinCollidePrefix(EnemyAI __instance, Collider other)
        {
            if (!ControlledEnemyTracker.IsPlayerControlled(__instance)) return true;
            // A null collider cancels the original handler.
            if (other == null) return false;

            PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Cancels for non-players, the local player and dead players. If there is no local
            // controller, nobody is excluded on that ground.
            if (player == null || (local != null && player == local) || player.isPlayerDead) return false;
            return true;
        }
    }
}
