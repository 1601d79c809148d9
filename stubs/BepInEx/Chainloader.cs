// Stand-in for BepInEx (not the real mod loader): Chainloader, which registers and starts a plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static PluginInfo PendingInfo;
        internal static ManualLogSource PendingLogger;
        internal static ConfigFile PendingConfig;
        private static UnityLogSource _unityLog;

        // Stand-in only: registers loadedGuids as other loaded plug-ins, then starts pluginType as BepInEx
        // does, with its config at <configFolder>/<GUID>.cfg, on a new GameObject kept across scenes.
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string configFolder, params string[] loadedGuids)
        {
            if (_unityLog == null) _unityLog = new UnityLogSource();
            foreach (string guid in loadedGuids)
                PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, guid, "1.0.0"));

            var meta = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType + " has no [BepInPlugin].");
            var info = new PluginInfo(meta);
            PluginInfos[meta.GUID] = info;

            PendingInfo = info;
            PendingLogger = new ManualLogSource(meta.Name);
            PendingConfig = new ConfigFile(Path.Combine(configFolder, meta.GUID + ".cfg"), false);
            try
            {
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                return (BaseUnityPlugin)go.AddComponent(pluginType);
            }
            finally
            {
                PendingInfo = null;
                PendingLogger = null;
                PendingConfig = null;
            }
        }
    }
}
