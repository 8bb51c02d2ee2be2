/*
 * Drives a Scary enemy, which has a second NavMeshAgent read from its own "agent" field in
 * addition to the adapter's Agent. Both agents are handled at every transition. Under player
 * control, initialization freezes the second one, and each late update freezes both and ticks the
 * host sync. OnDisableAI freezes the second one again. OnEnableAI restores both at the enemy's
 * position with the same recorded speeds. The primary button plays the scare effect and sound,
 * then kills the nearest living player within 3.5 m. The secondary button plays the lure sound.
 */
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public class ScaryAdapter : ModdedEnemyAdapter
    {
        /// <summary>
        /// Holds time between host sync ticks and persists across frames, like the other adapters.
        /// </summary>
        private float _syncTimer;

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes("Scary", 5.5f, 11.5f, -3.4f, 2.0f, playerControlsRotation: true, useLerpRotation: true);
        }

        public override void OnInitialized()
        {
            base.OnInitialized();
            if (EnemyAI != null && !IsAIControlled)
            {
                // Only the reflected agent is frozen here; the adapter's own Agent is first
                // handled in OnLateUpdate.
                EnemySyncHelper.FreezeAgent(SurfacedReflection.GetScaryShadowedAgent(EnemyAI));
            }
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
                return;

            EnemySyncHelper.FreezeAgent(Agent);
            // Both agents are passed every frame while player-controlled, not only once.
            EnemySyncHelper.FreezeAgent(SurfacedReflection.GetScaryShadowedAgent(EnemyAI));
            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnDisableAI()
        {
            base.OnDisableAI();
            if (EnemyAI == null) return;
            // Runs after base.OnDisableAI and also covers the reflected agent.
            EnemySyncHelper.FreezeAgent(SurfacedReflection.GetScaryShadowedAgent(EnemyAI));
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;
            float speed = ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
            // Speeds are read once and applied to both agents, so they end up with identical
            // settings.
            float angSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, speed, angSpeed);
            EnemySyncHelper.RestoreAgent(SurfacedReflection.GetScaryShadowedAgent(EnemyAI), EnemyAI.transform.position, speed, angSpeed);
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            // Invokes the jumpscare visual and sound
            SurfacedReflection.InvokeScaryEmitPS(EnemyAI);
            // Returns null if the ScareSoundClip field was not resolved, and then no sound plays.
            AudioClip scareClip = SurfacedReflection.GetScaryScareClip(EnemyAI);
            if (EnemyAI.creatureSFX != null && scareClip != null)
            {
                EnemyAI.creatureSFX.PlayOneShot(scareClip);
            }

            PlayerControllerB target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 3.5f, ignoreInSpecialAnimation: true);
            if (target != null)
            {
                // Horizontal push length 20, then the height is overwritten: a target 3 m due east
                // gives (20, 0, 0), which becomes (20, 10, 0). If the target sits higher, the
                // horizontal part becomes shorter than 20.
                Vector3 knock = (target.transform.position - EnemyAI.transform.position).normalized * 20f;
                knock.y = 10f;
                EnemySyncHelper.KillPlayerHostSafe(target, knock);
            }
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;
            SurfacedReflection.InvokeScaryPlayLureSound(EnemyAI);
        }

        public override string GetPrimarySkillName() => "Jumpscare / Strike";
        public override string GetSecondarySkillName() => "Play Lure Sound";
    }
}
