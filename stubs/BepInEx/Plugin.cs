// Stand-in for BepInEx's plug-in base class, its attributes, PluginInfo and MetadataHelper, written from the parts' calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = System.Version.TryParse(version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGUID;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// This stub's PluginInfo has no Processes or Incompatibilities, unlike BepInEx's, which also
    /// lists a plug-in's BepInProcess and BepInIncompatibility attributes.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType)
            => (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

        internal static BepInDependency[] GetDependencies(Type pluginType)
            => pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var metadata = MetadataHelper.GetMetadata(type)
                ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute.");
            // The chainloader registers the PluginInfo before it creates the component; a plug-in
            // made any other way registers its own.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = MetadataHelper.GetDependencies(type),
                    Location = type.Assembly.Location,
                    TypeName = type.FullName
                };
                // Storing a self-made info in Chainloader.PluginInfos goes beyond BepInEx, whose
                // constructor gives such a plug-in its own PluginInfo without adding it to that
                // dictionary.
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
