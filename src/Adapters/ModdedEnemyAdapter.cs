/*
 * Base component that ties one enemy to its controller and defines the hooks that subclasses
 * override for control changes, frame updates and skill buttons. Bind must come first: it fills
 * the references and registers the adapter with ControlledEnemyTracker, which the patches query.
 * Subclasses call the base hooks before their own logic, because those hooks keep IsAIControlled
 * current and freeze the agent.
 */
using ControlCompanyModdedMonsters.Core;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompanyModdedMonsters.Adapters;

public abstract class ModdedEnemyAdapter : MonoBehaviour
{
    public EnemyAI EnemyAI { get; private set; }
    public GameObject EnemyGameObject { get; private set; }
    public object EnemyAIController { get; private set; }
    public NavMeshAgent Agent { get; private set; }
    public Vector3 SpawnPosition { get; private set; }
    public Quaternion SpawnRotation { get; private set; }
    public bool IsAIControlled { get; private set; }
    public bool AllowOwnershipTransfer { get; protected set; }

    public void Bind(EnemyAI enemyAI, object controller, GameObject enemyGameObject, Vector3 spawnPosition, Quaternion spawnRotation)
    {
        EnemyAI = enemyAI;
        EnemyAIController = controller;
        EnemyGameObject = enemyGameObject;
        // Takes the controller's agent when the bridge returns one, and otherwise searches the
        // enemy object's children. Either way the result can be null, and it is passed unchanged
        // to FreezeAgent and RestoreAgent.
        Agent = ControlCompanyBridge.GetEnemyAIAgent(controller) ?? (enemyGameObject != null ? enemyGameObject.GetComponentInChildren<NavMeshAgent>() : null);
        SpawnPosition = spawnPosition;
        SpawnRotation = spawnRotation;
        IsAIControlled = ControlCompanyBridge.IsAIControlled(controller);
        ControlledEnemyTracker.Register(enemyAI, this);
    }

    public virtual void OnInitialized()
    {
        IsAIControlled = ControlCompanyBridge.IsAIControlled(EnemyAIController);
        if (EnemyAI != null)
        {
            EnemyAI.ventAnimationFinished = true;
        }

        if (!IsAIControlled)
        {
            EnemySyncHelper.FreezeAgent(Agent);
        }
    }

    public virtual void OnLateUpdate()
    {
        // Re-read every frame, so subclasses that check IsAIControlled after base.OnLateUpdate see
        // the controller's current mode.
        IsAIControlled = ControlCompanyBridge.IsAIControlled(EnemyAIController);
    }

    public virtual bool CanMove()
    {
        return true;
    }

    public virtual bool CanControlEnemy(bool baseResult)
    {
        return baseResult;
    }

    public virtual void OnEnableAI()
    {
        IsAIControlled = true;
    }

    public virtual void OnDisableAI()
    {
        IsAIControlled = false;
        // Handing control to the player also blocks ownership transfer and stops the agent.
        AllowOwnershipTransfer = false;
        EnemySyncHelper.FreezeAgent(Agent);
    }

    public virtual void OnPrimaryDown()
    {
    }

    public virtual void OnPrimaryUp()
    {
    }

    public virtual void OnSecondaryDown()
    {
    }

    public virtual void OnSecondaryUp()
    {
    }

    public virtual string GetPrimarySkillName()
    {
        return string.Empty;
    }

    public virtual string GetSecondarySkillName()
    {
        return string.Empty;
    }

    public virtual void OnCleanUp()
    {
        // Both cleanup and destruction unregister, so either path removes the enemy from the
        // tracker.
        ControlledEnemyTracker.Unregister(EnemyAI);
    }

    protected virtual void OnDestroy()
    {
        ControlledEnemyTracker.Unregister(EnemyAI);
    }
}
