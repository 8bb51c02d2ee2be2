// Stand-in for the game's EnemyAI base class and its collision detection. The owner runs the AI
// interval; other peers ease toward the last synced position, as the game does.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyBehaviourState
{
    public string name;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public int currentBehaviourStateIndex;
    public bool ventAnimationFinished;
    public bool isEnemyDead;
    public PlayerControllerB targetPlayer;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Vector3 serverPosition;
    public float AIIntervalTime = 0.2f;
    private float targetYRotation;
    private float updateDestinationInterval;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = transform.position;
        targetYRotation = transform.eulerAngles.y;
    }

    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }

        if (!IsOwner)
        {
            transform.position = Vector3.Lerp(transform.position, serverPosition, Time.deltaTime * 8f);
            Vector3 euler = transform.eulerAngles;
            euler.y = Mathf.LerpAngle(euler.y, targetYRotation, Time.deltaTime * 8f);
            transform.eulerAngles = euler;
            return;
        }

        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    /// <summary>
    /// These RPC-named methods are plain local calls in this stub, so a state switch or ownership
    /// change happens only on the calling instance; in the game they are Netcode RPCs that reach
    /// the server or every client.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourClientRpc(stateIndex);

    public void SwitchToBehaviourClientRpc(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        Debug.Log($"{enemyType?.enemyName ?? name}: behaviour state {stateIndex}");
    }

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => ChangeEnemyOwnerServerRpc(newOwnerClientId);

    public void ChangeEnemyOwnerServerRpc(ulong clientId) => NetworkObject?.ChangeOwnership(clientId);

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
        targetYRotation = transform.eulerAngles.y;
    }
}

/// <summary>
/// The game's trigger on an enemy's body: every frame it reports each living, controlled player
/// within touch range to the enemy's OnCollideWithPlayer with that player's collider.
/// </summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public float touchRange = 1.5f;

    /// <summary>
    /// The game reports touches from trigger contacts in OnTriggerStay; this stub instead checks
    /// every player's distance each frame.
    /// </summary>
    private void Update()
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (mainScript == null || mainScript.isEnemyDead || players == null)
        {
            return;
        }

        foreach (PlayerControllerB player in players)
        {
            if (player != null && player.isPlayerControlled && !player.isPlayerDead &&
                Vector3.Distance(player.transform.position, mainScript.transform.position) <= touchRange)
            {
                mainScript.OnCollideWithPlayer(player.GetComponent<Collider>());
            }
        }
    }
}
