// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its Config
// and Logger, the folders (Paths) and the Chainloader that loads a plug-in from its assembly.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string dependencyGuid) { DependencyGUID = dependencyGuid; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetGameRoot(string path)
        {
            GameRootPath = Path.GetFullPath(path);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), Info);
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The object the plug-ins live on, as components.
        public static GameObject ManagerObject { get; private set; }

        // Sets the game folder and the log: the console and LogOutput.log under BepInEx/.
        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            foreach (ILogListener old in Logging.Logger.Listeners.ToList())
            {
                Logging.Logger.Listeners.Remove(old);
                (old as IDisposable)?.Dispose();
            }
            Logging.Logger.Listeners.Add(new ConsoleLogListener());
            Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
        }

        // Loads the plug-in an assembly holds (the type marked [BepInPlugin]) onto the manager object;
        // its Awake runs now.
        public static BaseUnityPlugin Load(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace HarmonyLib
{
    // The two members BepInEx's Harmony has beyond Lib.Harmony.
    public static class HarmonyBepInExExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
