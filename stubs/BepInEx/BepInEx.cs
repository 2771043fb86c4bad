// Stand-in for BepInEx: the plugin base class, its attributes, the log source (printing to the
// console) and the config path, with only what BoomOnline calls.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working directory; created when first asked for.</summary>
        public static string ConfigPath
        {
            get
            {
                var path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}

namespace BepInEx.Configuration
{
    // BoomOnline imports this namespace and calls nothing in it.
    public class ConfigFile { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
