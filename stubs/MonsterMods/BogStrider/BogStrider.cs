// Stand-in for another mod's monster that this plug-in has no adapter for: a strider with four
// behaviour states that walks toward the nearest player.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace BogStrider
{
    [BepInPlugin("MonsterMods.BogStrider", "Bog Strider", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => EnemyPrefab.Make<BogStriderAI>("Bog Strider", true, 3f, ai => ai.enemyBehaviourStates = new[]
        {
            new EnemyBehaviourState { name = "Wandering" },
            new EnemyBehaviourState { name = "Stalking" },
            new EnemyBehaviourState { name = "Lunging" },
            new EnemyBehaviourState { name = "Resting" },
        });
    }

    public class BogStriderAI : EnemyAI
    {
        public override void DoAIInterval()
        {
            PlayerControllerB nearest = EnemyPrefab.Nearest(transform.position, float.MaxValue);
            if (nearest != null)
            {
                agent.SetDestination(nearest.transform.position);
            }
        }
    }
}
