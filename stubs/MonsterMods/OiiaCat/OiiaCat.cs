// Stand-in for the OIIA Cat mod: a cat that spins on the spot, sings and wanders; its explosion
// hurts the players around it.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace OiiaCat
{
    [BepInPlugin("Luxciano32.OiiaCat", "OIIA Cat", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => EnemyPrefab.Make<OiiaCatAI>("OIIA Cat", true, 5.5f);
    }

    public class OiiaCatAI : EnemyAI
    {
        public void PlaySong() => creatureVoice.PlayOneShot(EnemyPrefab.Clip("OIIA song"));

        /// <summary>
        /// Nothing marks this as a Netcode RPC, so the animation plays only on the instance that
        /// calls it, whereas a Netcode ClientRpc runs on every client.
        /// </summary>
        public void DoAnimationClientRpc(string animationName) => creatureAnimator.Play(animationName);

        public void SpawnFartSound() => creatureSFX.PlayOneShot(EnemyPrefab.Clip("Fart"));

        public void TriggerExplosionFromAnimation()
        {
            Debug.Log("OIIA Cat explodes");
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                Vector3 away = player.transform.position - transform.position;
                if (!player.isPlayerDead && away.magnitude <= 5f)
                {
                    player.DamagePlayer(50, away.normalized * 10f);
                }
            }
        }

        public override void Update()
        {
            base.Update();
            transform.eulerAngles += new Vector3(0f, 360f * Time.deltaTime, 0f);
        }

        public override void DoAIInterval() => agent.SetDestination(transform.position + new Vector3(Random.Range(-5f, 5f), 0f, Random.Range(-5f, 5f)));
    }
}
