using HarmonyLib;

using RepoLateJoin.Core;
using RepoLateJoin.Client;
using Photon.Pun;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(Module), "ModuleConnectionSetRPC")]
    internal static class ModuleConnectionSetRpcPatch {
        // Hands the host's room connection data to the module estimate, which decides whether
        // the game's own handler still runs.
        private static bool Prefix(
            Module __instance,
            bool _top,
            bool _bottom,
            bool _right,
            bool _left,
            bool _first,
            PhotonMessageInfo _info
        ) {
            try {
                // The five flags are passed in the order top, bottom, right, left, first.
                return ModuleEstimate.OnHostData(
                    __instance,
                    new[] { _top, _bottom, _right, _left, _first },
                    _info);
            }
            catch (System.Exception ex) {
                Log.Debug("Room connection comparison failed: " + ex);
                return true;
            }
        }
    }
}
