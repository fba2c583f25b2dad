// Stand-in for BepInEx's chainloader (not BepInEx's code): the table of loaded plugins and a
// stand-in-only loader the host calls in place of BepInEx's own start-up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID. A test may add its own entry before loading.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Stand-in only: finds the [BepInPlugin] classes in the assembly, records each one's
        /// PluginInfo (all of them first, as BepInEx does), then adds each as a component to the
        /// host GameObject, which runs its Awake. A plugin whose GUID is already recorded is
        /// skipped; one that fails to start is logged and dropped from PluginInfos.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly, GameObject host)
        {
            var loaded = new List<BaseUnityPlugin>();
            var found = new List<(Type type, PluginInfo info)>();
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null) continue;
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plugin with GUID {metadata.GUID} is already loaded.");
                    continue;
                }
                var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                PluginInfos[metadata.GUID] = info;
                found.Add((type, info));
            }

            MethodInfo addComponent = typeof(GameObject).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            foreach (var (type, info) in found)
            {
                Log.LogInfo($"Loading [{info}]");
                try
                {
                    info.Instance = (BaseUnityPlugin)addComponent.MakeGenericMethod(type).Invoke(host, null);
                    loaded.Add(info.Instance);
                }
                catch (Exception e)
                {
                    if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
            return loaded;
        }
    }
}
