using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace RepoLateJoin.Join
{
    /// <summary>
    /// Stops a late joiner still on the loading screen from holding up the end of
    /// the level.
    /// </summary>
    /// <remarks>
    /// At level end the host waits for every avatar's outro. A late joiner still
    /// loading never gets there, so they would hold up the end of the level for
    /// every other player. Their outro is marked done instead, and anyone else
    /// who has not finished it within the time limit is skipped as well.
    /// </remarks>
    internal static class LevelEndWait
    {
        /// <summary>Never wait longer than this for anyone's outro.</summary>
        private const float GiveUpAfter = 60f;

        /// <summary>
        /// When the level-end wait began. It is refreshed on every Check while no restart is under
        /// way.
        /// </summary>
        private static float _since;

        /// <summary>Who is still joining right now, by actor number.</summary>
        internal static void Begin(HashSet<int> stillLoading) => _loading = stillLoading;

        internal static void Check(RunManager run)
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || run == null
                || GameDirector.instance == null) return;

            // Reset while no transition runs, so the next one gets a full window.
            if (!Reflect.Get(RestartingField, run, false))
            {
                _since = Time.unscaledTime;
                return;
            }

            // Once the restart is done, nothing is waiting on an outro any more.
            if (Reflect.Get(RestartingDoneField, run, false)) return;
            try { if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return; }
            catch { return; }

            bool expired = Time.unscaledTime - _since > GiveUpAfter;
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (player == null) continue;
                // Defaults to true, so an avatar whose outro flag cannot be read is never forced.
                if (Reflect.Get(OutroDoneField, player, true)) continue;

                bool loading = player.photonView != null && _loading.Contains(player.photonView.OwnerActorNr);
                // Players who are not loading are forced only once the 60 s limit has passed since
                // the restart began.
                if (!loading && !expired) continue;

                Reflect.Set(OutroDoneField, player, true);
                string who = JoinQueue.Name(player.photonView != null ? player.photonView.Owner : null);
                if (loading) Log.Info($"Not waiting for {who} at the end of the level: they are still on the loading screen. The next level loads for them as well.");
                else Log.Warn($"{who} never finished the end-of-level outro within {GiveUpAfter} s; continuing without them.");
            }
        }

        private static HashSet<int> _loading = new HashSet<int>();

        private static readonly FieldInfo RestartingField = Reflect.Field(typeof(RunManager), "restarting");
        private static readonly FieldInfo RestartingDoneField = Reflect.Field(typeof(RunManager), "restartingDone");
        private static readonly FieldInfo OutroDoneField = Reflect.Field(typeof(PlayerAvatar), "outroDone");
    }
}
