/*
 * Resolves ControlCompany's types and members by name through reflection, once, in Initialize, and
 * then offers typed get, set and create wrappers around them to the rest of the plug-in. The
 * assembly is taken from the plug-in instance registered under ControlCompany's GUID in
 * Chainloader.PluginInfos, so Initialize can only succeed after that plug-in has loaded. Before a
 * successful Initialize every handle is null, so getters return null, false or zero and setters do
 * nothing; CreateEnemyAttributes is the exception, because it needs the attributes type.
 * Controllers are passed as object because their types are known here only through reflection.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompanyModdedMonsters.Core;

/// <summary>
/// Reflection handles into ControlCompany, resolved from the assembly of its plug-in. A member
/// that is not found stays null, and its accessor then returns null or a default, or does nothing.
/// </summary>
public static class ControlCompanyBridge
{
    /// <summary>
    /// This is the key under which ControlCompany's plug-in appears in Chainloader.PluginInfos, so
    /// it has to equal the GUID in that plug-in's BepInPlugin attribute.
    /// </summary>
    private const string ControlCompanyGuid = "ControlCompany.ControlCompany";

    public static Type? EnemyConfigurationType { get; private set; }
    public static Type? ControlCenterType { get; private set; }
    public static Type? EnemyAIControllerType { get; private set; }
    public static Type? EnemyControllerType { get; private set; }
    public static Type? ControllableEnemyType { get; private set; }
    /// <summary>
    /// Private, because only CreateEnemyAttributes and SetAttribute use it.
    /// </summary>
    private static Type? _enemyAttributesType;

    /// <summary>
    /// ControlCenter's static Instance field, which is read with a null target.
    /// </summary>
    private static FieldInfo? _controlCenterInstanceField;
    private static FieldInfo? _indoorEnemiesOfLevelField;
    private static FieldInfo? _outdoorEnemiesOfLevelField;
    private static FieldInfo? _allIndoorEnemiesField;
    private static FieldInfo? _allOutdoorEnemiesField;
    private static FieldInfo? _isGhostIndoorsField;
    private static MethodInfo? _getHostPlayer;

    /// <summary>
    /// Looked up with its exact parameter list, so only the overload that takes one
    /// SpawnableEnemyWithRarity matches.
    /// </summary>
    private static MethodInfo? _fromSpawnableEnemy;
    private static PropertyInfo? _enemyNameProperty;
    private static PropertyInfo? _enemyPrefabProperty;

    private static FieldInfo? _enemyAIField;
    private static FieldInfo? _enemyAIAgentField;
    private static FieldInfo? _originalAgentSpeedField;
    private static FieldInfo? _originalAgentAngularSpeedField;
    private static FieldInfo? _isAIControlledField;
    private static FieldInfo? _characterControllerField;
    private static FieldInfo? _walkSpeedField;
    private static FieldInfo? _runSpeedField;

    /// <summary>
    /// Returns false, with a log line, when ControlCompany's plug-in or any of the six types the
    /// patches need is missing. Members that are not found are not reported.
    /// </summary>
    public static bool Initialize()
    {
        // The assembly comes from the loaded plug-in instance, so it is null when the plug-in
        // isn't registered or has no instance; every type then stays null and Initialize returns
        // false.
        Assembly? assembly = Chainloader.PluginInfos.TryGetValue(ControlCompanyGuid, out PluginInfo? info) ? info?.Instance?.GetType().Assembly : null;
        EnemyConfigurationType = assembly?.GetType("ControlCompany.Core.Config.EnemyConfiguration");
        _enemyAttributesType = assembly?.GetType("ControlCompany.Core.Config.EnemyAttributes");
        ControlCenterType = assembly?.GetType("ControlCompany.Core.ControlCenter");
        EnemyAIControllerType = assembly?.GetType("ControlCompany.Core.EnemyAIController");
        EnemyControllerType = assembly?.GetType("ControlCompany.Core.EnemyController");
        ControllableEnemyType = assembly?.GetType("ControlCompany.Core.Enemy.ControllableEnemy");
        // All six types are required together, and any types found before this check stay assigned
        // even when it returns false.
        if (EnemyConfigurationType == null || _enemyAttributesType == null || ControlCenterType == null ||
            EnemyAIControllerType == null || EnemyControllerType == null || ControllableEnemyType == null)
        {
            Plugin.Log.LogError("ControlCompany's types were not found; this ControlCompany version is not supported.");
            return false;
        }

        // AccessTools searches public and non-public, static and instance members; a name that
        // isn't found simply yields null here.
        _controlCenterInstanceField = AccessTools.Field(ControlCenterType, "Instance");
        _indoorEnemiesOfLevelField = AccessTools.Field(ControlCenterType, "indoorEnemiesOfLevel");
        _outdoorEnemiesOfLevelField = AccessTools.Field(ControlCenterType, "outdoorEnemiesOfLevel");
        _allIndoorEnemiesField = AccessTools.Field(ControlCenterType, "allIndoorEnemies");
        _allOutdoorEnemiesField = AccessTools.Field(ControlCenterType, "allOutdoorEnemies");
        _isGhostIndoorsField = AccessTools.Field(ControlCenterType, "isGhostIndoors");
        _getHostPlayer = AccessTools.Method(ControlCenterType, "GetHostPlayer");

        _fromSpawnableEnemy = AccessTools.Method(ControllableEnemyType, "FromSpawnableEnemy", new[] { typeof(SpawnableEnemyWithRarity) });
        _enemyNameProperty = AccessTools.Property(ControllableEnemyType, "EnemyName");
        _enemyPrefabProperty = AccessTools.Property(ControllableEnemyType, "EnemyPrefab");

        // The private fields of EnemyAIController, and the inherited ones of EnemyController and
        // CustomPlayerController.
        _enemyAIField = AccessTools.Field(EnemyAIControllerType, "enemyAI");
        _enemyAIAgentField = AccessTools.Field(EnemyAIControllerType, "enemyAIAgent");
        _originalAgentSpeedField = AccessTools.Field(EnemyAIControllerType, "originalAgentSpeed");
        _originalAgentAngularSpeedField = AccessTools.Field(EnemyAIControllerType, "originalAgentAngularSpeed");
        _isAIControlledField = AccessTools.Field(EnemyAIControllerType, "isAIControlled");
        _characterControllerField = AccessTools.Field(EnemyAIControllerType, "characterController");
        _walkSpeedField = AccessTools.Field(EnemyAIControllerType, "walkSpeed");
        _runSpeedField = AccessTools.Field(EnemyAIControllerType, "runSpeed");
        return true;
    }

    /// <summary>
    /// Returns null when there is no controller, no field handle, or the field holds something
    /// other than an EnemyAI.
    /// </summary>
    public static EnemyAI? GetEnemyAI(object? controller) => controller != null ? _enemyAIField?.GetValue(controller) as EnemyAI : null;
    public static NavMeshAgent? GetEnemyAIAgent(object? controller) => controller != null ? _enemyAIAgentField?.GetValue(controller) as NavMeshAgent : null;
    /// <summary>
    /// The "is true" pattern also gives false when the handle is missing or the stored value isn't
    /// a bool.
    /// </summary>
    public static bool IsAIControlled(object? controller) => controller != null && _isAIControlledField?.GetValue(controller) is true;
    /// <summary>
    /// The pattern unboxes only a float; a missing handle or a value of another type gives 0, so
    /// before Initialize both speed getters read 0.
    /// </summary>
    public static float GetOriginalAgentSpeed(object? controller) => controller != null && _originalAgentSpeedField?.GetValue(controller) is float speed ? speed : 0f;
    public static float GetOriginalAgentAngularSpeed(object? controller) => controller != null && _originalAgentAngularSpeedField?.GetValue(controller) is float speed ? speed : 0f;

    public static Vector3 GetControllerVelocity(object? controller)
    {
        // The field holds a Unity CharacterController, whose velocity reports its last movement;
        // no controller or no handle gives Vector3.zero.
        CharacterController? characterController = controller != null ? _characterControllerField?.GetValue(controller) as CharacterController : null;
        return characterController != null ? characterController.velocity : Vector3.zero;
    }

    public static void SetWalkRunSpeed(object? controller, float walkSpeed, float runSpeed)
    {
        if (controller == null)
        {
            return;
        }

        // Writes the fields themselves, with each value boxed as a float; FieldInfo.SetValue
        // throws ArgumentException if the field's type differs.
        _walkSpeedField?.SetValue(controller, walkSpeed);
        _runSpeedField?.SetValue(controller, runSpeed);
    }

    /// <summary>
    /// Read on each call, so it stays null until a ControlCenter has set its static Instance.
    /// </summary>
    private static object? ControlCenterInstance => _controlCenterInstanceField?.GetValue(null);

    public static bool IsGhostIndoors()
    {
        object? controlCenter = ControlCenterInstance;
        return controlCenter != null && _isGhostIndoorsField?.GetValue(controlCenter) is true;
    }

    public static PlayerControllerB? GetHostPlayer()
    {
        object? controlCenter = ControlCenterInstance;
        // Invoked with no arguments; a result that isn't a PlayerControllerB becomes null.
        return controlCenter != null ? _getHostPlayer?.Invoke(controlCenter, null) as PlayerControllerB : null;
    }

    /// <summary>
    /// Returns ControlCenter's own list object, so adding to it changes what ControlCenter offers;
    /// it is null when the handle is missing or the field isn't an IList.
    /// </summary>
    public static IList? GetIndoorEnemiesOfLevel(object controlCenter) => _indoorEnemiesOfLevelField?.GetValue(controlCenter) as IList;
    public static IList? GetOutdoorEnemiesOfLevel(object controlCenter) => _outdoorEnemiesOfLevelField?.GetValue(controlCenter) as IList;
    public static IList? GetAllIndoorEnemies(object controlCenter) => _allIndoorEnemiesField?.GetValue(controlCenter) as IList;
    public static IList? GetAllOutdoorEnemies(object controlCenter) => _allOutdoorEnemiesField?.GetValue(controlCenter) as IList;

    /// <summary>
    /// Builds ControlCompany's entry for the enemy type the way ControlCompany builds its own.
    /// </summary>
    public static object? CreateControllableEnemy(EnemyType enemyType)
    {
        // The method is static, so the target is null. An exception thrown inside it arrives
        // wrapped in TargetInvocationException, and a missing handle gives null.
        return _fromSpawnableEnemy?.Invoke(null, new object[] { new SpawnableEnemyWithRarity { enemyType = enemyType } });
    }

    public static string? GetControllableEnemyName(object controllableEnemy) => _enemyNameProperty?.GetValue(controllableEnemy) as string;
    public static GameObject? GetControllableEnemyPrefab(object controllableEnemy) => _enemyPrefabProperty?.GetValue(controllableEnemy) as GameObject;

    /// <summary>
    /// Builds ControlCompany's EnemyAttributes. Speeds are in units per second; the camera sits
    /// camDistance behind and camHeight above the enemy.
    /// </summary>
    public static object CreateEnemyAttributes(string name, float walkSpeed, float runSpeed, float camDistance, float camHeight,
        bool playerControlsRotation = true, bool useLerpRotation = true, Vector3? positionOffset = null)
    {
        // The null-forgiving operator only quiets the compiler: if this is called before a
        // successful Initialize, CreateInstance gets null and throws ArgumentNullException.
        object attributes = Activator.CreateInstance(_enemyAttributesType!);
        SetAttribute(attributes, "EnemyName", name);
        SetAttribute(attributes, "WalkSpeed", walkSpeed);
        SetAttribute(attributes, "RunSpeed", runSpeed);
        SetAttribute(attributes, "CamDistance", camDistance);
        SetAttribute(attributes, "CamHeight", camHeight);
        SetAttribute(attributes, "PlayerControlsRotation", playerControlsRotation);
        SetAttribute(attributes, "UseLerpRotation", useLerpRotation);
        // Without an offset, the property keeps whatever default the type gives it.
        if (positionOffset.HasValue)
        {
            SetAttribute(attributes, "EnemyPositionOffset", positionOffset.Value);
        }

        return attributes;
    }

    private static void SetAttribute(object attributes, string property, object value)
    {
        // The property is looked up on every call, and a missing one is skipped. SetValue throws
        // ArgumentException when the value's type doesn't match, so pass floats, not doubles.
        AccessTools.Property(_enemyAttributesType, property)?.SetValue(attributes, value);
    }
}
