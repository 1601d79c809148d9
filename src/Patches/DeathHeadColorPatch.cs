using System;
using HarmonyLib;
using RepoLateJoin.Core;

namespace RepoLateJoin.Patches {
    /// <summary>
    /// UpdateParticleColors() can throw while a late joiner's death head is still arriving over
    /// the network. Suppressing only this cosmetic exception keeps the join alive; the next
    /// cosmetics change recolours the head normally.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDeathHead), "UpdateParticleColors")]
    internal static class DeathHeadColorPatch {
        /// <summary>
        /// A Harmony finalizer: returning null swallows the exception, returning it rethrows.
        /// </summary>
        private static Exception Finalizer(Exception __exception) {
            if (__exception == null) return null;
            // With late join off the game's exception is passed on unchanged.
            if (!ModConfig.On) return __exception;

            Log.Debug($"Suppressed a death head colour update that ran before the head finished arriving over the network ({__exception.GetType().Name}). Particle colours stay default until the next cosmetics change.");
            return null;
        }
    }
}
