/*
 * Drives the adapters for multi-monster packs (Shy Guy, The Thing, OIIA Cat, the Surfaced
 * creatures, Scary) and the generic fallback through EnemyAIController. It then checks each
 * enemy's own fields, animator values, player health or death, and the messages in the fixture's
 * UnityLog. Each test spawns through the Spawn helper, which returns the controller together with
 * the typed enemy. It places players by index, advances time with WorldFixture.Run or
 * PlayerLoop.Tick, and relies on the constructor's reset of players and log.
 */
using System.Linq;
using ControlCompany.Core;
using GameNetcodeStuff;
using ShyGuy.AI;
using Surfaced;
using UnityEngine;
using Xunit;

namespace ControlCompanyModdedMonsters.Tests;

/// <summary>Shy Guy, The Thing, OIIA Cat, the Surfaced pack, Scary and the generic fallback.</summary>
[Collection("World")]
public class PackMonsterTests
{
    private readonly WorldFixture _world;

    public PackMonsterTests(WorldFixture world)
    {
        _world = world;
        // A new class instance is made per test, so players and the captured log are reset before
        // every test.
        _world.ResetPlayers();
        _world.UnityLog.Clear();
    }

    private PlayerControllerB[] Players => _world.Players;

    /// <summary>
    /// Spawns through the fixture and casts the controlled enemy to the expected AI type in one
    /// step. A wrong type shows up right at the spawn.
    /// </summary>
    private (EnemyAIController Controller, T Enemy) Spawn<T>(string name, float x = 0f, float z = 0f) where T : EnemyAI
    {
        EnemyAIController controller = _world.Spawn(name, x, z);
        return (controller, WorldFixture.EnemyOf<T>(controller));
    }

    [Fact]
    public void J14_ShyGuyKillsNearbyEnragesSitsAndPriesTheShipDoor()
    {
        // Spawning at z = -28 puts Shy Guy where the door-bashing message and, later, prying are
        // possible.
        var (controller, shyGuy) = Spawn<ShyGuyAI>("Shy Guy (SCP-096)", 0f, -28f);

        // With nobody in reach, the primary skill enrages (state 2) rather than killing.
        controller.PressPrimarySkill();
        Assert.Equal(2, shyGuy.currentBehaviourStateIndex);
        Assert.Contains(_world.UnityLog, l => l.StartsWith("Shy Guy bashes the door"));
        Assert.Equal("Kill Nearby / Calm", controller.GetPrimarySkillName());

        _world.Place(1, 2f, -28f);
        controller.PressPrimarySkill();
        Assert.True(Players[1].isPlayerDead);
        // A kill while enraged leaves the state at 2.
        Assert.Equal(2, shyGuy.currentBehaviourStateIndex);

        controller.PressSecondarySkill();
        Assert.True(shyGuy.pryingOpenDoor);
        // Prying takes about two seconds. The completion message is expected within 2.1 s.
        WorldFixture.Run(2.1f);
        Assert.Contains("Shy Guy pried the ship door open", _world.UnityLog);

        controller.ToggleAIControl();
        Assert.Equal(PluginConfig.ShyGuyRunSpeed.Value, shyGuy.agent.speed);
    }

    [Fact]
    public void ShyGuy_PrimaryTogglesRageOnlyWithNobodyToKill()
    {
        var (controller, shyGuy) = Spawn<ShyGuyAI>("Shy Guy (SCP-096)");
        controller.PressPrimarySkill();
        // With nobody to kill, two presses enrage and then calm, returning to state 0 with the
        // Rage animator flag cleared.
        controller.PressPrimarySkill();
        Assert.Equal(0, shyGuy.currentBehaviourStateIndex);
        Assert.False(shyGuy.creatureAnimator.GetBool("Rage"));

        // While Shy Guy is already in a kill animation, the nearby player is spared and the press
        // enrages instead.
        shyGuy.inKillAnimation = true;
        _world.Place(1, 2f, 0f);
        controller.PressPrimarySkill();
        Assert.False(Players[1].isPlayerDead);
        Assert.Equal(2, shyGuy.currentBehaviourStateIndex);
    }

    [Fact]
    public void ShyGuy_SecondaryPriesBeforeItStandsAndStandsBeforeItSits()
    {
        var (controller, shyGuy) = Spawn<ShyGuyAI>("Shy Guy (SCP-096)");
        controller.PressSecondarySkill();
        Assert.True(shyGuy.sitting);
        controller.PressSecondarySkill();
        Assert.False(shyGuy.sitting);
        Assert.False(shyGuy.pryingOpenDoor);

        // The third press sits Shy Guy down again. Enraged and at the door, the next press starts
        // prying instead of standing, so sitting stays true.
        controller.PressSecondarySkill();
        shyGuy.transform.position = new Vector3(0f, 0f, -28f);
        shyGuy.SwitchToBehaviourStateOnLocalClient(2);
        controller.PressSecondarySkill();
        Assert.True(shyGuy.pryingOpenDoor);
        Assert.True(shyGuy.sitting);
    }

    [Fact]
    public void ShyGuy_UpdateRunsOnlyWhilePryingAndTouchKillsOnlyInRage()
    {
        var (controller, shyGuy) = Spawn<ShyGuyAI>("Shy Guy (SCP-096)");
        shyGuy.targetPlayer = Players[3];
        shyGuy.SwitchToBehaviourStateOnLocalClient(2);
        // With a target and rage but no prying, the mod's Update stays held off, so Shy Guy does
        // not move.
        PlayerLoop.Tick(0.05f);
        Assert.Equal(Vector3.zero, shyGuy.transform.position);

        shyGuy.SwitchToBehaviourStateOnLocalClient(0);
        _world.Place(2, 1f, 0f);
        PlayerLoop.Tick(0.05f);
        Assert.False(Players[2].isPlayerDead);

        shyGuy.SwitchToBehaviourStateOnLocalClient(2);
        PlayerLoop.Tick(0.05f);
        // Touch kills happen only in rage: the same player at 1 unit survives in state 0 and dies
        // in state 2.
        Assert.True(Players[2].isPlayerDead);
    }

    [Fact]
    public void J15_TheThingIsDrivenAtItsOwnSpeedsWithTheGenericSkills()
    {
        var (controller, thing) = Spawn<TheThing.Scripts.ThingEnemyAI>("The Thing");

        // Both speeds come from the plugin config, not from the generic defaults.
        Assert.Equal((PluginConfig.TheThingWalkSpeed.Value, PluginConfig.TheThingRunSpeed.Value), (controller.WalkSpeed, controller.RunSpeed));
        controller.PressPrimarySkill();
        Assert.Equal(1, thing.currentBehaviourStateIndex);
        controller.ToggleAIControl();
        Assert.False(thing.agent.isStopped);
    }

    [Fact]
    public void J16_OiiaCatSingsAndSpinsFartsOnATapAndExplodesOnAHold()
    {
        var (controller, cat) = Spawn<OiiaCat.OiiaCatAI>("OIIA Cat");
        for (int i = 0; i < 7; i++)
        {
            controller.PressPrimarySkill();
        }

        // Seven presses step through six animations and wrap back to the first. Substring(25) cuts
        // off "OIIA Cat animator: plays ", which is exactly 25 characters.
        Assert.Equal(new[] { "singing2spin", "singing2spinfast", "singin3spin", "singin3spinfast", "singing4spin", "singing4spinfast", "singing2spin" },
            _world.UnityLog.Where(l => l.StartsWith("OIIA Cat animator: plays ")).Select(l => l.Substring(25)));
        Assert.Contains("OIIA Cat plays sound OIIA song", _world.UnityLog);

        controller.PressSecondarySkill();
        // A short tap of the secondary skill farts.
        controller.ReleaseSecondarySkill();
        Assert.Contains("OIIA Cat plays sound Fart", _world.UnityLog);

        _world.Place(1, 2f, 0f);
        controller.PressSecondarySkill();
        WorldFixture.Run(0.7f);
        // After a 0.7 s hold nothing has happened yet. By 0.8 s the explosion halves Player 1's
        // health to 50. The hold adds no second fart to the log.
        Assert.Equal(100, Players[1].health);
        WorldFixture.Run(0.1f);
        controller.ReleaseSecondarySkill();
        Assert.Equal(50, Players[1].health);
        Assert.Single(_world.UnityLog, l => l == "OIIA Cat plays sound Fart");
    }

    [Fact]
    public void J17_BruceBitesCarriesAndDropsTheBodyThenTogglesChase()
    {
        var (controller, bruce) = Spawn<BruceAI>("Bruce (Shark)");
        _world.Place(1, 4f, 0f);
        controller.PressPrimarySkill();
        Assert.True(Players[1].isPlayerDead);
        // The bite kills Player 1 and the shark holds on to the dead body, so the secondary skill
        // offers to drop it.
        Assert.Same(Players[1].deadBody, bruce.carryingBody);
        Assert.Equal("Drop Body", controller.GetSecondarySkillName());

        controller.PressSecondarySkill();
        // The first secondary press drops the body and the second starts the chase state (1) with
        // the swim sound.
        Assert.Null(bruce.carryingBody);
        Assert.Equal(0, bruce.currentBehaviourStateIndex);
        controller.PressSecondarySkill();
        Assert.Equal(1, bruce.currentBehaviourStateIndex);
        Assert.Contains("Bruce plays sound Swim", _world.UnityLog);

        controller.SetMoveInput(Vector3.forward, false);
        PlayerLoop.Tick(0.05f);
        // While driven, the animator's Speed float follows the controller's walk speed to three
        // decimals.
        Assert.Equal(controller.WalkSpeed, bruce.creatureAnimator.GetFloat("Speed"), 3);
    }

    [Fact]
    public void J18_BellCrabSnipsPopsOutAndHides()
    {
        var (controller, crab) = Spawn<BellCrabAI>("Bell Crab");
        _world.Place(1, 2.5f, 0f);
        controller.PressPrimarySkill();
        // The snip at 2.5 units takes 25 health from Player 1.
        Assert.Equal(75, Players[1].health);

        controller.PressSecondarySkill();
        // Popping out sets the behaviour state and the animator's State integer to 1 together.
        // Hiding returns to state 0 and relabels the skill "Pop Out".
        Assert.Equal((1, 1), (crab.currentBehaviourStateIndex, crab.creatureAnimator.GetInteger("State")));
        controller.PressSecondarySkill();
        Assert.Equal(0, crab.currentBehaviourStateIndex);
        Assert.Equal("Pop Out", controller.GetSecondarySkillName());
    }

    [Fact]
    public void BellCrab_UpdateRunsWhileDrivenOnlyWhenAttached()
    {
        var (_, crab) = Spawn<BellCrabAI>("Bell Crab");
        crab.targetPlayer = Players[2];
        PlayerLoop.Tick(0.05f);
        // Having a target alone does not run the crab's own Update while it is driven.
        Assert.Equal(Vector3.zero, crab.transform.position);

        crab.isAttached = true;
        PlayerLoop.Tick(0.05f);
        // Once attached, Update runs and puts the crab 2 units above its target.
        Assert.Equal(Players[2].transform.position + Vector3.up * 2f, crab.transform.position);
    }

    [Fact]
    public void J19_SeaHorseKicksTheNearestPlayerWithTheChosenLaunchPower()
    {
        var (controller, _) = Spawn<HorseAI>("Sea Horse");
        controller.PressSecondarySkill();
        // One press raises launch power from 1 to 2 of 3.
        Assert.Equal("Launch Power (2/3)", controller.GetSecondarySkillName());

        _world.Place(2, 3f, 0f);
        controller.PressPrimarySkill();
        // Player 2 starts at x = 3 and lands at x = 23, pushed 20 units straight away from the sea
        // horse.
        Assert.Equal(new Vector3(23f, 0f, 0f), Players[2].transform.position);

        controller.PressSecondarySkill();
        controller.PressSecondarySkill();
        // Two more presses go to 3 of 3 and wrap to 1 of 3.
        Assert.Equal("Launch Power (1/3)", controller.GetSecondarySkillName());
    }

    [Fact]
    public void J20_MantisShrimpPunchesToKillAndTogglesItsWarningPose()
    {
        var (controller, mantis) = Spawn<MantisshrimpAI>("Mantis Shrimp");
        _world.Place(1, 3.5f, 0f);
        controller.PressPrimarySkill();
        Assert.True(Players[1].isPlayerDead);
        // The dead body is thrown 25 along the direction away from the shrimp (+x) and 14 upward.
        Assert.Equal(new Vector3(25f, 14f, 0f), Players[1].deadBody.bodyVelocity);
        Assert.Contains("Mantis Shrimp: sonic burst", _world.UnityLog);

        controller.PressSecondarySkill();
        // The warning pose is a toggle, shown by the animator flag and the skill label changing to
        // "Stop Warning".
        Assert.True(mantis.creatureAnimator.GetBool("IsWarning"));
        Assert.Equal("Stop Warning", controller.GetSecondarySkillName());
    }

    [Fact]
    public void J21_NemoDebuffsBuffsOrHonksLeavingOutPlayersInASpecialAnimation()
    {
        var (controller, _) = Spawn<NemoAI>("Nemo (Clownfish)");
        _world.Place(1, 5f, 0f);
        controller.PressPrimarySkill();
        // The debuff takes 10 health and the buff restores it to 100.
        Assert.Equal(90, Players[1].health);
        controller.PressSecondarySkill();
        Assert.Equal(100, Players[1].health);

        Players[1].inSpecialAnimation = true;
        // A player in a special animation is left out, so neither skill changes Player 1's health.
        controller.PressPrimarySkill();
        controller.PressSecondarySkill();
        Assert.Equal(100, Players[1].health);
        Assert.Contains("Nemo plays sound Horn", _world.UnityLog);
    }

    [Fact]
    public void J22_SeaUrchinStabsAndGrowsInStepsOfItsSpawnScale()
    {
        var (controller, urchin) = Spawn<UrchinAI>("Sea Urchin");
        _world.Place(1, 3f, 0f);
        controller.PressPrimarySkill();
        // The stab at 3 units takes 30 health.
        Assert.Equal(70, Players[1].health);

        controller.PressSecondarySkill();
        controller.PressSecondarySkill();
        // Two presses double the scale and four return to the spawn scale, which the label shows
        // as 1.0x.
        Assert.Equal(new Vector3(2f, 2f, 2f), urchin.transform.localScale);
        controller.PressSecondarySkill();
        controller.PressSecondarySkill();
        Assert.Equal(Vector3.one, urchin.transform.localScale);
        Assert.Equal("Size (1.0x)", controller.GetSecondarySkillName());
    }

    [Fact]
    public void SeaUrchin_WhileDrivenOnlyOtherLivingPlayersAreHurtByContact()
    {
        Spawn<UrchinAI>("Sea Urchin");
        _world.Place(0, 1f, 0f);
        PlayerLoop.Tick(0.05f);
        // The driver, Player 0, takes no contact damage at 1 unit. Another player at the same
        // distance loses 20.
        Assert.Equal(100, Players[0].health);

        _world.Place(2, 0f, 1f);
        PlayerLoop.Tick(0.05f);
        Assert.Equal(80, Players[2].health);
    }

    [Fact]
    public void J23_ScaryStrikesLuresAndFreezesBothAgentsUntilTheAIResumes()
    {
        var (controller, scary) = Spawn<Scary.ScaryAI>("Scary");
        // Reading agent through an EnemyAI variable and through ScaryAI checks the base class's
        // agent and the one ScaryAI declares, so both must be stopped while driven.
        EnemyAI asEnemy = scary;
        Assert.True(asEnemy.agent.isStopped && scary.agent.isStopped);

        _world.Place(1, 3f, 0f);
        controller.PressPrimarySkill();
        Assert.True(Players[1].isPlayerDead);
        Assert.Contains("Scary plays sound Scare", _world.UnityLog);
        controller.PressSecondarySkill();
        Assert.Contains("Scary plays sound Lure", _world.UnityLog);

        controller.ToggleAIControl();
        // Resuming starts both agents and gives the ScaryAI agent a speed of 5.5.
        Assert.False(asEnemy.agent.isStopped || scary.agent.isStopped);
        Assert.Equal(5.5f, scary.agent.speed);
    }

    [Fact]
    public void J24_AnyOtherModdedEnemyCyclesItsOwnStatesHoldsStateOneAndSyncsItsPose()
    {
        EnemyAIController controller = _world.Spawn("Crawler");
        EnemyAI crawler = WorldFixture.EnemyOf<EnemyAI>(controller);
        // Two behaviour states make the primary cycle wrap after two presses, 0 to 1 and back to
        // 0.
        crawler.enemyBehaviourStates = new EnemyBehaviourState[2];

        controller.PressPrimarySkill();
        controller.PressPrimarySkill();
        Assert.Equal(0, crawler.currentBehaviourStateIndex);
        controller.PressSecondarySkill();
        // Holding the secondary skill forces state 1, and releasing it returns to 0.
        Assert.Equal(1, crawler.currentBehaviourStateIndex);
        controller.ReleaseSecondarySkill();
        Assert.Equal(0, crawler.currentBehaviourStateIndex);

        controller.SetMoveInput(Vector3.forward, false);
        WorldFixture.Run(0.2f);
        // After 0.2 s of forward input, the synced serverPosition matches the moved transform and
        // is no longer the origin.
        Assert.Equal(crawler.transform.position, crawler.serverPosition);
        Assert.NotEqual(Vector3.zero, crawler.serverPosition);
    }
}
