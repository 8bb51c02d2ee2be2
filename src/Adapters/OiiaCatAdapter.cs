/*
 * Drives an OIIA Cat enemy under player control. The primary button plays the song and steps
 * through the spin animations in order. The secondary button is a tap-or-hold input whose timer
 * advances in OnLateUpdate. Each frame while the enemy is player-controlled, the agent is frozen
 * and host sync is ticked; OnEnableAI restores the agent with the controller's original speeds.
 * Every call into the enemy goes through OiiaCatReflection.
 */
using ControlCompanyModdedMonsters.Core;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters;

public class OiiaCatAdapter : ModdedEnemyAdapter
{
    /// <summary>
    /// Played in this order by OnPrimaryDown, one per press, wrapping back to the start after the
    /// last entry.
    /// </summary>
    private static readonly string[] SpinAnimations =
    {
        "singing2spin",
        "singing2spinfast",
        "singin3spin",
        "singin3spinfast",
        "singing4spin",
        "singing4spinfast"
    };

    private float _syncTimer;
    /// <summary>
    /// Index of the next entry in SpinAnimations; the modulo keeps it between 0 and 5.
    /// </summary>
    private int _spinIndex;
    private bool _secondaryHeld;
    private float _secondaryHoldTime;
    private bool _explosionTriggeredThisHold;

    public static object BuildAttributes()
    {
        return ControlCompanyBridge.CreateEnemyAttributes(
            name: "OIIA Cat",
            walkSpeed: PluginConfig.OiiaCatWalkSpeed.Value,
            runSpeed: PluginConfig.OiiaCatRunSpeed.Value,
            camDistance: -2.8f,
            camHeight: 1.4f,
            playerControlsRotation: true,
            useLerpRotation: true,
            positionOffset: null);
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

        EnemySyncHelper.FreezeAgent(Agent);
        EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);

        if (_secondaryHeld && !_explosionTriggeredThisHold)
        {
            _secondaryHoldTime += Time.deltaTime;
            // A hold of 0.75 s or more triggers the explosion once; at 60 frames per second that
            // is about the 45th frame.
            if (_secondaryHoldTime >= 0.75f)
            {
                _explosionTriggeredThisHold = true;
                OiiaCatReflection.InvokeTriggerExplosionFromAnimation(EnemyAI);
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

        float restoredSpeed = ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
        float originalAngularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
        EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, restoredSpeed, originalAngularSpeed);
    }

    public override void OnPrimaryDown()
    {
        if (EnemyAI == null || EnemyAI.isEnemyDead)
        {
            return;
        }

        string animation = SpinAnimations[_spinIndex];
        // Example: at index 5 the sixth animation plays, and the index wraps to (5 + 1) % 6 = 0.
        _spinIndex = (_spinIndex + 1) % SpinAnimations.Length;

        OiiaCatReflection.InvokePlaySong(EnemyAI);
        OiiaCatReflection.InvokeDoAnimationClientRpc(EnemyAI, animation);
    }

    public override void OnSecondaryDown()
    {
        _secondaryHeld = true;
        _secondaryHoldTime = 0f;
        _explosionTriggeredThisHold = false;
    }

    public override void OnSecondaryUp()
    {
        // A release before the hold threshold counts as a tap and plays the fart sound. After an
        // explosion, the release only resets the state.
        if (EnemyAI != null && _secondaryHeld && !_explosionTriggeredThisHold)
        {
            OiiaCatReflection.InvokeSpawnFartSound(EnemyAI);
        }

        _secondaryHeld = false;
        _secondaryHoldTime = 0f;
        _explosionTriggeredThisHold = false;
    }

    public override string GetPrimarySkillName()
    {
        return "Sing & Spin";
    }

    public override string GetSecondarySkillName()
    {
        return "Tap: Fart / Hold: Explode";
    }
}
