/*
 * Drives a Herobrine enemy while a player controls it, and hands it back to its native AI on
 * request. Setup runs in OnNativeStartCompleted. That method is reached either from the Start
 * postfix in HerobrinePatches or from OnInitialized when Start ran during the spawn. While the
 * enemy is player-controlled, each OnLateUpdate freezes the agent, keeps the model visible and the
 * look-at constraint off, and advances the secondary-button hold timer that OnSecondaryDown and
 * OnSecondaryUp reset. Every call into the enemy's own members goes through HerobrineReflection.
 */
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters;

public class HerobrineAdapter : ModdedEnemyAdapter
{
    /// <summary>
    /// Carried between frames and passed by reference to EnemySyncHelper.TickHostSync together with
    /// a 0.08 interval.
    /// </summary>
    private float _syncTimer;
    private bool _secondaryHeld;
    /// <summary>
    /// Seconds the secondary button has been held in the current press; it only advances until the
    /// breaker fires.
    /// </summary>
    private float _secondaryHoldTime;
    /// <summary>
    /// Set once a hold reaches 0.75 s, so the breaker fires once per press and the release does not
    /// also flicker the lights.
    /// </summary>
    private bool _breakerTriggeredThisHold;

    public static object BuildAttributes()
    {
        return ControlCompanyBridge.CreateEnemyAttributes(
            name: "Herobrine",
            walkSpeed: PluginConfig.HerobrineWalkSpeed.Value,
            runSpeed: PluginConfig.HerobrineRunSpeed.Value,
            camDistance: -3.5f,
            camHeight: 2.2f,
            playerControlsRotation: true,
            useLerpRotation: true,
            positionOffset: null);
    }

    public override void OnInitialized()
    {
        base.OnInitialized();

        // Covers the case where native Start ran before this adapter was bound. The Start postfix
        // then found no adapter and only marked the enemy, so setup is finished here instead.
        if (ControlledEnemyTracker.ConsumeStartedDuringSpawn(EnemyAI))
        {
            OnNativeStartCompleted();
        }
    }

    public void OnNativeStartCompleted()
    {
        if (EnemyAI == null)
        {
            return;
        }

        // Restores the pose given to Bind, so the transform forced out at the end of this method
        // matches the spawn point.
        EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
        EnemyAI.ventAnimationFinished = true;

        HerobrineReflection.SetIsInitialized(EnemyAI, true);

        var lookAt = HerobrineReflection.GetEntityLookAt(EnemyAI);
        if (lookAt != null)
        {
            // Kept off while the enemy is controlled, so the constraint does not turn the model
            // apart from the rotation the controlling player sets.
            lookAt.enabled = false;
        }

        if (!IsAIControlled)
        {
            EnemySyncHelper.FreezeAgent(Agent);
        }

        PlayerControllerB target = EnemySyncHelper.FindAnyLivingTargetPlayer(true);
        if (target != null)
        {
            // Ownership transfer stays off while the enemy is player-controlled; OnEnableAI turns
            // it back on.
            AllowOwnershipTransfer = false;
            HerobrineReflection.InvokeSyncNewTargetClientRpc(EnemyAI, (int)target.playerClientId, false);
        }

        HerobrineReflection.InvokeSetEnemyVisible(EnemyAI, true);
        // Behaviour state 2 is the same index the client-side branch in
        // HerobrinePatches.UpdatePrefix requires.
        EnemyAI.SwitchToBehaviourState(2);
        EnemySyncHelper.ForceSyncTransform(EnemyAI);
    }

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

        // Frozen every frame rather than once, so the agent stays still for as long as the player
        // has control.
        EnemySyncHelper.FreezeAgent(Agent);

        HerobrineReflection.InvokeSetEnemyVisible(EnemyAI, true);
        SkinnedMeshRenderer renderer = HerobrineReflection.GetMainRenderer(EnemyAI);
        if (renderer != null)
        {
            renderer.enabled = true;
        }

        var lookAt = HerobrineReflection.GetEntityLookAt(EnemyAI);
        if (lookAt != null && lookAt.enabled)
        {
            lookAt.enabled = false;
        }

        if (EnemyAI.creatureAnimator != null)
        {
            Vector3 velocity = ControlCompanyBridge.GetControllerVelocity(EnemyAIController);
            // The check uses squared speed, so the 0.15 threshold is about 0.39 units per second
            // of actual speed.
            bool walking = velocity.sqrMagnitude > 0.15f;
            EnemyAI.creatureAnimator.SetBool("Walk", walking);
        }

        EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);

        // At 60 frames per second the timer gains about 0.0167 per frame. The breaker therefore
        // fires on roughly the 45th frame of a hold, then not again until the next press.
        if (_secondaryHeld && !_breakerTriggeredThisHold)
        {
            _secondaryHoldTime += Time.deltaTime;
            if (_secondaryHoldTime >= 0.75f)
            {
                _breakerTriggeredThisHold = true;
                HerobrineReflection.InvokeFlipLightsBreakerClientRpc(EnemyAI);
            }
        }
    }

    public override void OnDisableAI()
    {
        base.OnDisableAI();

        if (EnemyAI == null)
        {
            return;
        }

        var lookAt = HerobrineReflection.GetEntityLookAt(EnemyAI);
        if (lookAt != null)
        {
            lookAt.enabled = false;
        }

        HerobrineReflection.InvokeSetEnemyVisible(EnemyAI, true);
        EnemyAI.SwitchToBehaviourState(2);
    }

    public override void OnEnableAI()
    {
        base.OnEnableAI();

        if (EnemyAI == null)
        {
            return;
        }

        var lookAt = HerobrineReflection.GetEntityLookAt(EnemyAI);
        if (lookAt != null)
        {
            lookAt.enabled = true;
        }

        Vector4 speeds = HerobrineReflection.GetAgentSpeeds(EnemyAI);
        // A stored walk speed of 0.1 or less is treated as unset and replaced by 5.3.
        float restoredSpeed = speeds.x > 0.1f ? speeds.x : 5.3f;
        float originalAngularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
        EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, restoredSpeed, originalAngularSpeed);

        AllowOwnershipTransfer = true;

        // Prefers the nearest living player within 9999 units. Only if none is found does it fall
        // back to any living target, passing false instead of true.
        PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 9999f, true) ?? EnemySyncHelper.FindAnyLivingTargetPlayer(false);
        if (target != null)
        {
            HerobrineReflection.InvokeSyncNewTargetClientRpc(EnemyAI, (int)target.playerClientId, false);
            // After the target RPC, ownership moves to that player's client.
            EnemyAI.ChangeOwnershipOfEnemy(target.actualClientId);
        }
    }

    public override void OnPrimaryDown()
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        PlayerControllerB nearby = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 3.2f, true);
        if (nearby != null)
        {
            // The direction is normalized including height, then y is overwritten. A player 2
            // units ahead on x gives (20, 0, 0), which becomes (20, 12, 0).
            Vector3 force = (nearby.transform.position - EnemyAI.transform.position).normalized * 20f;
            force.y = 12f;
            EnemySyncHelper.KillPlayerHostSafe(nearby, force);

            var hitClips = HerobrineReflection.GetHitAudioClips(EnemyAI);
            if (EnemyAI.creatureVoice != null && hitClips != null && hitClips.Length > 0)
            {
                // Random.Range with integer bounds excludes the maximum, so the index runs from 0
                // to Length minus 1.
                EnemyAI.creatureVoice.PlayOneShot(hitClips[Random.Range(0, hitClips.Length)]);
            }
        }

        // Runs whether or not a player was inside the 3.2 unit radius.
        HerobrineReflection.InvokeMessWithLightsClientRpc(EnemyAI);
    }

    public override void OnSecondaryDown()
    {
        _secondaryHeld = true;
        _secondaryHoldTime = 0f;
        _breakerTriggeredThisHold = false;
    }

    public override void OnSecondaryUp()
    {
        // A release before 0.75 s counts as a tap and flickers the lights. After the breaker has
        // fired, the release only resets the state.
        if (EnemyAI != null && _secondaryHeld && !_breakerTriggeredThisHold)
        {
            HerobrineReflection.InvokeMessWithLightsClientRpc(EnemyAI);
        }

        _secondaryHeld = false;
        _secondaryHoldTime = 0f;
        _breakerTriggeredThisHold = false;
    }

    public override string GetPrimarySkillName()
    {
        return "Strike / Kill Nearby";
    }

    public override string GetSecondarySkillName()
    {
        return "Tap: Flicker / Hold: Breaker";
    }
}
