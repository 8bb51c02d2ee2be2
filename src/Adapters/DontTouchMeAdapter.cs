/*
 * Lets a player drive one modded enemy type whose members are reached by name through reflection,
 * and patches that type with Harmony. DontTouchMePatches.Apply calls
 * DontTouchMeReflection.Initialize first to resolve the members, and each accessor falls back to
 * false, 0 or a no-op when its member was not found. On the owning side, the adapter moves the
 * enemy to its spawn pose. It then pushes position, yaw and disguise index through the enemy's
 * SpawnClientRpc on a timer when they have changed enough, and also right after an attack ends.
 * While the enemy is player-controlled, the patches stop interaction resets from relocating it and
 * ignore touches by the local player. They also clear two flags around each Update and restore
 * them afterwards.
 */
using System;
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public class DontTouchMeAdapter : ModdedEnemyAdapter
    {
        /// <summary>
        /// -1 means no prop is selected; otherwise the value is an index below the child count of
        /// the Disguise object.
        /// </summary>
        private int _currentDisguiseId = -1;

        /// <summary>
        /// This is set the first time LateUpdate runs while this side owns the enemy, so the spawn
        /// pose is pushed exactly once.
        /// </summary>
        private bool _sentInitialSpawnSync;
        /// <summary>
        /// Holds the previous frame's attack flag so the end of an attack can be detected.
        /// </summary>
        private bool _wasAttacking;
        private float _syncTimer;
        private Vector3 _lastSyncedPos;
        private float _lastSyncedYRot;

        /// <summary>
        /// The speeds come from config, and the rotation follows the player directly, with no lerp.
        /// </summary>
        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes("Don't Touch Me",
                PluginConfig.DtmWalkSpeed.Value, PluginConfig.DtmRunSpeed.Value, -3f, 1.6f,
                playerControlsRotation: true, useLerpRotation: false);
        }

        public override void OnInitialized()
        {
            base.OnInitialized();

            // Placing the enemy and seeding the last-synced values means the first timed check
            // measures movement from the spawn pose.
            if (EnemyAI != null)
            {
                EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
                _lastSyncedPos = SpawnPosition;
                _lastSyncedYRot = SpawnRotation.eulerAngles.y;
                _currentDisguiseId = -1;
            }
        }

        public override bool CanMove()
        {
            // Movement is blocked while the IsAttacking field is true and allowed when there is no
            // enemy.
            return EnemyAI == null || !DontTouchMeReflection.GetIsAttacking(EnemyAI);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            bool isAttacking = DontTouchMeReflection.GetIsAttacking(EnemyAI);

            if (!_sentInitialSpawnSync && EnemyAI.IsOwner)
            {
                _sentInitialSpawnSync = true;
                EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
                SyncNow(SpawnPosition, SpawnRotation.eulerAngles.y, _currentDisguiseId);
            }

            // Under AI control, only the attack flag is tracked, so a stale value cannot fire the
            // end-of-attack sync once the player takes over.
            if (IsAIControlled)
            {
                _wasAttacking = isAttacking;
                return;
            }

            // When an attack ends, the pose is pushed at once instead of waiting for the timer.
            if (_wasAttacking && !isAttacking && EnemyAI.IsOwner)
            {
                SyncNow(EnemyAI.transform.position, EnemyAI.transform.eulerAngles.y, _currentDisguiseId);
            }

            _wasAttacking = isAttacking;

            if (isAttacking || !EnemyAI.IsOwner)
            {
                return;
            }

            _syncTimer += Time.deltaTime;
            // The timer resets to zero, so any time beyond the configured interval is dropped.
            if (_syncTimer < PluginConfig.DtmSyncIntervalSeconds.Value)
            {
                return;
            }

            _syncTimer = 0f;

            Vector3 pos = EnemyAI.transform.position;
            float yRot = EnemyAI.transform.eulerAngles.y;

            // 0.0064 is the square of 0.08, so a sync needs more than 0.08 units of movement or
            // more than 4 degrees of yaw. DeltaAngle handles wraparound: going from 358 to 2 gives
            // a delta of 4, which does not trigger a sync.
            if ((pos - _lastSyncedPos).sqrMagnitude > 0.0064f ||
                Mathf.Abs(Mathf.DeltaAngle(_lastSyncedYRot, yRot)) > 4f)
            {
                SyncNow(pos, yRot, _currentDisguiseId);
            }
        }

        private void SyncNow(Vector3 pos, float yRot, int disguiseId)
        {
            // The values are recorded before the invoke, so the thresholds compare against the
            // last pose sent even if the RPC method was not found and the invoke does nothing.
            _lastSyncedPos = pos;
            _lastSyncedYRot = yRot;
            DontTouchMeReflection.InvokeSpawnClientRpc(EnemyAI, pos, yRot, disguiseId);
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            if (DontTouchMeReflection.GetIsAttacking(EnemyAI))
            {
                return;
            }

            // The attack's outside argument is the opposite of the bridge's indoors check.
            bool outside = !ControlCompanyBridge.IsGhostIndoors();
            DontTouchMeReflection.InvokeStartAttack(EnemyAI, outside);
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            if (DontTouchMeReflection.GetIsAttacking(EnemyAI))
            {
                return;
            }

            // The index cycles through the props and back to none. With 3 props it goes -1 → 0 → 1
            // → 2 → -1, and with no props it stays at -1. Each press is synced immediately.
            int count = DontTouchMeReflection.GetDisguiseCount(EnemyAI);
            if (count <= 0)
            {
                _currentDisguiseId = -1;
            }
            else if (_currentDisguiseId < 0)
            {
                _currentDisguiseId = 0;
            }
            else if (_currentDisguiseId + 1 < count)
            {
                _currentDisguiseId++;
            }
            else
            {
                _currentDisguiseId = -1;
            }

            SyncNow(EnemyAI.transform.position, EnemyAI.transform.eulerAngles.y, _currentDisguiseId);
        }

        /// <summary>
        /// The label follows the live attack flag.
        /// </summary>
        public override string GetPrimarySkillName()
        {
            if (EnemyAI != null && DontTouchMeReflection.GetIsAttacking(EnemyAI))
            {
                return "Attacking...";
            }

            return "Trigger Attack";
        }

        public override string GetSecondarySkillName()
        {
            if (_currentDisguiseId >= 0)
            {
                return $"Disguise: Prop #{_currentDisguiseId + 1}";
            }

            return "Disguise: Red Button";
        }
    }

    internal static class DontTouchMeReflection
    {
        public static Type DtmAIType { get; private set; }
        public static Type DtmPluginType { get; private set; }
        private static FieldInfo _isAttackingField;
        private static FieldInfo _disguiseField;
        private static FieldInfo _destroyAfterTouchField;
        private static MethodInfo _spawnClientRpc;
        private static MethodInfo _startAttack;

        /// <summary>
        /// This returns false only when the AI type is missing; any other member may be null on its
        /// own.
        /// </summary>
        public static bool Initialize()
        {
            DtmAIType = AccessTools.TypeByName("DontTouchMe.DTMEntityAI");
            if (DtmAIType == null)
            {
                return false;
            }

            DtmPluginType = AccessTools.TypeByName("DontTouchMe.Plugin");
            _isAttackingField = AccessTools.Field(DtmAIType, "IsAttacking");
            _disguiseField = AccessTools.Field(DtmAIType, "Disguise");
            // The flag is read and written with a null target, so it is a static field on the
            // plugin type.
            _destroyAfterTouchField = DtmPluginType != null
                ? AccessTools.Field(DtmPluginType, "DestroyEntityAfterTouch")
                : null;
            _spawnClientRpc = AccessTools.Method(DtmAIType, "SpawnClientRpc", new[] { typeof(Vector3), typeof(float), typeof(int) });
            _startAttack = AccessTools.Method(DtmAIType, "StartAttack", new[] { typeof(bool) });

            return true;
        }

        public static bool GetIsAttacking(EnemyAI ai) => _isAttackingField != null && (bool)_isAttackingField.GetValue(ai);
        public static int GetDisguiseCount(EnemyAI ai)
        {
            // The number of disguise props is the child count of the GameObject held in the
            // Disguise field, or 0 if there is none.
            GameObject obj = _disguiseField?.GetValue(ai) as GameObject;
            return obj != null ? obj.transform.childCount : 0;
        }

        public static bool GetDestroyAfterTouch() => _destroyAfterTouchField != null && (bool)_destroyAfterTouchField.GetValue(null);
        public static void SetDestroyAfterTouch(bool value) => _destroyAfterTouchField?.SetValue(null, value);
        public static void InvokeSpawnClientRpc(EnemyAI ai, Vector3 pos, float yRot, int disguise) => _spawnClientRpc?.Invoke(ai, new object[] { pos, yRot, disguise });
        public static void InvokeStartAttack(EnemyAI ai, bool outside) => _startAttack?.Invoke(ai, new object[] { outside });
    }

    public static class DontTouchMePatches
    {
        /// <summary>
        /// This returns false when the type is missing. Each method that is found is patched on its
        /// own, and methods that are missing are skipped.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            if (!DontTouchMeReflection.Initialize())
            {
                return false;
            }

            var resetMethod = AccessTools.Method(DontTouchMeReflection.DtmAIType, "ResetInteraction", new[] { typeof(bool) });
            var touchMethod = AccessTools.Method(DontTouchMeReflection.DtmAIType, "OnTouched", new[] { typeof(PlayerControllerB) });
            var updateMethod = AccessTools.Method(DontTouchMeReflection.DtmAIType, "Update");

            if (resetMethod != null) harmony.Patch(resetMethod, prefix: new HarmonyMethod(typeof(DontTouchMePatches), nameof(ResetInteractionPrefix)));
            if (touchMethod != null) harmony.Patch(touchMethod, prefix: new HarmonyMethod(typeof(DontTouchMePatches), nameof(OnTouchedPrefix)));
            if (updateMethod != null) harmony.Patch(updateMethod, prefix: new HarmonyMethod(typeof(DontTouchMePatches), nameof(UpdatePrefix)), finalizer: new HarmonyMethod(typeof(DontTouchMePatches), nameof(UpdateFinalizer)));

            return true;
        }

        /// <summary>
        /// The prefix rewrites the argument, so the original method still runs but never changes
        /// location while the enemy is controlled or spawning.
        /// </summary>
        private static void ResetInteractionPrefix(EnemyAI __instance, ref bool changeLocation)
        {
            if (ControlledEnemyTracker.IsControlledOrSpawning(__instance))
            {
                changeLocation = false;
            }
        }

        /// <summary>
        /// Returning false skips the original OnTouched, and it does so only when the enemy is
        /// player-controlled and the toucher is the local player.
        /// </summary>
        private static bool OnTouchedPrefix(EnemyAI __instance, PlayerControllerB player)
        {
            if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
            {
                return true;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && player == localPlayer)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Harmony passes this state from the prefix to the finalizer so each flag can be restored
        /// only if it was changed.
        /// </summary>
        private struct UpdateRestoreState
        {
            public bool ModifiedDestroyFlag;
            public bool OriginalDestroyFlag;
            public bool ModifiedPlayerControlled;
            public PlayerControllerB LocalPlayer;
            public bool OriginalPlayerControlled;
        }

        private static void UpdatePrefix(EnemyAI __instance, ref UpdateRestoreState __state)
        {
            // Resetting the state means the finalizer restores nothing when the enemy is not
            // player-controlled.
            __state = default;

            if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
            {
                return;
            }

            __state.OriginalDestroyFlag = DontTouchMeReflection.GetDestroyAfterTouch();
            if (__state.OriginalDestroyFlag)
            {
                DontTouchMeReflection.SetDestroyAfterTouch(false);
                __state.ModifiedDestroyFlag = true;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // isPlayerControlled is only changed from true to false, so the saved original is
            // always true whenever it gets restored.
            if (localPlayer != null && localPlayer.isPlayerControlled)
            {
                __state.LocalPlayer = localPlayer;
                __state.OriginalPlayerControlled = localPlayer.isPlayerControlled;
                __state.ModifiedPlayerControlled = true;
                localPlayer.isPlayerControlled = false;
            }
        }

        /// <summary>
        /// Harmony runs the finalizer even when Update throws, so both flags are restored in either
        /// case.
        /// </summary>
        private static void UpdateFinalizer(UpdateRestoreState __state)
        {
            if (__state.ModifiedDestroyFlag)
            {
                DontTouchMeReflection.SetDestroyAfterTouch(__state.OriginalDestroyFlag);
            }

            if (__state.ModifiedPlayerControlled && __state.LocalPlayer != null)
            {
                __state.LocalPlayer.isPlayerControlled = __state.OriginalPlayerControlled;
            }
        }
    }
}
