/*
 * Screens truck screen chat messages and static grab start and end reports through TruckScreen. A
 * false answer skips the game's RPC, and any exception falls back to true so the original handler
 * runs.
 */
using HarmonyLib;
using Photon.Pun;
using RepoLateJoin.Core;
using RepoLateJoin.Join;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(TruckScreenText), "MessageSendCustomRPC")]
    internal static class TruckScreenMessagePatch {
        private static bool Prefix(string message, PhotonMessageInfo _info) {
            try { return TruckScreen.AllowMessage(message, _info); }
            catch (System.Exception ex) {
                Log.Debug("Truck screen message check failed: " + ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), "GrabStartedRPC")]
    internal static class StaticGrabStartedPatch {
        /// <summary>
        /// Start and end reports go through the same AllowGrabReport check, keyed only on the
        /// reporting player's Photon view ID.
        /// </summary>
        private static bool Prefix(int playerPhotonID) {
            try { return TruckScreen.AllowGrabReport(playerPhotonID); }
            catch (System.Exception ex) {
                Log.Debug("Grab report check failed: " + ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(StaticGrabObject), "GrabEndedRPC")]
    internal static class StaticGrabEndedPatch {
        private static bool Prefix(int playerPhotonID) {
            try { return TruckScreen.AllowGrabReport(playerPhotonID); }
            catch (System.Exception ex) {
                Log.Debug("Grab report check failed: " + ex);
                return true;
            }
        }
    }
}
