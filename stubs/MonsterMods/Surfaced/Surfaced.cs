// Stand-in for the Surfaced mod pack: Bruce the shark, the Bell Crab, the Sea Horse, the Mantis
// Shrimp, Nemo, the Sea Urchin and Scary, each with its own animations, sounds and attacks.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;
using UnityEngine.AI;

namespace Surfaced
{
    /// <summary>
    /// Registers seven enemy types through EnemyPrefab.Make: the Bell Crab gets two snip clips, and
    /// Scary gets a NavMeshAgent on a child Shadow object, held in a new field that hides the base
    /// agent. Each AI is a few lines. It finds the nearest player within a fixed range through
    /// EnemyPrefab.Nearest, then sets a NavMeshAgent destination or moves its transform directly.
    /// In place of effects and particles it deals fixed damage or writes a log line. Methods named
    /// as RPCs or animation events are plain local calls. Nemo always passes a 50 percent chance
    /// and the first buff and debuff names: a success heals 20, capped at 100, and a failure deals
    /// 10 damage.
    /// </summary>
    [BepInPlugin("Surfaced", "Surfaced", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            EnemyPrefab.Make<BruceAI>("Bruce", true, 6.5f);
            EnemyPrefab.Make<BellCrabAI>("Bell Crab", false, 4.5f, ai => ai.SnipSoundClips = new[] { EnemyPrefab.Clip("Snip1"), EnemyPrefab.Clip("Snip2") });
            EnemyPrefab.Make<HorseAI>("Sea Horse", true, 5.5f);
            EnemyPrefab.Make<MantisshrimpAI>("Mantis Shrimp", false, 5f);
            EnemyPrefab.Make<NemoAI>("Nemo", true, 4.5f);
            EnemyPrefab.Make<UrchinAI>("Urchin", false, 3.5f);
            EnemyPrefab.Make<Scary.ScaryAI>("Scary", true, 5.5f, ai =>
            {
                var shadow = new GameObject("Shadow");
                shadow.transform.SetParent(ai.transform);
                ai.agent = shadow.AddComponent<NavMeshAgent>();
                ai.ScareSoundClip = EnemyPrefab.Clip("Scare");
            });
        }
    }

    /// <summary>Chases players in state 1 and carries the body of the one it bit.</summary>
    public class BruceAI : EnemyAI
    {
        public DeadBodyInfo carryingBody;

        public void DoAnimationClientRpc(string animationName) => creatureAnimator.Play(animationName);

        public void KillPlayerServerRpc(int playerId)
        {
            PlayerControllerB player = EnemyPrefab.Player(playerId);
            player.KillPlayer(Vector3.zero);
            carryingBody = player.deadBody;
        }

        public void DropCarriedBody()
        {
            Debug.Log($"Bruce drops the body of {carryingBody.playerScript.playerUsername}");
            carryingBody = null;
        }

        public void PlaySwimSound() => creatureSFX.PlayOneShot(EnemyPrefab.Clip("Swim"));

        public override void Update()
        {
            base.Update();
            if (carryingBody != null)
            {
                carryingBody.transform.position = transform.position;
            }
        }

        public override void DoAIInterval()
        {
            PlayerControllerB prey = EnemyPrefab.Nearest(transform.position, 15f);
            SwitchToBehaviourStateOnLocalClient(prey != null ? 1 : 0);
            if (prey != null)
            {
                agent.SetDestination(prey.transform.position);
            }
        }
    }

    /// <summary>Hides as a bell; once attached to a player it rides on them and snips them.</summary>
    public class BellCrabAI : EnemyAI
    {
        public bool isAttached;
        public AudioClip[] SnipSoundClips;

        public void DoAnimationClientRpc(string animationName) => creatureAnimator.Play(animationName);

        public void HandleGoingFromRunningToIdleServerRpc()
        {
            SwitchToBehaviourStateOnLocalClient(0);
            creatureAnimator.SetInteger("State", 0);
            Debug.Log("Bell Crab hides as a bell");
        }

        public override void Update()
        {
            base.Update();
            if (isAttached && targetPlayer != null)
            {
                transform.position = targetPlayer.transform.position + Vector3.up * 2f;
                targetPlayer.DamagePlayer(1, Vector3.zero);
            }
        }

        public override void DoAIInterval()
        {
            PlayerControllerB player = EnemyPrefab.Nearest(transform.position, 1.5f);
            if (!isAttached && player != null)
            {
                isAttached = true;
                targetPlayer = player;
            }
        }
    }

    /// <summary>Kicks players away with one of three launch forces.</summary>
    public class HorseAI : EnemyAI
    {
        private static readonly float[] LaunchForces = { 10f, 20f, 30f };

        public int launchForceIndex;

        public void PushHorseServerRpc(int playerIdx)
        {
            PlayerControllerB player = EnemyPrefab.Player(playerIdx);
            Vector3 away = player.transform.position - transform.position;
            away.y = 0f;
            player.transform.position += away.normalized * LaunchForces[launchForceIndex];
            Debug.Log($"Sea Horse kicks {player.playerUsername} to {player.transform.position}");
        }

        public override void Update()
        {
            base.Update();
            creatureAnimator.SetFloat("MoveZ", agent.velocity.magnitude);
        }

        public override void DoAIInterval() => agent.SetDestination(transform.position + new Vector3(Random.Range(-8f, 8f), 0f, Random.Range(-8f, 8f)));
    }

    /// <summary>Warns, then punches with a sonic burst.</summary>
    public class MantisshrimpAI : EnemyAI
    {
        public void DoAnimationClientRpc(string animationName) => creatureAnimator.Play(animationName);
        public void DoAnimationBoolClientRpc(string parameter, bool value) => creatureAnimator.SetBool(parameter, value);
        public void EmitPSClientRpc() => Debug.Log("Mantis Shrimp: sonic burst");

        public override void Update()
        {
            base.Update();
            creatureAnimator.SetBool("IsWarning", EnemyPrefab.Nearest(transform.position, 6f) != null);
        }

        public override void DoAIInterval()
        {
            PlayerControllerB player = EnemyPrefab.Nearest(transform.position, 12f);
            if (player != null)
            {
                agent.SetDestination(player.transform.position);
            }
        }
    }

    /// <summary>Honks and gives nearby players a random buff (healing) or debuff (damage).</summary>
    public class NemoAI : EnemyAI
    {
        private static readonly string[] PositiveEffects = { "Heal", "Speed", "Stamina", "Jump", "Armor", "Luck" };
        private static readonly string[] NegativeEffects = { "Drunk", "Slow", "Blind", "Weak", "Shaky", "Dizzy", "Heavy", "Poison" };

        public void ExecuteNegativeOrPositiveEffectServerRpc(int playerIdx, int posIdx, int negIdx, int chance)
        {
            PlayerControllerB player = EnemyPrefab.Player(playerIdx);
            if (Random.Range(0, 100) < chance)
            {
                player.health = System.Math.Min(100, player.health + 20);
                Debug.Log($"Nemo gives {player.playerUsername} {PositiveEffects[posIdx]} (health {player.health})");
            }
            else
            {
                Debug.Log($"Nemo gives {player.playerUsername} {NegativeEffects[negIdx]}");
                player.DamagePlayer(10, Vector3.zero);
            }
        }

        public void HonkHornAnimationEvent() => creatureSFX.PlayOneShot(EnemyPrefab.Clip("Horn"));

        public override void Update()
        {
            base.Update();
            transform.eulerAngles += new Vector3(0f, 90f * Time.deltaTime, 0f);
        }

        public override void DoAIInterval()
        {
            PlayerControllerB player = EnemyPrefab.Nearest(transform.position, 6f);
            if (player != null)
            {
                ExecuteNegativeOrPositiveEffectServerRpc((int)player.playerClientId, 0, 0, 50);
            }
        }
    }

    /// <summary>Rolls toward players, stabs with its spikes and hurts whoever touches it.</summary>
    public class UrchinAI : EnemyAI
    {
        public Vector3 initialSpawnScale;

        public override void Start()
        {
            base.Start();
            initialSpawnScale = transform.localScale;
        }

        public void UrchinAttackServerRpc() => creatureAnimator.Play("SpikeAttack");

        public void SyncTransformScaleClientRpc(Vector3 scale) => transform.localScale = scale;

        public override void OnCollideWithPlayer(Collider other)
        {
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null)
            {
                player.DamagePlayer(20, Vector3.zero);
            }
        }

        public override void Update()
        {
            base.Update();
            transform.eulerAngles += new Vector3(0f, 45f * Time.deltaTime, 0f);
        }

        public override void DoAIInterval()
        {
            PlayerControllerB player = EnemyPrefab.Nearest(transform.position, 20f);
            if (player != null)
            {
                agent.SetDestination(player.transform.position);
            }
        }
    }
}

namespace Scary
{
    /// <summary>Lures players with sounds while its shadow, moved by its own agent, hunts them.</summary>
    public class ScaryAI : EnemyAI
    {
        public new NavMeshAgent agent;
        public AudioClip ScareSoundClip;

        public void EmitPSClientRpc() => Debug.Log("Scary: jumpscare");

        public void PlayLureSound() => creatureVoice.PlayOneShot(EnemyPrefab.Clip("Lure"));

        public override void Update()
        {
            base.Update();
            if (targetPlayer != null)
            {
                agent.SetDestination(targetPlayer.transform.position);
            }
        }

        public override void DoAIInterval() => targetPlayer = EnemyPrefab.Nearest(transform.position, 30f);
    }
}
