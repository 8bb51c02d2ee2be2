using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompanyModdedMonsters.Core;

/// <summary>
/// Agent, position sync and player helpers shared by the adapters. Every method accepts nulls and
/// then does nothing or finds nothing.
/// </summary>
public static class EnemySyncHelper
{
    /// <summary>
    /// Stops the agent where it stands, so it cannot move the body against the player's input.
    /// </summary>
    public static void FreezeAgent(NavMeshAgent? agent)
    {
        if (agent == null)
        {
            return;
        }

        agent.isStopped = true;
        agent.velocity = Vector3.zero;
    }

    public static void RestoreAgent(NavMeshAgent? agent, Vector3 position, float speed, float angularSpeed)
    {
        if (agent == null)
        {
            return;
        }

        agent.enabled = true;
        agent.Warp(position);
        agent.speed = speed;
        agent.angularSpeed = angularSpeed;
        agent.isStopped = false;
    }

    /// <summary>
    /// On the server, adds this frame's time to the timer and syncs the pose to clients once it
    /// reaches the interval, then starts the timer again.
    /// </summary>
    public static void TickHostSync(EnemyAI? enemyAI, ref float timer, float interval)
    {
        if (enemyAI == null || !enemyAI.IsServer)
        {
            return;
        }

        timer += Time.deltaTime;
        if (timer < interval)
        {
            return;
        }

        timer = 0f;
        enemyAI.SyncPositionToClients();
    }

    public static void ForceSyncTransform(EnemyAI? enemyAI)
    {
        if (enemyAI != null)
        {
            enemyAI.SyncPositionToClients();
        }
    }

    /// <summary>
    /// The nearest living, controlled player within the radius, or null.
    /// </summary>
    public static PlayerControllerB? FindNearestLivingPlayer(Vector3 position, float radius, bool ignoreLocalPlayer = true, bool ignoreInSpecialAnimation = false)
    {
        PlayerControllerB? nearest = null;
        float nearestDistance = radius;
        foreach (PlayerControllerB player in LivingPlayers(ignoreLocalPlayer))
        {
            float distance = Vector3.Distance(position, player.transform.position);
            if (distance <= nearestDistance && !(ignoreInSpecialAnimation && player.inSpecialAnimation))
            {
                nearest = player;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    /// <summary>
    /// The first living, controlled player in allPlayerScripts, or null.
    /// </summary>
    public static PlayerControllerB? FindAnyLivingTargetPlayer(bool ignoreLocalPlayer)
    {
        foreach (PlayerControllerB player in LivingPlayers(ignoreLocalPlayer))
        {
            return player;
        }

        return null;
    }

    /// <summary>
    /// The player's index in allPlayerScripts, or -1.
    /// </summary>
    public static int FindPlayerIndex(PlayerControllerB? player)
    {
        PlayerControllerB[]? players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        return player == null || players == null ? -1 : Array.IndexOf(players, player);
    }

    /// <summary>
    /// The owner kills its own player directly; another client's player is killed through the
    /// game's damage RPC, which reaches that player's owner.
    /// </summary>
    public static void KillPlayerHostSafe(PlayerControllerB? player, Vector3 bodyVelocity)
    {
        if (player == null || player.isPlayerDead)
        {
            return;
        }

        if (player.IsOwner)
        {
            player.KillPlayer(bodyVelocity);
            return;
        }

        player.DamagePlayerFromOtherClientServerRpc(player.health, bodyVelocity, FindPlayerIndex(LocalPlayer));
    }

    public static void DamagePlayerHostSafe(PlayerControllerB? player, int damage, Vector3 force)
    {
        if (player == null || player.isPlayerDead)
        {
            return;
        }

        if (player.IsOwner)
        {
            player.DamagePlayer(damage, force);
            return;
        }

        player.DamagePlayerFromOtherClientServerRpc(damage, force, FindPlayerIndex(LocalPlayer));
    }

    private static PlayerControllerB? LocalPlayer => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    private static System.Collections.Generic.IEnumerable<PlayerControllerB> LivingPlayers(bool ignoreLocalPlayer)
    {
        PlayerControllerB[]? players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null)
        {
            yield break;
        }

        PlayerControllerB? local = LocalPlayer;
        foreach (PlayerControllerB player in players)
        {
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && !(ignoreLocalPlayer && local != null && player == local))
            {
                yield return player;
            }
        }
    }
}
