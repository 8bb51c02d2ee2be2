// Stand-in for the Herobrine mod: haunts one player, shows itself only to them, follows them and
// kills them on touch; it disturbs the lights of the facility.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;
using UnityEngine.Animations;

namespace Kittenji.HerobrineMod
{
    [BepInPlugin("Kittenji.HerobrineMod", "Herobrine", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType EnemyDef { get; private set; }

        private void Awake()
        {
            EnemyDef = EnemyPrefab.Make<HerobrineAI>("Herobrine", true, 5.3f, ai =>
            {
                var body = new GameObject("Body");
                body.transform.SetParent(ai.transform);
                ai.MainRenderer = body.AddComponent<SkinnedMeshRenderer>();
                ai.EntityLookAt = body.AddComponent<LookAtConstraint>();
                ai.HitAudioClips = new[] { EnemyPrefab.Clip("Hit1"), EnemyPrefab.Clip("Hit2") };
            });
        }
    }

    public class HerobrineAI : EnemyAI
    {
        public bool IsInitialized;
        public LookAtConstraint EntityLookAt;
        public SkinnedMeshRenderer MainRenderer;
        public PlayerControllerB hauntingPlayer;
        public Vector4 AgentSpeeds = new Vector4(5.3f, 8f, 0f, 0f);
        public AudioClip[] HitAudioClips;

        public override void Start()
        {
            base.Start();
            if (IsServer)
            {
                PlayerControllerB target = EnemyPrefab.Nearest(transform.position, float.MaxValue);
                if (target != null)
                {
                    SyncNewTargetClientRpc((int)target.playerClientId, false);
                    transform.position = target.transform.position - Vector3.forward * 15f;
                }

                IsInitialized = true;
            }
        }

        public override void Update()
        {
            base.Update();
            SetEnemyVisible(hauntingPlayer != null && hauntingPlayer == GameNetworkManager.Instance.localPlayerController);
        }

        public override void DoAIInterval()
        {
            if (hauntingPlayer != null)
            {
                agent.SetDestination(hauntingPlayer.transform.position);
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null && player == hauntingPlayer)
            {
                player.KillPlayer(Vector3.zero);
            }
        }

        public void SetEnemyVisible(bool visible) => MainRenderer.enabled = visible;

        /// <summary>
        /// Nothing marks this as a Netcode RPC, so the call from the server's Start sets the
        /// haunted player and the visibility only on the server's own instance, and no client
        /// receives it.
        /// </summary>
        public void SyncNewTargetClientRpc(int playerId, bool isRequest)
        {
            hauntingPlayer = targetPlayer = EnemyPrefab.Player(playerId);
            EntityLookAt.enabled = true;
            SetEnemyVisible(hauntingPlayer == GameNetworkManager.Instance.localPlayerController);
            Debug.Log($"Herobrine haunts {hauntingPlayer.playerUsername}");
        }

        public void MessWithLightsClientRpc() => Debug.Log("Herobrine: the lights flicker");

        public void FlipLightsBreakerClientRpc() => Debug.Log("Herobrine: the breaker flips, the lights go out");
    }
}
