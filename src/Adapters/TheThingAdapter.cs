using System;
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using HarmonyLib;

namespace ControlCompanyModdedMonsters.Adapters;

/// <summary>
/// The Thing is driven with the generic modded-enemy behaviour, at its own configured speeds.
/// </summary>
public class TheThingAdapter : GenericModdedEnemyAdapter
{
    public static object BuildAttributes()
    {
        return ControlCompanyBridge.CreateEnemyAttributes(
            "The Thing",
            PluginConfig.TheThingWalkSpeed.Value,
            PluginConfig.TheThingRunSpeed.Value,
            -3.5f,
            2f);
    }
}

public static class TheThingPatches
{
    /// <summary>
    /// Returns false when The Thing's type is not loaded. Each method is optional and patched on
    /// its own.
    /// </summary>
    public static bool Apply(Harmony harmony)
    {
        Type thingAIType = AccessTools.TypeByName("TheThing.Scripts.ThingEnemyAI");
        if (thingAIType == null)
        {
            return false;
        }

        MethodInfo update = AccessTools.Method(thingAIType, "Update");
        MethodInfo doInterval = AccessTools.Method(thingAIType, "DoAIInterval");

        if (update != null)
        {
            harmony.Patch(update, new HarmonyMethod(typeof(TheThingPatches), nameof(SuppressPrefix)));
        }

        if (doInterval != null)
        {
            harmony.Patch(doInterval, new HarmonyMethod(typeof(TheThingPatches), nameof(SuppressPrefix)));
        }

        return true;
    }

    /// <summary>
    /// Prefix for both Update and DoAIInterval: the mod's own AI halts only while a player
    /// controls The Thing.
    /// </summary>
    private static bool SuppressPrefix(EnemyAI __instance)
    {
        return !ControlledEnemyTracker.IsPlayerControlled(__instance);
    }
}
