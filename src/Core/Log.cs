using BepInEx.Logging;

namespace RepoLateJoin.Core
{
    /// <summary>Thin wrapper so the rest of the mod can log without holding a logger reference.</summary>
    internal static class Log
    {
        private static ManualLogSource _source;

        internal static void Attach(ManualLogSource source) => _source = source;

        /// <summary>
        /// Calls made before Attach are dropped silently.
        /// </summary>
        internal static void Info(string message) => _source?.LogInfo(message);
        internal static void Warn(string message) => _source?.LogWarning(message);
        internal static void Error(string message) => _source?.LogError(message);
        /// <summary>
        /// False until ModConfig binds DebugLogging, so early debug lines are skipped.
        /// </summary>
        internal static bool DebugOn => ModConfig.DebugLogging != null && ModConfig.DebugLogging.Value;
        internal static void Debug(string message)
        {
            if (DebugOn) _source?.LogInfo("[debug] " + message);
        }
    }
}
