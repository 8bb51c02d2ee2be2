/*
 * Lets a player drive the Slenderman enemy with two toggles: chase mode and invisibility. Turning
 * invisibility on ends chase mode, and turning chase mode on ends invisibility. While chase mode
 * is on and the mesh is visible, any other living player who is touched or comes within 1.8 units
 * in a late update is killed, at most once per 1.5 s per client. The native enemy's state is
 * changed only through SlendermanReflection. Until its Initialize succeeds every cached member is
 * null, so each call does nothing and each getter returns null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters;

public class SlendermanAdapter : ModdedEnemyAdapter
{
    /// <summary>
    /// Keyed by playerClientId, holding the Time.time of the last kill sent to that client.
    /// </summary>
    private readonly Dictionary<ulong, float> _killCooldownByClient = new();
    private float _syncTimer;

    /// <summary>
    /// Chase mode and invisibility start false and are reset to false in OnNativeStartCompleted.
    /// </summary>
    public bool IsInChaseMode { get; private set; }
    public bool IsInvisible { get; private set; }

    public static object BuildAttributes()
    {
        return ControlCompanyBridge.CreateEnemyAttributes(
            "Faceless Stalker",
            PluginConfig.SlenderWalkSpeed.Value,
            PluginConfig.SlenderRunSpeed.Value,
            -4f,
            2.8f,
            true,
            true,
            null);
    }

    /// <summary>
    /// When ConsumeStartedDuringSpawn returns true for this enemy, the post-start fix-ups run here
    /// instead of waiting for a later call.
    /// </summary>
    public override void OnInitialized()
    {
        base.OnInitialized();

        if (ControlledEnemyTracker.ConsumeStartedDuringSpawn(EnemyAI))
        {
            OnNativeStartCompleted();
        }
    }

    /// <summary>
    /// Puts a freshly started enemy into a controllable state. It snaps it to the spawn pose, marks
    /// the vent animation as finished, and cancels the stored disappear coroutine. It then freezes
    /// the agent if a player drives, picks a haunting target, clears both toggles, shows the mesh
    /// in the stalking pose and pushes the transform to clients.
    /// </summary>
    public void OnNativeStartCompleted()
    {
        if (EnemyAI == null)
        {
            return;
        }

        EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
        EnemyAI.ventAnimationFinished = true;

        Coroutine coroutine = SlendermanReflection.GetDisappearCoroutine(EnemyAI);
        if (coroutine != null)
        {
            EnemyAI.StopCoroutine(coroutine);
            // The field is nulled after stopping so that later reads of it do not return a
            // coroutine that has already been stopped.
            SlendermanReflection.SetDisappearCoroutine(EnemyAI, null);
        }

        if (!IsAIControlled)
        {
            EnemySyncHelper.FreezeAgent(Agent);
        }

        PlayerControllerB target = EnemySyncHelper.FindAnyLivingTargetPlayer(true);
        if (target != null)
        {
            SlendermanReflection.InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI, (int)target.playerClientId);
        }

        IsInvisible = false;
        IsInChaseMode = false;
        SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
        SlendermanReflection.InvokeAnimStalkingBaseClientRpc(EnemyAI);
        EnemySyncHelper.ForceSyncTransform(EnemyAI);
    }

    public override void OnLateUpdate()
    {
        base.OnLateUpdate();

        if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
        {
            return;
        }

        EnemySyncHelper.FreezeAgent(Agent);
        // Unlike ShyGuy, the enemy keeps host sync running even when nobody is near.
        EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);

        if (IsInChaseMode && !IsInvisible)
        {
            // The proximity check runs every frame, and repeated hits on the same player are
            // absorbed by the per-client cooldown in TriggerKillOnPlayer.
            PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 1.8f, true);
            if (target != null)
            {
                TriggerKillOnPlayer(target);
            }
        }
    }

    public override void OnEnableAI()
    {
        base.OnEnableAI();

        if (EnemyAI == null)
        {
            return;
        }

        // Keeps the current haunting player when one is set, otherwise falls back to any living
        // target, so the native AI resumes with someone to haunt.
        PlayerControllerB target = SlendermanReflection.GetHauntingPlayer(EnemyAI) ?? EnemySyncHelper.FindAnyLivingTargetPlayer(true);
        if (target != null)
        {
            SlendermanReflection.InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI, (int)target.playerClientId);
        }

        // Chase mode restores the agent at the fixed 13 used as the chase run speed. Otherwise it
        // uses the controller's original agent speed.
        float speed = IsInChaseMode ? 13f : ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
        float angularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
        EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, speed, angularSpeed);
    }

    public override void OnDisableAI()
    {
        base.OnDisableAI();

        if (EnemyAI == null)
        {
            return;
        }

        // An invisible enemy stays hidden when native AI is switched off. A visible one has its
        // mesh re-enabled for every client.
        if (IsInvisible)
        {
            return;
        }

        SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
    }

    public override void OnPrimaryDown()
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        // Each press flips the mode. For example, from OFF it turns chase on, forces the enemy
        // visible, plays approachingSFX and sets the run speed to 13. The next press restores the
        // configured walk and run speeds and the stalking pose.
        IsInChaseMode = !IsInChaseMode;

        if (IsInChaseMode)
        {
            if (IsInvisible)
            {
                IsInvisible = false;
                SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
            }

            SlendermanReflection.InvokeStartChaseAnimClientRpc(EnemyAI);
            SlendermanReflection.InvokePlaySfxClientRpc(EnemyAI, "approachingSFX", true);
            ControlCompanyBridge.SetWalkRunSpeed(EnemyAIController, PluginConfig.SlenderWalkSpeed.Value, 13f);
        }
        else
        {
            SlendermanReflection.InvokeStopChaseAnimClientRpc(EnemyAI);
            SlendermanReflection.InvokeAnimStalkingBaseClientRpc(EnemyAI);
            ControlCompanyBridge.SetWalkRunSpeed(
                EnemyAIController,
                PluginConfig.SlenderWalkSpeed.Value,
                PluginConfig.SlenderRunSpeed.Value);
        }
    }

    public override void OnSecondaryDown()
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        // Going invisible first cancels chase mode and its speeds, so the enemy is never invisible
        // and chasing at once. Reappearing also flickers lights and plays approachingSFX.
        IsInvisible = !IsInvisible;

        if (IsInvisible)
        {
            if (IsInChaseMode)
            {
                IsInChaseMode = false;
                SlendermanReflection.InvokeStopChaseAnimClientRpc(EnemyAI);
                ControlCompanyBridge.SetWalkRunSpeed(
                    EnemyAIController,
                    PluginConfig.SlenderWalkSpeed.Value,
                    PluginConfig.SlenderRunSpeed.Value);
            }

            SlendermanReflection.InvokeDisableEnemyMeshClientRpc(EnemyAI);
        }
        else
        {
            SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
            SlendermanReflection.InvokeAnimStalkingBaseClientRpc(EnemyAI);
            SlendermanReflection.InvokeMessWithLightsClientRpc(EnemyAI);
            SlendermanReflection.InvokePlaySfxClientRpc(EnemyAI, "approachingSFX", true);
        }
    }

    /// <summary>
    /// Kills from contact only count in visible chase mode. A collider without a PlayerControllerB
    /// gives null, which TriggerKillOnPlayer rejects.
    /// </summary>
    public void HandleCollision(Collider other)
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead || other == null)
        {
            return;
        }

        if (!IsInChaseMode || IsInvisible)
        {
            return;
        }

        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        TriggerKillOnPlayer(player);
    }

    /// <summary>
    /// Ignores null, uncontrolled or dead players and the local player, then applies a 1.5 s
    /// cooldown per client. For example, a kill at t=10.0 blocks another at t=11.2 (1.2 &lt; 1.5)
    /// and allows one at t=11.6.
    /// </summary>
    public void TriggerKillOnPlayer(PlayerControllerB player)
    {
        if (player == null || !player.isPlayerControlled || player.isPlayerDead)
        {
            return;
        }

        PlayerControllerB local = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (local != null && player == local)
        {
            return;
        }

        // Per-target cooldown: OnTriggerEnter fires repeatedly while the capsule
        // stays inside the trigger; without this, every collider event chains
        // another jumpscare.
        if (_killCooldownByClient.TryGetValue(player.playerClientId, out var lastKillTime))
        {
            if (Time.time - lastKillTime < 1.5f)
            {
                return;
            }
        }

        // The time is recorded before any RPC is sent, so a collision event arriving during the
        // kill sequence is still throttled.
        _killCooldownByClient[player.playerClientId] = Time.time;

        // The kill RPC takes no player id, so the victim is first made the haunting player, then
        // the scare sound plays, and the host-side kill follows last.
        SlendermanReflection.InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI, (int)player.playerClientId);
        SlendermanReflection.InvokePlaySfxClientRpc(EnemyAI, "jumpscareSFX", false);
        SlendermanReflection.InvokeKillHauntedPlayerClientRpc(EnemyAI);
        EnemySyncHelper.KillPlayerHostSafe(player, Vector3.zero);
    }

    public override string GetPrimarySkillName()
    {
        return IsInChaseMode ? "Chase Mode: ON (Touch Kills)" : "Chase Mode: OFF";
    }

    public override string GetSecondarySkillName()
    {
        return IsInvisible ? "Appear + Flicker Lights" : "Vanish (Invisible)";
    }
}

/// <summary>
/// Caches SlendermanEnemyAI members by name. Initialize returns false only when the type is
/// missing, and any member that is not found stays null.
/// </summary>
internal static class SlendermanReflection
{
    private static FieldInfo _hauntingPlayerField;
    private static FieldInfo _disappearCoroutineField;
    private static MethodInfo _handleChangeHauntingRpc;
    private static MethodInfo _enableMeshEveryoneRpc;
    private static MethodInfo _disableMeshRpc;
    private static MethodInfo _animStalkingBaseRpc;
    private static MethodInfo _startChaseAnimRpc;
    private static MethodInfo _stopChaseAnimRpc;
    private static MethodInfo _playSfxRpc;
    private static MethodInfo _messWithLightsRpc;
    private static MethodInfo _killHauntedRpc;

    public static Type SlenderAIType { get; private set; }

    public static bool Initialize()
    {
        SlenderAIType = AccessTools.TypeByName("SlendermanMod.SlendermanEnemyAI");
        if (SlenderAIType == null)
        {
            return false;
        }

        _hauntingPlayerField = AccessTools.Field(SlenderAIType, "hauntingPlayer");
        _disappearCoroutineField = AccessTools.Field(SlenderAIType, "disappearOnDelayCoroutine");
        // Both RPC lookups with parameters name their signatures (int here; string and bool
        // below), so only those overloads are matched.
        _handleChangeHauntingRpc = AccessTools.Method(SlenderAIType, "HandleChangeHauntingPlayerClientRpc", new[] { typeof(int) });
        _enableMeshEveryoneRpc = AccessTools.Method(SlenderAIType, "EnableEnemyMeshEveryoneClientRpc");
        _disableMeshRpc = AccessTools.Method(SlenderAIType, "DisableEnemyMeshClientRpc");
        _animStalkingBaseRpc = AccessTools.Method(SlenderAIType, "AnimStalkingBaseClientRpc");
        _startChaseAnimRpc = AccessTools.Method(SlenderAIType, "StartChaseAnimClientRpc");
        _stopChaseAnimRpc = AccessTools.Method(SlenderAIType, "StopChaseAnimClientRpc");
        _playSfxRpc = AccessTools.Method(SlenderAIType, "PlaySfxClientRpc", new[] { typeof(string), typeof(bool) });
        _messWithLightsRpc = AccessTools.Method(SlenderAIType, "MessWithLightsClientRpc");
        _killHauntedRpc = AccessTools.Method(SlenderAIType, "KillHauntedPlayerClientRpc");

        return true;
    }

    public static PlayerControllerB GetHauntingPlayer(EnemyAI ai)
    {
        // The as cast yields null both when the field is missing and when it holds no player, so
        // callers can treat both cases the same way.
        return _hauntingPlayerField?.GetValue(ai) as PlayerControllerB;
    }

    public static Coroutine GetDisappearCoroutine(EnemyAI ai)
    {
        return _disappearCoroutineField?.GetValue(ai) as Coroutine;
    }

    public static void SetDisappearCoroutine(EnemyAI ai, Coroutine c)
    {
        _disappearCoroutineField?.SetValue(ai, c);
    }

    /// <summary>
    /// Each invoker is a no-op when its method was not found, and none of them reports failure to
    /// the caller.
    /// </summary>
    public static void InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI ai, int id) { _handleChangeHauntingRpc?.Invoke(ai, new object[] { id }); }
    public static void InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI ai) { _enableMeshEveryoneRpc?.Invoke(ai, null); }
    public static void InvokeDisableEnemyMeshClientRpc(EnemyAI ai) { _disableMeshRpc?.Invoke(ai, null); }
    public static void InvokeAnimStalkingBaseClientRpc(EnemyAI ai) { _animStalkingBaseRpc?.Invoke(ai, null); }
    public static void InvokeStartChaseAnimClientRpc(EnemyAI ai) { _startChaseAnimRpc?.Invoke(ai, null); }
    public static void InvokeStopChaseAnimClientRpc(EnemyAI ai) { _stopChaseAnimRpc?.Invoke(ai, null); }
    public static void InvokePlaySfxClientRpc(EnemyAI ai, string clip, bool spatial) { _playSfxRpc?.Invoke(ai, new object[] { clip, spatial }); }
    public static void InvokeMessWithLightsClientRpc(EnemyAI ai) { _messWithLightsRpc?.Invoke(ai, null); }
    public static void InvokeKillHauntedPlayerClientRpc(EnemyAI ai) { _killHauntedRpc?.Invoke(ai, null); }
}
