// Stand-in for BepInEx's plugin loader (BepInEx.Bootstrap.Chainloader): the host's loading of plugins.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static readonly ManualLogSource UnityLog = new ManualLogSource("Unity Log");
        private static bool s_listening;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: loads the given plugin types, dependencies first. Each gets its own
        // GameObject, its info is registered before its component is added (and Awakes). A plugin
        // whose hard dependency is neither loaded nor among the types is skipped with an error.
        public static void Load(params Type[] pluginTypes)
        {
            // Like BepInEx's console, the game's own log lines show up among the plugins' lines.
            if (!s_listening)
            {
                Application.logMessageReceived += (condition, stackTrace, type) => UnityLog.Log(
                    type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, condition);
                s_listening = true;
            }
            // Plugins whose object was destroyed (a torn-down game) are gone.
            foreach (var gone in PluginInfos.Where(p => p.Value.Instance == null).Select(p => p.Key).ToList())
                PluginInfos.Remove(gone);

            var pending = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<string, Type>();
            foreach (var type in pluginTypes)
            {
                var info = PluginInfo.Of(type);
                if (info.Metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    Log.LogWarning($"Skipping type {type.FullName}: not a BepInEx plugin.");
                    continue;
                }
                if (PluginInfos.ContainsKey(info.Metadata.GUID) || pending.ContainsKey(info.Metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{info}] because a plugin with the GUID {info.Metadata.GUID} is already loaded.");
                    continue;
                }
                pending[info.Metadata.GUID] = info;
                types[info.Metadata.GUID] = type;
            }
            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (var dep in pending[guid].Dependencies)
                    if (pending.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            foreach (var guid in pending.Keys) Visit(guid);

            Log.LogInfo($"{order.Count} plugins to load");
            foreach (var guid in order)
            {
                var info = pending[guid];
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    var host = new GameObject(info.Metadata.Name);
                    info.Instance = (BaseUnityPlugin)host.AddComponent(types[guid]);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
            Log.LogInfo("Chainloader startup complete");
        }
    }
}
