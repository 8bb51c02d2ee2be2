/*
 * Stops the OiiaCat AI type's own Update and DoAIInterval from running on any instance that
 * ControlledEnemyTracker reports as player-controlled, and leaves every other instance untouched.
 * Apply returns false only when reflection setup fails, and it skips any patch whose target method
 * is not found.
 */
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using HarmonyLib;

namespace ControlCompanyModdedMonsters.Adapters;

public static class OiiaCatPatches
{
    public static bool Apply(Harmony harmony)
    {
        if (!OiiaCatReflection.Initialize())
        {
            return false;
        }

        MethodInfo update = AccessTools.Method(OiiaCatReflection.OiiaCatAIType, "Update");
        MethodInfo doInterval = AccessTools.Method(OiiaCatReflection.OiiaCatAIType, "DoAIInterval");

        if (update != null)
        {
            harmony.Patch(update, new HarmonyMethod(typeof(OiiaCatPatches), nameof(SuppressPrefix)));
        }

        if (doInterval != null)
        {
            harmony.Patch(doInterval, new HarmonyMethod(typeof(OiiaCatPatches), nameof(SuppressPrefix)));
        }

        return true;
    }

    /// <summary>
    /// Returning false makes Harmony skip the original method, so a controlled cat gets no native
    /// tick.
    /// </summary>
    private static bool SuppressPrefix(EnemyAI __instance)
    {
        return !ControlledEnemyTracker.IsPlayerControlled(__instance);
    }
}
