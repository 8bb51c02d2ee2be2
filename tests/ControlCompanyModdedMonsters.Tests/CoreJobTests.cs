/*
 * Checks the plugin against a shared world fixture: loading with and without Control Company, the
 * settings file, the allowlist, the round-start spawn lists, spawning, ownership, and the generic
 * adapter for modded enemies that have no bespoke one. WorldFixture hands out prefabs, spawns and
 * spawn-list lookups. Tests that change a PluginConfig value or the static DontTouchMe enemy type
 * put it back in a finally block. They also re-run StartOfRoundInitialization, so later tests see
 * the default lists again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ControlCompany.Core;
using ControlCompany.Core.Config;
using ControlCompany.Core.Enemy;
using ControlCompanyModdedMonsters.Adapters;
using ControlCompanyModdedMonsters.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ControlCompanyModdedMonsters.Tests;

/// <summary>
/// Tests in the World collection run one after another on one fixture instance. That matters
/// because they mutate shared config and ControlCenter lists, and each must undo its changes before
/// the next starts.
/// </summary>
[Collection("World")]
public class CoreJobTests
{
    private readonly WorldFixture _world;

    public CoreJobTests(WorldFixture world) => _world = world;

    [Fact]
    public void J1_WithoutControlCompanyTypes_LogsTheBridgeErrorAndPatchesNothing()
    {
        // FailedLoadLog is the fixture's record of a load attempted without Control Company's
        // types. Both the logged bridge error and the absence of patches are checked.
        Assert.Contains("[Error  :ControlCompanyModdedMonsters] ControlCompanyBridge initialization failed.", _world.FailedLoadLog);
        Assert.False(_world.PatchedAfterFailedLoad);
    }

    [Fact]
    public void J1_WithControlCompany_PatchesWithOneHarmonyInstanceAndLogsTheActiveAdapters()
    {
        Assert.Contains("ControlCompanyModdedMonsters v1.0.3 loaded. Bespoke adapters active: [", _world.Log);
        var patched = AccessTools.Method(typeof(EnemyConfiguration), nameof(EnemyConfiguration.IsEnemyAllowlisted));
        // Owners holds one id per Harmony instance that patched the method, so a one-element array
        // equal to the plugin GUID means every patch on it came from this plugin's single
        // instance.
        Assert.Equal(new[] { WorldFixture.PluginGuid }, Harmony.GetPatchInfo(patched).Owners);
    }

    [Fact]
    public void J2_SettingsFileHoldsEveryEntryAndAnEditedValueIsReadOnTheNextLoad()
    {
        string text = File.ReadAllText(_world.ConfigPath);
        // In multiline mode the pattern matches each line that begins with word characters
        // followed by " = ", that is, one per stored setting. Section headers and "##" description
        // lines start with other characters and are not counted, so the file must hold exactly 22
        // entries.
        Assert.Equal(22, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("## Walking speed when controlling The Thing.", text);
        // The same 20.25 shows up as Bruce's RunSpeed in J4, so the value read from the file also
        // reaches the attributes handed to Control Company.
        Assert.Equal(20.25f, PluginConfig.BruceRunSpeed.Value);
    }

    [Fact]
    public void J3_BespokeAndModdedEnemiesAreAllowlisted()
    {
        EnemyAI snail = _world.Prefab("Immortal Snail");
        EnemyAI crawler = _world.Prefab("Crawler");

        Assert.True(snail.IsEnemyAllowlisted());
        Assert.True(crawler.IsEnemyAllowlisted());
    }

    [Fact]
    public void Allowlist_OnlyBespokeAndBaseGameEnemiesWithoutAutoAllowlisting()
    {
        EnemyAI snail = _world.Prefab("Immortal Snail");
        EnemyAI crawler = _world.Prefab("Crawler");
        EnemyAI bug = _world.Prefab("Hoarding bug");
        try
        {
            // With auto-allowlisting off, a modded enemy without a bespoke adapter ("Crawler") is
            // refused. The bespoke snail and the base-game hoarding bug are still allowed. The
            // finally block turns the setting back on for the other tests.
            PluginConfig.AutoAllowlistAllModdedEnemies.Value = false;
            Assert.True(snail.IsEnemyAllowlisted());
            Assert.False(crawler.IsEnemyAllowlisted());
            Assert.True(bug.IsEnemyAllowlisted());
        }
        finally
        {
            PluginConfig.AutoAllowlistAllModdedEnemies.Value = true;
        }
    }

    [Fact]
    public void J4_AttributesAreControlCompanysOwnBuiltForTheMonster()
    {
        EnemyAttributes attributes = _world.Prefab("Bruce (Shark)").GetEnemyAttributes();

        Assert.Equal("Bruce (Shark)", attributes.EnemyName);
        Assert.Equal(PluginConfig.BruceWalkSpeed.Value, attributes.WalkSpeed);
        Assert.Equal(20.25f, attributes.RunSpeed);
        // A tuple compares the four camera settings in one assertion. Any mismatch shows all four
        // values side by side.
        Assert.Equal((-4.8f, 2.2f, true, true), (attributes.CamDistance, attributes.CamHeight, attributes.PlayerControlsRotation, attributes.UseLerpRotation));
    }

    [Fact]
    public void J5_NamesAreTheDisplayNames()
    {
        Assert.Equal("Immortal Snail", _world.Prefab("Immortal Snail").GetEnemyName());
        Assert.Equal("Sea Horse", _world.Prefab("Sea Horse").GetEnemyName());
    }

    [Fact]
    public void J6_RoundStartAddsLoadedModdedEnemiesToTheSpawnLists()
    {
        Assert.NotNull(_world.Find("indoorEnemiesOfLevel", "Hoarding bug"));
        Assert.NotNull(_world.Find("outdoorEnemiesOfLevel", "Lurker"));
        Assert.NotNull(_world.Find("allIndoorEnemies", "Lurker"));
        Assert.NotNull(_world.Find("indoorEnemiesOfLevel", "Drifter"));
        Assert.NotNull(_world.Find("outdoorEnemiesOfLevel", "Drifter"));
    }

    [Fact]
    public void SpawnLists_TakeTheStaticEnemyTypesOfModsFoundThroughTheirPlugins()
    {
        EnemyType original = DontTouchMe.Assets.EnemyType;
        try
        {
            // The static enemy type is swapped before StartOfRoundInitialization rebuilds the
            // lists, so the new "Late arrival" entry can only come from reading that static at
            // round start.
            DontTouchMe.Assets.EnemyType = WorldFixture.MakeEnemyType<TestModdedEnemyAI>("Late arrival", false);
            ControlCenter.Instance.StartOfRoundInitialization();
            Assert.NotNull(_world.Find("allIndoorEnemies", "Late arrival"));
        }
        finally
        {
            DontTouchMe.Assets.EnemyType = original;
            // Rebuilding again after restoring the original removes "Late arrival" from the shared
            // lists.
            ControlCenter.Instance.StartOfRoundInitialization();
        }
    }

    [Fact]
    public void SpawnLists_SkipDuplicatesByPrefabOrNameAndUnregisteredPrefabs()
    {
        // The list is private, so it is read by reflection. Assert.Single with a case-insensitive
        // name match fails if "crawler" was added twice, even under names that differ only in
        // case.
        Assert.Single(((System.Collections.IList)AccessTools.Field(typeof(ControlCenter), "allIndoorEnemies").GetValue(ControlCenter.Instance))
            .Cast<ControllableEnemy>(), e => string.Equals(e.EnemyName, "crawler", StringComparison.OrdinalIgnoreCase));
        Assert.Null(_world.Find("allIndoorEnemies", "Unregistered"));
    }

    [Fact]
    public void SpawnLists_IndoorEnemiesStayIndoorsWithoutAllowModdedEnemiesOutdoors_AndNothingIsAddedWithoutEnsure()
    {
        try
        {
            // The order matters. Outdoors is turned off first while Ensure is still on, so Drifter
            // must appear indoors only. Then Ensure is turned off and Drifter must leave the list
            // of all indoor enemies.
            PluginConfig.AllowModdedEnemiesOutdoors.Value = false;
            ControlCenter.Instance.StartOfRoundInitialization();
            Assert.NotNull(_world.Find("indoorEnemiesOfLevel", "Drifter"));
            Assert.Null(_world.Find("outdoorEnemiesOfLevel", "Drifter"));

            PluginConfig.EnsureAllModdedEnemiesOnEveryMoon.Value = false;
            ControlCenter.Instance.StartOfRoundInitialization();
            Assert.Null(_world.Find("allIndoorEnemies", "Drifter"));
        }
        finally
        {
            PluginConfig.AllowModdedEnemiesOutdoors.Value = true;
            PluginConfig.EnsureAllModdedEnemiesOnEveryMoon.Value = true;
            // Both settings are restored and the lists rebuilt, so the other tests see Drifter in
            // all three lists again.
            ControlCenter.Instance.StartOfRoundInitialization();
        }
    }

    [Fact]
    public void J7_TheAdapterIsBoundWithTheRequestedPoseAndTheSpawningFlagIsCleared()
    {
        EnemyAIController controller = _world.Spawn("Drifter", 3f, 4f);

        Assert.True(controller.TryGetComponent(out ModdedEnemyAdapter adapter));
        // The adapter keeps the pose asked for at spawn, (3, 0, 4), even though the enemy's
        // transform ends up somewhere else.
        Assert.Equal(new Vector3(3f, 0f, 4f), adapter.SpawnPosition);
        Assert.NotEqual(adapter.SpawnPosition, adapter.EnemyAI.transform.position);
        Assert.False(ControlledEnemyTracker.IsSpawningFromControlCompany);
    }

    [Fact]
    public void SpawningFlag_IsClearedWhenTheSpawnThrows()
    {
        // The EnemyType is a bare CreateInstance with no other fields set, which is enough to make
        // the spawn throw. The test then checks that the spawning flag is not left set.
        ControllableEnemy broken = ControllableEnemy.FromSpawnableEnemy(new SpawnableEnemyWithRarity { enemyType = ScriptableObject.CreateInstance<EnemyType>() });

        Assert.ThrowsAny<Exception>(() => ControlCenter.Instance.SpawnControllableEnemy(broken, Vector3.zero, Quaternion.identity));
        Assert.False(ControlledEnemyTracker.IsSpawningFromControlCompany);
    }

    [Fact]
    public void J8_APlayerControlledEnemyIsNotHandedToAnotherClient()
    {
        EnemyAIController controller = _world.Spawn("Crawler");
        EnemyAI enemy = WorldFixture.EnemyOf<EnemyAI>(controller);

        // Both ownership paths try to move the enemy to client 2. The owner id must stay 0 while a
        // player is driving.
        enemy.ChangeOwnershipOfEnemy(2);
        enemy.ChangeEnemyOwnerServerRpc(2);

        Assert.Equal(0ul, enemy.OwnerClientId);
    }

    [Fact]
    public void Ownership_GoesToOthersUnderAIControlAndToTheHostUnderPlayerControl()
    {
        EnemyAIController controller = _world.Spawn("Crawler");
        EnemyAI enemy = WorldFixture.EnemyOf<EnemyAI>(controller);

        // The first toggle hands the enemy to its AI, which lets client 2 take it. The second
        // toggle returns player control, and ownership goes back to the host.
        controller.ToggleAIControl();
        enemy.ChangeOwnershipOfEnemy(2);
        Assert.Equal(2ul, enemy.OwnerClientId);

        controller.ToggleAIControl();
        enemy.ChangeOwnershipOfEnemy(0);
        Assert.Equal(0ul, enemy.OwnerClientId);
    }

    [Fact]
    public void J9_TheControllerIsRoutedToTheGenericAdapter()
    {
        EnemyAIController controller = _world.Spawn("Crawler");
        var adapter = controller.GetComponent<GenericModdedEnemyAdapter>();
        EnemyAI enemy = adapter.EnemyAI;

        Assert.Same(WorldFixture.EnemyOf<EnemyAI>(controller), enemy);
        Assert.Equal("(HOLD) AI State 1", controller.GetSecondarySkillName());
        // The primary skill steps the AI state from 0 to 1, and its label then shows the current
        // state. Holding and releasing the secondary skill leaves the state at 0, not at the 1
        // reached by cycling.
        controller.PressPrimarySkill();
        Assert.Equal(1, enemy.currentBehaviourStateIndex);
        Assert.Equal("Cycle AI State (1)", controller.GetPrimarySkillName());
        controller.PressSecondarySkill();
        controller.ReleaseSecondarySkill();
        Assert.Equal(0, enemy.currentBehaviourStateIndex);

        controller.SetMoveInput(Vector3.forward, false);
        // Forward input for half a second moves the enemy 1.75 along z, which works out to 3.5
        // units per second. The agent stays stopped because the controller, not the navmesh agent,
        // moves the enemy.
        PlayerLoop.Tick(0.5f);
        Assert.Equal(new Vector3(0f, 0f, 1.75f), enemy.transform.position);
        Assert.True(enemy.agent.isStopped);

        controller.ToggleAIControl();
        Assert.True(adapter.IsAIControlled);
        Assert.False(enemy.agent.isStopped);

        controller.DestroyAndCleanUp();
        // After cleanup the tracker no longer knows the enemy, so it is no longer treated as
        // player-controlled.
        Assert.False(ControlledEnemyTracker.TryGet(enemy, out _));
    }

    [Fact]
    public void BaseGameEnemies_GetNoAdapter()
    {
        EnemyAIController controller = _world.Spawn("Hoarding bug");

        // A base-game enemy is driven without any ModdedEnemyAdapter component.
        Assert.False(controller.TryGetComponent(out ModdedEnemyAdapter _));
    }
}
