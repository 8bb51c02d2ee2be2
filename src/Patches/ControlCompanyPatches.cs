/*
 * Adds Harmony patches to another mod's enemy configuration, control-center and controller types,
 * which ControlCompanyBridge locates, and to EnemyAI's ownership methods, so that modded enemies
 * can be spawned and player-controlled. Configuration postfixes widen the allowlist and replace
 * attributes and names with values from AdapterFactory. The round-start postfix clears
 * ControlledEnemyTracker and can add discovered modded enemy types to the spawn lists. Controller
 * hooks find a ModdedEnemyAdapter component on the controller and send lifecycle and skill input
 * to it; when there is no adapter, the original runs untouched. Static caches for Resources
 * lookups and reflected members persist across rounds and are filled lazily.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using ControlCompanyModdedMonsters.Adapters;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace ControlCompanyModdedMonsters.Patches;

/// <summary>
/// All state is static and lives for the whole process; StartOfRoundInitializationPostfix clears
/// only the tracker, not the two caches below.
/// </summary>
public static class ControlCompanyPatches
{
    // Static enemy references to resolve lazily. Stored as arrays and resolved once.
    private sealed class StaticEnemyMemberSpec
    {
        /// <summary>
        /// Looked up in BepInEx's Chainloader.PluginInfos; when no plugin with this key is loaded,
        /// the spec is skipped during resolution and both cached members stay null.
        /// </summary>
        public string? PluginGuid;
        /// <summary>
        /// Searched first in the loaded plugin instance's own assembly, then across assemblies
        /// through AccessTools.TypeByName.
        /// </summary>
        public string? TypeName;
        public string? MemberName;
        /// <summary>
        /// Selects which of CachedField or CachedProperty is filled during resolution and read
        /// later.
        /// </summary>
        public bool IsProperty;
        /// <summary>
        /// Stays null when the type or member isn't found or reflection throws, so
        /// ReadStaticEnemyType then returns null and Consider ignores it.
        /// </summary>
        public FieldInfo? CachedField;
        public PropertyInfo? CachedProperty;
    }

    /// <summary>
    /// Each entry names a static field or property that is read with a null target and is expected
    /// to hold an EnemyType; the values are read on every discovery, but member lookup happens only
    /// once.
    /// </summary>
    private static readonly StaticEnemyMemberSpec[] StaticEnemyMemberSpecs = new StaticEnemyMemberSpec[]
    {
        new StaticEnemyMemberSpec { PluginGuid = "Kittenji.DontTouchMe", TypeName = "DontTouchMe.Assets", MemberName = "EnemyType", IsProperty = false },
        new StaticEnemyMemberSpec { PluginGuid = "Kittenji.HerobrineMod", TypeName = "Kittenji.HerobrineMod.Plugin", MemberName = "EnemyDef", IsProperty = true },
        new StaticEnemyMemberSpec { PluginGuid = "sparble.slendermanmod", TypeName = "SlendermanMod.Plugin", MemberName = "SlendermanEnemy", IsProperty = false },
    };

    /// <summary>
    /// Set to true before any lookup, so a plugin that loads later or a lookup that failed is never
    /// retried.
    /// </summary>
    private static bool _staticMembersResolved;

    /// <summary>
    /// Stays null until a call finds at least one EnemyType asset; after that it is reused and only
    /// pruned.
    /// </summary>
    private static List<EnemyType>? _cachedResourceEnemyTypes;

    /// <summary>
    /// Each target is looked up by name, and by parameter types where they are given, on types
    /// exposed by ControlCompanyBridge. PatchMethod skips a target that can't be found, so the
    /// other patches still apply. Prefixes that return bool can skip the original, and postfixes
    /// only adjust its result.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        // EnemyConfiguration
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyConfigurationType, "IsEnemyAllowlisted", new Type[] { typeof(EnemyAI) }),
            finalizer: null,
            postfix: nameof(IsEnemyAllowlistedPostfix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyConfigurationType, "GetEnemyAttributes", new Type[] { typeof(EnemyAI) }),
            finalizer: null,
            postfix: nameof(GetEnemyAttributesPostfix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyConfigurationType, "GetEnemyName", new Type[] { typeof(EnemyAI) }),
            finalizer: null,
            postfix: nameof(GetEnemyNamePostfix));

        // ControlCenter
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.ControlCenterType, "StartOfRoundInitialization"),
            prefix: null,
            postfix: nameof(StartOfRoundInitializationPostfix));
        // The prefix sets the tracker's spawning flag, and the finalizer clears it. Harmony runs
        // finalizers even when the original throws, so the flag does not stay set after a failed
        // spawn.
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.ControlCenterType, "SpawnControllableEnemy", new Type[] { ControlCompanyBridge.ControllableEnemyType, typeof(Vector3), typeof(Quaternion) }),
            prefix: nameof(SpawnControllableEnemyPrefix),
            postfix: null,
            finalizer: nameof(SpawnControllableEnemyFinalizer));

        // EnemyAI ownership
        PatchMethod(harmony,
            AccessTools.Method(typeof(EnemyAI), "ChangeOwnershipOfEnemy", new Type[] { typeof(ulong) }),
            prefix: nameof(ChangeOwnershipOfEnemyPrefix));
        // Both ownership entry points use the same rule in ShouldAllowOwnershipChange; a false
        // prefix result skips the original and blocks the transfer.
        PatchMethod(harmony,
            AccessTools.Method(typeof(EnemyAI), "ChangeEnemyOwnerServerRpc", new Type[] { typeof(ulong) }),
            prefix: nameof(ChangeEnemyOwnerServerRpcPrefix));

        // EnemyAIController
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "InitializeEnemyController"),
            prefix: null,
            postfix: nameof(InitializeEnemyControllerPostfix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "LateUpdate"),
            prefix: null,
            postfix: nameof(EnemyAILateUpdatePostfix));
        // The adapter's CanMove decides whether the original Move runs for this frame.
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "Move"),
            prefix: nameof(EnemyAIMovePrefix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "CanControlEnemy"),
            prefix: null,
            postfix: nameof(CanControlEnemyPostfix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "ToggleAIControlTrue"),
            prefix: null,
            postfix: nameof(ToggleAIControlTruePostfix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "ToggleAIControlFalse"),
            prefix: null,
            postfix: nameof(ToggleAIControlFalsePostfix));
        // The secondary skill use and name hooks target EnemyAIControllerType, while the primary
        // and release hooks below target EnemyControllerType.
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "UseSecondarySkillAction"),
            prefix: nameof(UseSecondarySkillActionPrefix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyAIControllerType, "GetSecondarySkillName"),
            prefix: nameof(GetSecondarySkillNamePrefix));

        // EnemyController
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyControllerType, "UsePrimarySkillAction"),
            prefix: nameof(UsePrimarySkillActionPrefix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyControllerType, "ReleasePrimarySkillAction"),
            prefix: nameof(ReleasePrimarySkillActionPrefix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyControllerType, "ReleaseSecondarySkillAction"),
            prefix: nameof(ReleaseSecondarySkillActionPrefix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyControllerType, "GetPrimarySkillName"),
            prefix: nameof(GetPrimarySkillNamePrefix));
        PatchMethod(harmony,
            AccessTools.Method(ControlCompanyBridge.EnemyControllerType, "DestroyAndCleanUp"),
            prefix: nameof(DestroyAndCleanUpPrefix));
    }

    /// <summary>
    /// The strings must be names of static methods on this class, because each HarmonyMethod is
    /// built from typeof(ControlCompanyPatches) plus that name.
    /// </summary>
    private static void PatchMethod(Harmony harmony, MethodBase? target, string? prefix = null, string? postfix = null, string? finalizer = null)
    {
        if (target is null)
        {
            // The log names only the prefix and postfix hooks.
            Plugin.Log.LogWarning($"Skipped patching missing target method (prefix={prefix}, postfix={postfix}).");
            return;
        }

        // A null hook name is passed as a null HarmonyMethod, so that kind of patch is not
        // applied.
        harmony.Patch(
            target,
            prefix: prefix != null ? new HarmonyMethod(typeof(ControlCompanyPatches), prefix) : null,
            postfix: postfix != null ? new HarmonyMethod(typeof(ControlCompanyPatches), postfix) : null,
            finalizer: finalizer != null ? new HarmonyMethod(typeof(ControlCompanyPatches), finalizer) : null
        );
    }

    // ---------- EnemyConfiguration patches ----------

    private static void IsEnemyAllowlistedPostfix(EnemyAI enemyAI, ref bool __result)
    {
        // Only ever turns false into true; an enemy the original already allowlisted is never
        // rejected here.
        if (__result || enemyAI == null)
        {
            return;
        }

        Type type = enemyAI.GetType();
        // && binds tighter than ||, so this reads as custom adapter OR (config on AND modded
        // type). A modded type without a custom adapter stays rejected while
        // AutoAllowlistAllModdedEnemies is off.
        if (AdapterFactory.HasCustomAdapter(type) || PluginConfig.AutoAllowlistAllModdedEnemies.Value && AdapterFactory.IsModdedEnemyAI(type))
        {
            __result = true;
        }
    }

    private static void GetEnemyAttributesPostfix(EnemyAI enemyAI, ref object? __result)
    {
        if (enemyAI == null)
        {
            return;
        }

        // When no attributes can be built for the type, the original result is kept.
        if (AdapterFactory.TryBuildAttributes(enemyAI.GetType(), out object? attrs))
        {
            __result = attrs;
        }
    }

    private static void GetEnemyNamePostfix(EnemyAI enemyAI, ref string? __result)
    {
        if (enemyAI == null)
        {
            return;
        }

        // The original name is kept unless the adapter factory supplies a display name for this
        // type.
        if (AdapterFactory.TryGetDisplayName(enemyAI.GetType(), out string? name))
        {
            __result = name;
        }
    }

    // ---------- ControlCenter patches ----------

    private static void StartOfRoundInitializationPostfix(object __instance)
    {
        // Runs every round start, even when the discovery option below is off, so tracked enemies
        // never carry over between rounds.
        ControlledEnemyTracker.Clear();

        if (!PluginConfig.EnsureAllModdedEnemiesOnEveryMoon.Value || __instance is null)
        {
            return;
        }

        // These are the current moon's lists and the global lists, indoor and outdoor. Any of them
        // may be null, and TryAddUniqueEnemy then does nothing.
        IList? indoorMoon = ControlCompanyBridge.GetIndoorEnemiesOfLevel(__instance);
        IList? outdoorMoon = ControlCompanyBridge.GetOutdoorEnemiesOfLevel(__instance);
        IList? indoorAll = ControlCompanyBridge.GetAllIndoorEnemies(__instance);
        IList? outdoorAll = ControlCompanyBridge.GetAllOutdoorEnemies(__instance);

        List<EnemyType> moddedEnemyTypes = DiscoverLoadedModdedEnemyTypes();
        // Counts only additions to the current moon's own list (outdoor or indoor, by enemy type);
        // additions to the global lists or the optional outdoor copies are not counted in the log.
        int inserted = 0;
        foreach (EnemyType et in moddedEnemyTypes)
        {
            object? controllableEnemy = ControlCompanyBridge.CreateControllableEnemy(et);
            if (controllableEnemy is null)
            {
                continue;
            }

            // The bridge's values take priority, and the EnemyType's own name and prefab are the
            // fallback; these two values drive the duplicate check.
            string? enemyName = ControlCompanyBridge.GetControllableEnemyName(controllableEnemy) ?? et.enemyName;
            GameObject? prefab = ControlCompanyBridge.GetControllableEnemyPrefab(controllableEnemy) ?? et.enemyPrefab;

            // Outside enemies go into the outdoor moon list and both global lists, the indoor
            // global list included. Inside enemies go into the indoor lists and, only when
            // AllowModdedEnemiesOutdoors is on, into the outdoor lists too.
            if (et.isOutsideEnemy)
            {
                if (TryAddUniqueEnemy(outdoorMoon, controllableEnemy, enemyName, prefab))
                {
                    inserted++;
                }

                TryAddUniqueEnemy(outdoorAll, controllableEnemy, enemyName, prefab);
                TryAddUniqueEnemy(indoorAll, controllableEnemy, enemyName, prefab);
            }
            else
            {
                if (TryAddUniqueEnemy(indoorMoon, controllableEnemy, enemyName, prefab))
                {
                    inserted++;
                }

                TryAddUniqueEnemy(indoorAll, controllableEnemy, enemyName, prefab);
                if (PluginConfig.AllowModdedEnemiesOutdoors.Value)
                {
                    TryAddUniqueEnemy(outdoorMoon, controllableEnemy, enemyName, prefab);
                    TryAddUniqueEnemy(outdoorAll, controllableEnemy, enemyName, prefab);
                }
            }
        }

        if (inserted > 0)
        {
            Plugin.Log.LogInfo($"Registered {inserted} modded monster(s) into ControlCompany spawn lists.");
        }
    }

    /// <summary>
    /// Collects modded enemy types from every level's spawn lists (Enemies, OutsideEnemies,
    /// DaytimeEnemies), from all loaded EnemyType assets and from the known static members of
    /// other mods, keeping only those with a networked prefab.
    /// </summary>
    private static List<EnemyType> DiscoverLoadedModdedEnemyTypes()
    {
        // Because seenPrefabs is shared by every source, the first EnemyType found for a prefab
        // wins. The order is level lists, then Resources assets, then static members.
        var result = new List<EnemyType>();
        var seenPrefabs = new HashSet<GameObject>();
        // Gathered once for each discovery and reused by every Consider call.
        HashSet<GameObject> registeredNetworkPrefabs = CollectRegisteredNetworkPrefabs();

        // Rejects, in order, a missing type or prefab, an already accepted prefab, a prefab
        // without a modded EnemyAI in its children, an unregistered prefab and a root without a
        // NetworkObject. A prefab is marked as seen only when it is accepted, so a rejected prefab
        // is checked again if another source offers it.
        void Consider(EnemyType? et)
        {
            if (et == null || et.enemyPrefab == null)
            {
                return;
            }

            if (seenPrefabs.Contains(et.enemyPrefab))
            {
                return;
            }

            var enemyAi = et.enemyPrefab.GetComponentInChildren<EnemyAI>();
            if (enemyAi == null || !AdapterFactory.IsModdedEnemyAI(enemyAi.GetType()))
            {
                return;
            }

            // Skip prefabs that are not registered with the NetworkManager; they cannot be spawned.
            if (registeredNetworkPrefabs.Count > 0 && !registeredNetworkPrefabs.Contains(et.enemyPrefab))
            {
                return;
            }

            // Skip enemies lacking a NetworkObject.
            if (et.enemyPrefab.GetComponent<Unity.Netcode.NetworkObject>() == null)
            {
                return;
            }

            seenPrefabs.Add(et.enemyPrefab);
            result.Add(et);
        }

        // Without a StartOfRound instance the level lists are skipped, but the Resources and
        // static-member sources are still scanned.
        if (StartOfRound.Instance != null && StartOfRound.Instance.levels is not null)
        {
            foreach (SelectableLevel lvl in StartOfRound.Instance.levels)
            {
                if (lvl == null)
                {
                    continue;
                }

                if (lvl.Enemies is not null)
                {
                    foreach (SpawnableEnemyWithRarity entry in lvl.Enemies)
                    {
                        // A null entry passes null, which Consider drops.
                        Consider(entry?.enemyType);
                    }
                }

                if (lvl.OutsideEnemies is not null)
                {
                    foreach (SpawnableEnemyWithRarity entry in lvl.OutsideEnemies)
                    {
                        Consider(entry?.enemyType);
                    }
                }

                if (lvl.DaytimeEnemies is not null)
                {
                    foreach (SpawnableEnemyWithRarity entry in lvl.DaytimeEnemies)
                    {
                        Consider(entry?.enemyType);
                    }
                }
            }
        }

        foreach (EnemyType et in GetCachedResourceEnemyTypes())
        {
            Consider(et);
        }

        // Member lookup has to be finished before ReadStaticEnemyType reads the cached members.
        EnsureStaticEnemyMembersResolved();

        foreach (StaticEnemyMemberSpec spec in StaticEnemyMemberSpecs)
        {
            EnemyType? staticEnemyType = ReadStaticEnemyType(spec);
            Consider(staticEnemyType);
        }

        return result;
    }

    /// <summary>
    /// Caches the EnemyType assets found via Resources. While none are loaded yet, an empty list
    /// is returned and the lookup is retried on the next call.
    /// </summary>
    private static List<EnemyType> GetCachedResourceEnemyTypes()
    {
        // An empty result is returned without being cached, so a later call searches Resources
        // again. Resources.FindObjectsOfTypeAll also returns loaded assets that aren't in a scene.
        if (_cachedResourceEnemyTypes is null)
        {
            EnemyType[] all = Resources.FindObjectsOfTypeAll<EnemyType>();
            if (all is null || all.Length == 0)
            {
                return new List<EnemyType>(0);
            }

            // Once filled, the cache is never searched again, so EnemyType assets loaded later
            // reach discovery only through level lists or static members.
            _cachedResourceEnemyTypes = new List<EnemyType>(all.Length);
            foreach (EnemyType et in all)
            {
                if (et != null)
                {
                    _cachedResourceEnemyTypes.Add(et);
                }
            }
        }
        else
        {
            // Assets can in rare cases get destroyed; purge dead refs before reuse.
            for (int i = _cachedResourceEnemyTypes.Count - 1; i >= 0; i--)
            {
                if (_cachedResourceEnemyTypes[i] == null)
                {
                    _cachedResourceEnemyTypes.RemoveAt(i);
                }
            }
        }

        return _cachedResourceEnemyTypes;
    }

    private static void EnsureStaticEnemyMembersResolved()
    {
        if (_staticMembersResolved)
        {
            return;
        }

        // Set first, so that each spec gets exactly one lookup attempt whatever happens in the
        // loop.
        _staticMembersResolved = true;

        // Cache the reflection member infos once; the static fields live on long-lived types.
        foreach (StaticEnemyMemberSpec spec in StaticEnemyMemberSpecs)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(spec.PluginGuid, out BepInEx.PluginInfo? info))
            {
                continue;
            }

            try
            {
                // The plugin's own assembly is tried first. If no instance is available or the
                // type isn't there, AccessTools.TypeByName searches all loaded assemblies.
                Assembly? assembly = info?.Instance?.GetType().Assembly;
                Type? targetType = assembly?.GetType(spec.TypeName, throwOnError: false) ?? AccessTools.TypeByName(spec.TypeName);
                if (targetType is null)
                {
                    continue;
                }

                if (spec.IsProperty)
                {
                    spec.CachedProperty = AccessTools.Property(targetType, spec.MemberName);
                }
                else
                {
                    spec.CachedField = AccessTools.Field(targetType, spec.MemberName);
                }
            }
            catch
            {
                // Any exception during lookup leaves the spec with no cached member, so it
                // contributes nothing to discovery.
                spec.CachedProperty = null;
                spec.CachedField = null;
            }
        }
    }

    /// <summary>
    /// A null target reads the static member. A thrown exception, a missing member or a value that
    /// isn't an EnemyType all give null.
    /// </summary>
    private static EnemyType? ReadStaticEnemyType(StaticEnemyMemberSpec spec)
    {
        try
        {
            if (spec.IsProperty)
            {
                return spec.CachedProperty?.GetValue(null) as EnemyType;
            }

            return spec.CachedField?.GetValue(null) as EnemyType;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an empty set when NetworkManager.Singleton or any link of its prefab config is null;
    /// Consider treats that as no filter.
    /// </summary>
    private static HashSet<GameObject> CollectRegisteredNetworkPrefabs()
    {
        var set = new HashSet<GameObject>();
        IReadOnlyList<Unity.Netcode.NetworkPrefab>? prefabs = NetworkManager.Singleton?.NetworkConfig?.Prefabs?.Prefabs;
        if (prefabs is null)
        {
            return set;
        }

        foreach (Unity.Netcode.NetworkPrefab networkPrefab in prefabs)
        {
            if (networkPrefab?.Prefab != null)
            {
                set.Add(networkPrefab.Prefab);
            }
        }

        return set;
    }

    /// <summary>Adds the enemy unless the list already holds one with the same prefab or name.</summary>
    private static bool TryAddUniqueEnemy(IList? list, object controllableEnemy, string? name, GameObject? prefab)
    {
        // Returns true only when the enemy was actually added, which is what the inserted count
        // relies on.
        if (list is null || controllableEnemy is null)
        {
            return false;
        }

        foreach (object? existing in list)
        {
            if (existing is null)
            {
                continue;
            }

            // A prefab match counts only when the new prefab is non-null, so two entries that both
            // lack a prefab never match on prefab.
            GameObject? existingPrefab = ControlCompanyBridge.GetControllableEnemyPrefab(existing);
            if (prefab != null && existingPrefab == prefab)
            {
                return false;
            }

            string? existingName = ControlCompanyBridge.GetControllableEnemyName(existing);
            // Names match case-insensitively and only when both are non-empty; for example "Ghoul"
            // and "GHOUL" match, but an empty name never blocks an insert.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(existingName) &&
                string.Equals(existingName, name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        list.Add(controllableEnemy);
        return true;
    }

    /// <summary>
    /// Harmony binds these parameters by name to the original's arguments. They are stored so that
    /// code reacting to the spawn can read the requested pose while the flag is set.
    /// </summary>
    private static void SpawnControllableEnemyPrefix(Vector3 position, Quaternion rotation)
    {
        ControlledEnemyTracker.IsSpawningFromControlCompany = true;
        ControlledEnemyTracker.LastRequestedSpawnPosition = position;
        ControlledEnemyTracker.LastRequestedSpawnRotation = rotation;
    }

    private static void SpawnControllableEnemyFinalizer()
    {
        ControlledEnemyTracker.IsSpawningFromControlCompany = false;
    }

    // ---------- EnemyAI ownership ----------

    [HarmonyPriority(Priority.High)]
    private static bool ChangeOwnershipOfEnemyPrefix(EnemyAI __instance, ulong newOwnerClientId)
    {
        // A false return makes Harmony skip ChangeOwnershipOfEnemy, so the ownership change does
        // not happen.
        return ShouldAllowOwnershipChange(__instance, newOwnerClientId);
    }

    /// <summary>
    /// High priority runs this prefix before normal-priority prefixes on the same RPC, so a veto
    /// skips those prefixes and the original alike.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static bool ChangeEnemyOwnerServerRpcPrefix(EnemyAI __instance, ulong clientId)
    {
        return ShouldAllowOwnershipChange(__instance, clientId);
    }

    /// <summary>
    /// A tracked modded enemy that is player-controlled and does not allow ownership transfer
    /// may only be handed to the host; everything else passes through unchanged.
    /// </summary>
    private static bool ShouldAllowOwnershipChange(EnemyAI instance, ulong newOwnerClientId)
    {
        // A null or untracked enemy is always allowed to change owner.
        if (instance == null)
        {
            return true;
        }

        if (!ControlledEnemyTracker.TryGet(instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        // Restriction applies only while a player controls the enemy and its adapter forbids
        // transfer.
        if (adapter.IsAIControlled || adapter.AllowOwnershipTransfer)
        {
            return true;
        }

        PlayerControllerB? host = ControlCompanyBridge.GetHostPlayer();
        if (host == null)
        {
            // With no host player found, the change is allowed instead of blocked.
            return true;
        }

        // Only a handover to the host is allowed: with the host's actualClientId 0, a request for
        // client 0 returns true and a request for client 3 returns false.
        return newOwnerClientId == host.actualClientId;
    }

    // ---------- EnemyAIController patches ----------

    private static void InitializeEnemyControllerPostfix(object __instance, GameObject enemyGameObject)
    {
        // No adapter is created when the controller has no EnemyAI yet.
        EnemyAI? enemyAi = ControlCompanyBridge.GetEnemyAI(__instance);
        if (enemyAi == null)
        {
            return;
        }

        // CreateAdapter may return null. Later hooks find the adapter with TryGetComponent on the
        // controller, not through this return value.
        ModdedEnemyAdapter? adapter = AdapterFactory.CreateAdapter(enemyAi, __instance, enemyGameObject);
        adapter?.OnInitialized();
    }

    private static bool TryGetAdapter(object controller, out ModdedEnemyAdapter? adapter)
    {
        // Only a controller that is a Unity Component can carry an adapter; for any other
        // controller, every hook below lets the original run unchanged.
        if (controller is Component comp && comp.TryGetComponent(out adapter))
        {
            return true;
        }

        adapter = null;
        return false;
    }

    private static void EnemyAILateUpdatePostfix(object __instance)
    {
        if (TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            // The null-forgiving operator relies on TryGetAdapter returning true only together
            // with a non-null adapter.
            adapter!.OnLateUpdate();
        }
    }

    private static bool EnemyAIMovePrefix(object __instance)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        // A false result from CanMove skips the original Move for this call.
        return adapter!.CanMove();
    }

    private static void CanControlEnemyPostfix(object __instance, ref bool __result)
    {
        if (TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            // The adapter receives the original's answer and may keep or override it.
            __result = adapter!.CanControlEnemy(__result);
        }
    }

    private static void ToggleAIControlTruePostfix(object __instance)
    {
        if (TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            adapter!.OnEnableAI();
        }
    }

    private static void ToggleAIControlFalsePostfix(object __instance)
    {
        if (TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            adapter!.OnDisableAI();
        }
    }

    /// <summary>
    /// When an adapter exists, the original skill action never runs; the adapter handles the press
    /// by itself.
    /// </summary>
    private static bool UsePrimarySkillActionPrefix(object __instance)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        adapter!.OnPrimaryDown();
        return false;
    }

    /// <summary>
    /// Release of the primary skill is likewise handled only by the adapter when one exists.
    /// </summary>
    private static bool ReleasePrimarySkillActionPrefix(object __instance)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        adapter!.OnPrimaryUp();
        return false;
    }

    /// <summary>
    /// Same pattern for the secondary skill press: the adapter consumes it and the original is
    /// skipped.
    /// </summary>
    private static bool UseSecondarySkillActionPrefix(object __instance)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        adapter!.OnSecondaryDown();
        return false;
    }

    /// <summary>
    /// Secondary release follows the same rule, so press and release always go to the same handler.
    /// </summary>
    private static bool ReleaseSecondarySkillActionPrefix(object __instance)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        adapter!.OnSecondaryUp();
        return false;
    }

    /// <summary>
    /// __result is set before returning false, so callers see the adapter's name instead of the
    /// original's.
    /// </summary>
    private static bool GetPrimarySkillNamePrefix(object __instance, ref string? __result)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        __result = adapter!.GetPrimarySkillName();
        return false;
    }

    /// <summary>
    /// The secondary name comes from the adapter in the same way, with the original skipped.
    /// </summary>
    private static bool GetSecondarySkillNamePrefix(object __instance, ref string? __result)
    {
        if (!TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            return true;
        }

        __result = adapter!.GetSecondarySkillName();
        return false;
    }

    /// <summary>
    /// Returns void, so the original DestroyAndCleanUp always runs, after the adapter's cleanup.
    /// </summary>
    private static void DestroyAndCleanUpPrefix(object __instance)
    {
        if (TryGetAdapter(__instance, out ModdedEnemyAdapter? adapter))
        {
            adapter!.OnCleanUp();
        }
    }
}
