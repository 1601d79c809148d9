/*
 * Resets the mod's per-level state as a level starts generating, and clears stale generation RPCs
 * from Photon when the mod is on. A finalizer swallows only an exception caused by a missing
 * singleplayerPool field and passes every other exception on.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using RepoLateJoin.Client;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using RepoLateJoin.Join;
using RepoLateJoin.Lobby;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    internal static class LevelGeneratorStartPatch {
        private static void Prefix(LevelGenerator __instance) {
            PunGate.Mark();
            IntroSkip.Reset();
            ModuleEstimate.Reset();
            LocalCatchUp.Reset();
            JoinStatus.Clear();
            EnemyAwareness.ForgetDestroyed();
            // All the resets above run even with the mod switched off; only the cache clearing
            // depends on the setting.
            if (!ModConfig.On) return;
            try {
                // A failure here is only logged, so level generation continues either way.
                PhotonCacheCleaner.ClearStaleGenerationRpcs(__instance);
            } catch (Exception ex) {
                Log.Debug("Could not clear stale generation RPCs: " + ex);
            }
        }

        private static Exception Finalizer(Exception __exception) {
            if (__exception == null) return null;
            if (!IsSingleplayerPoolMiss(__exception)) return __exception;

            // A missing RunManager.singleplayerPool field during level generation is not fatal.
            Log.Debug("Suppressed an outdated RunManager.singleplayerPool access during level generation.");
            return null;
        }

        private static bool IsSingleplayerPoolMiss(Exception exception) {
            // Walks the InnerException chain, so the MissingFieldException still matches when it
            // is wrapped inside another exception. The field name is searched in ToString without
            // regard to case.
            for (var current = exception; current != null; current = current.InnerException) {
                if (current is MissingFieldException &&
                    current.ToString().IndexOf("singleplayerPool", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }
    }
}
