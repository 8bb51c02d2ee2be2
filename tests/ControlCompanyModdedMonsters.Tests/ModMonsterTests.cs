/*
 * Drives the bespoke adapters for single-monster mods through EnemyAIController presses, releases
 * and move input. It then checks the effects on the fixture's players, on the enemy's own fields
 * and in the messages captured in UnityLog. WorldFixture.Run advances longer spans and
 * PlayerLoop.Tick a single frame, which is how throttles, hold thresholds and contact kills are
 * timed. Tests that flip a PluginConfig value or switch the network role restore it in finally,
 * because every test in the World collection shares one fixture.
 */
using System;
using System.Linq;
using ControlCompany.Core;
using ControlCompanyModdedMonsters.Adapters;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using Kittenji.HerobrineMod;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ControlCompanyModdedMonsters.Tests;

/// <summary>Immortal Snail, Don't Touch Me, the Faceless Stalker and Herobrine, and the hold-off of every mod's own AI.</summary>
[Collection("World")]
public class ModMonsterTests
{
    private readonly WorldFixture _world;

    public ModMonsterTests(WorldFixture world)
    {
        _world = world;
        // xUnit builds a new instance for each test, so this constructor resets players and clears
        // the captured log before every test.
        _world.ResetPlayers();
        _world.UnityLog.Clear();
    }

    private PlayerControllerB[] Players => _world.Players;

    [Fact]
    public void J10_SnailKillsNearbyCyclesItsTargetAndResumesAtTheModsSpeed()
    {
        EnemyAIController controller = _world.Spawn("Immortal Snail");
        var snail = WorldFixture.EnemyOf<ImmortalSnail.SnailAI>(controller);

        // Player 1 stands 2 units away, close enough for the kill-nearby primary skill.
        _world.Place(1, 2f, 0f);
        controller.PressPrimarySkill();
        Assert.True(Players[1].isPlayerDead);

        controller.PressSecondarySkill();
        // Cycling the target picks Player2 while Player 1 lies dead, and the new target is shown
        // in the secondary skill label.
        Assert.Same(Players[2], snail.targetPlayer);
        Assert.Equal("Cycle AI Target (Player2)", controller.GetSecondarySkillName());

        // The half-second wait clears the snail's kill throttle before the contact check below.
        WorldFixture.Run(0.5f);
        _world.Place(3, 1f, 0f);
        PlayerLoop.Tick(0.05f);
        // Player 3 is not the target but still dies on contact, because
        // SnailKillAnyPlayerWhileControlled is on by default.
        Assert.True(Players[3].isPlayerDead);

        controller.ToggleAIControl();
        // Handing back to the AI restores the agent speed from the mod's own config and starts the
        // agent again.
        Assert.Equal(ImmortalSnail.Plugin.configSpeed.Value, snail.agent.speed);
        Assert.False(snail.agent.isStopped);
    }

    [Fact]
    public void Snail_KillsAreThrottledForHalfASecond()
    {
        EnemyAIController controller = _world.Spawn("Immortal Snail");
        _world.Place(1, 2f, 0f);
        controller.PressPrimarySkill();

        _world.Place(2, 2f, 0f);
        controller.PressPrimarySkill();
        // The second kill lands right after the first, so the throttle blocks it. After 0.55 s,
        // which is past the half second, the same press kills.
        Assert.False(Players[2].isPlayerDead);

        WorldFixture.Run(0.55f);
        controller.PressPrimarySkill();
        Assert.True(Players[2].isPlayerDead);
    }

    [Fact]
    public void Snail_ContactKillsOnlyItsTargetWithoutKillAnyPlayerWhileControlled()
    {
        EnemyAIController controller = _world.Spawn("Immortal Snail");
        controller.PressSecondarySkill();
        try
        {
            // Both players are placed 1 unit from the snail, so only target identity decides who
            // dies. The single secondary press made Player 1 the target, as its death shows.
            PluginConfig.SnailKillAnyPlayerWhileControlled.Value = false;
            _world.Place(2, 1f, 0f);
            PlayerLoop.Tick(0.05f);
            Assert.False(Players[2].isPlayerDead);

            _world.Place(1, 0f, 1f);
            PlayerLoop.Tick(0.05f);
            Assert.True(Players[1].isPlayerDead);
        }
        finally
        {
            PluginConfig.SnailKillAnyPlayerWhileControlled.Value = true;
        }
    }

    [Fact]
    public void J11_DontTouchMeAttacksInPlaceCyclesItsDisguiseAndIgnoresItsDriver()
    {
        EnemyAIController controller = _world.Spawn("Don't Touch Me");
        var entity = WorldFixture.EnemyOf<DontTouchMe.DTMEntityAI>(controller);

        controller.PressSecondarySkill();
        Assert.Equal("Disguise: Prop #1", controller.GetSecondarySkillName());
        Assert.Contains("Don't Touch Me shows up at (0.00, 0.00, 0.00) as Cone", _world.UnityLog);

        _world.Place(1, 3f, 0f);
        controller.PressPrimarySkill();
        Assert.Equal("Attacking...", controller.GetPrimarySkillName());
        // Move input during the attack must not shift the entity, which stays at the origin the
        // whole time.
        controller.SetMoveInput(Vector3.forward, false);
        WorldFixture.Run(1f);
        Assert.Equal(Vector3.zero, entity.transform.position);

        controller.SetMoveInput(Vector3.zero, false);
        // The kill arrives within the extra 0.6 s after the first second of the attack.
        WorldFixture.Run(0.6f);
        Assert.True(Players[1].isPlayerDead);
        Assert.Equal(Vector3.zero, entity.transform.position);

        _world.Place(0, 0.5f, 0f);
        _world.Place(2, 0f, 0.5f);
        // Player 0 is the driver and is not killed by touch, while Player 2 dies. The entity
        // survives even though the mod's DestroyEntityAfterTouch flag is set.
        PlayerLoop.Tick(0.05f);
        Assert.False(Players[0].isPlayerDead);
        Assert.True(Players[2].isPlayerDead);
        Assert.True(entity != null);
        Assert.True(DontTouchMe.Plugin.DestroyEntityAfterTouch);
    }

    [Fact]
    public void DontTouchMe_DisguiseCycleWrapsAndSyncsOnlyPastTheThresholds()
    {
        EnemyAIController controller = _world.Spawn("Don't Touch Me");
        var entity = WorldFixture.EnemyOf<DontTouchMe.DTMEntityAI>(controller);
        // Four presses go past the first prop and land on the red button.
        for (int i = 0; i < 4; i++)
        {
            controller.PressSecondarySkill();
        }

        Assert.Equal("Disguise: Red Button", controller.GetSecondarySkillName());

        _world.UnityLog.Clear();
        // A shift of about 0.07 units in the x–z plane stays under the sync threshold, so no
        // appearance message is logged.
        entity.transform.position = new Vector3(0.05f, 0f, 0.05f);
        WorldFixture.Run(0.2f);
        Assert.DoesNotContain(_world.UnityLog, l => l.StartsWith("Don't Touch Me shows up"));

        // A 5-degree yaw turn passes the threshold. The message that follows reports the position
        // moved earlier.
        entity.transform.eulerAngles = new Vector3(0f, 5f, 0f);
        WorldFixture.Run(0.2f);
        Assert.Contains("Don't Touch Me shows up at (0.05, 0.00, 0.05) as the red button", _world.UnityLog);
    }

    [Fact]
    public void J12_FacelessStalkerChasesKillsVanishesAndResumes()
    {
        EnemyAIController controller = _world.Spawn("Faceless Stalker");
        var stalker = WorldFixture.EnemyOf<SlendermanMod.SlendermanEnemyAI>(controller);
        // After 2.5 s under player control the mod's own AI has neither hidden the mesh nor moved
        // the stalker.
        WorldFixture.Run(2.5f);
        Assert.True(stalker.enemyMesh.enabled);
        Assert.Equal(Vector3.zero, stalker.transform.position);

        controller.PressPrimarySkill();
        // Chase mode sets the run speed to 13. Turning it off later restores SlenderRunSpeed from
        // the plugin config.
        Assert.Equal(13f, controller.RunSpeed);
        _world.Place(1, 1.5f, 0f);
        PlayerLoop.Tick(0.05f);
        Assert.True(Players[1].isPlayerDead);

        // Vanishing hides the mesh and ends the chase, so Player 2 at 1 unit survives.
        controller.PressSecondarySkill();
        Assert.False(stalker.enemyMesh.enabled);
        Assert.Equal("Chase Mode: OFF", controller.GetPrimarySkillName());
        Assert.Equal(PluginConfig.SlenderRunSpeed.Value, controller.RunSpeed);
        _world.Place(2, 1f, 0f);
        PlayerLoop.Tick(0.05f);
        Assert.False(Players[2].isPlayerDead);

        controller.ToggleAIControl();
        Assert.False(stalker.agent.isStopped);
    }

    [Fact]
    public void FacelessStalker_ChaseKillsEachVictimAtMostOnceInOneAndAHalfSeconds()
    {
        EnemyAIController controller = _world.Spawn("Faceless Stalker");
        controller.PressPrimarySkill();
        _world.Place(1, 1.5f, 0f);
        PlayerLoop.Tick(0.05f);

        // The victim is revived by hand. They stay alive through the first second and die again
        // between 1.0 and 1.55 s, which matches a 1.5-second per-victim cooldown.
        Players[1].isPlayerDead = false;
        WorldFixture.Run(1f);
        Assert.False(Players[1].isPlayerDead);
        WorldFixture.Run(0.55f);
        Assert.True(Players[1].isPlayerDead);
    }

    [Fact]
    public void J13_HerobrineStaysVisibleStrikesFlickersAndHandsOwnershipBack()
    {
        EnemyAIController controller = _world.Spawn("Herobrine");
        var herobrine = WorldFixture.EnemyOf<HerobrineAI>(controller);
        PlayerLoop.Tick(0.05f);
        Assert.Equal(Vector3.zero, herobrine.transform.position);
        Assert.True(herobrine.MainRenderer.enabled);
        // Under player control the body stays put and visible, with its look-at behaviour turned
        // off.
        Assert.False(herobrine.EntityLookAt.enabled);

        _world.Place(1, 2f, 0f);
        controller.PressPrimarySkill();
        Assert.True(Players[1].isPlayerDead);
        Assert.Contains("Herobrine: the lights flicker", _world.UnityLog);

        _world.Place(2, 0f, 10f);
        controller.ToggleAIControl();
        // Handing back to the AI moves ownership to client 2. Player 2 was placed 10 units away
        // just before.
        Assert.Equal(2ul, herobrine.OwnerClientId);
        // The expected agent speed on resuming is 5.3.
        Assert.Equal(5.3f, herobrine.agent.speed);
    }

    [Fact]
    public void Herobrine_ATapFlickersTheLightsAndAHoldOfThreeQuartersOfASecondFlipsTheBreaker()
    {
        EnemyAIController controller = _world.Spawn("Herobrine");
        controller.PressSecondarySkill();
        WorldFixture.Run(0.5f);
        controller.ReleaseSecondarySkill();
        // A 0.5 s hold gives only the flicker. The filter keeps just the "Herobrine: the" lines,
        // so an extra or missing effect would change the sequence.
        Assert.Equal(new[] { "Herobrine: the lights flicker" }, _world.UnityLog.Where(l => l.StartsWith("Herobrine: the")));

        _world.UnityLog.Clear();
        controller.PressSecondarySkill();
        // A 0.8 s hold, past three quarters of a second, flips the breaker instead, with no
        // flicker logged.
        WorldFixture.Run(0.8f);
        controller.ReleaseSecondarySkill();
        Assert.Equal(new[] { "Herobrine: the breaker flips, the lights go out" }, _world.UnityLog.Where(l => l.StartsWith("Herobrine: the")));
    }

    [Fact]
    public void Herobrine_ClientsWithTheAddonKeepTheHostDrivenBodyVisible()
    {
        // The prefab is instantiated directly rather than spawned, so it starts without a
        // controller, and the test then runs as client 1.
        var herobrine = UnityEngine.Object.Instantiate(Kittenji.HerobrineMod.Plugin.EnemyDef.enemyPrefab, Vector3.zero, Quaternion.identity).GetComponent<HerobrineAI>();
        try
        {
            NetworkManager.Singleton.StartClient(1);
            GameNetworkManager.Instance.localPlayerController = Players[1];
            PlayerLoop.Tick(0.05f);
            herobrine.hauntingPlayer = Players[0];
            herobrine.SwitchToBehaviourStateOnLocalClient(2);
            herobrine.serverPosition = new Vector3(10f, 0f, 0f);

            PlayerLoop.Tick(0.05f);
            Assert.True(herobrine.MainRenderer.enabled);
            // With the host-driven haunt, the client keeps the renderer on and moves the body
            // partway from 0 toward the server x of 10, reaching 6 within three decimals.
            Assert.Equal(6f, herobrine.transform.position.x, 3);

            // The haunted client runs the add-on's own Update, which sets no walk animation.
            herobrine.hauntingPlayer = Players[1];
            herobrine.creatureAnimator.SetBool("Walk", false);
            PlayerLoop.Tick(0.05f);
            Assert.False(herobrine.creatureAnimator.GetBool("Walk"));

            herobrine.hauntingPlayer = Players[0];
            // Turning the setting off while Player 0 is haunted hides the body on this client
            // again.
            PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value = false;
            PlayerLoop.Tick(0.05f);
            Assert.False(herobrine.MainRenderer.enabled);
        }
        finally
        {
            PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value = true;
            GameNetworkManager.Instance.localPlayerController = Players[0];
            // The finally block restores the setting, the local player and the host role, then
            // destroys the instance, so later tests start as host.
            NetworkManager.Singleton.StartHost();
            UnityEngine.Object.Destroy(herobrine.gameObject);
        }
    }

    [Theory]
    [InlineData("Immortal Snail")]
    [InlineData("Faceless Stalker")]
    [InlineData("Herobrine")]
    [InlineData("Shy Guy (SCP-096)")]
    [InlineData("OIIA Cat")]
    [InlineData("The Thing")]
    [InlineData("Bruce (Shark)")]
    [InlineData("Sea Horse")]
    [InlineData("Mantis Shrimp")]
    [InlineData("Nemo (Clownfish)")]
    [InlineData("Sea Urchin")]
    [InlineData("Scary")]
    public void ModsOwnAI_IsHeldOffOnlyWhileAPlayerDrives(string name)
    {
        EnemyAIController controller = _world.Spawn(name);
        EnemyAI enemy = WorldFixture.EnemyOf<EnemyAI>(controller);
        _world.Place(1, 0f, 8f);
        // The snapshot strings together pose, agent destination, target name, behaviour state and
        // first child renderer state, so any change the mod's AI makes shows up in it.
        string Observe() => $"{enemy.transform.position} {enemy.transform.eulerAngles} {enemy.agent.destination} {enemy.targetPlayer?.name} " +
            $"{enemy.currentBehaviourStateIndex} {enemy.GetComponentInChildren<Renderer>()?.enabled}";
        string driven = Observe();

        WorldFixture.Run(1f);
        Assert.Equal(driven, Observe());

        controller.ToggleAIControl();
        // Taking ownership for the host after the toggle ensures the second comparison runs with
        // the host owning the enemy.
        enemy.ChangeOwnershipOfEnemy(0);
        string handedBack = Observe();
        WorldFixture.Run(1f);
        // Inequality only shows that something in the snapshot changed once the AI resumed.
        Assert.NotEqual(handedBack, Observe());
    }
}
