/*
 * Lets a player steer a clownfish enemy. While the enemy exists, is alive and is not
 * AI-controlled, each late update passes its agent to EnemySyncHelper.FreezeAgent, drives the
 * animator from the controller's velocity, and ticks a host sync every 0.08 s. OnEnableAI gives
 * the enemy back to its AI by restoring the agent at its current position with the speeds the
 * controller recorded. Both skill buttons look for the nearest living player within 6 m and fire
 * the enemy's effect RPC through SurfacedReflection.
 */
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public class NemoAdapter : ModdedEnemyAdapter
    {
        /// <summary>
        /// Per-adapter accumulator passed by ref to TickHostSync, so its value carries over between
        /// frames.
        /// </summary>
        private float _syncTimer;

        public static object BuildAttributes()
        {
            // Display name and tuning numbers go to ControlCompanyBridge unchanged; rotation is
            // player-driven and lerped.
            return ControlCompanyBridge.CreateEnemyAttributes("Nemo (Clownfish)", 4.5f, 8.5f, -2.6f, 1.3f, playerControlsRotation: true, useLerpRotation: true);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            // base.OnLateUpdate has already run; only the player-driven work below is skipped.
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
                return;

            EnemySyncHelper.FreezeAgent(Agent);

            if (EnemyAI.creatureAnimator != null)
            {
                Vector3 vel = ControlCompanyBridge.GetControllerVelocity(EnemyAIController);
                // Magnitude drops direction, so MoveZ is never negative; a velocity of (3, 0, 4)
                // sets MoveZ to 5.
                EnemyAI.creatureAnimator.SetFloat("MoveZ", vel.magnitude);
            }

            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position,
                ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController),
                ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController));
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;
            // Players in a special animation are ignored, so the search can return null even when
            // someone stands within 6 m.
            PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 6f, ignoreInSpecialAnimation: true);
            if (target == null) return;

            int playerIdx = EnemySyncHelper.FindPlayerIndex(target);
            // The integer overload of Random.Range excludes its maximum, so negIdx is 0 to 7.
            int negIdx = UnityEngine.Random.Range(0, 8);
            // Arguments follow the RPC order (playerIdx, posIdx, negIdx, chance); here posIdx and
            // chance are both 0.
            SurfacedReflection.InvokeNemoEffectServerRpc(EnemyAI, playerIdx, 0, negIdx, 0);
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;
            PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 6f, ignoreInSpecialAnimation: true);
            if (target != null)
            {
                int playerIdx = EnemySyncHelper.FindPlayerIndex(target);
                // posIdx is 0 to 5, and chance is passed as 100.
                int posIdx = UnityEngine.Random.Range(0, 6);
                SurfacedReflection.InvokeNemoEffectServerRpc(EnemyAI, playerIdx, posIdx, 0, 100);
            }
            else
            {
                // With no player in range, the button honks the horn instead of buffing anyone.
                SurfacedReflection.InvokeNemoHonkHorn(EnemyAI);
            }
        }

        public override string GetPrimarySkillName() => "Chaos Debuff (6m)";
        public override string GetSecondarySkillName() => "Honk / Buff (6m)";
    }
}
