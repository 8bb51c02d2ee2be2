// The start: plays the host's part (the game world, BepInEx and the player's input) around the
// plug-in, then reads one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using ControlCompany.Core;
using ControlCompany.Core.Enemy;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

// Builds a small game world (a started network host, four players with client ids 0 to 3 at fixed
// spots, and one level holding two base-game enemies), then starts the three plug-in assemblies
// through the Chainloader and fills ControlCenter's spawn lists. After that, each input line runs
// one command against a single current controller. A command that succeeds ends with PrintState;
// an unknown or failed one does not. Unity log messages are echoed as "log:" lines, which is where
// the controllers' Debug.Log output appears. Chainloader.Initialize must come before Start, and
// the level must be in place before StartOfRoundInitialization reads it.
Application.logMessageReceived += (message, _, _) => Console.WriteLine($"  log: {message}");
// Points BepInEx's root at a BepInEx folder under the working directory, which is where plug-in
// configs and LogOutput.log are written.
Chainloader.Initialize(Environment.CurrentDirectory);
// NetworkManager.Singleton must exist before BaseGameEnemy calls AddNetworkPrefab on it below.
new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
// An enemy spawned without coordinates lands at the origin, so these players start 20, 2, 5 and 25
// units from it.
Vector3[] playerPositions = { new Vector3(0f, 0f, -20f), new Vector3(2f, 0f, 0f), new Vector3(0f, 0f, 5f), new Vector3(25f, 0f, 0f) };
round.allPlayerScripts = playerPositions.Select((position, i) =>
{
    var body = new GameObject(i == 0 ? "Host" : $"Player{i}");
    body.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
    body.AddComponent<Collider>();
    body.transform.position = position;
    PlayerControllerB player = body.AddComponent<PlayerControllerB>();
    player.playerUsername = body.name;
    // ControlCenter.GetHostPlayer looks for actualClientId 0, so player 0, named Host, is the host
    // whose name begins each controller's object name.
    player.playerClientId = player.actualClientId = (ulong)i;
    return player;
}).ToArray();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];

// The moon's own enemies: two of the base game's.
var level = new SelectableLevel();
// These prefabs carry a plain EnemyAI, which lives in EnemyAI's own assembly, so ControlCenter's
// allowlist accepts both; the second one goes on the outdoor lists.
level.Enemies.Add(BaseGameEnemy("Hoarding bug", false));
level.OutsideEnemies.Add(BaseGameEnemy("Baboon hawk", true));
round.levels = new[] { level };
round.currentLevel = level;

// Passing the assemblies skips the scan of BepInEx/plugins; the Chainloader loads them in GUID
// order, with each dependency loaded first.
Chainloader.Start(new[] { typeof(ControlCompany.Plugin).Assembly, typeof(ControlCompanyModdedMonsters.Plugin).Assembly, typeof(MonsterMods.EnemyPrefab).Assembly });
// This runs after every plug-in's Awake, so whatever those set up is in place before the lists are
// filled; the round command repeats it.
ControlCenter.Instance.StartOfRoundInitialization();
Console.WriteLine("Ready. Commands: list, spawn <name> [x z], move <x> <z> [run], frames <n>, primary, release-primary, secondary, release-secondary, ai, owner <clientId>, place <player#> <x> <z>, players, round, despawn, quit");

EnemyController controller = null;
string line;
// A null line at the end of input ends the loop, just as quit does.
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    Console.WriteLine($"> {line}");
    try
    {
        switch (words[0])
        {
            case "quit":
                return;
            case "list":
                foreach (string list in new[] { "indoorEnemiesOfLevel", "outdoorEnemiesOfLevel", "allIndoorEnemies", "allOutdoorEnemies" })
                {
                    Console.WriteLine($"{list}: {string.Join(", ", SpawnList(list).Select(e => e.EnemyName))}");
                }

                break;
            case "spawn":
                // The name is the words before the first number, and the position is taken from
                // the numbers: "spawn Hoarding bug 3 4" gives "Hoarding bug" at (3, 0, 4). Any
                // count of numbers other than two spawns the enemy at the origin.
                string name = string.Join(" ", words.Skip(1).TakeWhile(w => !float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _)));
                float[] at = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).Where(f => !float.IsNaN(f)).ToArray();
                // Indoor entries are searched before outdoor ones, ignoring case, and the first
                // match wins.
                ControllableEnemy enemy = SpawnList("allIndoorEnemies").Concat(SpawnList("allOutdoorEnemies"))
                    .FirstOrDefault(e => string.Equals(e.EnemyName, name, StringComparison.OrdinalIgnoreCase));
                if (enemy == null)
                {
                    Console.WriteLine($"error: no enemy named '{name}' (try list)");
                    continue;
                }

                // Only one controller exists at a time, and the old one is destroyed together with
                // its enemy.
                controller?.DestroyAndCleanUp();
                // SpawnControllableEnemy returns null for an enemy that is not allowlisted, which
                // leaves controller null after the spawn.
                controller = ControlCenter.Instance.SpawnControllableEnemy(enemy, at.Length == 2 ? new Vector3(at[0], 0f, at[1]) : Vector3.zero, Quaternion.identity);
                PlayerLoop.Tick(0.02f);
                break;
            case "move":
                // Missing words throw IndexOutOfRangeException and bad numbers throw
                // FormatException; both are caught below. A fourth word of "run" asks for run
                // speed.
                Controlled().SetMoveInput(new Vector3(Number(words[1]), 0f, Number(words[2])), words.Length > 3 && words[3] == "run");
                break;
            case "frames":
                // The bound is parsed again on each pass, so a fraction rounds up: "frames 2.5"
                // runs three 0.05-second ticks (i = 0, 1, 2).
                for (int i = 0; i < Number(words[1]); i++)
                {
                    PlayerLoop.Tick(0.05f);
                }

                break;
            case "primary":
                Controlled().PressPrimarySkill();
                break;
            case "release-primary":
                Controlled().ReleasePrimarySkill();
                break;
            case "secondary":
                Controlled().PressSecondarySkill();
                break;
            case "release-secondary":
                Controlled().ReleaseSecondarySkill();
                break;
            case "ai":
                Controlled().ToggleAIControl();
                break;
            case "owner":
                // The number is truncated to a client id, so "owner 2.7" gives client 2.
                Enemy().ChangeOwnershipOfEnemy((ulong)Number(words[1]));
                break;
            case "place":
                // An index outside 0 to 3 throws IndexOutOfRangeException, which is caught below;
                // y is always 0.
                round.allPlayerScripts[(int)Number(words[1])].transform.position = new Vector3(Number(words[2]), 0f, Number(words[3]));
                break;
            // players changes nothing; it exists only to print the state.
            case "players":
                break;
            case "round":
                // The current enemy is cleared before the spawn lists are refilled, so no
                // controller outlives the old round.
                controller?.DestroyAndCleanUp();
                controller = null;
                ControlCenter.Instance.StartOfRoundInitialization();
                break;
            case "despawn":
                Controlled().DestroyAndCleanUp();
                controller = null;
                break;
            default:
                Console.WriteLine($"error: unknown command '{words[0]}'");
                // Both this continue and the one in the catch skip PrintState.
                continue;
        }
    }
    catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is InvalidOperationException)
    {
        // Only these three exception types are reported and skipped; any other exception ends the
        // program.
        Console.WriteLine($"error: {ex.Message}");
        continue;
    }

    PrintState();
}

void PrintState()
{
    EnemyAI ai = controller != null ? Enemy() : null;
    if (ai != null)
    {
        // "AI" or "player" comes from ControlCompany's private isAIControlled field, which is read
        // through the bridge.
        Console.WriteLine($"enemy: {ai.enemyType.enemyName} at {ai.transform.position}, state {ai.currentBehaviourStateIndex}, owner {ai.OwnerClientId}, " +
            $"{(ControlCompanyModdedMonsters.Core.ControlCompanyBridge.IsAIControlled(controller) ? "AI" : "player")} in control, primary \"{controller.GetPrimarySkillName()}\", secondary \"{controller.GetSecondarySkillName()}\"");
    }
    else if (controller != null)
    {
        Console.WriteLine("enemy: gone");
    }

    Console.WriteLine("players: " + string.Join(", ", round.allPlayerScripts.Select(p => $"{p.playerUsername} at {p.transform.position} {(p.isPlayerDead ? "dead" : $"health {p.health}")}")));
}

// Turns a missing controller into the InvalidOperationException that the command loop reports.
EnemyController Controlled() => controller ?? throw new InvalidOperationException("nothing spawned (try spawn <name>)");

// Reads the controller's private enemyAI field through the bridge; null there becomes an error
// too.
EnemyAI Enemy() => ControlCompanyModdedMonsters.Core.ControlCompanyBridge.GetEnemyAI(Controlled()) ?? throw new InvalidOperationException("the enemy is gone");

// Parses with the invariant culture, so "1.5" reads the same whatever the system locale is.
float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

// Reads ControlCenter's private list field by name; the list returned is ControlCenter's own
// object, not a copy.
List<ControllableEnemy> SpawnList(string name) => (List<ControllableEnemy>)AccessTools.Field(typeof(ControlCenter), name).GetValue(ControlCenter.Instance);

SpawnableEnemyWithRarity BaseGameEnemy(string name, bool outside)
{
    // The template hangs under an inactive holder, so it stays inactive in the scene, while the
    // copies made by Instantiate have no parent and start active.
    var holder = new GameObject("Game prefabs");
    holder.SetActive(false);
    var prefab = new GameObject(name);
    prefab.transform.SetParent(holder.transform);
    prefab.AddComponent<NetworkObject>();
    prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
    EnemyAI ai = prefab.AddComponent<EnemyAI>();
    ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
    ai.enemyType.enemyName = name;
    ai.enemyType.enemyPrefab = prefab;
    ai.enemyType.isOutsideEnemy = outside;
    NetworkManager.Singleton.AddNetworkPrefab(prefab);
    return new SpawnableEnemyWithRarity { enemyType = ai.enemyType };
}
