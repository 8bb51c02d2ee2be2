using System.Collections.Generic;
using ControlCompanyModdedMonsters.Adapters;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Core;

/// <summary>
/// Which enemies have an adapter bound, and the state of a ControlCompany spawn under way. Cleared
/// at every round start.
/// </summary>
public static class ControlledEnemyTracker
{
    private static readonly Dictionary<EnemyAI, ModdedEnemyAdapter> AdaptersByEnemy = new();
    private static readonly HashSet<EnemyAI> StartedDuringSpawn = new();

    /// <summary>
    /// True only while ControlCenter.SpawnControllableEnemy runs, together with the pose it was
    /// asked for.
    /// </summary>
    public static bool IsSpawningFromControlCompany { get; set; }
    public static Vector3 LastRequestedSpawnPosition { get; set; }
    public static Quaternion LastRequestedSpawnRotation { get; set; }

    public static void Register(EnemyAI enemyAI, ModdedEnemyAdapter adapter)
    {
        if (enemyAI is not null)
        {
            AdaptersByEnemy[enemyAI] = adapter;
        }
    }

    public static void Unregister(EnemyAI enemyAI)
    {
        if (enemyAI is not null)
        {
            AdaptersByEnemy.Remove(enemyAI);
            StartedDuringSpawn.Remove(enemyAI);
        }
    }

    /// <summary>
    /// A destroyed adapter counts as not tracked.
    /// </summary>
    public static bool TryGet(EnemyAI enemyAI, out ModdedEnemyAdapter? adapter)
    {
        if (enemyAI is not null && AdaptersByEnemy.TryGetValue(enemyAI, out adapter) && adapter != null)
        {
            return true;
        }

        adapter = null;
        return false;
    }

    public static void Clear()
    {
        AdaptersByEnemy.Clear();
        StartedDuringSpawn.Clear();
    }

    public static bool IsPlayerControlled(EnemyAI enemyAI)
    {
        return TryGet(enemyAI, out ModdedEnemyAdapter? adapter) && !adapter!.IsAIControlled;
    }

    public static bool IsControlledOrSpawning(EnemyAI enemyAI)
    {
        return IsSpawningFromControlCompany || TryGet(enemyAI, out _);
    }

    public static void MarkStartedDuringSpawn(EnemyAI enemyAI)
    {
        StartedDuringSpawn.Add(enemyAI);
    }

    /// <summary>
    /// Answers true once for an enemy whose native Start ran before its adapter was bound.
    /// </summary>
    public static bool ConsumeStartedDuringSpawn(EnemyAI enemyAI)
    {
        return enemyAI is not null && StartedDuringSpawn.Remove(enemyAI);
    }
}
