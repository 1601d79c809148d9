// Stand-in for BepInEx (not the real mod loader): the plug-in attribute, PluginInfo and BaseUnityPlugin.
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set from the loader's pending values before AddComponent runs Awake.
        protected BaseUnityPlugin()
        {
            // Outside LoadPlugin these stay null here, unlike BepInEx, which builds them from the
            // class's own [BepInPlugin] attribute.
            Info = Chainloader.PendingInfo;
            Logger = Chainloader.PendingLogger;
            Config = Chainloader.PendingConfig;
            if (Info != null) Info.Instance = this;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
