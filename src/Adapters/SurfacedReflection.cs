/*
 * Finds the Surfaced and Scary enemy classes by name with Harmony AccessTools at runtime, caches
 * the private fields and methods the adapters need, and exposes them as typed wrappers that take
 * an EnemyAI. Initialize fills every cache, so it has to run before any wrapper. Until then, and
 * for any member that could not be resolved, the cached handle is null. In that case the wrappers
 * do nothing or return a fallback: null, false, 0 or Vector3.one. Arguments reach the reflected
 * methods as object arrays whose order and types must match the parameter list chosen at lookup.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompanyModdedMonsters.Adapters
{
    internal static class SurfacedReflection
    {
        /// <summary>
        /// Null until Initialize runs, or when the enemy's assembly is not loaded; SurfacedPatches
        /// checks these for null before patching.
        /// </summary>
        public static Type BruceAIType { get; private set; }
        public static Type BellCrabAIType { get; private set; }
        public static Type HorseAIType { get; private set; }
        public static Type MantisshrimpAIType { get; private set; }
        public static Type NemoAIType { get; private set; }
        public static Type UrchinAIType { get; private set; }
        public static Type ScaryAIType { get; private set; }

        /// <summary>
        /// Member handles for each enemy type; each stays null if its type or member is missing.
        /// </summary>
        private static FieldInfo _bruceCarryingBody;
        private static MethodInfo _bruceDoAnimation;
        private static MethodInfo _bruceKillPlayerServerRpc;
        private static MethodInfo _bruceDropCarriedBody;
        private static MethodInfo _brucePlaySwimSound;

        private static FieldInfo _bellCrabIsAttached;
        private static FieldInfo _bellCrabSnipClips;
        private static MethodInfo _bellCrabDoAnimation;
        private static MethodInfo _bellCrabHandleIdleServerRpc;

        private static FieldInfo _horseLaunchForceIndex;
        private static MethodInfo _horsePushServerRpc;

        private static MethodInfo _mantisDoAnimation;
        private static MethodInfo _mantisDoAnimationBool;
        private static MethodInfo _mantisEmitPS;

        private static MethodInfo _nemoEffectServerRpc;
        private static MethodInfo _nemoHonkHorn;

        private static FieldInfo _urchinInitialScale;
        private static MethodInfo _urchinAttackServerRpc;
        private static MethodInfo _urchinSyncScaleClientRpc;

        private static FieldInfo _scaryShadowedAgent;
        private static FieldInfo _scaryScareClip;
        private static MethodInfo _scaryEmitPS;
        private static MethodInfo _scaryPlayLureSound;

        public static bool Initialize()
        {
            // TypeByName returns null for a name it cannot find, so each lookup is independent of
            // the others.
            BruceAIType = AccessTools.TypeByName("Surfaced.BruceAI");
            BellCrabAIType = AccessTools.TypeByName("Surfaced.BellCrabAI");
            HorseAIType = AccessTools.TypeByName("Surfaced.HorseAI");
            MantisshrimpAIType = AccessTools.TypeByName("Surfaced.MantisshrimpAI");
            NemoAIType = AccessTools.TypeByName("Surfaced.NemoAI");
            UrchinAIType = AccessTools.TypeByName("Surfaced.UrchinAI");
            // The Scary type is looked up under its own namespace, unlike the six Surfaced types.
            ScaryAIType = AccessTools.TypeByName("Scary.ScaryAI");

            // Fails only when all seven types are missing; any single one found is enough to
            // continue.
            if (BruceAIType == null && BellCrabAIType == null && HorseAIType == null &&
                MantisshrimpAIType == null && NemoAIType == null && UrchinAIType == null && ScaryAIType == null)
                return false;

            if (BruceAIType != null)
            {
                _bruceCarryingBody = AccessTools.Field(BruceAIType, "carryingBody");
                // The parameter-type array picks the overload that takes one string; a different
                // signature leaves the handle null.
                _bruceDoAnimation = AccessTools.Method(BruceAIType, "DoAnimationClientRpc", new[] { typeof(string) });
                // Takes one int; the wrapper boxes playerId into the argument array.
                _bruceKillPlayerServerRpc = AccessTools.Method(BruceAIType, "KillPlayerServerRpc", new[] { typeof(int) });
                _bruceDropCarriedBody = AccessTools.Method(BruceAIType, "DropCarriedBody");
                _brucePlaySwimSound = AccessTools.Method(BruceAIType, "PlaySwimSound");
            }

            if (BellCrabAIType != null)
            {
                _bellCrabIsAttached = AccessTools.Field(BellCrabAIType, "isAttached");
                _bellCrabSnipClips = AccessTools.Field(BellCrabAIType, "SnipSoundClips");
                _bellCrabDoAnimation = AccessTools.Method(BellCrabAIType, "DoAnimationClientRpc", new[] { typeof(string) });
                // No parameter types are given, so this lookup is by name only.
                _bellCrabHandleIdleServerRpc = AccessTools.Method(BellCrabAIType, "HandleGoingFromRunningToIdleServerRpc");
            }

            if (HorseAIType != null)
            {
                _horseLaunchForceIndex = AccessTools.Field(HorseAIType, "launchForceIndex");
                // The launch force index field is read and written through the Get and Set
                // wrappers further down.
                _horsePushServerRpc = AccessTools.Method(HorseAIType, "PushHorseServerRpc", new[] { typeof(int) });
            }

            if (MantisshrimpAIType != null)
            {
                _mantisDoAnimation = AccessTools.Method(MantisshrimpAIType, "DoAnimationClientRpc", new[] { typeof(string) });
                _mantisDoAnimationBool = AccessTools.Method(MantisshrimpAIType, "DoAnimationBoolClientRpc", new[] { typeof(string), typeof(bool) });
                _mantisEmitPS = AccessTools.Method(MantisshrimpAIType, "EmitPSClientRpc");
            }

            if (NemoAIType != null)
            {
                // The four int parameters must match the array order in InvokeNemoEffectServerRpc:
                // playerIdx, posIdx, negIdx, chance.
                _nemoEffectServerRpc = AccessTools.Method(NemoAIType, "ExecuteNegativeOrPositiveEffectServerRpc", new[] { typeof(int), typeof(int), typeof(int), typeof(int) });
                _nemoHonkHorn = AccessTools.Method(NemoAIType, "HonkHornAnimationEvent");
            }

            if (UrchinAIType != null)
            {
                _urchinInitialScale = AccessTools.Field(UrchinAIType, "initialSpawnScale");
                _urchinAttackServerRpc = AccessTools.Method(UrchinAIType, "UrchinAttackServerRpc");
                // Takes one Vector3; InvokeUrchinSyncScaleClientRpc boxes the scale into the
                // argument array.
                _urchinSyncScaleClientRpc = AccessTools.Method(UrchinAIType, "SyncTransformScaleClientRpc", new[] { typeof(Vector3) });
            }

            if (ScaryAIType != null)
            {
                // The field named "agent" is looked up on ScaryAIType and is used by the Scary
                // adapter as a second NavMeshAgent.
                _scaryShadowedAgent = AccessTools.Field(ScaryAIType, "agent");
                _scaryScareClip = AccessTools.Field(ScaryAIType, "ScareSoundClip");
                _scaryEmitPS = AccessTools.Method(ScaryAIType, "EmitPSClientRpc");
                _scaryPlayLureSound = AccessTools.Method(ScaryAIType, "PlayLureSound");
            }

            // Returns true even if some fields or methods were not resolved; those wrappers then
            // do nothing.
            return true;
        }

        // ---- Bruce ----
        public static DeadBodyInfo GetBruceCarryingBody(EnemyAI ai) => _bruceCarryingBody?.GetValue(ai) as DeadBodyInfo;
        /// <summary>
        /// Calls the client RPC method directly on the instance, like an ordinary method call.
        /// </summary>
        public static void InvokeBruceDoAnimation(EnemyAI ai, string anim) => _bruceDoAnimation?.Invoke(ai, new object[] { anim });
        public static void InvokeBruceKillPlayerServerRpc(EnemyAI ai, int playerId) => _bruceKillPlayerServerRpc?.Invoke(ai, new object[] { playerId });
        /// <summary>
        /// Parameterless methods are invoked with a null argument array.
        /// </summary>
        public static void InvokeBruceDropCarriedBody(EnemyAI ai) => _bruceDropCarriedBody?.Invoke(ai, null);
        public static void InvokeBrucePlaySwimSound(EnemyAI ai) => _brucePlaySwimSound?.Invoke(ai, null);

        // ---- Bell Crab ----
        public static bool IsBellCrabAttached(EnemyAI ai) => _bellCrabIsAttached != null && (bool)_bellCrabIsAttached.GetValue(ai);
        /// <summary>
        /// The as-cast yields null if the field is missing or holds something other than an
        /// AudioClip array.
        /// </summary>
        public static AudioClip[] GetBellCrabSnipClips(EnemyAI ai) => _bellCrabSnipClips?.GetValue(ai) as AudioClip[];
        public static void InvokeBellCrabDoAnimation(EnemyAI ai, string anim) => _bellCrabDoAnimation?.Invoke(ai, new object[] { anim });
        public static void InvokeBellCrabHandleIdleServerRpc(EnemyAI ai) => _bellCrabHandleIdleServerRpc?.Invoke(ai, null);

        // ---- Horse ----
        public static int GetHorseLaunchForceIndex(EnemyAI ai) => _horseLaunchForceIndex != null ? (int)_horseLaunchForceIndex.GetValue(ai) : 0;
        /// <summary>
        /// Does nothing when the field is missing; otherwise it boxes idx into the field.
        /// </summary>
        public static void SetHorseLaunchForceIndex(EnemyAI ai, int idx) => _horseLaunchForceIndex?.SetValue(ai, idx);
        public static void InvokePushHorseServerRpc(EnemyAI ai, int playerIdx) => _horsePushServerRpc?.Invoke(ai, new object[] { playerIdx });

        // ---- Mantis ----
        public static void InvokeMantisDoAnimation(EnemyAI ai, string anim) => _mantisDoAnimation?.Invoke(ai, new object[] { anim });
        /// <summary>
        /// Both values go in one array, in the order (string, bool) that was used to pick the
        /// overload.
        /// </summary>
        public static void InvokeMantisDoAnimationBool(EnemyAI ai, string anim, bool val) => _mantisDoAnimationBool?.Invoke(ai, new object[] { anim, val });
        public static void InvokeMantisEmitPS(EnemyAI ai) => _mantisEmitPS?.Invoke(ai, null);

        // ---- Nemo ----
        public static void InvokeNemoEffectServerRpc(EnemyAI ai, int playerIdx, int posIdx, int negIdx, int chance) => _nemoEffectServerRpc?.Invoke(ai, new object[] { playerIdx, posIdx, negIdx, chance });
        /// <summary>
        /// Invoked with no arguments; NemoAdapter uses it when no player is in range.
        /// </summary>
        public static void InvokeNemoHonkHorn(EnemyAI ai) => _nemoHonkHorn?.Invoke(ai, null);

        // ---- Urchin ----
        public static Vector3 GetUrchinInitialScale(EnemyAI ai) => _urchinInitialScale != null ? (Vector3)_urchinInitialScale.GetValue(ai) : Vector3.one;
        public static void InvokeUrchinAttackServerRpc(EnemyAI ai) => _urchinAttackServerRpc?.Invoke(ai, null);
        public static void InvokeUrchinSyncScaleClientRpc(EnemyAI ai, Vector3 scale) => _urchinSyncScaleClientRpc?.Invoke(ai, new object[] { scale });

        // ---- Scary ----
        public static NavMeshAgent GetScaryShadowedAgent(EnemyAI ai) => _scaryShadowedAgent?.GetValue(ai) as NavMeshAgent;
        public static AudioClip GetScaryScareClip(EnemyAI ai) => _scaryScareClip?.GetValue(ai) as AudioClip;
        public static void InvokeScaryEmitPS(EnemyAI ai) => _scaryEmitPS?.Invoke(ai, null);
        public static void InvokeScaryPlayLureSound(EnemyAI ai) => _scaryPlayLureSound?.Invoke(ai, null);
    }
}
