// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin and a loader (Chainloader) that loads the
// plug-ins of an assembly as BepInEx does: each [BepInPlugin] type whose hard dependencies are loaded is
// added as a component of the manager object, so its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;
        // GUID -> plug-in instance; R2API's modules stand in as already loaded.
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>
        {
            ["com.bepis.r2api.networking"] = null,
            ["com.bepis.r2api.recalculatestats"] = null,
        };

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (!manager) manager = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            // Types load in the order the assembly lists them, and a hard dependency only has to
            // be a key in PluginInfos. BepInEx sorts plug-ins by their dependencies first and
            // stores PluginInfo records there, not the components.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || PluginInfos.ContainsKey(info.GUID) && PluginInfos[info.GUID]) continue;
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Debug.LogError($"[BepInEx] {info.Name} {info.Version} is missing {string.Join(", ", missing)}, not loaded");
                    continue;
                }
                Debug.Log($"[BepInEx] Loading [{info.Name} {info.Version}]");
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                PluginInfos[info.GUID] = plugin;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}
