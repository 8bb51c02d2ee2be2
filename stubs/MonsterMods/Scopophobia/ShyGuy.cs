// Stand-in for the Scopophobia mod (Shy Guy): calm until a player comes near, then enraged, runs
// at that player and kills it on touch; it sits, bashes doors and can pry the ship door open.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace Scopophobia
{
    [BepInPlugin("Scopophobia", "Scopophobia", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => EnemyPrefab.Make<ShyGuy.AI.ShyGuyAI>("Shy guy", false, 4.5f);
    }
}

namespace ShyGuy.AI
{
    public class ShyGuyAI : EnemyAI
    {
        /// <summary>Where the ship's door stands in the stand-in world.</summary>
        public static readonly Vector3 ShipDoorPosition = new Vector3(0f, 0f, -30f);

        public bool inKillAnimation;
        public bool sitting;
        public bool pryingOpenDoor;
        private float _pryDoneAt;

        /// <summary>
        /// Nothing marks this as a Netcode RPC, so the kill and the reset of inKillAnimation both
        /// run at once on the calling instance and nothing is sent to the server.
        /// </summary>
        public void KillPlayerServerRpc(int playerId)
        {
            EnemyPrefab.Player(playerId).KillPlayer(Vector3.zero);
            inKillAnimation = false;
        }

        public void SitDown()
        {
            sitting = true;
            creatureAnimator.SetBool("Sitting", true);
        }

        public void BeginPryOpenDoor()
        {
            pryingOpenDoor = true;
            _pryDoneAt = Time.time + 2f;
            Debug.Log("Shy Guy starts prying the ship door open");
        }

        public void BashDoor() => Debug.Log($"Shy Guy bashes the door nearest to {transform.position}");

        public bool IsNearShipDoor() => Vector3.Distance(transform.position, ShipDoorPosition) <= 3f;

        public bool CanStartPrying() => currentBehaviourStateIndex == 2 && !pryingOpenDoor;

        public override void Update()
        {
            base.Update();
            if (pryingOpenDoor && Time.time >= _pryDoneAt)
            {
                pryingOpenDoor = false;
                Debug.Log("Shy Guy pried the ship door open");
            }
            else if (currentBehaviourStateIndex == 2 && targetPlayer != null)
            {
                transform.position = Vector3.MoveTowards(transform.position, targetPlayer.transform.position, 15f * Time.deltaTime);
            }
        }

        public override void DoAIInterval()
        {
            PlayerControllerB seen = EnemyPrefab.Nearest(transform.position, 10f);
            if (currentBehaviourStateIndex != 2 && seen != null)
            {
                targetPlayer = seen;
                SwitchToBehaviourState(2);
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (currentBehaviourStateIndex == 2 && player != null && player == targetPlayer && !inKillAnimation)
            {
                inKillAnimation = true;
                KillPlayerServerRpc((int)player.playerClientId);
            }
        }
    }
}
