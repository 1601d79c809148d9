using HarmonyLib;
using RepoLateJoin.Join;

namespace RepoLateJoin.Patches {
    /// <summary>
    /// First chance to learn about a freshly enabled enemy, so its player lists can be brought
    /// up to date with the whole party.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOnScreen), "OnEnable")]
    internal static class EnemyOnScreenEnablePatch {
        private static void Prefix(EnemyOnScreen __instance) => EnemyAwareness.EnsureFor(__instance);
    }

    [HarmonyPatch(typeof(EnemyVision), "OnEnable")]
    internal static class EnemyVisionEnablePatch {
        private static void Prefix(EnemyVision __instance) => EnemyAwareness.EnsureFor(__instance);
    }

    /// <summary>
    /// Adds the player being checked before the on-screen test, so a player the enemy does not
    /// know yet is registered first.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOnScreen), "GetOnScreen")]
    internal static class EnemyGetOnScreenPatch {
        private static void Prefix(EnemyOnScreen __instance, PlayerAvatar _playerAvatar) {
            // View id 0 is skipped, so only avatars with a valid network view are added.
            if (_playerAvatar != null && _playerAvatar.photonView != null && _playerAvatar.photonView.ViewID != 0)
                __instance.PlayerAdded(_playerAvatar.photonView.ViewID);
        }
    }
}
