using System;
using HarmonyLib;
using RepoLateJoin.Core;
using RepoLateJoin.Join;

namespace RepoLateJoin.Patches {
    /// <summary>
    /// Registers every player with the enemies as soon as a new avatar wakes up.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    internal static class PlayerAvatarAwakePatch {
        private static void Postfix(PlayerAvatar __instance) {
            try {
                // Registers the whole party, not only the new avatar, so earlier players are
                // covered too.
                if (ModConfig.On && __instance != null) EnemyAwareness.RegisterAllPlayers();
            } catch (Exception ex) {
                Log.Debug("Enemy registration at Awake failed: " + ex);
            }
        }
    }
}
