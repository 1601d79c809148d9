/*
 * Shows each RestartScene call to LevelEndWait first. A failure is only logged, and the restart
 * still runs because this prefix returns nothing.
 */
using HarmonyLib;
using RepoLateJoin.Core;
using RepoLateJoin.Join;

namespace RepoLateJoin.Patches {
    [HarmonyPatch(typeof(RunManager), "RestartScene")]
    internal static class RunManagerRestartScenePatch {
        private static void Prefix(RunManager __instance) {
            try {
                LevelEndWait.Check(__instance);
            } catch (System.Exception ex) {
                Log.Debug("Level-end wait check failed: " + ex);
            }
        }
    }
}
