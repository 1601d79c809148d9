using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using UnityEngine;

namespace RepoLateJoin.Join
{
    // Resends the truck screen to late joiners and filters truck screen messages and grab
    // reports coming from other clients. Bad content is dropped; when the host sees it, the
    // screen is redrawn for everyone shortly afterwards.
    internal static class TruckScreen
    {
        private static readonly System.Reflection.FieldInfo StartedField = Reflect.Field(typeof(TruckScreenText), "started");
        private static readonly System.Reflection.FieldInfo PageField = Reflect.Field(typeof(TruckScreenText), "currentPageIndex");
        private static readonly System.Reflection.FieldInfo StateField = Reflect.Field(typeof(TruckScreenText), "playerChatBoxState");

        private const int MaxLength = 200;
        private static readonly char[] Forbidden = { '\n', '\r', '<', '>' };

        // More than Burst messages from one actor within BurstWindow seconds count as a flood;
        // screen cleanups happen at most once every CleanEvery seconds.
        private const int Burst = 8;
        private const float BurstWindow = 2f;
        private const float CleanEvery = 10f;

        private static readonly Dictionary<int, Queue<float>> Recent = new Dictionary<int, Queue<float>>();
        private static float _cleanAt;
        private static float _lastClean = -10f;

        internal static int SendTo(Player target) => Resync(target);

        // Restarts the text typing and jumps to the host's current page, either for one
        // player or (target == null) for everyone else. For a single player the chat-box
        // state is resent as well when one is available.
        private static int Resync(Player target)
        {
            TruckScreenText screen = TruckScreenText.instance;
            PhotonView view = screen != null ? screen.GetComponent<PhotonView>() : null;
            // Nothing is resent until the screen has started, since the page index would not be
            // meaningful before then.
            if (view == null || view.ViewID < 1 || !Reflect.Get<bool>(StartedField, screen)) return 0;

            int sent = 0;
            try
            {
                Send(view, "InitializeTextTypingRPC", target);
                Send(view, "GotoPageRPC", target, Reflect.Get<int>(PageField, screen));
                // Both RPCs count together, so one player gets 2 or 3 and a broadcast gets 2; an
                // exception partway through leaves the count at 0.
                sent = 2;

                // The chat-box state is sent only to a single joiner, never in a broadcast redraw.
                object state = target != null && StateField != null ? StateField.GetValue(screen) : null;
                if (state != null)
                {
                    Send(view, "PlayerChatBoxStateUpdateRPC", target, Convert.ToInt32(state));
                    sent++;
                }
            }
            catch (Exception e) { Log.Debug("Could not resend the truck screen state: " + e); }
            return sent;
        }

        private static void Send(PhotonView view, string method, Player target, params object[] args)
        {
            if (target != null) view.RPC(method, target, args);
            else view.RPC(method, RpcTarget.Others, args);
        }

        // Checks every incoming truck screen message.
        internal static bool AllowMessage(string message, PhotonMessageInfo info)
        {
            Player sender = info.Sender;
            // Messages from the host, from an unknown sender or outside a room are never filtered.
            if (sender == null || sender.IsMasterClient || !PhotonNetwork.InRoom) return true;

            // The rate is counted before the content checks, so rejected messages still fill the
            // sender's burst window.
            bool withinRate = Count(sender.ActorNumber);
            string problem = null;
            if (message == null) problem = "no text";
            else if (message.Length > MaxLength) problem = message.Length + " characters";
            else if (message.IndexOfAny(Forbidden) >= 0) problem = "line breaks or tags";
            else if (!withinRate) problem = "more than " + Burst + " messages in " + BurstWindow + " s";
            // The checks run in order and only the first problem found is reported.
            if (problem == null) return true;

            // Only the host reports the sender and schedules a cleanup of everyone's screen.
            if (PhotonNetwork.IsMasterClient)
            {
                Report(sender, "truck screen messages (" + problem + ")");
                // Example: a flood at 3 s after a cleanup at 0 s schedules the next cleanup at 10
                // s; a later problem does not move a cleanup already scheduled.
                if (_cleanAt <= 0f) _cleanAt = Mathf.Max(Time.unscaledTime + 1f, _lastClean + CleanEvery);
            }
            else Log.Debug("Dropped a truck screen message from " + JoinQueue.Name(sender) + ": " + problem + ".");
            return false;
        }

        private static bool Count(int actor)
        {
            if (!Recent.TryGetValue(actor, out Queue<float> times))
                Recent[actor] = times = new Queue<float>();

            float now = Time.unscaledTime;
            while (times.Count > 0 && now - times.Peek() > BurstWindow) times.Dequeue();
            times.Enqueue(now);
            // Example: the ninth message within two seconds makes the count 9, which exceeds Burst
            // and fails the check.
            return times.Count <= Burst;
        }

        // Runs the scheduled cleanup once it is due; only the host redraws the screen.
        internal static void Tick()
        {
            // Zero means nothing is scheduled; the schedule is reset before the redraw so a failed
            // redraw does not retry every frame.
            if (_cleanAt <= 0f || Time.unscaledTime < _cleanAt) return;
            _cleanAt = 0f;
            _lastClean = Time.unscaledTime;

            if (PhotonNetwork.IsMasterClient && Resync(null) > 0)
                Log.Info("Cleared everyone's truck screen after the flood.");
        }

        // A grab report is accepted when the grabber's view belongs to the sender, or when the
        // sender is the host or unknown.
        internal static bool AllowGrabReport(int grabberViewId)
        {
            // The check applies only to the host inside a room; every other client accepts all
            // reports.
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return true;

            Player sender = RpcContext.Sender;
            PhotonView view = PhotonView.Find(grabberViewId);
            // A view that is missing or lacks a PhysGrabber counts as an unknown grabber and is
            // rejected even from the host.
            bool known = view != null && view.GetComponent<PhysGrabber>() != null;
            if (known && (sender == null || sender.IsMasterClient || view.CreatorActorNr == sender.ActorNumber))
                return true;

            if (sender != null)
                Report(sender, "grab reports for " + (known ? "another player's hands" : "an unknown player"));
            return false;
        }

        private static void Report(Player sender, string what)
        {
            // The key is per actor, so repeated problems from one sender go under a single report
            // key.
            HostReports.Share("screen:" + sender.ActorNumber,
                () => "[Blocked] " + TeleportGuard.Describe(sender) + " #" + sender.ActorNumber + " -> " + what);
        }
    }
}
