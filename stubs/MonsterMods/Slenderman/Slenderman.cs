// Stand-in for the Faceless Stalker mod: stalks one player, vanishes a moment after it appears,
// chases with its own animations and sounds, and kills the haunted player on touch.
using System.Collections;
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace SlendermanMod
{
    /// <summary>
    /// Registers one enemy with a SkinnedMeshRenderer as its mesh; on the server the AI targets the
    /// nearest player and hides the mesh after two seconds, then slides toward that player at 2
    /// units a second and kills them on touch. Methods named as RPCs are plain local calls.
    /// </summary>
    [BepInPlugin("sparble.slendermanmod", "Faceless Stalker", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType SlendermanEnemy;

        private void Awake()
        {
            SlendermanEnemy = EnemyPrefab.Make<SlendermanEnemyAI>("Faceless Stalker", true, 5f, ai => ai.enemyMesh = ai.gameObject.AddComponent<SkinnedMeshRenderer>());
        }
    }

    public class SlendermanEnemyAI : EnemyAI
    {
        public PlayerControllerB hauntingPlayer;
        public Coroutine disappearOnDelayCoroutine;
        public SkinnedMeshRenderer enemyMesh;

        public override void Start()
        {
            base.Start();
            if (IsServer)
            {
                PlayerControllerB target = EnemyPrefab.Nearest(transform.position, float.MaxValue);
                if (target != null)
                {
                    HandleChangeHauntingPlayerClientRpc((int)target.playerClientId);
                }

                disappearOnDelayCoroutine = StartCoroutine(DisappearOnDelay());
            }
        }

        private IEnumerator DisappearOnDelay()
        {
            yield return new WaitForSeconds(2f);
            DisableEnemyMeshClientRpc();
            disappearOnDelayCoroutine = null;
        }

        public override void Update()
        {
            base.Update();
            if (hauntingPlayer != null)
            {
                transform.position = Vector3.MoveTowards(transform.position, hauntingPlayer.transform.position, 2f * Time.deltaTime);
            }
        }

        public override void DoAIInterval()
        {
            if (hauntingPlayer == null || hauntingPlayer.isPlayerDead)
            {
                PlayerControllerB target = EnemyPrefab.Nearest(transform.position, float.MaxValue);
                if (target != null)
                {
                    HandleChangeHauntingPlayerClientRpc((int)target.playerClientId);
                }
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            if (other.GetComponent<PlayerControllerB>() == hauntingPlayer)
            {
                KillHauntedPlayerClientRpc();
            }
        }

        public void HandleChangeHauntingPlayerClientRpc(int playerId)
        {
            hauntingPlayer = targetPlayer = EnemyPrefab.Player(playerId);
            Debug.Log($"Faceless Stalker haunts {hauntingPlayer.playerUsername}");
        }

        public void EnableEnemyMeshEveryoneClientRpc() => enemyMesh.enabled = true;
        public void DisableEnemyMeshClientRpc() => enemyMesh.enabled = false;
        public void AnimStalkingBaseClientRpc() => creatureAnimator.Play("StalkingBase");
        public void StartChaseAnimClientRpc() => creatureAnimator.SetBool("Chasing", true);
        public void StopChaseAnimClientRpc() => creatureAnimator.SetBool("Chasing", false);
        public void PlaySfxClientRpc(string clipName, bool spatial) => creatureSFX.PlayOneShot(EnemyPrefab.Clip(clipName));
        public void MessWithLightsClientRpc() => Debug.Log("Faceless Stalker: the lights flicker");

        public void KillHauntedPlayerClientRpc()
        {
            if (hauntingPlayer != null)
            {
                hauntingPlayer.KillPlayer(Vector3.zero);
            }
        }
    }
}
