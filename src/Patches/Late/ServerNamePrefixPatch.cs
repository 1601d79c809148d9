/*
 * Before the master-server connection callback runs, this puts the configured room tag in front of
 * the public server name stored on the data director, but only for random-join connections.
 * Private fields are read and written by reflection, and any exception is logged at debug level
 * instead of being thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches.Late
{
    [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnConnectedToMaster))]
    internal static class ServerNamePrefixPatch
    {
        private static readonly FieldInfo ServerNameField =
            Reflect.Field(typeof(DataDirector), "networkServerName");

        private static readonly FieldInfo ConnectRandomField =
            Reflect.Field(typeof(GameManager), "connectRandom");

        /// <summary>
        /// Harmony runs this method before the patched method because it is named Prefix.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                var tag = ModConfig.RoomPrefix();
                // Does nothing when the mod is off, the tag is blank, or either
                // singleton is missing.
                if (!ModConfig.On || string.IsNullOrEmpty(tag)
                    || DataDirector.instance == null || GameManager.instance == null)
                    return;

                // only for random-join servers
                if (!Reflect.Get(ConnectRandomField, GameManager.instance, false))
                    return;

                var name = Reflect.Get<string>(ServerNameField, DataDirector.instance, null);
                // The StartsWith check stops the tag from being added twice on a later connect.
                // For example, with tag "X", the name "Lobby" becomes "X Lobby", and "X Lobby" is
                // left as it is.
                if (string.IsNullOrEmpty(name) || name.StartsWith(tag))
                    return;

                Reflect.Set(ServerNameField, DataDirector.instance, tag + " " + name);
                Log.Debug($"Public server name set to '{tag} {name}'.");
            }
            catch (Exception ex) { Log.Debug("Could not prefix the server name: " + ex); }
        }
    }
}
