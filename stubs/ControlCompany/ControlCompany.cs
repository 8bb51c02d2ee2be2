// Stand-in for the ControlCompany mod: its plug-in, enemy configuration, spawn lists and the
// controllers through which a player drives a spawned enemy. The public Press/Release/SetMoveInput/
// ToggleAIControl methods stand for its input bindings.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ControlCompany.Core.Config;
using ControlCompany.Core.Enemy;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompany
{
    [BepInPlugin("ControlCompany.ControlCompany", "ControlCompany", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new GameObject("ControlCenter").AddComponent<Core.ControlCenter>();
    }
}

namespace ControlCompany.Core.Config
{
    public class EnemyAttributes
    {
        public string EnemyName { get; set; }
        public float WalkSpeed { get; set; } = 3.5f;
        public float RunSpeed { get; set; } = 7f;
        public float CamDistance { get; set; } = -3.5f;
        public float CamHeight { get; set; } = 2f;
        public bool PlayerControlsRotation { get; set; } = true;
        public bool UseLerpRotation { get; set; } = true;
        public Vector3 EnemyPositionOffset { get; set; }
    }

    public static class EnemyConfiguration
    {
        /// <summary>Only the base game's own enemies are allowlisted.</summary>
        public static bool IsEnemyAllowlisted(this EnemyAI enemyAI) => enemyAI != null && enemyAI.GetType().Assembly == typeof(EnemyAI).Assembly;

        public static EnemyAttributes GetEnemyAttributes(this EnemyAI enemyAI)
        {
            NavMeshAgent agent = enemyAI.GetComponentInChildren<NavMeshAgent>();
            float speed = agent != null ? agent.speed : 3.5f;
            return new EnemyAttributes { EnemyName = enemyAI.GetEnemyName(), WalkSpeed = speed, RunSpeed = speed * 2f };
        }

        public static string GetEnemyName(this EnemyAI enemyAI) => enemyAI.enemyType != null ? enemyAI.enemyType.enemyName : enemyAI.GetType().Name;
    }
}

namespace ControlCompany.Core.Enemy
{
    public class ControllableEnemy
    {
        public string EnemyName { get; private set; }
        public GameObject EnemyPrefab { get; private set; }

        public static ControllableEnemy FromSpawnableEnemy(SpawnableEnemyWithRarity spawnableEnemy)
        {
            GameObject prefab = spawnableEnemy.enemyType.enemyPrefab;
            EnemyAI enemyAI = prefab != null ? prefab.GetComponentInChildren<EnemyAI>() : null;
            return new ControllableEnemy { EnemyName = enemyAI != null ? enemyAI.GetEnemyName() : spawnableEnemy.enemyType.enemyName, EnemyPrefab = prefab };
        }
    }
}

namespace ControlCompany.Core
{
    public class ControlCenter : MonoBehaviour
    {
        public static ControlCenter Instance;

        private List<ControllableEnemy> indoorEnemiesOfLevel = new List<ControllableEnemy>();
        private List<ControllableEnemy> outdoorEnemiesOfLevel = new List<ControllableEnemy>();
        private List<ControllableEnemy> allIndoorEnemies = new List<ControllableEnemy>();
        private List<ControllableEnemy> allOutdoorEnemies = new List<ControllableEnemy>();
#pragma warning disable CS0169 // Set by ControlCompany's ghost as it walks in and out; the stand-in world has no indoors.
        private bool isGhostIndoors;
#pragma warning restore CS0169

        private void Awake() => Instance = this;

        public PlayerControllerB GetHostPlayer() => StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(p => p != null && p.actualClientId == 0);

        /// <summary>Fills the spawn lists with the allowlisted enemies of the current and all levels.</summary>
        public void StartOfRoundInitialization()
        {
            foreach (List<ControllableEnemy> list in new[] { indoorEnemiesOfLevel, outdoorEnemiesOfLevel, allIndoorEnemies, allOutdoorEnemies })
            {
                list.Clear();
            }

            foreach (SelectableLevel level in StartOfRound.Instance.levels ?? new SelectableLevel[0])
            {
                bool current = level == StartOfRound.Instance.currentLevel;
                AddAllowlisted(level.Enemies, allIndoorEnemies, current ? indoorEnemiesOfLevel : null);
                AddAllowlisted(level.OutsideEnemies.Concat(level.DaytimeEnemies), allOutdoorEnemies, current ? outdoorEnemiesOfLevel : null);
            }
        }

        private static void AddAllowlisted(IEnumerable<SpawnableEnemyWithRarity> spawnables, params List<ControllableEnemy>[] lists)
        {
            foreach (SpawnableEnemyWithRarity spawnable in spawnables)
            {
                EnemyAI enemyAI = spawnable.enemyType?.enemyPrefab?.GetComponentInChildren<EnemyAI>();
                if (enemyAI == null || !enemyAI.IsEnemyAllowlisted())
                {
                    continue;
                }

                ControllableEnemy enemy = ControllableEnemy.FromSpawnableEnemy(spawnable);
                foreach (List<ControllableEnemy> list in lists.Where(l => l != null && l.All(e => e.EnemyPrefab != enemy.EnemyPrefab)))
                {
                    list.Add(enemy);
                }
            }
        }

        /// <summary>
        /// Spawns the enemy at the pose; an allowlisted one gets a controller for the host player.
        /// </summary>
        public EnemyController SpawnControllableEnemy(ControllableEnemy enemy, Vector3 position, Quaternion rotation)
        {
            GameObject enemyObject = Instantiate(enemy.EnemyPrefab, position, rotation);
            enemyObject.GetComponent<NetworkObject>().Spawn(true);
            EnemyAI enemyAI = enemyObject.GetComponentInChildren<EnemyAI>();
            if (enemyAI == null || !enemyAI.IsEnemyAllowlisted())
            {
                return null;
            }

            var controller = new GameObject($"{GetHostPlayer()?.playerUsername} controlling {enemy.EnemyName}").AddComponent<EnemyAIController>();
            controller.InitializeEnemyController(enemyObject);
            return controller;
        }
    }

    public class CustomPlayerController : MonoBehaviour
    {
        protected CharacterController characterController;
        private float walkSpeed = 3.5f;
        private float runSpeed = 7f;

        public float WalkSpeed { get => walkSpeed; set => walkSpeed = value; }
        public float RunSpeed { get => runSpeed; set => runSpeed = value; }
        public Vector3 MoveInput { get; private set; }
        public bool SprintInput { get; private set; }

        public void SetMoveInput(Vector3 direction, bool sprint)
        {
            MoveInput = direction;
            SprintInput = sprint;
        }

        protected virtual void Awake() => characterController = gameObject.AddComponent<CharacterController>();

        protected virtual void LateUpdate() => Move();

        protected virtual void Move() => characterController.Move(MoveInput.normalized * (SprintInput ? runSpeed : walkSpeed) * Time.deltaTime);
    }

    public class EnemyController : CustomPlayerController
    {
        protected bool isAIControlled;
        protected GameObject enemyGameObject;

        public virtual void InitializeEnemyController(GameObject enemyGameObject)
        {
            this.enemyGameObject = enemyGameObject;
            transform.position = enemyGameObject.transform.position;
        }

        public virtual bool CanControlEnemy() => enemyGameObject != null;

        protected virtual void ToggleAIControlTrue() => isAIControlled = true;
        protected virtual void ToggleAIControlFalse() => isAIControlled = false;
        protected virtual void UsePrimarySkillAction() => Debug.Log($"{name}: no primary skill");
        protected virtual void ReleasePrimarySkillAction() { }
        protected virtual void UseSecondarySkillAction() => Debug.Log($"{name}: no secondary skill");
        protected virtual void ReleaseSecondarySkillAction() { }
        public virtual string GetPrimarySkillName() => string.Empty;
        public virtual string GetSecondarySkillName() => string.Empty;

        public virtual void DestroyAndCleanUp()
        {
            if (enemyGameObject != null)
            {
                Destroy(enemyGameObject);
            }

            Destroy(gameObject);
        }

        public void PressPrimarySkill() => Use(UsePrimarySkillAction);
        public void ReleasePrimarySkill() => Use(ReleasePrimarySkillAction);
        public void PressSecondarySkill() => Use(UseSecondarySkillAction);
        public void ReleaseSecondarySkill() => Use(ReleaseSecondarySkillAction);

        public void ToggleAIControl() => Use(isAIControlled ? (System.Action)ToggleAIControlFalse : ToggleAIControlTrue);

        private void Use(System.Action action)
        {
            if (CanControlEnemy())
            {
                action();
            }
        }
    }

    public class EnemyAIController : EnemyController
    {
        private EnemyAI enemyAI;
        private NavMeshAgent enemyAIAgent;
        private float originalAgentSpeed;
        private float originalAgentAngularSpeed;

        public override void InitializeEnemyController(GameObject enemyGameObject)
        {
            base.InitializeEnemyController(enemyGameObject);
            enemyAI = enemyGameObject.GetComponentInChildren<EnemyAI>();
            enemyAIAgent = enemyGameObject.GetComponentInChildren<NavMeshAgent>();
            if (enemyAIAgent != null)
            {
                originalAgentSpeed = enemyAIAgent.speed;
                originalAgentAngularSpeed = enemyAIAgent.angularSpeed;
            }

            EnemyAttributes attributes = enemyAI.GetEnemyAttributes();
            WalkSpeed = attributes.WalkSpeed;
            RunSpeed = attributes.RunSpeed;
            ToggleAIControlFalse();
        }

        /// <summary>While the player is in control, the enemy follows the controller's movement.</summary>
        protected override void LateUpdate()
        {
            if (enemyGameObject == null || isAIControlled)
            {
                return;
            }

            Vector3 before = transform.position;
            base.LateUpdate();
            enemyGameObject.transform.position += transform.position - before;
        }

        protected override void Move() => base.Move();

        public override bool CanControlEnemy() => base.CanControlEnemy() && enemyAI != null && !enemyAI.isEnemyDead;

        protected override void ToggleAIControlTrue()
        {
            base.ToggleAIControlTrue();
            if (enemyAIAgent != null)
            {
                enemyAIAgent.isStopped = false;
                enemyAIAgent.speed = originalAgentSpeed;
            }

            Debug.Log($"{name}: AI in control");
        }

        protected override void ToggleAIControlFalse()
        {
            base.ToggleAIControlFalse();
            if (enemyAIAgent != null)
            {
                enemyAIAgent.isStopped = true;
            }

            Debug.Log($"{name}: player in control");
        }

        protected override void UseSecondarySkillAction() => base.UseSecondarySkillAction();

        public override string GetSecondarySkillName() => base.GetSecondarySkillName();
    }
}
