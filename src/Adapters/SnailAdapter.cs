using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using ControlCompanyModdedMonsters.Core;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// Integration layer for <c>ImmortalSnail.SnailAI</c>.
    ///
    ///   1. While a human is in control the agent is frozen and the position is synced from the host.
    ///   2. <see cref="OnSecondaryDown"/> cycles which player Snail treats as its target.
    ///   3. An explicit primary attack kills the nearest player within touch range of Snail.
    /// </summary>
    public class SnailAdapter : ModdedEnemyAdapter
    {
        // === Public API ===

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                name: "Immortal Snail",
                walkSpeed: PluginConfig.SnailWalkSpeed.Value,
                runSpeed: PluginConfig.SnailRunSpeed.Value,
                camDistance: -2.8f,
                camHeight: 1.4f);
        }

        // === Wrapper Lifecycle ===

        public override void OnInitialized()
        {
            base.OnInitialized();
            // This seeds the skill label with the target the AI already had, instead of showing
            // "Auto".
            if (EnemyAI != null && EnemyAI.targetPlayer != null)
                _targetName = EnemyAI.targetPlayer.playerUsername;
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            // The freeze and sync run only while a human drives a living snail.
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead) return;

            // The agent is frozen every frame so the nav agent can't move the body against player
            // input.
            EnemySyncHelper.FreezeAgent(Agent);
            // _syncTimer is carried between frames by ref, and 0.08f is passed as the sync
            // interval.
            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null) return;

            // Restore the agent with the snail's configured speed, then let it pick a target again.
            var speed = SnailReflection.GetConfiguredSpeed();
            // The agent gets the snail's own configured speed, not the controller's original
            // speed. Only the angular speed comes from the controller.
            var angSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, speed, angSpeed);
            // This asks the server to choose a target again, so the AI doesn't keep the target the
            // player picked.
            SnailReflection.InvokeRefreshTargetServerRpc(EnemyAI);
        }

        // === Input ===

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead) return;
            // _lastKillTime is shared with TryKillOnCollision, so input and contact kills share
            // one 0.5 s window. For example, a kill at t=10.0 blocks kills until t=10.5.
            if (Time.time - _lastKillTime < 0.5f) return;

            // The local player is ignored so the controlling player can't pick themselves as the
            // victim.
            var victim = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 3.2f, ignoreLocalPlayer: true);
            if (victim == null) return;

            // The cooldown starts only when a victim was found. A press with nobody in range
            // doesn't throttle the next one.
            _lastKillTime = Time.time;
            SnailReflection.InvokeKillPlayerServerRpc(EnemyAI, (int)victim.playerClientId);
        }

        public override void OnSecondaryDown()
        {
            // Cycle which living player Snail treats as its target.
            if (EnemyAI == null || StartOfRound.Instance?.allPlayerScripts == null)
                return;

            var players = StartOfRound.Instance.allPlayerScripts;
            // The loop takes at most players.Length steps. With 4 players and the index at 1, it
            // tries 2, 3, 0, 1 and then stops. With no eligible player the target is left
            // unchanged. An empty array skips the loop, so the modulo never divides by zero.
            for (int i = 0; i < players.Length; i++)
            {
                // The index advances before the check, so a repeat press moves past the current
                // target.
                _targetCycleIndex = (_targetCycleIndex + 1) % players.Length;
                var candidate = players[_targetCycleIndex];
                if (candidate == null) continue;
                if (!candidate.isPlayerControlled || candidate.isPlayerDead) continue;

                // A null username falls back to a slot label, such as "Player 2".
                _targetName = candidate.playerUsername ?? $"Player {_targetCycleIndex}";
                // Broadcast the new target to clients.
                SnailReflection.InvokeRefreshTargetClientRpc(EnemyAI, (int)candidate.playerClientId);
                return;
            }
        }

        // === Skill Names ===

        public override string GetPrimarySkillName() => "Touch / Kill Nearby";
        public override string GetSecondarySkillName() => $"Cycle AI Target ({_targetName})";

        // === State ===

        float _syncTimer;
        int _targetCycleIndex;
        /// <summary>
        /// Starting at -10 means the first kill is never throttled: Time.time - (-10) is at least
        /// 10, which is more than 0.5.
        /// </summary>
        float _lastKillTime = -10f;
        /// <summary>
        /// The label shows "Auto" until the AI or the player sets a target.
        /// </summary>
        string _targetName = "Auto";

        // === Collision Bridge ===

        /// <summary>
        /// Bridged from SnailPatches.OnCollideWithPlayerPrefix while a human is at the controls.
        /// The _lastKillTime throttle and the local-player check keep the controlling player
        /// from being killed by their own contact.
        /// </summary>
        public void TryKillOnCollision(Collider other)
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead || other == null) return;
            // This uses the same 0.5 s window as OnPrimaryDown.
            if (Time.time - _lastKillTime < 0.5f) return;

            var player = other.gameObject.GetComponent<PlayerControllerB>();
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) return;

            var local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            // The controlling player's own body never dies from contact.
            if (local != null && player == local) return;

            // Unless configured to kill anyone, only the current target dies on contact.
            if (!PluginConfig.SnailKillAnyPlayerWhileControlled.Value
                && EnemyAI.targetPlayer != null
                && player != EnemyAI.targetPlayer)
                return;

            // When the snail has no target, the check above lets any player through.
            _lastKillTime = Time.time;
            SnailReflection.InvokeKillPlayerServerRpc(EnemyAI, (int)player.playerClientId);
        }
    }

    /// <summary>
    /// Reflection helpers for <c>ImmortalSnail.SnailAI</c> and <c>ImmortalSnail.Plugin</c>:
    /// the configured speed and the kill / target refresh RPCs.
    /// </summary>
    internal static class SnailReflection
    {
        public static Type SnailAIType { get; private set; }
        static Type _pluginType;
        static FieldInfo _configSpeedField;
        static MethodInfo _killPlayerServerRpc;
        static MethodInfo _refreshTargetClientRpc;
        static MethodInfo _refreshTargetServerRpc;

        public static bool Initialize()
        {
            SnailAIType = AccessTools.TypeByName("ImmortalSnail.SnailAI");
            // Only a missing SnailAI type fails initialisation. The plugin type, the config field
            // and each RPC may stay null, and every use below null-checks them.
            if (SnailAIType == null) return false;

            _pluginType = AccessTools.TypeByName("ImmortalSnail.Plugin");
            _configSpeedField = _pluginType != null
                ? AccessTools.Field(_pluginType, "configSpeed")
                : null;
            _killPlayerServerRpc = AccessTools.Method(SnailAIType, "KillPlayerServerRpc", new[] { typeof(int) });
            _refreshTargetClientRpc = AccessTools.Method(SnailAIType, "RefreshTargetClientRpc", new[] { typeof(int) });
            _refreshTargetServerRpc = AccessTools.Method(SnailAIType, "RefreshTargetServerRpc");
            return true;
        }

        public static float GetConfiguredSpeed()
        {
            try
            {
                // The "as" cast gives null when the field holds anything other than a
                // ConfigEntry<float>, and the code then uses the 0.5 fallback.
                var entry = _configSpeedField?.GetValue(null) as BepInEx.Configuration.ConfigEntry<float>;
                if (entry != null) return entry.Value;
            }
            catch { /* fall through to default */ }
            // Fallback speed when the config entry can't be read.
            return 0.5f;
        }

        public static void InvokeKillPlayerServerRpc(EnemyAI snail, int playerId)
        {
            // If the RPC wasn't found, this call does nothing, with no error.
            _killPlayerServerRpc?.Invoke(snail, new object[] { playerId });
        }

        public static void InvokeRefreshTargetClientRpc(EnemyAI snail, int playerId)
        {
            _refreshTargetClientRpc?.Invoke(snail, new object[] { playerId });
        }

        public static void InvokeRefreshTargetServerRpc(EnemyAI snail)
        {
            // The method is called with null arguments because RefreshTargetServerRpc was looked
            // up without parameter types.
            _refreshTargetServerRpc?.Invoke(snail, null);
        }
    }

    /// <summary>
    /// Harmony prefixes on <c>ImmortalSnail.SnailAI</c>: the native AI interval is skipped and
    /// body contact is routed through the adapter while a human is in control.
    /// </summary>
    public static class SnailPatches
    {
        /// <summary>
        /// Returns false when the Snail type is not loaded.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            // The patches are skipped completely when the Snail type can't be resolved.
            if (!SnailReflection.Initialize())
                return false;

            // Native AI interval; skipped while player-controlled.
            var doAi = AccessTools.Method(SnailReflection.SnailAIType, "DoAIInterval");
            // Native contact handler; routed through the adapter while player-controlled.
            var onCollide = AccessTools.Method(
                SnailReflection.SnailAIType,
                "OnCollideWithPlayer",
                new[] { typeof(UnityEngine.Collider) });

            if (doAi != null)
                harmony.Patch(doAi,
                    prefix: new HarmonyMethod(typeof(SnailPatches), nameof(DoAIIntervalPrefix)));
            if (onCollide != null)
                harmony.Patch(onCollide,
                    prefix: new HarmonyMethod(typeof(SnailPatches), nameof(OnCollideWithPlayerPrefix)));

            return true;
        }

        /// <summary>
        /// A false result skips the native interval while the snail is player-controlled.
        /// </summary>
        static bool DoAIIntervalPrefix(EnemyAI __instance)
            => !ControlledEnemyTracker.IsPlayerControlled(__instance);

        /// <summary>
        /// Route body contact through the wrapper's TryKillOnCollision() when a human is driving.
        /// </summary>
        static bool OnCollideWithPlayerPrefix(EnemyAI __instance, UnityEngine.Collider other)
        {
            if (!ControlledEnemyTracker.TryGet(__instance, out var adapter)
                || adapter.IsAIControlled)
                return true;

            if (adapter is SnailAdapter snail)
            {
                snail.TryKillOnCollision(other);
                // Returning false suppresses the native contact handler, so a kill happens only
                // through TryKillOnCollision's checks.
                return false;
            }
            // Adapters of another type fall back to the native handler.
            return true;
        }
    }
}
