/*
 * Lets a player drive a sea urchin. The late update and OnEnableAI follow the same pattern as the
 * other adapters. The primary button fires the urchin's attack RPC and then deals 30 damage with
 * knockback to the nearest living player within 3.2 m. The secondary button cycles a size
 * multiplier applied to the urchin's initial spawn scale and sends the result to clients through
 * the scale RPC.
 */
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public class UrchinAdapter : ModdedEnemyAdapter
    {
        private float _syncTimer;
        /// <summary>
        /// Index into ScaleSteps. It starts at 0, so the first secondary press moves to 1.5x before
        /// anything is sent.
        /// </summary>
        private int _scaleIndex = 0;
        /// <summary>
        /// Shared by all instances; each press advances to the next entry, wrapping after 2.5.
        /// </summary>
        private static readonly float[] ScaleSteps = { 1.0f, 1.5f, 2.0f, 2.5f };

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes("Sea Urchin", 3.5f, 7.0f, -2.8f, 1.4f, playerControlsRotation: true, useLerpRotation: true);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
                return;

            EnemySyncHelper.FreezeAgent(Agent);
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
            // The attack RPC fires whether or not any player is in range.
            SurfacedReflection.InvokeUrchinAttackServerRpc(EnemyAI);

            PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 3.2f, ignoreInSpecialAnimation: true);
            if (target != null)
            {
                // A length-8 push toward the target: a target 2 m due north gives (0, 0, 8). A
                // target at the same point normalizes to zero, so there is no push.
                Vector3 knock = (target.transform.position - EnemyAI.transform.position).normalized * 8f;
                EnemySyncHelper.DamagePlayerHostSafe(target, 30, knock);
            }
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;
            // Wraps around: from index 3, (3 + 1) % 4 gives 0, back to 1.0x.
            _scaleIndex = (_scaleIndex + 1) % ScaleSteps.Length;
            Vector3 baseScale = SurfacedReflection.GetUrchinInitialScale(EnemyAI);
            // A zero initial scale would make every step zero, so it is replaced by one. For an
            // initial scale of (0.5, 0.5, 0.5) at index 2, the result is (1, 1, 1).
            if (baseScale == Vector3.zero) baseScale = Vector3.one;
            SurfacedReflection.InvokeUrchinSyncScaleClientRpc(EnemyAI, baseScale * ScaleSteps[_scaleIndex]);
        }

        public override string GetPrimarySkillName() => "Spike Stab (30 dmg)";
        /// <summary>
        /// Shows the multiplier currently selected, with one decimal, for example "Size (1.5x)".
        /// </summary>
        public override string GetSecondarySkillName() => $"Size ({ScaleSteps[_scaleIndex]:0.0}x)";
    }
}
