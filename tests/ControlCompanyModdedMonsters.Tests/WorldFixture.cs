using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ControlCompany.Core;
using ControlCompany.Core.Enemy;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControlCompanyModdedMonsters.Tests;

/// <summary>
/// A ControlCompany build without the types the bridge needs: it satisfies the hard dependency,
/// so the plug-in loads and its bridge check fails.
/// </summary>
[BepInPlugin("ControlCompany.ControlCompany", "ControlCompany", "0.0.0")]
public class ControlCompanyWithoutTypes : BaseUnityPlugin
{
}

/// <summary>A modded enemy with no bespoke adapter.</summary>
public class TestModdedEnemyAI : EnemyAI
{
}

/// <summary>A modded enemy whose own Awake moves it away from where it was spawned.</summary>
public class DriftingEnemyAI : EnemyAI
{
    private void Awake() => transform.position += new Vector3(5f, 0f, 0f);
}

/// <summary>
/// The stand-in world, loaded once for the whole run: the host with four players, then the
/// chainloader over the plug-ins. Every player stands far from the origin until a test places it.
/// </summary>
public sealed class WorldFixture
{
    public const string PluginGuid = "ControlCompanyModdedMonsters";

    public WorldFixture()
    {
        Application.logMessageReceived += (message, _, _) => UnityLog.Add(message);
        Root = Path.Combine(Path.GetTempPath(), "ccmm-tests-" + Guid.NewGuid().ToString("N"));
        Chainloader.Initialize(Root);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = Enumerable.Range(0, 4).Select(i => MakePlayer(i)).ToArray();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];
        ResetPlayers();

        Chainloader.Start(new[] { typeof(Plugin).Assembly, typeof(WorldFixture).Assembly });
        FailedLoadLog = Log;
        PatchedAfterFailedLoad = Harmony.GetAllPatchedMethods().Any();

        // Every enemy type exists before the first round, as the game's assets do.
        var level = new SelectableLevel();
        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = MakeEnemyType<EnemyAI>("Hoarding bug", false) });
        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = MakeEnemyType<TestModdedEnemyAI>("Crawler", false) });
        MakeEnemyType<TestModdedEnemyAI>("Lurker", true);
        MakeEnemyType<DriftingEnemyAI>("Drifter", false);
        MakeEnemyType<TestModdedEnemyAI>("crawler", true);
        MakeEnemyType<TestModdedEnemyAI>("Unregistered", false, register: false);
        round.levels = new[] { level };
        round.currentLevel = level;

        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("BruceRunSpeed = 13.5", "BruceRunSpeed = 20.25"));
        Chainloader.Start(new[] { typeof(ControlCompany.Plugin).Assembly, typeof(Plugin).Assembly, typeof(MonsterMods.EnemyPrefab).Assembly });
        ControlCenter.Instance.StartOfRoundInitialization();
    }

    public string Root { get; }
    public System.Collections.Generic.List<string> UnityLog { get; } = new();
    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", PluginGuid + ".cfg");
    public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
    public string FailedLoadLog { get; }
    public bool PatchedAfterFailedLoad { get; }
    public PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

    /// <summary>Brings every player back to life at its far-away start.</summary>
    public void ResetPlayers()
    {
        foreach (PlayerControllerB player in Players)
        {
            player.isPlayerDead = player.inSpecialAnimation = false;
            player.health = 100;
            player.transform.position = new Vector3(0f, 0f, 50f + player.playerClientId * 10f);
        }
    }

    /// <summary>Runs the frame loop for the given time, 0.05 s a frame.</summary>
    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 0.001f; t += 0.05f)
        {
            PlayerLoop.Tick(0.05f);
        }
    }

    public PlayerControllerB Place(int index, float x, float z)
    {
        Players[index].transform.position = new Vector3(x, 0f, z);
        return Players[index];
    }

    public ControllableEnemy Find(string list, string name)
    {
        return ((System.Collections.Generic.List<ControllableEnemy>)AccessTools.Field(typeof(ControlCenter), list).GetValue(ControlCenter.Instance))
            .FirstOrDefault(e => e.EnemyName == name);
    }

    /// <summary>The AI on the listed enemy's prefab.</summary>
    public EnemyAI Prefab(string name) => (Find("allIndoorEnemies", name) ?? Find("allOutdoorEnemies", name)).EnemyPrefab.GetComponent<EnemyAI>();

    /// <summary>
    /// Spawns through ControlCompany at (x, 0, z), after despawning the last one, and runs one
    /// frame.
    /// </summary>
    public EnemyAIController Spawn(string name, float x = 0f, float z = 0f)
    {
        if (_lastSpawned != null)
        {
            _lastSpawned.DestroyAndCleanUp();
        }

        ControllableEnemy enemy = Find("allIndoorEnemies", name) ?? Find("allOutdoorEnemies", name);
        _lastSpawned = (EnemyAIController)ControlCenter.Instance.SpawnControllableEnemy(enemy, new Vector3(x, 0f, z), Quaternion.identity);
        PlayerLoop.Tick(0.02f);
        return _lastSpawned;
    }

    private EnemyAIController _lastSpawned;

    public static T EnemyOf<T>(EnemyController controller) where T : EnemyAI
    {
        return (T)ControlCompanyModdedMonsters.Core.ControlCompanyBridge.GetEnemyAI(controller);
    }

    public static EnemyType MakeEnemyType<T>(string name, bool outside, bool register = true) where T : EnemyAI
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var prefab = new GameObject(name);
        prefab.transform.SetParent(holder.transform);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        T ai = prefab.AddComponent<T>();
        prefab.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.enemyName = name;
        ai.enemyType.enemyPrefab = prefab;
        ai.enemyType.isOutsideEnemy = outside;
        if (register)
        {
            NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }

        return ai.enemyType;
    }

    private static PlayerControllerB MakePlayer(int index)
    {
        var go = new GameObject($"Player{index}");
        go.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)index);
        go.AddComponent<Collider>();
        PlayerControllerB player = go.AddComponent<PlayerControllerB>();
        player.playerUsername = $"Player{index}";
        player.playerClientId = (ulong)index;
        player.actualClientId = (ulong)index;
        return player;
    }
}

[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<WorldFixture>
{
}
