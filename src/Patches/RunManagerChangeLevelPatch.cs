/*
 * Before a level change, ends the current level's join bookkeeping. It begins the lobby
 * transition, clears the Photon caches and the synced level state, starts the level-end wait and
 * resets the join queue. This runs on the host or on a menu level, and not while the run is
 * restarting.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using RepoLateJoin.Core;
using RepoLateJoin.Join;
using RepoLateJoin.Lobby;
using Steamworks;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class RunManagerChangeLevelPatch {
        private static readonly FieldInfo RestartingField = Reflect.Field(typeof(RunManager), "restarting");

        private static void Prefix() {
            if (!PunGate.Ready) return;
            try {
                // Outside a menu level, only the Master Client or a singleplayer game continues
                // past this point.
                if (!SemiFunc.MenuLevel() && !SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (RunManager.instance != null
                    && Reflect.Get(RestartingField, RunManager.instance, false)) return;
            } catch (Exception ex) {
                Log.Debug("Could not evaluate the change-level guard: " + ex);
                // If the guard itself throws, the housekeeping is skipped. The level change still
                // proceeds because this prefix returns nothing.
                return;
            }
            try {
                LobbyGate.BeginTransition();
                PhotonCacheCleaner.ClearSceneCache();
                PhotonCacheCleaner.ClearStaleLevelUpdateRpc();
                LevelStateSync.Clear();
                LevelEndWait.Begin(JoinQueue.StillLoading());
                JoinQueue.Reset();
            } catch (Exception ex) {
                // Any failure in the housekeeping steps is logged as a warning and does not stop
                // the level change.
                Log.Warn($"Level-change housekeeping failed; the level change continues. {ex}");
            }
        }
    }
}
