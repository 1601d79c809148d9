/*
 * On the master client, sends the current Steam lobby ID to room players who are not yet members
 * of that lobby, using JoinSteamLobbyRPC on the RunManager's PhotonView. SendJoin unlocks the
 * lobby, clears buffered copies of the RPC and targets every other player at once. OnPlayerEntered
 * starts a Welcome coroutine for each newcomer when random connect is on. Welcome waits for the
 * player's Steam ID, then sends the lobby up to twice. StayIn resets the passed lobby when it is
 * the one just entered.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using RepoLateJoin.Core;
using RepoLateJoin.Join;
using SteamLobby = Steamworks.Data.Lobby;

namespace RepoLateJoin.Lobby
{
    /// <summary>
    /// Sends the host's Steam lobby with JoinSteamLobbyRPC, addressed only to the
    /// players in the room who are not in that lobby yet.
    /// </summary>
    internal static class SteamLobbyJoin
    {
        private const string Rpc = "JoinSteamLobbyRPC";
        /// <summary>
        /// Seconds Welcome waits for a Steam ID before giving up, polling every two seconds.
        /// </summary>
        private const float WaitForId = 60f;
        /// <summary>
        /// Seconds between Welcome's two sends.
        /// </summary>
        private const float Recheck = 15f;
        /// <summary>
        /// Built on the first Current call and reused afterwards.
        /// </summary>
        private static AccessTools.FieldRef<SteamManager, SteamLobby> _currentLobby;
        private static readonly FieldInfo ConnectRandomField = Reflect.Field(typeof(GameManager), "connectRandom");
        internal static SteamLobby? Current()
        {
            if (SteamManager.instance == null || !SteamClient.IsValid) return null;
            try
            {
                if (_currentLobby == null)
                    _currentLobby = AccessTools.FieldRefAccess<SteamManager, SteamLobby>("currentLobby");
                SteamLobby current = _currentLobby(SteamManager.instance);
                // A lobby with an invalid ID gives null, and so does any reflection or Steam
                // error.
                return current.Id.IsValid ? current : (SteamLobby?)null;
            }
            catch { return null; }
        }

        internal static void StayIn(SteamLobby entered, ref SteamLobby current)
        {
            // Acts only when both IDs match, and then resets current to default.
            if (!current.Id.IsValid || current.Id.Value != entered.Id.Value) return;
            current = default;
            Log.Debug("Asked to join the Steam lobby we are already in; stayed in it.");
        }

        internal static bool SendJoin()
        {
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return false;

            SteamLobby? lobby = Current();
            PhotonView view = PhotonCacheCleaner.RunManagerView();
            if (lobby == null || view == null || view.ViewID < 1) return false;

            SteamManager.instance.UnlockLobby(true);
            // Drops any buffered copies of this RPC on the RunManager view before the targeted
            // sends.
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, Rpc);

            int sent = 0;
            foreach (Player player in PhotonNetwork.PlayerListOthers)
            {
                // Players whose Steam ID is still unknown count as members in InLobby, so they are
                // skipped here.
                if (InLobby(lobby.Value, player)) continue;
                if (Send(view, lobby.Value, player)) sent++;
            }
            Log.Debug("Steam lobby ready; sent it to " + sent + " player(s) not in it yet.");
            // Returns true once sending was attempted, even if no player needed the lobby or every
            // send failed.
            return true;
        }

        internal static void OnPlayerEntered(Player player)
        {
            if (player == null || player.IsLocal || !PhotonNetwork.IsMasterClient || JoinQueue.Runner == null) return;
            if (GameManager.instance == null || !Reflect.Get<bool>(ConnectRandomField, GameManager.instance)) return;
            JoinQueue.Runner.StartCoroutine(Welcome(player));
        }
        
        private static IEnumerator Welcome(Player player)
        {
            float until = Time.unscaledTime + WaitForId;
            // Example: if the ID appears after five seconds, the loop waits three times two
            // seconds and then continues. With no ID by sixty seconds, or if the player leaves,
            // the coroutine ends.
            while (SteamIdOf(player) == 0)
            {
                if (Time.unscaledTime > until || !Here(player)) yield break;
                yield return new WaitForSecondsRealtime(2f);
            }

            // Sends at most twice. The second pass rechecks membership after Recheck seconds and
            // stops once the player has joined.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (!Here(player)) yield break;

                SteamLobby? lobby = Current();
                PhotonView view = PhotonCacheCleaner.RunManagerView();
                if (lobby == null || view == null || view.ViewID < 1 || InLobby(lobby.Value, player)) yield break;

                if (Send(view, lobby.Value, player))
                    Log.Debug(JoinQueue.Name(player) + " was not in our Steam lobby; sent it to them.");
                yield return new WaitForSecondsRealtime(Recheck);
            }
        }

        private static bool Here(Player player)
        {
            // Also false once this client is no longer the master.
            return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient &&
                   PhotonNetwork.CurrentRoom.GetPlayer(player.ActorNumber) != null;
        }

        private static bool Send(PhotonView view, SteamLobby lobby, Player player)
        {
            try
            {
                view.RPC(Rpc, player, lobby.Id.ToString());
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send the Steam lobby to " + JoinQueue.Name(player) + ": " + e);
                return false;
            }
        }

        private static bool InLobby(SteamLobby lobby, Player player)
        {
            ulong steamId = SteamIdOf(player);
            // An unknown ID counts as already a member, so nothing is sent to it. A failure while
            // listing members is treated the same way.
            if (steamId == 0) return true;
            try
            {
                foreach (Friend member in lobby.Members)
                    if (member.Id.Value == steamId) return true;
            }
            catch { return true; }
            return false;
        }

        private static ulong SteamIdOf(Player player)
        {
            // Falls back to the avatar's Steam ID when Photon has no UserId; missing or unparsable
            // values give 0.
            string raw = player.UserId;
            if (string.IsNullOrEmpty(raw))
            {
                PlayerAvatar avatar = null;
                try { avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player); } catch { }
                raw = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : null;
            }
            return ulong.TryParse(raw, out ulong id) ? id : 0;
        }
    }
}
