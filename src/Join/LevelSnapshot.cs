namespace RepoLateJoin.Join
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using ExitGames.Client.Photon;
    using Photon.Pun;
    using Photon.Realtime;
    using RepoLateJoin.Core;
    using UnityEngine;

    /// <summary>
    /// THE SECOND HALF OF THE ROOM STATE. <see cref="LevelStateSync"/> replays
    /// RPCs. Which rooms the host has explored, and which prop switches are
    /// thrown, travel here in one event instead, so the late joiner sees them
    /// as the host does.
    ///
    /// Rooms and prop switches cross the wire as (PhotonView id, position
    /// among the components of that type under the view). Both ends build
    /// that list in the same hierarchy order.
    /// </summary>
    internal static class LevelSnapshot
    {
        private const byte Event = 172;

        /// <summary>
        /// How long a room whose map cover is still missing waits before it
        /// is revealed anyway.
        /// </summary>
        private const float CoverWait = 15f;

        /// <summary>
        /// Deadline for the rooms in WaitingForCover, in unscaled seconds. Each snapshot that
        /// leaves a room waiting pushes it out to now plus CoverWait, so a second snapshot also
        /// extends the wait for rooms queued by the first.
        /// </summary>
        private static float _waitUntil;

        /// <summary>
        /// Rooms from a snapshot whose MapModule was still null. Tick drains this list. Apply only
        /// adds and never removes duplicates, so a room named in two snapshots is revealed twice.
        /// </summary>
        private static readonly List<RoomVolume> WaitingForCover = new List<RoomVolume>();

        /// <summary>Whether a room has been explored.</summary>
        private static readonly FieldInfo ExploredField = Reflect.Field(typeof(RoomVolume), "Explored");

        /// <summary>
        /// Subscribes the receiver to the snapshot event.
        /// </summary>
        internal static void Listen()
        {
            // Receives every Photon event, so Apply has to filter by event code first. Calling
            // this twice subscribes twice and applies each snapshot twice.
            PhotonNetwork.NetworkingClient.EventReceived += Apply;
        }

        /// <summary>
        /// Sends the host's explored rooms and prop switch states to one player.
        /// </summary>
        internal static bool SendTo(Player target)
        {
            // Nothing is raised until PunGate reports ready. False tells the caller nothing was
            // sent.
            if (!PunGate.Ready)
            {
                return false;
            }

            // Only the master client holds the authoritative explored and switch state. Any other
            // sender is also dropped on the receiving side.
            if (target == null || !PhotonNetwork.IsMasterClient)
            {
                return false;
            }

            try
            {
                // ROOMS IN HIERARCHY ORDER, each as (view, position among the
                // rooms UNDER THAT VIEW).
                List<int> rooms = new List<int>();
                Dictionary<PhotonView, RoomVolume[]> roomChildren =
                    new Dictionary<PhotonView, RoomVolume[]>();
                // Only explored rooms are listed. A room missing from the list is left as the
                // joiner has it and is never un-explored.
                foreach (RoomVolume room in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
                {
                    if (IsExplored(room))
                    {
                        // The room list is flat pairs. With two explored rooms it is {viewA, 0,
                        // viewA, 3}, and the joiner reads it in steps of 2.
                        AddKey(rooms, room, roomChildren);
                    }
                }

                // PROP SWITCHES in the same currency, each as
                // (view, position, propParent.activeSelf).
                List<int> switches = new List<int>();
                Dictionary<PhotonView, ValuablePropSwitch[]> switchChildren =
                    new Dictionary<PhotonView, ValuablePropSwitch[]>();
                // The true argument includes inactive objects. A switch whose object is disabled
                // still has a state worth sending.
                foreach (ValuablePropSwitch prop in UnityEngine.Object.FindObjectsOfType<ValuablePropSwitch>(true))
                {
                    if (prop.PropParent == null)
                    {
                        continue;
                    }

                    // Triples: view, index, then 1 for prop shown or 0 for valuable shown. The
                    // state is appended only when the key was added, so the 3-stride stays
                    // aligned.
                    if (AddKey(switches, prop, switchChildren))
                    {
                        switches.Add(prop.PropParent.activeSelf ? 1 : 0);
                    }
                }

                // Reliable and targeted at one actor, so other clients never re-apply the
                // snapshot. The payload is two int arrays, matching data[0] and data[1] in Apply.
                return PhotonNetwork.RaiseEvent(
                    Event,
                    new object[] { rooms.ToArray(), switches.ToArray() },
                    new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } },
                    SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                // Any failure reports false instead of throwing into the join flow.
                Log.Debug("Could not send the level snapshot: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Whether the room had been explored, read by reflection.
        /// </summary>
        private static bool IsExplored(RoomVolume room)
        {
            return Reflect.Get(ExploredField, room, false);
        }

        /// <summary>
        /// Adds the key of one item to a listing, reading the children of each
        /// PhotonView only once.
        /// </summary>
        private static bool AddKey<T>(
            List<int> into, T item, Dictionary<PhotonView, T[]> children)
            where T : Component
        {
            // The nearest PhotonView on the item or an ancestor, with inactive ones included. View
            // ids below 1 are not network-registered and cannot be resolved on the other end.
            PhotonView view = item.GetComponentInParent<PhotonView>(true);
            if (view == null || view.ViewID < 1)
            {
                return false;
            }

            T[] under;
            if (!children.TryGetValue(view, out under))
            {
                // The index is only meaningful if the joiner's GetComponentsInChildren under the
                // same view returns the same order. The true argument must match Find's call.
                children[view] = under = view.GetComponentsInChildren<T>(true);
            }

            int at = Array.IndexOf(under, item);
            if (at < 0)
            {
                return false;
            }

            into.Add(view.ViewID);
            into.Add(at);
            return true;
        }

        /// <summary>
        /// Applies a snapshot received from the host.
        /// </summary>
        /// <remarks>
        /// Only an event sent by the master client is accepted.
        /// </remarks>
        private static void Apply(EventData photonEvent)
        {
            // The host ignores its own event, and so does a client with the mod switched off.
            if (photonEvent.Code != Event || !ModConfig.On || PhotonNetwork.IsMasterClient)
            {
                return;
            }

            // Rejects the event unless the current master client sent it. When there is no master
            // client the comparison against null fails, so the event is dropped.
            if (photonEvent.Sender != PhotonNetwork.MasterClient?.ActorNumber)
            {
                return;
            }

            object[] data = photonEvent.CustomData as object[];
            // Fewer than two entries means the payload cannot hold both lists, so nothing is
            // applied.
            if (data == null || data.Length < 2)
            {
                return;
            }

            try
            {
                int restored = 0, waiting = 0, switched = 0;
                Dictionary<int, RoomVolume[]> roomChildren = new Dictionary<int, RoomVolume[]>();
                Dictionary<int, ValuablePropSwitch[]> switchChildren = new Dictionary<int, ValuablePropSwitch[]>();

                int[] rooms = data[0] as int[];
                if (rooms != null)
                {
                    // The i + 1 bound ignores a trailing odd element instead of reading past the
                    // end.
                    for (int i = 0; i + 1 < rooms.Length; i += 2)
                    {
                        RoomVolume room = Find(rooms[i], rooms[i + 1], roomChildren);
                        if (room == null)
                        {
                            continue;
                        }

                        if (room.MapModule == null)
                        {
                            // THE MAP COVER IS NOT THERE YET. The room waits for
                            // Tick, which reveals it once the cover exists.
                            WaitingForCover.Add(room);
                            waiting++;
                            continue;
                        }

                        // Counted only when SetExplored returns true.
                        if (room.SetExplored())
                        {
                            restored++;
                        }
                    }
                }

                if (waiting > 0)
                {
                    // Set once after the loop, so every room queued by this snapshot shares one
                    // deadline.
                    _waitUntil = Time.unscaledTime + CoverWait;
                }

                int[] states = data[1] as int[];
                if (states != null)
                {
                    // Steps of 3. An incomplete final triple is skipped.
                    for (int i = 0; i + 2 < states.Length; i += 3)
                    {
                        ValuablePropSwitch prop = Find(states[i], states[i + 1], switchChildren);
                        if (prop == null)
                        {
                            continue;
                        }

                        // The prop and the valuable parent are toggled as opposites. Any value
                        // other than 1 means the valuable is shown.
                        bool on = states[i + 2] == 1;
                        prop.PropParent.SetActive(on);
                        if (prop.ValuableParent != null)
                        {
                            prop.ValuableParent.SetActive(!on);
                        }

                        switched++;
                    }
                }

                Log.Debug("Applied the host's level snapshot: " + restored + " explored room(s) ("
                    + waiting + " more once their map cover exists), " + switched + " prop switch(es).");
            }
            catch (Exception ex)
            {
                Log.Debug("Could not apply the level snapshot: " + ex);
            }
        }

        /// <summary>
        /// Reveals a room whose map cover is still missing, once it appears -
        /// or once <see cref="CoverWait"/> has passed.
        /// </summary>
        internal static void Tick()
        {
            if (WaitingForCover.Count == 0)
            {
                return;
            }

            // Computed once, so every waiting room is judged against the same moment in this pass.
            bool expired = Time.unscaledTime > _waitUntil;
            // Iterates backwards because RemoveAt shifts later entries down.
            for (int i = WaitingForCover.Count - 1; i >= 0; i--)
            {
                RoomVolume room = WaitingForCover[i];
                // A room is kept waiting only while it still exists, its cover is still missing
                // and the deadline has not passed. A destroyed room is simply dropped.
                if (room != null && room.MapModule == null && !expired)
                {
                    continue;
                }

                // REVEALED EITHER WAY. The wait only decides when.
                if (room != null)
                {
                    room.SetExplored();
                }

                WaitingForCover.RemoveAt(i);
            }
        }

        /// <summary>
        /// Resolves a (parent view, child index) key back to its component.
        /// </summary>
        /// <remarks>
        /// The children are cached per view, so a view with many switches is
        /// searched only once.
        /// </remarks>
        private static T Find<T>(
            int viewId, int index, Dictionary<int, T[]> children) where T : Component
        {
            T[] under;
            if (!children.TryGetValue(viewId, out under))
            {
                // An unknown view id caches an empty array, so every later key naming that view
                // resolves to null without another lookup.
                PhotonView view = PhotonView.Find(viewId);
                children[viewId] = under = view != null
                    ? view.GetComponentsInChildren<T>(true)
                    : new T[0];
            }

            // Out-of-range or negative indices yield null, which callers skip.
            return index >= 0 && index < under.Length ? under[index] : null;
        }
    }
}
