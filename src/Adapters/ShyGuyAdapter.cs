/*
 * Lets a player drive the ShyGuy enemy by mapping primary and secondary input onto its own kill,
 * rage, sit and door-pry members, which are reached through reflection, while Harmony prefixes
 * mute its native AI on controlled instances. ShyGuyPatches.Apply runs ShyGuyReflection.Initialize
 * first. Until that succeeds every cached member is null, so each getter returns false and each
 * invoker does nothing. Behaviour state 2 is the state that uses the run speed and allows
 * collision kills. The lifecycle hooks freeze the navigation agent while the player drives and
 * restore it with a state-matched speed when AI control resumes.
 */
using System;
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters;

public class ShyGuyAdapter : ModdedEnemyAdapter
{
    /// <summary>
    /// Passed by ref to TickHostSync with a 0.08 s interval so the helper can keep its timing
    /// between frames.
    /// </summary>
    private float _syncTimer;

    /// <summary>
    /// Speeds are read from PluginConfig when this runs, so a later config change does not alter
    /// attributes that were already built.
    /// </summary>
    public static object BuildAttributes()
    {
        return ControlCompanyBridge.CreateEnemyAttributes(
            "Shy Guy (SCP-096)",
            PluginConfig.ShyGuyWalkSpeed.Value,
            PluginConfig.ShyGuyRunSpeed.Value,
            -3.5f,
            2.3f,
            true,
            true,
            null);
    }

    /// <summary>
    /// Runs only while the player drives a living enemy. The agent is frozen every frame so
    /// navigation cannot move the body against player input.
    /// </summary>
    public override void OnLateUpdate()
    {
        base.OnLateUpdate();

        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        if (IsAIControlled)
        {
            return;
        }

        EnemySyncHelper.FreezeAgent(Agent);

        if (EnemyAI.creatureAnimator != null)
        {
            // The animator's VelocityZ follows the controller's speed. For example, a velocity of
            // (3, 0, 4) gives 5, so the walk animation matches actual movement.
            float visualSpeed = ControlCompanyBridge.GetControllerVelocity(EnemyAIController).magnitude;
            EnemyAI.creatureAnimator.SetFloat("VelocityZ", visualSpeed);
        }

        EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
    }

    public override void OnDisableAI()
    {
        base.OnDisableAI();

        if (EnemyAI == null)
        {
            return;
        }

        // Freezes the agent as soon as native AI is turned off, before the first late update runs.
        EnemySyncHelper.FreezeAgent(Agent);
    }

    public override void OnEnableAI()
    {
        base.OnEnableAI();

        if (EnemyAI == null)
        {
            return;
        }

        // Picks the speed from the current state, so handing control back to the AI in state 2
        // keeps the run speed and any other state gets the walk speed.
        float speed = EnemyAI.currentBehaviourStateIndex == 2
            ? PluginConfig.ShyGuyRunSpeed.Value
            : PluginConfig.ShyGuyWalkSpeed.Value;
        float angularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
        EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, speed, angularSpeed);
    }

    /// <summary>
    /// A kill takes priority over the rage toggle. The toggle only happens when no living player is
    /// within 3.5 units or a kill animation is already running.
    /// </summary>
    public override void OnPrimaryDown()
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        // True when the current state is 2. In that case the press leaves state 2 for state 0 and
        // clears Rage. From any other state it enters state 2, sets Rage and bashes a door.
        bool isCalm = EnemyAI.currentBehaviourStateIndex == 2;

        PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 3.5f, true);
        if (target != null && !ShyGuyReflection.GetInKillAnimation(EnemyAI))
        {
            // The flag is set before the RPC is sent, so a second press during the same kill finds
            // it true and falls through to the toggle instead of sending another kill.
            ShyGuyReflection.SetInKillAnimation(EnemyAI, true);
            ShyGuyReflection.InvokeKillPlayerServerRpc(EnemyAI, (int)target.playerClientId);
            return;
        }

        ShyGuyReflection.SetSitting(EnemyAI, false);
        if (EnemyAI.creatureAnimator != null)
        {
            EnemyAI.creatureAnimator.SetBool("Sitting", false);
            EnemyAI.creatureAnimator.SetBool("Rage", !isCalm);
        }

        EnemyAI.SwitchToBehaviourState(isCalm ? 0 : 2);

        if (!isCalm)
        {
            ShyGuyReflection.InvokeBashDoor(EnemyAI);
        }
    }

    /// <summary>
    /// Priority order: pry the ship door when both checks pass, otherwise stand up if sitting (back
    /// to state 0), otherwise sit down.
    /// </summary>
    public override void OnSecondaryDown()
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        if (ShyGuyReflection.InvokeIsNearShipDoor(EnemyAI) && ShyGuyReflection.InvokeCanStartPrying(EnemyAI))
        {
            ShyGuyReflection.InvokeBeginPryOpenDoor(EnemyAI);
            return;
        }

        if (ShyGuyReflection.GetSitting(EnemyAI))
        {
            ShyGuyReflection.SetSitting(EnemyAI, false);
            if (EnemyAI.creatureAnimator != null)
            {
                EnemyAI.creatureAnimator.SetBool("Sitting", false);
            }

            EnemyAI.SwitchToBehaviourState(0);
            return;
        }

        ShyGuyReflection.InvokeSitDown(EnemyAI);
    }

    public override string GetPrimarySkillName()
    {
        // Follows the same state-2 test as OnPrimaryDown so the label names what the next press
        // will do.
        bool isCalm = EnemyAI != null && EnemyAI.currentBehaviourStateIndex == 2;
        return isCalm ? "Kill Nearby / Calm" : "Kill Nearby / Enrage";
    }

    public override string GetSecondarySkillName()
    {
        return "Sit / Pry Ship Door";
    }
}

/// <summary>
/// Caches ShyGuyAI fields and methods by name. Initialize returns false only when the type itself
/// is missing, and any single member that is not found stays null and is treated as absent.
/// </summary>
internal static class ShyGuyReflection
{
    private static FieldInfo _inKillAnimationField;
    private static FieldInfo _sittingField;
    private static FieldInfo _pryingOpenDoorField;
    private static MethodInfo _killPlayerServerRpc;
    private static MethodInfo _sitDownMethod;
    private static MethodInfo _beginPryOpenDoorMethod;
    private static MethodInfo _bashDoorMethod;
    private static MethodInfo _isNearShipDoorMethod;
    private static MethodInfo _canStartPryingMethod;

    public static Type ShyGuyAIType { get; private set; }

    public static bool Initialize()
    {
        ShyGuyAIType = AccessTools.TypeByName("ShyGuy.AI.ShyGuyAI");
        if (ShyGuyAIType == null)
        {
            return false;
        }

        _inKillAnimationField = AccessTools.Field(ShyGuyAIType, "inKillAnimation");
        _sittingField = AccessTools.Field(ShyGuyAIType, "sitting");
        _pryingOpenDoorField = AccessTools.Field(ShyGuyAIType, "pryingOpenDoor");
        // Looked up with an int parameter list, so only the overload taking a player id is
        // matched.
        _killPlayerServerRpc = AccessTools.Method(ShyGuyAIType, "KillPlayerServerRpc", new[] { typeof(int) });
        _sitDownMethod = AccessTools.Method(ShyGuyAIType, "SitDown");
        _beginPryOpenDoorMethod = AccessTools.Method(ShyGuyAIType, "BeginPryOpenDoor");
        _bashDoorMethod = AccessTools.Method(ShyGuyAIType, "BashDoor");
        _isNearShipDoorMethod = AccessTools.Method(ShyGuyAIType, "IsNearShipDoor");
        _canStartPryingMethod = AccessTools.Method(ShyGuyAIType, "CanStartPrying");

        return true;
    }

    public static bool GetInKillAnimation(EnemyAI ai)
    {
        // A missing field reads as false instead of throwing.
        return _inKillAnimationField != null && (bool)_inKillAnimationField.GetValue(ai);
    }

    public static void SetInKillAnimation(EnemyAI ai, bool v)
    {
        _inKillAnimationField?.SetValue(ai, v);
    }

    public static bool GetSitting(EnemyAI ai)
    {
        return _sittingField != null && (bool)_sittingField.GetValue(ai);
    }

    public static void SetSitting(EnemyAI ai, bool v)
    {
        _sittingField?.SetValue(ai, v);
    }

    public static bool GetPryingOpenDoor(EnemyAI ai)
    {
        return _pryingOpenDoorField != null && (bool)_pryingOpenDoorField.GetValue(ai);
    }

    public static void InvokeKillPlayerServerRpc(EnemyAI ai, int playerId)
    {
        _killPlayerServerRpc?.Invoke(ai, new object[] { playerId });
    }

    public static void InvokeSitDown(EnemyAI ai)
    {
        _sitDownMethod?.Invoke(ai, null);
    }

    public static void InvokeBeginPryOpenDoor(EnemyAI ai)
    {
        _beginPryOpenDoorMethod?.Invoke(ai, null);
    }

    public static void InvokeBashDoor(EnemyAI ai)
    {
        _bashDoorMethod?.Invoke(ai, null);
    }

    public static bool InvokeIsNearShipDoor(EnemyAI ai)
    {
        return _isNearShipDoorMethod != null && (bool)_isNearShipDoorMethod.Invoke(ai, null);
    }

    public static bool InvokeCanStartPrying(EnemyAI ai)
    {
        return _canStartPryingMethod != null && (bool)_canStartPryingMethod.Invoke(ai, null);
    }
}

/// <summary>
/// Installs prefixes on ShyGuyAI's Update, DoAIInterval and OnCollideWithPlayer. Apply returns
/// false when reflection setup fails and skips each patch whose method is not found.
/// </summary>
public static class ShyGuyPatches
{
    public static bool Apply(Harmony harmony)
    {
        if (!ShyGuyReflection.Initialize())
        {
            return false;
        }

        MethodInfo update = AccessTools.Method(ShyGuyReflection.ShyGuyAIType, "Update");
        MethodInfo doInterval = AccessTools.Method(ShyGuyReflection.ShyGuyAIType, "DoAIInterval");
        MethodInfo collide = AccessTools.Method(ShyGuyReflection.ShyGuyAIType, "OnCollideWithPlayer", new[] { typeof(Collider) });

        if (update != null)
        {
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(ShyGuyPatches), nameof(UpdatePrefix)));
        }

        if (doInterval != null)
        {
            harmony.Patch(doInterval, prefix: new HarmonyMethod(typeof(ShyGuyPatches), nameof(DoAIIntervalPrefix)));
        }

        if (collide != null)
        {
            harmony.Patch(collide, prefix: new HarmonyMethod(typeof(ShyGuyPatches), nameof(OnCollideWithPlayerPrefix)));
        }

        return true;
    }

    /// <summary>
    /// For a controlled enemy, the native Update runs only while pryingOpenDoor is true, so a pry
    /// started from OnSecondaryDown can still progress. It is skipped the rest of the time, and
    /// also when the field is missing.
    /// </summary>
    private static bool UpdatePrefix(EnemyAI __instance)
    {
        if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
        {
            return true;
        }

        return ShyGuyReflection.GetPryingOpenDoor(__instance);
    }

    private static bool DoAIIntervalPrefix(EnemyAI __instance)
    {
        return !ControlledEnemyTracker.IsPlayerControlled(__instance);
    }

    /// <summary>
    /// For a controlled enemy the native collision handler is always skipped. A kill is sent only
    /// for another living player, only in state 2, and only when no kill animation is running.
    /// </summary>
    private static bool OnCollideWithPlayerPrefix(EnemyAI __instance, Collider other)
    {
        if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
        {
            return true;
        }

        if (other == null)
        {
            return false;
        }

        PlayerControllerB target = other.gameObject.GetComponent<PlayerControllerB>();
        // If the network manager is absent, local is null and any non-null target passes this
        // check.
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;

        if (target == null || target == local || target.isPlayerDead)
        {
            return false;
        }

        if (__instance.currentBehaviourStateIndex == 2 && !ShyGuyReflection.GetInKillAnimation(__instance))
        {
            ShyGuyReflection.SetInKillAnimation(__instance, true);
            ShyGuyReflection.InvokeKillPlayerServerRpc(__instance, (int)target.playerClientId);
        }

        return false;
    }
}
