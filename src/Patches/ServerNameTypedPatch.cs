using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using RepoLateJoin.Core;
using RepoLateJoin.Lobby;

namespace RepoLateJoin.Patches {
    /// <summary>
    /// Reads the typed server name from the page when Confirm is clicked.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageServerListCreateNew), "ButtonConfirm")]
    internal static class ServerNameTypedPatch {
        /// <summary>
        /// High priority so the typed name is read before other mods' prefixes on Confirm run.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(MenuPageServerListCreateNew __instance) {
            try {
                RoomName.Typed(__instance);
            } catch (Exception ex) {
                Log.Debug("Could not read the typed server name: " + ex);
            }
        }
    }
}
