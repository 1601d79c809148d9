/*
 * Starts a ban check for each remote player who joins while the local client is master and the
 * block list has entries. A coroutine on the join queue's runner polls every half second until the
 * player's avatar and Steam ID appear, giving up after sixty seconds. It also stops if the host
 * leaves the room or the player does. It then parses the config again, so edits made during the
 * wait count. On a match it bans the avatar and shares a host report.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using RepoLateJoin.Join;
using UnityEngine;

namespace RepoLateJoin.Guard
{
    /// <summary>
    /// Host-side block list. Block is a plain SteamID64 list in the config,
    /// separated by commas, semicolons, spaces or tabs. When a remote player
    /// enters, the host waits for that player's avatar and Steam ID, then
    /// bans the player if the ID is on the list.
    /// </summary>
    internal static class BlockList
    {
        /// <summary>
        /// Seconds of unscaled time spent polling, so pausing or slowing game time does not stretch
        /// the wait.
        /// </summary>
        private const float WaitForAvatar = 60f;

        internal static void OnPlayerEntered(Player player)
        {
            if (player == null || player.IsLocal) return;
            if (!PhotonNetwork.IsMasterClient) return;
            if (JoinQueue.Runner == null) return;
            // Skips starting a coroutine when the list is empty; the list is parsed again after
            // the wait.
            if (Parse(ModConfig.BlockedSteamIds.Value).Count == 0) return;
            JoinQueue.Runner.StartCoroutine(BanWhenReady(player));
        }

        private static IEnumerator BanWhenReady(Player player)
        {
            float until = Time.unscaledTime + WaitForAvatar;
            PlayerAvatar avatar = null;
            while (Time.unscaledTime < until && PhotonNetwork.InRoom
                && PhotonNetwork.CurrentRoom.GetPlayer(player.ActorNumber) != null)
            {
                avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
                if (avatar != null && !string.IsNullOrEmpty(SteamId(player, avatar))) break;
                yield return new WaitForSeconds(0.5f);
            }

            // Mastership is checked again because it can move to another client during the wait.
            if (avatar == null || !PhotonNetwork.IsMasterClient || NetworkManager.instance == null) yield break;

            string id = SteamId(player, avatar);
            if (!Parse(ModConfig.BlockedSteamIds.Value).Contains(id)) yield break;

            NetworkManager.instance.BanPlayer(avatar);
            HostReports.Share("blocked:" + player.ActorNumber,
                "[Banned] " + TeleportGuard.Describe(player) + " is on the block list");
        }

        private static string SteamId(Player player, PlayerAvatar avatar)
        {
            // Photon's UserId is used first; the game's own Steam ID lookup is used only when it
            // is empty.
            if (string.IsNullOrEmpty(player.UserId)) return SemiFunc.PlayerGetSteamID(avatar);
            return player.UserId;
        }

        private static HashSet<string> Parse(string list)
        {
            var ids = new HashSet<string>();
            if (string.IsNullOrEmpty(list)) return ids;
            // Example: "765, 123;765" gives the set {"765", "123"}; the repeated ID collapses.
            foreach (var part in list.Split(new[] { ',', ';', ' ', '\t' },
                System.StringSplitOptions.RemoveEmptyEntries)) ids.Add(part.Trim());
            return ids;
        }
    }
}
