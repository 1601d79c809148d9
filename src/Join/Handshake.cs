/*
 * Finds which players in the room run this mod by exchanging a custom Photon event carrying a tag,
 * the plugin version and the late-join setting. Greet clears the records; a non-master client then
 * broadcasts the greeting. The master answers each new sender once, directly, and both sides
 * record sender actor numbers. Tick, called repeatedly, ends a greeting that got no host answer
 * within 15 seconds of running message queue and logs that the host lacks the mod. Nothing arrives
 * until Listen subscribes OnEvent, and each Listen call adds another subscription.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Join
{
    internal static class Handshake
    {
        private const byte Event = 173;
        private const string Tag = "RepoLateJoin";
        /// <summary>The room property naming the scene the room is in; LobbyGate writes it.</summary>
        internal const string SceneKey = "curScn";
        /// <summary>
        /// Seconds, measured on unscaled time.
        /// </summary>
        private const float ReplyTimeout = 15f;

        /// <summary>
        /// Actor numbers known to run the mod; each Greet empties it.
        /// </summary>
        private static readonly HashSet<int> ModdedActors = new HashSet<int>();
        /// <summary>
        /// Start time of the pending greeting; 0 means none is pending.
        /// </summary>
        private static float _greetedAt;

        internal static bool HasMod(int actor)
        {
            return ModdedActors.Contains(actor);
        }

        internal static bool HostHasMod =>
            PhotonNetwork.MasterClient != null && HasMod(PhotonNetwork.MasterClient.ActorNumber);

        internal static void Listen()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        internal static void Greet()
        {
            ModdedActors.Clear();
            _greetedAt = 0f;
            // The master greets no one and waits for joiners to greet it.
            if (PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if (Send(new RaiseEventOptions { Receivers = ReceiverGroup.Others }))
            {
                // Only a successfully raised event starts the timeout.
                _greetedAt = Time.unscaledTime;
                Log.Debug("Asked the host whether it runs RepoLateJoin.");
            }
        }

        internal static void Tick()
        {
            if (_greetedAt == 0f)
            {
                return;
            }
            if (!PhotonNetwork.IsMessageQueueRunning)
            {
                // While the message queue is paused, the start is pushed forward, so the 15 s only
                // count while messages flow.
                _greetedAt = Time.unscaledTime;
            }
            if (Time.unscaledTime - _greetedAt < ReplyTimeout)
            {
                return;
            }
            // Cleared before logging, so the notice appears once per greeting.
            _greetedAt = 0f;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                Log.Info("The host did not answer within " + ReplyTimeout + " s: the host is not running RepoLateJoin 2.8.0 or newer, so joining mid-run relies on the game alone.");
            }
        }

        private static bool Send(RaiseEventOptions options)
        {
            try
            {
                // Payload layout that OnEvent checks: tag, version string, late-join flag.
                return PhotonNetwork.RaiseEvent(Event, new object[] { Tag, Plugin.Version, ModConfig.On }, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Log.Debug("Could not send the RepoLateJoin handshake: " + e);
                return false;
            }
        }

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != Event)
            {
                return;
            }
            object[] fields = photonEvent.CustomData as object[];
            // Events with this code but fewer than three fields or another tag are ignored.
            if (fields == null || fields.Length < 3 || !(fields[0] is string tag) || tag != Tag)
            {
                return;
            }
            string version = fields[1] as string ?? "?";
            if (version.Length > 16)
            {
                // Caps the reported version at 16 characters before it is logged.
                version = version.Substring(0, 16);
            }
            // A missing or non-bool flag reads as off.
            if (!(fields[2] is bool withLateJoin)) withLateJoin = false;
            // Senders not found in the current room are dropped.
            if (!(PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender) is Player sender))
            {
                return;
            }
            if (PhotonNetwork.IsMasterClient)
            {
                // Answer the joiner directly, otherwise their Greet gives up on a host that has the mod.
                if (!ModdedActors.Add(sender.ActorNumber))
                {
                    // A repeat greeting from an already recorded actor gets no second answer or
                    // log line.
                    return;
                }
                Log.Info(JoinQueue.Name(sender) + " is running RepoLateJoin " + version + ".");
                Send(new RaiseEventOptions { TargetActors = new[] { sender.ActorNumber } });
            }
            else
            {
                // Non-master clients record every modded sender, including other joiners'
                // broadcast greetings.
                ModdedActors.Add(sender.ActorNumber);
                if (!sender.IsMasterClient)
                {
                    return;
                }
                // Only the master's reply ends the pending timeout.
                _greetedAt = 0f;
                Log.Info("The host is running RepoLateJoin " + version + ", late join " +
                         (withLateJoin ? "on: the host catches us up on the run in progress." : "off."));
            }
        }
    }
}
