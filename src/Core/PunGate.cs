namespace RepoLateJoin.Core
{
    /// <summary>
    /// Holds network-dependent work back until the game has initialised Photon.
    /// <see cref="Ready"/> also needs the mod to be enabled.
    /// </summary>
    internal static class PunGate
    {
        private static bool _ready;

        /// <summary>
        /// Even after Photon is initialised, Ready is false while the mod is disabled.
        /// </summary>
        internal static bool Ready => _ready && ModConfig.On;
        internal static bool PhotonInitialised => _ready;
        internal static event System.Action Initialised;

        internal static void Mark()
        {
            // Only the first call raises Initialised; later calls do nothing.
            if (_ready) return;
            _ready = true;
            Log.Debug("Photon is initialised by the game; network-dependent work is now allowed.");
            try
            {
                // A handler that throws stops the rest of the handlers, but _ready stays set.
                Initialised?.Invoke();
            }
            catch (System.Exception ex)
            {
                Log.Warn("Deferred Photon setup failed: " + ex);
            }
        }
    }
}
