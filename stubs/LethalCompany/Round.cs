// Stand-in for the game's player, round and level types. Killing or damaging a player changes
// its state; another client's player is damaged through the server RPC, which reaches its owner.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public ulong playerClientId;
        public ulong actualClientId;
        public bool inSpecialAnimation;
        public DeadBodyInfo deadBody;

        public void KillPlayer(Vector3 bodyVelocity)
        {
            if (isPlayerDead)
            {
                return;
            }

            isPlayerDead = true;
            health = 0;
            var body = new GameObject($"{playerUsername} (body)");
            body.transform.position = transform.position;
            deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
            deadBody.bodyVelocity = bodyVelocity;
            Debug.Log($"{playerUsername} was killed (body velocity {bodyVelocity})");
        }

        /// <summary>
        /// Unlike the game, whose DamagePlayer returns early unless this client owns the player,
        /// this stub applies the damage on whichever instance calls it.
        /// </summary>
        public void DamagePlayer(int damageNumber, Vector3 force)
        {
            if (isPlayerDead)
            {
                return;
            }

            health -= damageNumber;
            Debug.Log($"{playerUsername} took {damageNumber} damage (health {health})");
            if (health <= 0)
            {
                KillPlayer(force);
            }
        }

        /// <summary>
        /// In this stub it runs on the caller rather than on the server, and playerWhoHit is
        /// ignored.
        /// </summary>
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) => DamagePlayer(damageAmount, hitDirection);
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public Vector3 bodyVelocity;
}

public class SelectableLevel
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}
