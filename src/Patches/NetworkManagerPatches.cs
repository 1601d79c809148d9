/*
 * Forwards NetworkManager's Photon callbacks to the mod. Enabling the manager marks Photon as
 * running, and player enter and leave notifications reach the join queue only once PunGate reports
 * ready.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Client;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using RepoLateJoin.Join;
using RepoLateJoin.Lobby;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(NetworkManager), "OnEnable")]
    internal static class NetworkManagerOnEnablePatch {
        // Mark Photon running as soon as the network manager is enabled.
        private static void Postfix() => PunGate.Mark();
    }

    [HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
    internal static class NetworkManagerPlayerEnteredPatch {
        private static void Postfix(Player newPlayer) {
            // The Steam lobby handler needs only Photon initialised, so it runs before the Ready
            // check that gates the join queue.
            if (PunGate.PhotonInitialised) SteamLobbyJoin.OnPlayerEntered(newPlayer);
            if (!PunGate.Ready) return;
            JoinQueue.OnPlayerEntered(newPlayer);
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
    internal static class NetworkManagerPlayerLeftPatch {
        private static void Postfix(Player otherPlayer) {
            if (!PunGate.Ready) return;
            JoinQueue.OnPlayerLeft(otherPlayer);
        }
    }
}
