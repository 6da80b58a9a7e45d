// Stand-in for BepInEx's chainloader (finds, orders and starts the plug-ins in BepInEx/plugins), written from the parts' calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.Loader;
        private static bool _started;
        private static bool _resolverAdded;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object that holds every plug-in component; kept across scene loads.</summary>
        public static UnityEngine.GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in assembly under Paths.PluginPath and creates its plug-in components.</summary>
        public static void Start()
        {
            if (_started)
                return;
            _started = true;
            if (!_resolverAdded)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolvePluginAssembly;
                _resolverAdded = true;
            }
            Log.LogMessage("Chainloader started");

            var found = new List<PluginInfo>();
            var types = new Dictionary<PluginInfo, Type>();
            var files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                try
                {
                    var assembly = LoadAssembly(file);
                    foreach (var type in LoadableTypes(assembly))
                    {
                        if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                            continue;
                        var metadata = MetadataHelper.GetMetadata(type);
                        if (metadata == null)
                            continue;
                        var info = new PluginInfo
                        {
                            Metadata = metadata,
                            Dependencies = MetadataHelper.GetDependencies(type),
                            Location = file,
                            TypeName = type.FullName
                        };
                        // Of two plug-ins with one GUID, this stub keeps the first found in
                        // ordinal path order. BepInEx keeps the one with the highest version and
                        // skips the others.
                        if (found.Any(p => p.Metadata.GUID == metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
                        {
                            Log.LogWarning("Skipping [" + info + "] because a plug-in with GUID " + metadata.GUID + " is already loaded");
                            continue;
                        }
                        found.Add(info);
                        types[info] = type;
                    }
                }
                catch (BadImageFormatException)
                {
                    // Not a managed assembly: not a plug-in.
                }
                catch (Exception e)
                {
                    Log.LogError("Couldn't load " + file + ": " + e);
                }
            }
            Log.LogInfo(found.Count + (found.Count == 1 ? " plugin" : " plugins") + " to load");

            ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            foreach (var info in DependencyOrder(found))
            {
                // Only presence is checked here. BepInEx also treats a hard dependency below the
                // minimum version its attribute names as missing, and skips plug-ins that declare
                // an incompatible plug-in that is loaded. This stub checks neither.
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                                && (!PluginInfos.TryGetValue(d.DependencyGUID, out var dep) || dep.Instance == null))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(types[info]);
                }
                catch (Exception e)
                {
                    var cause = (e as TargetInvocationException)?.InnerException ?? e;
                    Log.LogError("Error loading [" + info + "]: " + cause);
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Forgets the plug-ins of an earlier run so Start can run again.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
            _started = false;
        }

        // Each plug-in after the plug-ins it depends on; otherwise in the order found.
        private static List<PluginInfo> DependencyOrder(List<PluginInfo> plugins)
        {
            var byGuid = plugins.ToDictionary(p => p.Metadata.GUID);
            var visited = new HashSet<string>();
            var ordered = new List<PluginInfo>();
            void Visit(PluginInfo p)
            {
                if (!visited.Add(p.Metadata.GUID))
                    return;
                foreach (var d in p.Dependencies)
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep))
                        Visit(dep);
                ordered.Add(p);
            }
            foreach (var p in plugins)
                Visit(p);
            return ordered;
        }

        // An assembly already loaded under the same name (the loader, the engine, a shared library
        // in two plug-in folders) is used as it is rather than loaded a second time.
        private static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return Loaded(name) ?? Assembly.LoadFrom(path);
        }

        private static Assembly Loaded(string simpleName)
            => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simpleName);

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Log.LogWarning("Some types of " + assembly.GetName().Name + " couldn't be loaded: " + e.LoaderExceptions.FirstOrDefault()?.Message);
                return e.Types.Where(t => t != null);
            }
        }

        // A plug-in's reference to another assembly in the plug-in folders.
        private static Assembly ResolvePluginAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var loaded = Loaded(name);
            if (loaded != null || Paths.PluginPath == null || !Directory.Exists(Paths.PluginPath))
                return loaded;
            var file = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file != null ? Assembly.LoadFrom(file) : null;
        }
    }
}
