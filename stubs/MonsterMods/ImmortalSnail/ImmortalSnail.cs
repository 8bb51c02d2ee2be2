// Stand-in for the Immortal Snail mod: a slow snail that follows one target and kills it on touch.
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace ImmortalSnail
{
    [BepInPlugin("ImmortalSnail", "Immortal Snail", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> configSpeed;

        private void Awake()
        {
            configSpeed = Config.Bind("General", "Speed", 0.5f, "Speed of the snail.");
            EnemyPrefab.Make<SnailAI>("Immortal Snail", false, configSpeed.Value);
        }
    }

    public class SnailAI : EnemyAI
    {
        public override void DoAIInterval()
        {
            if (targetPlayer == null || targetPlayer.isPlayerDead)
            {
                RefreshTargetServerRpc();
            }

            if (targetPlayer != null)
            {
                agent.SetDestination(targetPlayer.transform.position);
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null && player == targetPlayer)
            {
                KillPlayerServerRpc((int)player.playerClientId);
            }
        }

        public void KillPlayerServerRpc(int playerId) => EnemyPrefab.Player(playerId).KillPlayer(Vector3.zero);

        /// <summary>
        /// Like the other Rpc-named methods in this stub, this has no Netcode RPC attribute, so a
        /// call runs only on the calling instance and nothing is sent over the network.
        /// </summary>
        public void RefreshTargetServerRpc()
        {
            PlayerControllerB nearest = EnemyPrefab.Nearest(transform.position, float.MaxValue);
            if (nearest != null)
            {
                RefreshTargetClientRpc((int)nearest.playerClientId);
            }
        }

        public void RefreshTargetClientRpc(int playerId)
        {
            targetPlayer = EnemyPrefab.Player(playerId);
            Debug.Log($"Immortal Snail now follows {targetPlayer.playerUsername}");
        }
    }
}
