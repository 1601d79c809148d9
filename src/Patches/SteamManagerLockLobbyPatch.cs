using System;
using HarmonyLib;
using RepoLateJoin.Core;
using RepoLateJoin.Lobby;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(SteamManager), "LockLobby")]
    internal static class SteamManagerLockLobbyPatch {
        private static bool Prefix() {
            if (!PunGate.Ready) return true;
            // A lock started by the mod itself is let through.
            if (LobbyGate.SelfLocking) return true;

            if (!LobbyGate.JoinAllowedNow())
                return true;

            Log.Debug("Kept the lobby unlocked because late joining is currently allowed.");
            // Returning false skips the game's LockLobby, so the lobby is reapplied as open here.
            LobbyGate.Apply("lock suppressed", true);
            return false;
        }
    }

    /// <summary>
    /// Lets the Steam lobby join logic decide which lobby the game keeps as its current one
    /// when a lobby is entered.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager), "OnLobbyEntered")]
    internal static class SteamLobbyEnteredPatch {
        private static void Prefix(Steamworks.Data.Lobby _lobby, ref Steamworks.Data.Lobby ___currentLobby) {
            SteamLobbyJoin.StayIn(_lobby, ref ___currentLobby);
        }
    }

    /// <summary>
    /// Sends the Steam lobby join ourselves; if that fails, the game's own method runs instead.
    /// </summary>
    [HarmonyPatch(typeof(RunManagerPUN), "SendJoinSteamLobby")]
    internal static class SteamLobbySendPatch {
        private static bool Prefix() {
            try {
                // SendJoin returning true means it sent the join, so the game's method is skipped.
                return !SteamLobbyJoin.SendJoin();
            } catch (Exception ex) {
                Log.Debug("Steam lobby send failed, using the game's own: " + ex);
                return true;
            }
        }
    }
}
