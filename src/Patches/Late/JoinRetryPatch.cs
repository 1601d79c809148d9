using System;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using RepoLateJoin.Join;
using RepoLateJoin.Lobby;

namespace RepoLateJoin.Patches.Late;

// Once the room is joined: close the retry window, reset the teleport
// guard for the new room and greet the others.
[HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom))]
internal static class NetworkConnectJoinedRoomPatch
{
    private static void Postfix()
    {
        // The retry window is closed before the guard is reset and the greeting is sent.
        JoinRetry.Joined();
        TeleportGuard.NewRoom();
        Handshake.Greet();
    }
}

// A failed join is handed to the retry logic; if that check fails itself,
// the game's own handling runs.
[HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinRoomFailed))]
internal static class JoinRetryPatch
{
    private static bool Prefix(NetworkConnect __instance, short returnCode,
        string _cause)
    {
        try
        {
            // The result decides whether the game's own failure handling also runs.
            return JoinRetry.OnJoinFailed(__instance, returnCode, _cause);
        }
        catch (Exception e)
        {
            Log.Debug("Join retry check failed: " + e);
            // True lets the game handle the failure itself.
            return true;
        }
    }
}

// Photon's client waits 10 seconds for acks before declaring a timeout. A
// late join's load can keep the connection busy for longer than that, so
// raise the timeout to at least 30 seconds once connected to the master
// server.
[HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnConnectedToMaster))]
internal static class ConnectionTimeoutPatch
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private static void Prefix()
    {
        try
        {
            // Before the client exists there is no peer, and this pass does nothing.
            var peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            if (peer == null)
            {
                return;
            }
            // Max never lowers a larger value already set; 30 s is 30000 ms.
            peer.DisconnectTimeout = Math.Max(peer.DisconnectTimeout, (int)Timeout.TotalMilliseconds);
            // The resend allowance is raised along with it.
            peer.SentCountAllowance = Math.Max(peer.SentCountAllowance, 10);
        }
        catch (Exception e)
        {
            Log.Debug("Could not raise the connection timeout: " + e);
        }
    }
}

// Put the server name into the new room's properties as it is created.
[HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OpCreateRoom))]
internal static class RoomNameCreatePatch
{
    /// <summary>
    /// Runs after other prefixes, so the name is added to whatever they left in the properties.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(EnterRoomParams enterRoomParams)
    {
        try
        {
            // A missing options or properties object is passed on as null.
            RoomName.Create(enterRoomParams?.RoomOptions?.CustomRoomProperties);
        }
        catch (Exception e)
        {
            Log.Debug("Could not set the server name: " + e);
        }
    }
}

// Every room property write keeps the server name.
[HarmonyPatch(typeof(Room), nameof(Room.SetCustomProperties))]
internal static class RoomNameKeepPatch
{
    /// <summary>
    /// Runs after other prefixes, so the name is kept in the final set of properties that is
    /// written.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(PhotonHashtable propertiesToSet)
    {
        try
        {
            RoomName.Keep(propertiesToSet);
        }
        catch (Exception e)
        {
            Log.Debug("Could not keep the server name: " + e);
        }
    }
}
