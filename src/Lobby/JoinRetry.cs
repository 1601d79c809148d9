using System.Collections;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;

namespace RepoLateJoin.Lobby
{
    // A join refused because the room was closed or full is tried again a few
    // seconds later, for a limited number of tries, before the failure is
    // handed to the game as it arrived.
    internal static class JoinRetry
    {
        // A few seconds per try, for about half a minute in all.
        private const float Every = 5f;
        /// <summary>
        /// Six tries five seconds apart, 30 seconds in all.
        /// </summary>
        private const int Tries = 6;

        private static int _tries;
        private static bool _givingUp;

        internal static bool OnJoinFailed(NetworkConnect connect, short code, string cause)
        {
            // _givingUp is set while the failure is passed on to the game, so that call goes
            // straight through instead of starting another retry.
            if (_givingUp || connect == null || Join.JoinQueue.Runner == null) return true;
            if (code != ErrorCode.GameClosed
                && code != ErrorCode.GameFull) return true;
            if (!CanRetry()) return true;

            // After the last try the counter resets, so a later join starts with a full set of
            // tries.
            if (_tries >= Tries)
            {
                Log.Info("Still could not join the room (" + cause + ") after " + Tries + " tries.");
                _tries = 0;
                return true;
            }

            _tries++;
            Log.Info("Could not join the room (" + cause + "); trying again in " + Every
                     + " s (" + _tries + "/" + Tries + ").");
            Join.JoinQueue.Runner.StartCoroutine(Retry(connect, code, cause));
            // Returning false holds back the game's handling while the retry is pending.
            return false;        // the game's own handling waits for the retry
        }

        // A join that succeeded ends the retries.
        internal static void Joined()
        {
            if (_tries > 0) Log.Info("Joined the room after " + _tries
                                     + (_tries == 1 ? " retry." : " retries."));
            _tries = 0;
        }

        private static IEnumerator Retry(NetworkConnect connect, short code, string cause)
        {
            // Realtime seconds, so the wait is not stretched by a paused or slowed time scale.
            yield return new UnityEngine.WaitForSecondsRealtime(Every);
            // Already in a room means some other join succeeded, so this retry ends without
            // reporting a failure.
            if (connect == null || PhotonNetwork.InRoom) yield break;

            // Only when this client is back at a point it could join from.
            bool sent = false;
            try
            {
                var state = PhotonNetwork.NetworkClientState;
                if (PhotonNetwork.IsConnectedAndReady && (state == ClientState.ConnectedToMasterServer
                                                          || state == ClientState.JoinedLobby))
                    sent = Send(connect);
            }
            catch (System.Exception e) { Log.Debug("Could not retry the join: " + e); }

            if (sent) yield break;

            // Reported to the game with the cause that arrived.
            _tries = 0;
            _givingUp = true;
            try { connect.OnJoinRoomFailed(code, cause); }
            finally { _givingUp = false; }
        }

        private static bool Send(NetworkConnect connect)
        {
            var name = ServerName();
            // Null means the join did not come from the random join, so the private join method is
            // used instead.
            if (name == null) return JoinPrivate != null && SendPrivate(connect);

            // An empty name cannot be joined, so it counts as not sent.
            return name.Length > 0 && PhotonNetwork.JoinRoom(name);
        }

        private static bool SendPrivate(NetworkConnect connect)
        {
            if (JoinPrivate == null) return false;
            JoinPrivate.Invoke(connect, null);
            return true;
        }

        private static bool CanRetry()
        {
            var name = ServerName();
            if (name == null) return JoinPrivate != null;
            return name.Length > 0;
        }

        // The server name being joined, empty when none is set; null when the
        // game is not connecting through its random join.
        private static string ServerName()
        {
            if (GameManager.instance == null
                || !Reflect.Get(ConnectRandomField, GameManager.instance, false)) return null;

            var name = DataDirector.instance != null
                ? Reflect.Get<string>(JoinNameField, DataDirector.instance, null)
                : null;
            return name ?? "";
        }

        private static readonly FieldInfo ConnectRandomField = Reflect.Field(typeof(GameManager), "connectRandom");
        private static readonly FieldInfo JoinNameField = Reflect.Field(typeof(DataDirector), "networkJoinServerName");
        private static readonly MethodInfo JoinPrivate = Reflect.Method(typeof(NetworkConnect), "TryJoiningRoom");
    }

}
