using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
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

/// <summary>
/// The stand-in world, loaded once for the whole run: the host with four players, then the
/// chainloader over the plug-ins.
/// </summary>
public sealed class WorldFixture
{
    public const string PluginGuid = "ControlCompanyModdedMonsters";

    public WorldFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "ccmm-tests-" + Guid.NewGuid().ToString("N"));
        Chainloader.Initialize(Root);
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = Enumerable.Range(0, 4).Select(i => MakePlayer(i)).ToArray();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];

        Chainloader.Start(new[] { typeof(Plugin).Assembly, typeof(WorldFixture).Assembly });
        FailedLoadLog = Log;
        PatchedAfterFailedLoad = Harmony.GetAllPatchedMethods().Any();
    }

    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", PluginGuid + ".cfg");
    public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
    public string FailedLoadLog { get; }
    public bool PatchedAfterFailedLoad { get; }
    public PlayerControllerB[] Players => StartOfRound.Instance.allPlayerScripts;

    private static PlayerControllerB MakePlayer(int index)
    {
        var go = new GameObject($"Player{index}");
        go.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)index);
        go.AddComponent<Collider>();
        go.transform.position = new Vector3(index * 10f, 0f, 0f);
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
