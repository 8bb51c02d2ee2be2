/*
 * Hooks the Herobrine enemy's native methods with Harmony so that player control can suppress them
 * or finish their setup. Apply stops early if HerobrineReflection cannot find the enemy type, and
 * it patches only the methods it finds. The Start postfix hands setup to HerobrineAdapter. The
 * Update, DoAIInterval and collision prefixes skip native logic for enemies the tracker reports as
 * player-controlled. The targeting postfix re-shows the model and turns off the look-at constraint
 * after the native target RPC. On non-host clients, the Update prefix can also smooth a haunting
 * enemy toward its server position.
 */
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters;

public static class HerobrinePatches
{
    public static bool Apply(Harmony harmony)
    {
        // Initialize must succeed first, because every lookup below uses HerobrineAIType.
        if (!HerobrineReflection.Initialize())
        {
            return false;
        }

        var startMethod = AccessTools.Method(HerobrineReflection.HerobrineAIType, "Start");
        var updateMethod = AccessTools.Method(HerobrineReflection.HerobrineAIType, "Update");
        var doAIIntervalMethod = AccessTools.Method(HerobrineReflection.HerobrineAIType, "DoAIInterval");
        var onCollideMethod = AccessTools.Method(HerobrineReflection.HerobrineAIType, "OnCollideWithPlayer", new[] { typeof(Collider) });
        var syncTargetMethod = AccessTools.Method(HerobrineReflection.HerobrineAIType, "SyncNewTargetClientRpc", new[] { typeof(int), typeof(bool) });

        // Each patch is optional: a missing method is skipped, and Apply still returns true.
        if (startMethod != null)
        {
            harmony.Patch(startMethod,
                postfix: new HarmonyMethod(typeof(HerobrinePatches), nameof(StartPostfix)));
        }

        if (updateMethod != null)
        {
            harmony.Patch(updateMethod,
                prefix: new HarmonyMethod(typeof(HerobrinePatches), nameof(UpdatePrefix)));
        }

        if (doAIIntervalMethod != null)
        {
            harmony.Patch(doAIIntervalMethod,
                prefix: new HarmonyMethod(typeof(HerobrinePatches), nameof(DoAIIntervalPrefix)));
        }

        if (onCollideMethod != null)
        {
            harmony.Patch(onCollideMethod,
                prefix: new HarmonyMethod(typeof(HerobrinePatches), nameof(OnCollideWithPlayerPrefix)));
        }

        if (syncTargetMethod != null)
        {
            harmony.Patch(syncTargetMethod,
                postfix: new HarmonyMethod(typeof(HerobrinePatches), nameof(SyncNewTargetPostfix)));
        }

        return true;
    }

    private static void StartPostfix(EnemyAI __instance)
    {
        // Only the server finishes setup; on clients, native Start runs unchanged.
        if (!__instance.IsServer)
        {
            return;
        }

        // If an adapter is already registered, setup completes now. Otherwise, during a spawn, the
        // enemy is only marked, and HerobrineAdapter.OnInitialized later consumes the mark and
        // runs the same setup.
        if (ControlledEnemyTracker.TryGet(__instance, out var adapter) && adapter is HerobrineAdapter herobrine)
        {
            herobrine.OnNativeStartCompleted();
            return;
        }

        if (ControlledEnemyTracker.IsSpawningFromControlCompany)
        {
            ControlledEnemyTracker.MarkStartedDuringSpawn(__instance);
        }
    }

    private static void SyncNewTargetPostfix(EnemyAI __instance)
    {
        if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
        {
            return;
        }

        // Runs after the native RPC body, so a controlled enemy stays visible with its look-at
        // constraint off after a new target is set.
        var lookAt = HerobrineReflection.GetEntityLookAt(__instance);
        if (lookAt != null)
        {
            lookAt.enabled = false;
        }

        HerobrineReflection.InvokeSetEnemyVisible(__instance, true);
        SkinnedMeshRenderer renderer = HerobrineReflection.GetMainRenderer(__instance);
        if (renderer != null)
        {
            renderer.enabled = true;
        }
    }

    private static bool UpdatePrefix(EnemyAI __instance)
    {
        // Returning false from a Harmony prefix skips the native Update entirely while a player
        // controls the enemy.
        if (ControlledEnemyTracker.IsPlayerControlled(__instance))
        {
            return false;
        }

        // Only a non-host client that does not own the enemy, while client 0 owns it, can take the
        // smoothing branch.
        if (!__instance.IsHost && !__instance.IsOwner && __instance.OwnerClientId == 0)
        {
            if (PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value && __instance.currentBehaviourStateIndex == 2)
            {
                PlayerControllerB haunted = HerobrineReflection.GetHauntingPlayer(__instance);
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;

                // Applies only when the haunted player is not the local player.
                // In every other case the native Update runs.
                if (haunted != null && localPlayer != null && haunted != localPlayer)
                {
                    Vector3 currentPosition = __instance.transform.position;
                    Vector3 targetPosition = __instance.serverPosition;
                    // A zero server position is treated as not yet received, so the position is
                    // left where it is.
                    if (targetPosition != Vector3.zero)
                    {
                        // The lerp factor is deltaTime * 12. At 60 frames per second that is 0.2,
                        // so each frame closes a fifth of the remaining gap.
                        __instance.transform.position = Vector3.Lerp(currentPosition, targetPosition, Time.deltaTime * 12f);
                    }

                    float targetYRotation = HerobrineReflection.GetTargetYRotation(__instance);
                    Vector3 euler = __instance.transform.eulerAngles;
                    euler.y = Mathf.LerpAngle(euler.y, targetYRotation, Time.deltaTime * 12f);
                    __instance.transform.eulerAngles = euler;

                    var lookAt = HerobrineReflection.GetEntityLookAt(__instance);
                    if (lookAt != null && lookAt.enabled)
                    {
                        lookAt.enabled = false;
                    }

                    HerobrineReflection.InvokeSetEnemyVisible(__instance, true);
                    SkinnedMeshRenderer renderer = HerobrineReflection.GetMainRenderer(__instance);
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }

                    if (__instance.creatureAnimator != null)
                    {
                        // Speed is the remaining gap divided by the frame time, with the time
                        // floored at 0.001 to avoid dividing by zero. A 0.01 unit gap at 60 fps
                        // gives 0.6, which counts as walking.
                        float speed = (targetPosition - currentPosition).magnitude / Mathf.Max(Time.deltaTime, 0.001f);
                        __instance.creatureAnimator.SetBool("Walk", speed > 0.15f);
                    }

                    // The smoothed transform replaces the native Update for this frame.
                    return false;
                }
            }
        }

        return true;
    }

    private static bool DoAIIntervalPrefix(EnemyAI __instance)
    {
        // Skips the native AI tick while a player controls the enemy.
        return !ControlledEnemyTracker.IsPlayerControlled(__instance);
    }

    private static bool OnCollideWithPlayerPrefix(EnemyAI __instance)
    {
        // Skips the native contact handling while the enemy is player-controlled.
        return !ControlledEnemyTracker.IsPlayerControlled(__instance);
    }
}
