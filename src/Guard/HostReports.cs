using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Guard;

/// <summary>
/// Throttled warnings on the console, which the host can share with the other players
/// through a Photon event. Each key logs at most once per second, with a "(+N)" tail
/// counting the repeats skipped in between.
/// </summary>
internal static class HostReports
{
    private static readonly Dictionary<string, float> NextEmit = new Dictionary<string, float>();
    private static readonly Dictionary<string, int> Skipped = new Dictionary<string, int>();

    private const byte Code = 171;
    private const byte Report = 0;
    private const byte Ping = 1;
    private const byte Pong = 2;

    internal static void Listen()
    {
        if (TeleportGuard.Active)
        {
            // The handler is only registered while the guard is active.
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }
    }

    /// <returns>The text it wrote, or null while throttled.</returns>
    internal static string Warn(string key, Func<string> build)
    {
        float now = Time.unscaledTime;
        // The skip count is read before the throttle check, so the tail covers every call since
        // the last line written.
        Skipped.TryGetValue(key, out int skipped);
        if (NextEmit.TryGetValue(key, out float next) && now < next)
        {
            Skipped[key] = skipped + 1;
            return null;
        }
        // Example: calls at 0.0, 0.4, 0.8 and 1.2 s write at 0.0, then at 1.2 with "(+2)".
        NextEmit[key] = now + 1f;
        Skipped[key] = 0;

        // The text is built only when not throttled, so skipped calls cost no string work.
        string line = build();
        Log.Warn(skipped > 0 ? line + " (+" + skipped + ")" : line);
        return line;
    }

    internal static void Warn(string key, string line) => Warn(key, () => line);

    /// <summary>
    /// Logs like <see cref="Warn(string, Func{string})"/> and, unless throttled, sends the
    /// line to the other players.
    /// </summary>
    internal static void Share(string key, Func<string> build)
    {
        string line;
        if ((line = Warn(key, build)) != null)
        {
            Send(new object[] { Report, line }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
        }
    }

    internal static void Share(string key, string line) => Share(key, () => line);

    /// <summary>The object's name without Unity's "(Clone)" suffix.</summary>
    internal static string NameOf(UnityEngine.Object obj)
    {
        return obj.name.Replace("(Clone)", string.Empty).Trim();
    }

    private static void Send(object[] content, RaiseEventOptions options)
    {
        try
        {
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.RaiseEvent(Code, content, options, SendOptions.SendReliable);
            }
        }
        catch (Exception e)
        {
            // Uses Warn, not Share, so a failed send never tries to send again. Its own key
            // throttles repeats.
            Warn("report-send", "Report not sent: " + e.Message);
        }
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code != Code || !(e.CustomData is object[] content) || content.Length < 2 || !(content[0] is byte kind))
        {
            return;
        }

        Player master = PhotonNetwork.MasterClient;
        // Reports are shown only when they come from the master client.
        bool fromMaster = master != null && e.Sender == master.ActorNumber;

        if (kind == Report && fromMaster && content[1] is string line)
        {
            // Throttled by the first word, so host lines of one kind, such as "[Rescued]", share a
            // key whatever follows.
            Warn("host:" + line.Split(' ')[0], "[Host] " + line);
            return;
        }

        // Only the master answers a ping, and only to the sender.
        if (kind == Ping && PhotonNetwork.IsMasterClient)
        {
            Send(new object[] { Pong, Plugin.Version },
                new RaiseEventOptions { TargetActors = new[] { e.Sender } });
        }
    }
}
