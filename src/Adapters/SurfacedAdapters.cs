/*
 * Lets a human drive four modded enemies: a shark, a bell crab, a horse and a mantis shrimp. Each
 * adapter follows the same lifecycle. While a human is in control, OnLateUpdate freezes the nav
 * agent and syncs from the host on a timer. OnEnableAI restores the agent with the controller's
 * original speeds when the AI takes back over. The primary input looks for the nearest living
 * player in range, passing ignoreLocalPlayer, and then kills, damages or pushes them through
 * reflection or host-safe helpers. The secondary input toggles or cycles a state, and the
 * skill-name getters show that state.
 */
using ControlCompanyModdedMonsters.Core;

namespace ControlCompanyModdedMonsters.Adapters
{
    // ============================================================================
    // Surfaced Adapter Implementations
    // ============================================================================

    /// <summary>
    /// BruceAI (shark) integration.
    /// <list type="bullet">
    /// <item>Bite -- Bite anim; kills nearest player within 4.5u.</item>
    /// <item>Drop Body / Toggle Chase / Swim -- drops a carried body, otherwise flips the behaviour state.</item>
    /// </list>
    /// </summary>
    public class BruceAdapter : ModdedEnemyAdapter
    {
        // === Public API ===

        public static object BuildAttributes()
        {
            // Bruce's walk and run speeds are read from config entries each time this runs, while
            // the camera offsets are fixed.
            return ControlCompanyBridge.CreateEnemyAttributes(
                name: "Bruce (Shark)",
                walkSpeed: PluginConfig.BruceWalkSpeed.Value,
                runSpeed: PluginConfig.BruceRunSpeed.Value,
                camDistance: -4.8f,
                camHeight: 2.2f);
        }

        // === Wrapper Lifecycle ===

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            // Returns early when no enemy is bound, when the AI is driving or when the enemy is
            // dead, so the agent and animator are left alone in those cases.
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead) return;

            // Freezing runs on every late update rather than once, so the agent stays frozen for
            // as long as the human keeps control.
            EnemySyncHelper.FreezeAgent(Agent);

            if (EnemyAI.creatureAnimator != null)
            {
                // Drive the animator from the controller's velocity while the agent is frozen.
                // Speed is the magnitude of the controller velocity. For example, a velocity of
                // (3, 0, 4) gives 5.
                var speed = ControlCompanyBridge.GetControllerVelocity(EnemyAIController).magnitude;
                // The animator is fed from the controller velocity because the frozen agent
                // contributes no movement of its own.
                EnemyAI.creatureAnimator.SetFloat("Speed", speed);
            }

            // The timer is passed by ref so the helper can keep its count in this field across
            // frames. An interval of 0.08 seconds works out to about 12.5 syncs per second.
            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;
            // Hands the agent back at the enemy's current position, using the agent's original
            // speeds from the controller rather than the configured walk and run speeds.
            EnemySyncHelper.RestoreAgent(
                Agent,
                EnemyAI.transform.position,
                ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController),
                ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController));
        }

        // === Input ===

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            // The bite animation plays before any target is found, so a miss still animates.
            SurfacedReflection.InvokeBruceDoAnimation(EnemyAI, "Bite");

            var target = EnemySyncHelper.FindNearestLivingPlayer(
                EnemyAI.transform.position,
                4.5f,
                ignoreLocalPlayer: true);
            // The kill goes through the mod's server RPC, with playerClientId cast to int as the
            // player id.
            if (target != null)
                SurfacedReflection.InvokeBruceKillPlayerServerRpc(EnemyAI, (int)target.playerClientId);
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            // Drop any body Bruce is carrying first.
            var carried = SurfacedReflection.GetBruceCarryingBody(EnemyAI);
            // A carried body takes priority. The press drops it and returns without changing the
            // behaviour state.
            if (carried != null)
            {
                SurfacedReflection.InvokeBruceDropCarriedBody(EnemyAI);
                return;
            }

            // Otherwise toggle between behaviour states 0 and 1 and play the swim sound.
            var stance = EnemyAI.currentBehaviourStateIndex == 1 ? 0 : 1;
            // State 1 becomes 0, and any other state (0, 2 and so on) becomes 1. The state is sent
            // by client RPC, and the swim sound follows every toggle.
            EnemyAI.SwitchToBehaviourClientRpc(stance);
            SurfacedReflection.InvokeBrucePlaySwimSound(EnemyAI);
        }

        public override string GetPrimarySkillName() => "Bite / Kill Player";
        public override string GetSecondarySkillName()
        {
            // Checked through reflection each time the label is requested, so the secondary skill
            // name follows whether a body is currently carried.
            var hasCarry = SurfacedReflection.GetBruceCarryingBody(EnemyAI) != null;
            return hasCarry ? "Drop Body" : "Toggle Chase / Swim";
        }

        // === State ===
        float _syncTimer;
    }

    // ============================================================================
    // Bell Crab Adapter Implementation
    // ============================================================================

    /// <summary>
    /// Bell Crab integration.
    /// <list type="bullet">
    /// <item>Snip Nearest -- Pop-out anim, snip sound and 25 damage on nearest player within 3u.</item>
    /// <item>Pop Out / Hide -- toggles popped-up (state 1) vs hiding as a bell.</item>
    /// </list>
    /// </summary>
    public class BellCrabAdapter : ModdedEnemyAdapter
    {
        // === Public API ===

        public static object BuildAttributes()
        {
            // Unlike Bruce and Snail, these speeds are fixed values, not config
            // entries.
            return ControlCompanyBridge.CreateEnemyAttributes(
                name: "Bell Crab",
                walkSpeed: 4.5f,
                runSpeed: 9.0f,
                camDistance: -2.6f,
                camHeight: 1.3f);
        }

        // === Wrapper Lifecycle ===

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead) return;
            EnemySyncHelper.FreezeAgent(Agent);
            // Uses the same 0.08-second host sync as the other adapters. The crab has no speed
            // parameter to drive on its animator.
            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;
            EnemySyncHelper.RestoreAgent(
                Agent,
                EnemyAI.transform.position,
                ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController),
                ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController));
        }

        // === Input ===

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            // The snip reuses the PopOut animation and plays it whether or not a player is in
            // range.
            SurfacedReflection.InvokeBellCrabDoAnimation(EnemyAI, "PopOut");
            var snips = SurfacedReflection.GetBellCrabSnipClips(EnemyAI);
            // Sound is skipped when there is no SFX source or no clips. The integer Random.Range
            // excludes its maximum, so 3 clips give an index of 0, 1 or 2.
            if (EnemyAI.creatureSFX != null && snips != null && snips.Length > 0)
                EnemyAI.creatureSFX.PlayOneShot(snips[UnityEngine.Random.Range(0, snips.Length)]);

            var target = EnemySyncHelper.FindNearestLivingPlayer(
                EnemyAI.transform.position,
                3f,
                ignoreLocalPlayer: true);
            if (target != null)
            {
                // The knockback points from the crab to the target and is scaled to length 8. A
                // target 3 units away along x gives (8, 0, 0). If the two positions coincide, the
                // vector is too short to normalize and comes out as zero.
                var dir = (target.transform.position - EnemyAI.transform.position).normalized * 8f;
                // The 25 damage matches the label in GetPrimarySkillName.
                EnemySyncHelper.DamagePlayerHostSafe(target, 25, dir);
            }
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            // _poppedOut exists only in the adapter and is never read back from the enemy. It
            // starts false, so the first press pops the crab out.
            if (_poppedOut)
            {
                _poppedOut = false;
                // Hiding is handed to the mod's idle server RPC.
                SurfacedReflection.InvokeBellCrabHandleIdleServerRpc(EnemyAI);
            }
            else
            {
                _poppedOut = true;
                SurfacedReflection.InvokeBellCrabDoAnimation(EnemyAI, "PopOut");
                // Popping out switches the behaviour state only on the local client, unlike
                // Bruce's toggle, which goes through a client RPC.
                EnemyAI.SwitchToBehaviourStateOnLocalClient(1);
                if (EnemyAI.creatureAnimator != null)
                    EnemyAI.creatureAnimator.SetInteger("State", 1);
            }
        }

        public override string GetPrimarySkillName() => "Snip Player (25 dmg)";
        public override string GetSecondarySkillName() => _poppedOut ? "Hide as Bell" : "Pop Out";

        // === State ===
        float _syncTimer;
        bool _poppedOut;
    }

    // ============================================================================
    // Horse Adapter Implementation
    // ============================================================================

    /// <summary>
    /// Horse integration.
    /// <list type="bullet">
    /// <item>Kick -- pushes the nearest player within 4u using the current launch force.</item>
    /// <item>Cycle Launch Power -- cycles the 3 launch force levels.</item>
    /// </list>
    /// </summary>
    public class HorseAdapter : ModdedEnemyAdapter
    {
        // === Public API ===

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                name: "Sea Horse",
                walkSpeed: 5.5f,
                runSpeed: 10.5f,
                camDistance: -3.2f,
                camHeight: 1.8f);
        }

        // === Wrapper Lifecycle ===

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead) return;

            EnemySyncHelper.FreezeAgent(Agent);

            if (EnemyAI.creatureAnimator != null)
            {
                var speed = ControlCompanyBridge.GetControllerVelocity(EnemyAIController).magnitude;
                // The horse and the mantis shrimp drive a float named MoveZ, whereas Bruce drives
                // one named Speed.
                EnemyAI.creatureAnimator.SetFloat("MoveZ", speed);
            }

            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;
            EnemySyncHelper.RestoreAgent(
                Agent,
                EnemyAI.transform.position,
                ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController),
                ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController));
        }

        // === Input ===

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            var target = EnemySyncHelper.FindNearestLivingPlayer(
                EnemyAI.transform.position,
                4f,
                ignoreLocalPlayer: true);
            if (target != null)
            {
                // The push RPC takes the index from FindPlayerIndex rather than the playerClientId
                // that Bruce and Snail pass.
                var victimId = EnemySyncHelper.FindPlayerIndex(target);
                SurfacedReflection.InvokePushHorseServerRpc(EnemyAI, victimId);
            }
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            var idx = SurfacedReflection.GetHorseLaunchForceIndex(EnemyAI);
            // Cycles 0 → 1 → 2 → 0. For example, an index of 2 gives (2 + 1) % 3 = 0.
            var next = (idx + 1) % 3;
            SurfacedReflection.SetHorseLaunchForceIndex(EnemyAI, next);
        }

        public override string GetPrimarySkillName() => "Kick / Launch Player";
        /// <summary>
        /// The index is shown plus one, so levels 0 to 2 read as 1/3 to 3/3. Without a bound enemy
        /// the label falls back to plain text.
        /// </summary>
        public override string GetSecondarySkillName() => EnemyAI == null
            ? "Cycle Launch Power"
            : $"Launch Power ({SurfacedReflection.GetHorseLaunchForceIndex(EnemyAI) + 1}/3)";

        // === State ===
        float _syncTimer;
    }

    // ============================================================================
    // Mantisshrimp Adapter Implementation
    // ============================================================================

    /// <summary>
    /// Mantisshrimp integration.
    /// <list type="bullet">
    /// <item>Punch -- Punch anim + particles; kills the nearest player within 4u and launches the body.</item>
    /// <item>Warning Pose -- toggles the IsWarning bool on the animator.</item>
    /// </list>
    /// </summary>
    public class MantisshrimpAdapter : ModdedEnemyAdapter
    {
        // === Public API ===

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                name: "Mantis Shrimp",
                walkSpeed: 5.0f,
                runSpeed: 9.5f,
                camDistance: -3.5f,
                camHeight: 1.9f);
        }

        // === Wrapper Lifecycle ===

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead) return;

            EnemySyncHelper.FreezeAgent(Agent);

            if (EnemyAI.creatureAnimator != null)
            {
                var speed = ControlCompanyBridge.GetControllerVelocity(EnemyAIController).magnitude;
                EnemyAI.creatureAnimator.SetFloat("MoveZ", speed);
            }

            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;
            EnemySyncHelper.RestoreAgent(
                Agent,
                EnemyAI.transform.position,
                ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController),
                ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController));
        }

        // === Input ===

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;

            // The punch animation and particles fire before the target search, so they also show
            // on a miss.
            SurfacedReflection.InvokeMantisDoAnimation(EnemyAI, "Punch");
            SurfacedReflection.InvokeMantisEmitPS(EnemyAI);

            var target = EnemySyncHelper.FindNearestLivingPlayer(
                EnemyAI.transform.position,
                4f,
                ignoreLocalPlayer: true);
            if (target != null)
            {
                // The horizontal direction is scaled to 25, then y is overwritten with 14 for a
                // fixed upward throw. A target straight along +x gives (25, 14, 0). A target above
                // the shrimp loses its vertical component to that override.
                var launch = (target.transform.position - EnemyAI.transform.position).normalized * 25f;
                launch.y = 14f;
                // Unlike Bruce's RPC kill, this kill goes through the host-safe helper together
                // with the launch vector.
                EnemySyncHelper.KillPlayerHostSafe(target, launch);
            }
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;
            // _isWarning is held only in the adapter and starts false, so the first press sets
            // IsWarning on the animator to true.
            _isWarning = !_isWarning;
            SurfacedReflection.InvokeMantisDoAnimationBool(EnemyAI, "IsWarning", _isWarning);
        }

        public override string GetPrimarySkillName() => "Sonic Punch (Kill)";
        public override string GetSecondarySkillName() => _isWarning ? "Stop Warning" : "Warning Pose";

        // === State ===
        float _syncTimer;
        bool _isWarning;
    }
}
