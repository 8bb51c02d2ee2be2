/*
 * Finds the OIIA Cat enemy type by name and caches four of its methods for OiiaCatAdapter.
 * Initialize must run first; until then, and for any method it fails to find, each invoker does
 * nothing.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ControlCompanyModdedMonsters.Adapters;

internal static class OiiaCatReflection
{
    public static Type OiiaCatAIType { get; private set; }

    private static MethodInfo _playSong;
    private static MethodInfo _doAnimationClientRpc;
    private static MethodInfo _spawnFartSound;
    private static MethodInfo _triggerExplosion;

    public static bool Initialize()
    {
        // Returns false without caching any methods when the type is absent.
        OiiaCatAIType = AccessTools.TypeByName("OiiaCat.OiiaCatAI");
        if (OiiaCatAIType == null)
        {
            return false;
        }

        _playSong = AccessTools.Method(OiiaCatAIType, "PlaySong");
        // The only lookup with a parameter list; the string is the animation name passed in by
        // InvokeDoAnimationClientRpc.
        _doAnimationClientRpc = AccessTools.Method(OiiaCatAIType, "DoAnimationClientRpc", new[] { typeof(string) });
        _spawnFartSound = AccessTools.Method(OiiaCatAIType, "SpawnFartSound");
        _triggerExplosion = AccessTools.Method(OiiaCatAIType, "TriggerExplosionFromAnimation");

        return true;
    }

    public static void InvokePlaySong(EnemyAI ai)
    {
        _playSong?.Invoke(ai, null);
    }

    public static void InvokeDoAnimationClientRpc(EnemyAI ai, string anim)
    {
        _doAnimationClientRpc?.Invoke(ai, new object[] { anim });
    }

    public static void InvokeSpawnFartSound(EnemyAI ai)
    {
        _spawnFartSound?.Invoke(ai, null);
    }

    public static void InvokeTriggerExplosionFromAnimation(EnemyAI ai)
    {
        _triggerExplosion?.Invoke(ai, null);
    }
}
