// Stand-in for BepInEx's Chainloader (BepInEx.Bootstrap): loads plug-in assemblies and makes each [BepInPlugin]
// class a component of one "BepInEx_Manager" GameObject, so its Awake runs. Written for this project.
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
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> LoadPlugin(string assemblyPath)
        {
            var full = Path.GetFullPath(assemblyPath);
            var name = AssemblyName.GetAssemblyName(full).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(full);
            return Load(asm);
        }

        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var found = new List<PluginInfo>();
            foreach (var t in SafeTypes(assembly))
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var meta = BaseUnityPlugin.MetadataOf(t);
                if (meta == null) continue;
                found.Add(new PluginInfo { Metadata = meta, TypeName = t.FullName,
                    Dependencies = t.GetCustomAttributes<BepInDependency>(true).ToList() });
            }
            var loaded = new List<BaseUnityPlugin>();
            // Plug-ins are taken in the order their types are listed, and a hard dependency counts
            // only if it is already in PluginInfos. BepInEx's Chainloader sorts plug-ins by their
            // dependencies before loading them.
            foreach (var info in found)
            {
                var guid = info.Metadata.GUID;
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Log.LogError($"Could not load [{info}] because it has a missing dependency: {missing.DependencyGUID}"); continue; }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(assembly.GetType(info.TypeName));
                    info.Instance = plugin;
                    loaded.Add(plugin);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}] : {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            return loaded;
        }

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
