// Stand-in for BepInEx's chainloader: finds the plug-ins of the given assemblies (or of the
// plugins folder), orders them by dependency, skips those missing a hard dependency and creates
// each one on the manager GameObject, so its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject _managerObject;

        public static void Initialize(string gameRoot) => Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");

        public static void Start(IEnumerable<Assembly> assemblies = null)
        {
            string pluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            assemblies ??= Directory.Exists(pluginPath)
                ? Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).Select(Assembly.LoadFrom)
                : Enumerable.Empty<Assembly>();
            ManualLogSource log = Logger.CreateLogSource("BepInEx");
            var found = new Dictionary<string, PluginInfo>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata != null)
                {
                    // A second plug-in with the same GUID silently replaces the first one here;
                    // BepInEx keeps the highest version and logs the one it skips.
                    found[metadata.GUID] = new PluginInfo { Metadata = metadata, PluginType = type, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() };
                }
            }

            PluginInfos.Clear();
            _managerObject = new GameObject("BepInEx_Manager");
            var visited = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
            {
                Load(guid, found, visited, log);
            }

            log.LogInfo($"Chainloader startup complete: {PluginInfos.Count} plugin(s) loaded");
        }

        private static void Load(string guid, Dictionary<string, PluginInfo> found, HashSet<string> visited, ManualLogSource log)
        {
            if (!visited.Add(guid))
            {
                return;
            }

            PluginInfo info = found[guid];
            foreach (BepInDependency dependency in info.Dependencies.Where(d => found.ContainsKey(d.DependencyGUID)))
            {
                Load(dependency.DependencyGUID, found, visited, log);
            }

            // Only the presence of a dependency is checked; a dependency's minimum version and
            // incompatibility attributes, which BepInEx enforces, are ignored here.
            string[] missing = info.Dependencies
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0)
            {
                log.LogError($"Could not load [{info.Metadata.Name} {info.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return;
            }

            log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            PluginInfos[guid] = info;
            try
            {
                info.Instance = (BaseUnityPlugin)_managerObject.AddComponent(info.PluginType);
            }
            catch (Exception ex)
            {
                PluginInfos.Remove(guid);
                log.LogError($"Error loading [{info.Metadata.Name}]: {ex}");
            }
        }
    }
}
