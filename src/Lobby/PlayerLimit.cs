/*
 * Pushes the configured player cap into GameManager whenever either config setting changes, once
 * Watch has subscribed. Apply does nothing while the cap is disabled or no GameManager exists.
 */
using System;
using RepoLateJoin.Core;

namespace RepoLateJoin.Lobby
{
    internal static class PlayerLimit
    {
        internal static void Watch()
        {
            ModConfig.MaxPlayers.SettingChanged += (_, __) => Apply();
            ModConfig.MaxPlayersEnabled.SettingChanged += (_, __) => Apply();
        }
        internal static void Apply()
        {
            if (!ModConfig.MaxPlayersEnabled.Value || GameManager.instance == null) return;
            try
            {
                GameManager.instance.SetMaxPlayers(ModConfig.MaxPlayers.Value);
                Log.Debug("Max players set to " + GameManager.instance.maxPlayers + ".");
            }
            catch (Exception e) { Log.Debug("Could not set max players: " + e); }
        }
    }
}
