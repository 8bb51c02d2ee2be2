/*
 * Looks up the Herobrine enemy type once, along with the fields and methods the adapter and
 * patches use, and exposes typed getters and invokers over them. Initialize must be called before
 * anything else. Until it succeeds, and for any member it fails to find, getters return null or a
 * fallback and invokers do nothing. Every accessor takes the enemy as a plain EnemyAI and reads or
 * calls the cached member on it.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters;

internal static class HerobrineReflection
{
    /// <summary>
    /// Null until Initialize finds the type; HerobrinePatches.Apply reads it for every patch
    /// target.
    /// </summary>
    public static Type HerobrineAIType { get; private set; }

    private static FieldInfo _isInitializedField;
    private static FieldInfo _entityLookAtField;
    private static FieldInfo _mainRendererField;
    private static FieldInfo _hauntingPlayerField;
    private static FieldInfo _agentSpeedsField;
    private static FieldInfo _hitAudioClipsField;
    private static FieldInfo _targetYRotationField;

    private static MethodInfo _setEnemyVisible;
    private static MethodInfo _syncNewTargetClientRpc;
    private static MethodInfo _messWithLightsClientRpc;
    private static MethodInfo _flipLightsBreakerClientRpc;

    public static bool Initialize()
    {
        // Resolved by full type name at runtime, so this code needs no compile-time reference to
        // the enemy's assembly.
        HerobrineAIType = AccessTools.TypeByName("Kittenji.HerobrineMod.HerobrineAI");
        if (HerobrineAIType == null)
        {
            return false;
        }

        _isInitializedField = AccessTools.Field(HerobrineAIType, "IsInitialized");
        _entityLookAtField = AccessTools.Field(HerobrineAIType, "EntityLookAt");
        _mainRendererField = AccessTools.Field(HerobrineAIType, "MainRenderer");
        _hauntingPlayerField = AccessTools.Field(HerobrineAIType, "hauntingPlayer");
        _agentSpeedsField = AccessTools.Field(HerobrineAIType, "AgentSpeeds");
        _hitAudioClipsField = AccessTools.Field(HerobrineAIType, "HitAudioClips");
        // Unlike the others, this field is looked up on the base EnemyAI type.
        _targetYRotationField = AccessTools.Field(typeof(EnemyAI), "targetYRotation");

        _setEnemyVisible = AccessTools.Method(HerobrineAIType, "SetEnemyVisible", new[] { typeof(bool) });
        _syncNewTargetClientRpc = AccessTools.Method(HerobrineAIType, "SyncNewTargetClientRpc", new[] { typeof(int), typeof(bool) });
        // These two are looked up without a parameter list and are invoked with no arguments
        // below.
        _messWithLightsClientRpc = AccessTools.Method(HerobrineAIType, "MessWithLightsClientRpc");
        _flipLightsBreakerClientRpc = AccessTools.Method(HerobrineAIType, "FlipLightsBreakerClientRpc");

        return true;
    }

    public static void SetIsInitialized(EnemyAI ai, bool value)
    {
        _isInitializedField?.SetValue(ai, value);
    }

    public static UnityEngine.Animations.LookAtConstraint GetEntityLookAt(EnemyAI ai)
    {
        // The as cast yields null when the field is missing or holds another type, and every
        // caller checks for null.
        return _entityLookAtField?.GetValue(ai) as UnityEngine.Animations.LookAtConstraint;
    }

    public static SkinnedMeshRenderer GetMainRenderer(EnemyAI ai)
    {
        return _mainRendererField?.GetValue(ai) as SkinnedMeshRenderer;
    }

    public static PlayerControllerB GetHauntingPlayer(EnemyAI ai)
    {
        return _hauntingPlayerField?.GetValue(ai) as PlayerControllerB;
    }

    public static Vector4 GetAgentSpeeds(EnemyAI ai)
    {
        // Without the field, this defaults to (5.3, 8, 0, 0); HerobrineAdapter.OnEnableAI uses
        // only x.
        return _agentSpeedsField != null ? (Vector4)_agentSpeedsField.GetValue(ai) : new Vector4(5.3f, 8f, 0f, 0f);
    }

    public static AudioClip[] GetHitAudioClips(EnemyAI ai)
    {
        return _hitAudioClipsField?.GetValue(ai) as AudioClip[];
    }

    public static float GetTargetYRotation(EnemyAI ai)
    {
        // Falls back to the current yaw, so the LerpAngle in UpdatePrefix then leaves the rotation
        // unchanged.
        return _targetYRotationField != null ? (float)_targetYRotationField.GetValue(ai) : ai.transform.eulerAngles.y;
    }

    public static void InvokeSetEnemyVisible(EnemyAI ai, bool visible)
    {
        // The argument is boxed into a new array on every call.
        _setEnemyVisible?.Invoke(ai, new object[] { visible });
    }

    public static void InvokeSyncNewTargetClientRpc(EnemyAI ai, int id, bool isReq)
    {
        _syncNewTargetClientRpc?.Invoke(ai, new object[] { id, isReq });
    }

    public static void InvokeMessWithLightsClientRpc(EnemyAI ai)
    {
        _messWithLightsClientRpc?.Invoke(ai, null);
    }

    public static void InvokeFlipLightsBreakerClientRpc(EnemyAI ai)
    {
        _flipLightsBreakerClientRpc?.Invoke(ai, null);
    }
}
