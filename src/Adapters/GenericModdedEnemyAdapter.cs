
/*
 * Gives player control to modded enemies that have no dedicated adapter. While the player controls
 * a living enemy, each late update freezes its nav agent and ticks host sync every 0.08 seconds.
 * When AI control comes back, the agent is restored with the controller's original speeds. Primary
 * input steps through behaviour states, and secondary holds state 1 while pressed and returns to 0
 * on release.
 */
namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// Physics sync and debug state cycling for modded enemies without a custom adapter.
    /// </summary>
    public class GenericModdedEnemyAdapter : ModdedEnemyAdapter
    {
        private float _syncTimer;
        private int _cycledState;

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
            {
                return;
            }

            Core.EnemySyncHelper.FreezeAgent(Agent);
            Core.EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null)
            {
                return;
            }

            float speed = Core.ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
            float angular = Core.ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            Core.EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, speed, angular);
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null)
            {
                return;
            }

            // When the state array is null or empty, 3 states are assumed. For example, with 4
            // states the sequence is 0 → 1 → 2 → 3 → 0.
            int stateCount = EnemyAI.enemyBehaviourStates != null && EnemyAI.enemyBehaviourStates.Length > 0
                ? EnemyAI.enemyBehaviourStates.Length
                : 3;
            _cycledState = (_cycledState + 1) % stateCount;
            EnemyAI.SwitchToBehaviourState(_cycledState);
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null)
            {
                return;
            }

            // Press and release also set the counter, so the next primary press continues from 1
            // or from 0.
            _cycledState = 1;
            EnemyAI.SwitchToBehaviourState(1);
        }

        public override void OnSecondaryUp()
        {
            if (EnemyAI == null)
            {
                return;
            }

            _cycledState = 0;
            EnemyAI.SwitchToBehaviourState(0);
        }

        public override string GetPrimarySkillName() => $"Cycle AI State ({_cycledState})";
        public override string GetSecondarySkillName() => "(HOLD) AI State 1";
    }
}
