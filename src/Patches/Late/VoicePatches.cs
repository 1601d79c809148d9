using Photon.Voice.Unity;
using HarmonyLib;
using RepoLateJoin.Client;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches.Late
{
    // A remote voice stream announcing itself: flagged for as long as the
    // game's own handling of it runs.
    [HarmonyPatch(typeof(VoiceConnection), "OnRemoteVoiceInfo")]
    internal static class VoiceArrivingPatch
    {
        private static void Prefix()
        {
            // Cleared in the Finalizer, which runs even when the game's handler throws, so the
            // flag cannot stay set.
            VoiceWatchdog.NewStreamArriving = true;
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            VoiceWatchdog.NewStreamArriving = false;
            return __exception;
        }
    }

    // A stream being linked to a speaker: the watchdog gets to act on it
    // before the game does.
    [HarmonyPatch(typeof(Speaker), "Link")]
    internal static class VoiceRelinkPatch
    {
        private static void Prefix(Speaker __instance, RemoteVoiceLink stream)
        {
            // A failure here is logged and swallowed so the game's Link still runs.
            try { VoiceWatchdog.BeforeLink(__instance, stream); }
            catch (System.Exception e) { Log.Debug("Could not replace a voice stream: " + e); }
        }
    }

}
