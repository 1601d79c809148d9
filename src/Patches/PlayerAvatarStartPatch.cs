using HarmonyLib;
using Photon.Pun;
using RepoLateJoin.Client;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches {
    /// <summary>
    /// On a joining client, hands the local avatar to the intro skip once it has started.
    /// The host is never involved.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    internal static class PlayerAvatarStartPatch {
        private static void Postfix(PlayerAvatar __instance) {
            if (!PunGate.Ready || __instance == null) return;
            // Only a joining client's own avatar reaches the intro skip.
            if (PhotonNetwork.IsMasterClient) return;
            if (__instance.photonView == null || !__instance.photonView.IsMine) return;
            IntroSkip.OnLocalAvatarStart(__instance);
        }
    }
}
