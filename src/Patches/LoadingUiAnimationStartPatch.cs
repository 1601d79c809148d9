/*
 * Hands LoadingUI.LevelAnimationStart to IntroSkip.Prefix, whose return value decides whether the
 * game's animation runs.
 */
using HarmonyLib;
using RepoLateJoin.Client;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(LoadingUI), "LevelAnimationStart")]
    internal static class LoadingUiAnimationStartPatch {
        private static bool Prefix(LoadingUI __instance) => IntroSkip.Prefix(__instance);
    }
}
