/*
 * Two helpers bring state up to date for players who join mid-run. EnemyAwareness keeps sets of
 * the EnemyOnScreen and EnemyVision components it has been handed. It calls PlayerAdded on them
 * with every player's Photon view ID, either for one component as it is registered or for all
 * tracked components at once. ExtractionSync reads private fields of RoundDirector and
 * ExtractionPoint through reflection and, on the master, sends a chosen player RPCs for the haul
 * goal, the point in progress, completed points and the all-completed flag. RememberAtEntry
 * snapshots point states per actor, so SendTo can skip changes that happened after that player
 * entered, since those are treated as already seen.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using RepoLateJoin.Core;

namespace RepoLateJoin.Join
{
    internal static class EnemyAwareness
    {
        /// <summary>
        /// Every registration path returns early when this is false, but EnsureFor still records
        /// the component first, so a later RegisterAllPlayers call can reach it once the option is
        /// on.
        /// </summary>
        private static bool Wanted => ModConfig.On;
        /// <summary>
        /// Shared list reused by PlayerViewIds; each call clears and refills it, so a caller must
        /// finish with the result before the next call overwrites it.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();
        /// <summary>
        /// Components seen so far; destroyed Unity objects compare equal to null and are pruned by
        /// ForgetDestroyed and RegisterAllPlayers.
        /// </summary>
        private static readonly HashSet<EnemyOnScreen> OnScreens = new HashSet<EnemyOnScreen>();
        private static readonly HashSet<EnemyVision> Visions = new HashSet<EnemyVision>();

        private static List<int> PlayerViewIds()
        {
            Scratch.Clear();
            // With no director or player list, the cleared list is returned and callers see zero
            // IDs.
            if (GameDirector.instance?.PlayerList == null) return Scratch;
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                // Skips avatars without a view and views whose ID is 0, treated as unassigned.
                if (avatar == null || avatar.photonView == null || avatar.photonView.ViewID == 0) continue;
                Scratch.Add(avatar.photonView.ViewID);
            }
            return Scratch;
        }

        internal static void ForgetDestroyed()
        {
            OnScreens.RemoveWhere(t => t == null);
            Visions.RemoveWhere(t => t == null);
        }

        internal static void EnsureFor(EnemyOnScreen onScreen)
        {
            if (onScreen == null) return;
            // Recorded before the Wanted check, so the component stays tracked even while the
            // feature is off.
            OnScreens.Add(onScreen);
            if (!Wanted) return;
            // A throw from PlayerAdded is logged and stops the remaining IDs for this component
            // only.
            try
            {
                List<int> ids = PlayerViewIds();
                for (int i = 0; i < ids.Count; i++) onScreen.PlayerAdded(ids[i]);
            }
            catch (Exception e) { Log.Debug("EnemyOnScreen registration failed: " + e); }
        }

        /// <summary>
        /// Same flow as the EnemyOnScreen overload, for vision components.
        /// </summary>
        internal static void EnsureFor(EnemyVision vision)
        {
            if (vision == null) return;
            Visions.Add(vision);
            if (!Wanted) return;
            try
            {
                List<int> ids = PlayerViewIds();
                for (int i = 0; i < ids.Count; i++) vision.PlayerAdded(ids[i]);
            }
            catch (Exception e) { Log.Debug("EnemyVision registration failed: " + e); }
        }

        // Walk the tracked component lists rather than searching the scene
        internal static void RegisterAllPlayers()
        {
            if (!Wanted) return;
            List<int> ids = PlayerViewIds();
            // Nothing to register when no avatar has a valid view.
            if (ids.Count == 0) return;
            // Counts trackers, not calls: two players and three trackers give count 3 and six
            // PlayerAdded calls.
            int count = 0;
            try
            {
                // Pruned here so the loops below do not call into destroyed components.
                OnScreens.RemoveWhere(t => t == null);
                Visions.RemoveWhere(t => t == null);
                foreach (EnemyOnScreen onScreen in OnScreens)
                {
                    for (int i = 0; i < ids.Count; i++) onScreen.PlayerAdded(ids[i]);
                    count++;
                }
                foreach (EnemyVision vision in Visions)
                {
                    for (int i = 0; i < ids.Count; i++) vision.PlayerAdded(ids[i]);
                    count++;
                }
            }
            catch (Exception e) { Log.Debug("Could not register players with the enemies: " + e); return; }
            // Any exception returns before this line, so an interrupted pass shows only in the
            // debug message from the catch.
            if (count > 0) Log.Debug("Registered " + ids.Count + " player(s) with " + count + " enemy tracker(s) so enemies can see late joiners.");
        }
    }

    /// <summary>
    /// Master-only sync of extraction progress to a late joiner; every game value is read through a
    /// reflected field with a fallback value passed to Reflect.Get.
    /// </summary>
    internal static class ExtractionSync
    {
        /// <summary>
        /// Resolved once by name; ViewOf and Points test the list and view fields for null, so
        /// those two may be absent.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RoundHaulGoalField = Reflect.Field(typeof(RoundDirector), "haulGoal");
        private static readonly System.Reflection.FieldInfo PointListField = Reflect.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly System.Reflection.FieldInfo PointStateField = Reflect.Field(typeof(ExtractionPoint), "currentState");
        private static readonly System.Reflection.FieldInfo PointViewField = Reflect.Field(typeof(ExtractionPoint), "photonView");
        private static readonly System.Reflection.FieldInfo PointHaulFetchedField = Reflect.Field(typeof(ExtractionPoint), "haulGoalFetched");
        private static readonly System.Reflection.FieldInfo AllCompletedField = Reflect.Field(typeof(RoundDirector), "allExtractionPointsCompleted");
        // Per joiner, the points at their moment of entry
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, ExtractionPoint.State>> AtEntry =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, ExtractionPoint.State>>();
        /// <summary>
        /// Actors for whom allExtractionPointsCompleted was already true when they entered.
        /// </summary>
        private static readonly HashSet<int> AllDoneAtEntry = new HashSet<int>();

        /// <summary>
        /// Drops every snapshot; afterwards no player is Known, so SendTo sends everything
        /// unfiltered.
        /// </summary>
        internal static void Clear()
        {
            AtEntry.Clear();
            AllDoneAtEntry.Clear();
        }

        internal static void RememberAtEntry(Photon.Realtime.Player player)
        {
            // Only the master records; without a RoundDirector no snapshot is taken and the player
            // stays unknown.
            if (player == null || !PhotonNetwork.IsMasterClient || RoundDirector.instance == null) return;
            try
            {
                Dictionary<int, ExtractionPoint.State> states = new Dictionary<int, ExtractionPoint.State>();
                foreach (ExtractionPoint point in Points())
                {
                    PhotonView pv = ViewOf(point);
                    // Points without a usable view cannot be matched later and are left out, so
                    // EntryState reports None for them.
                    if (pv != null && pv.ViewID != 0) states[pv.ViewID] = StateOf(point);
                }
                // A repeat call for the same actor replaces its earlier snapshot.
                AtEntry[player.ActorNumber] = states;
                if (Reflect.Get(AllCompletedField, RoundDirector.instance, false)) AllDoneAtEntry.Add(player.ActorNumber);
                else AllDoneAtEntry.Remove(player.ActorNumber);
            }
            catch (Exception e) { Log.Debug("Could not record the extraction points for a joiner: " + e); }
        }

        internal static int SendTo(Photon.Realtime.Player target)
        {
            if (!PunGate.Ready) return 0;
            if (target == null || !PhotonNetwork.IsMasterClient) return 0;
            if (RoundDirector.instance == null) return 0;
            // Sends in this order: haul goal, activation, per-point states, all-completed flag;
            // each part catches its own failures and returns 0, so one failing does not stop the
            // rest.
            int sent = SendHaulGoal(target) + SendActivation(target) + SendPointStates(target) + SendAllCompleted(target);
            if (sent > 0) Log.Debug("Sent extraction point state to late joiners.");
            return sent;
        }

        private static int SendAllCompleted(Photon.Realtime.Player target)
        {
            if (!Reflect.Get(AllCompletedField, RoundDirector.instance, false)) return 0;
            // A known joiner who entered before everything finished saw it happen live and is
            // skipped; an unknown joiner always gets the RPC.
            if (Known(target) && !AllDoneAtEntry.Contains(target.ActorNumber)) return 0;
            PhotonView view = ViewOf(RoundDirector.instance);
            if (view == null) return 0;
            try { view.RPC("ExtractionCompletedAllRPC", target); return 1; }
            catch (Exception e) { Log.Debug("Could not send that every extraction point is done: " + e); return 0; }
        }

        private static int SendHaulGoal(Photon.Realtime.Player target)
        {
            // A goal of 0 or less, including the fallback when the field cannot be read, means no
            // round start is sent.
            int goal = Reflect.Get(RoundHaulGoalField, RoundDirector.instance, 0);
            if (goal <= 0) return 0;
            PhotonView view = ViewOf(RoundDirector.instance);
            if (view == null) return 0;
            try { view.RPC("StartRoundRPC", target, goal); return 1; }
            catch (Exception e) { Log.Debug("Could not send the haul goal: " + e); return 0; }
        }

        private static int SendActivation(Photon.Realtime.Player target)
        {
            PhotonView director = ViewOf(RoundDirector.instance);
            if (director == null) return 0;
            try
            {
                // Takes the first point that is in progress; any later ones are ignored.
                ExtractionPoint active = null;
                foreach (ExtractionPoint point in Points())
                {
                    if (InProgress(StateOf(point))) { active = point; break; }
                }
                if (active == null)
                {
                    // With no point in progress, the joiner is only told that the points are
                    // unlocked.
                    director.RPC("ExtractionPointsUnlockRPC", target);
                    return 1;
                }
                PhotonView pointView = ViewOf(active);
                if (pointView == null || pointView.ViewID == 0) return 0;
                director.RPC("ExtractionPointActivateRPC", target, pointView.ViewID);
                // When the snapshot shows this point not in progress at entry (for example Idle
                // then, Active now), only the activation is sent and the count is 1.
                if (Known(target) && !InProgress(EntryState(target, pointView)))
                {
                    Log.Debug("Extraction point " + pointView.ViewID + " started after the joiner entered; they have it.");
                    return 1;
                }
                // The point's haul goal goes out only once it is positive and has been fetched.
                if (active.haulGoal > 0 && Reflect.Get(PointHaulFetchedField, active, false))
                    pointView.RPC("HaulGoalSetRPC", target, active.haulGoal);
                // The joiner is always set to Active, whatever in-progress state the host holds;
                // the log below prints the real state.
                pointView.RPC("StateSetRPC", target, ExtractionPoint.State.Active);
                Log.Debug("Showed extraction point " + pointView.ViewID + " (" + StateOf(active) + ") to the joiner as active.");
                // Counts the director RPC and the state RPC; the optional haul goal RPC is not
                // counted.
                return 2;
            }
            catch (Exception e) { Log.Debug("Could not send the extraction activation state: " + e); return 0; }
        }

        private static int SendPointStates(Photon.Realtime.Player target)
        {
            int sent = 0;
            foreach (ExtractionPoint point in Points())
            {
                PhotonView pv = ViewOf(point);
                if (pv == null || pv.ViewID == 0) continue;
                try
                {
                    // Every point with a fetched positive goal gets it, whatever its state.
                    if (point.haulGoal > 0 && Reflect.Get(PointHaulFetchedField, point, false))
                    {
                        pv.RPC("HaulGoalSetRPC", target, point.haulGoal);
                        sent++;
                    }
                    // Only completed points get a state RPC here; the in-progress point is handled
                    // by SendActivation.
                    if (StateOf(point) != ExtractionPoint.State.Complete) continue;
                    // A point missing from the snapshot reads as None, so for a known joiner it
                    // counts as finished after entry and is skipped.
                    if (Known(target) && EntryState(target, pv) != ExtractionPoint.State.Complete)
                    {
                        Log.Debug("Extraction point " + pv.ViewID + " finished after the joiner entered; they have it.");
                        continue;
                    }
                    pv.RPC("StateSetRPC", target, ExtractionPoint.State.Complete);
                    sent++;
                    Log.Debug("Sent extraction point " + pv.ViewID + " as complete.");
                }
                catch (Exception e) { Log.Debug("Could not send state for extraction point " + pv.ViewID + ": " + e); }
            }
            return sent;
        }

        private static bool InProgress(ExtractionPoint.State state)
        {
            // None, Idle and Complete are resting states; any other state counts as in progress.
            return state != ExtractionPoint.State.None && state != ExtractionPoint.State.Idle && state != ExtractionPoint.State.Complete;
        }

        private static ExtractionPoint.State StateOf(ExtractionPoint point)
        {
            // An unreadable state falls back to None, which InProgress treats as not in progress.
            return Reflect.Get(PointStateField, point, ExtractionPoint.State.None);
        }

        private static bool Known(Photon.Realtime.Player target)
        {
            // True only once RememberAtEntry has stored a snapshot for this actor since the last
            // Clear.
            return AtEntry.ContainsKey(target.ActorNumber);
        }

        private static ExtractionPoint.State EntryState(Photon.Realtime.Player target, PhotonView view)
        {
            // Returns None both for an unknown actor and for a point absent from their snapshot.
            if (!AtEntry.TryGetValue(target.ActorNumber, out Dictionary<int, ExtractionPoint.State> states)
                || !states.TryGetValue(view.ViewID, out ExtractionPoint.State state))
                return ExtractionPoint.State.None;
            return state;
        }

        private static IEnumerable<ExtractionPoint> Points()
        {
            // Prefers the director's own list; a missing field or a value of another type leads to
            // a scene search that includes inactive objects.
            List<UnityEngine.GameObject> list = PointListField?.GetValue(RoundDirector.instance) as List<UnityEngine.GameObject>;
            if (list != null)
            {
                foreach (UnityEngine.GameObject go in list)
                {
                    if (go == null) continue;
                    ExtractionPoint point = go.GetComponent<ExtractionPoint>();
                    if (point != null) yield return point;
                }
                // When the list exists, even empty, the scene search is skipped.
                yield break;
            }
            ExtractionPoint[] found;
            try { found = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>(true); }
            catch { yield break; }
            foreach (ExtractionPoint point in found)
            {
                if (point != null) yield return point;
            }
        }

        private static PhotonView ViewOf(RoundDirector director)
        {
            if (director == null) return null;
            return director.GetComponent<PhotonView>();
        }

        private static PhotonView ViewOf(ExtractionPoint point)
        {
            if (point == null) return null;
            // The point's own view field is tried first, then GetComponent when it is null or
            // unreadable.
            PhotonView view = PointViewField?.GetValue(point) as PhotonView;
            if (view != null) return view;
            return point.GetComponent<PhotonView>();
        }
    }
}
