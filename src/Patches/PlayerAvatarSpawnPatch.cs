/*
 * Lets an avatar's first Spawn go through with a position and rotation chosen by JoinSpawn. The
 * game's Spawn is skipped for any avatar whose private spawned field already reads true.
 */
using System.Reflection;
using HarmonyLib;
using RepoLateJoin.Core;
using RepoLateJoin.Join;
using UnityEngine;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(PlayerAvatar), "Spawn")]
    internal static class PlayerAvatarSpawnPatch {
        private static readonly FieldInfo SpawnedField = Reflect.Field(typeof(PlayerAvatar), "spawned");

        private static bool Prefix(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation) {
            if (!ModConfig.On || __instance == null) return true;

            // The first spawn picks the joiner's position; any later spawn is blocked.
            if (!Reflect.Get(SpawnedField, __instance, false)) {
                // Position and rotation are ref parameters, so JoinSpawn's choice replaces the
                // values the original Spawn receives.
                JoinSpawn.Choose(__instance, ref position, ref rotation);
                return true;
            }

            Log.Debug("Blocked a re-spawn of an already-spawned player so late joins do not teleport the party.");
            return false;
        }
    }
}
