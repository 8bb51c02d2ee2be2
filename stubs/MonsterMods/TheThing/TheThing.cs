// Stand-in for The Thing mod: creeps toward the nearest player.
using BepInEx;
using MonsterMods;
using UnityEngine;

namespace TheThing
{
    /// <summary>
    /// Registers an AI sliding toward the nearest player at 3 units/s.
    /// </summary>
    [BepInPlugin("wexop.the_thing", "The Thing", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => EnemyPrefab.Make<Scripts.ThingEnemyAI>("The Thing", false, 5f);
    }
}

namespace TheThing.Scripts
{
    public class ThingEnemyAI : EnemyAI
    {
        public override void Update()
        {
            base.Update();
            if (targetPlayer != null)
            {
                transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, 3f * Time.deltaTime);
            }
        }

        public override void DoAIInterval() => targetPlayer = EnemyPrefab.Nearest(transform.position, float.MaxValue);
    }
}
