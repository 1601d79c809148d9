using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Reflection;
using UnityEngine;
using RepoLateJoin.Core;

namespace RepoLateJoin.Lobby
{
    /// <summary>
    /// Removes the finished level's buffered instantiations and RPCs from the Photon
    /// room cache so late joiners do not receive stale objects.
    /// </summary>
    internal static class PhotonCacheCleaner
    {
        /// <summary>
        /// Photon event code for a buffered instantiation; removal targets this code.
        /// </summary>
        private const byte InstantiationEvent = 202;
        private static readonly FieldInfo RemoveFilterField =
            Reflect.Field(typeof(PhotonNetwork), "removeFilter");
        private static readonly FieldInfo KeyByteSevenField =
            Reflect.Field(typeof(PhotonNetwork), "keyByteSeven");
        private static readonly FieldInfo ServerCleanOptionsField =
            Reflect.Field(typeof(PhotonNetwork), "ServerCleanOptions");
        private static readonly MethodInfo RaiseEventInternalMethod =
            Reflect.Method(typeof(PhotonNetwork), "RaiseEventInternal");

        /// <summary>
        /// All four private members must resolve; otherwise cache clearing is skipped entirely.
        /// </summary>
        internal static bool Available =>
            RemoveFilterField != null && KeyByteSevenField != null &&
            ServerCleanOptionsField != null && RaiseEventInternalMethod != null;

        /// <summary>Clears the room cache entries of every object from the finished level.</summary>
        internal static void ClearSceneCache()
        {
            if (!PunGate.Ready) return;
            if (!PhotonNetwork.IsMasterClient) return;

            if (!Available)
            {
                Log.Debug("Photon cache clearing is unavailable on this Photon build; skipping.");
                return;
            }

            PhotonView[] views;
            // The true argument includes inactive objects so their cache entries are cleared too.
            try { views = UnityEngine.Object.FindObjectsOfType<PhotonView>(true); }
            catch (Exception e)
            {
                Log.Debug("Could not enumerate PhotonViews: " + e);
                return;
            }

            int cleared = 0;
            int persistent = 0;
            PhotonView runManagerView = RunManagerView();
            foreach (PhotonView view in views)
            {
                if (view == null) continue;

                // Persistent objects have buildIndex -1; leave them alone.
                if (view.gameObject.scene.buildIndex == -1) { persistent++; continue; }

                if (ClearOne(view)) cleared++;
                // The RunManager view also holds later buffered RPCs that must survive, so it is
                // cleared selectively elsewhere.
                if (view != runManagerView) ClearBufferedRpcs(view);
            }

            if (cleared > 0)
                Log.Debug("Cleared " + cleared + " buffered instantiation(s) from the finished level, left " +
                          persistent + " persistent object(s) alone.");
            else
                Log.Debug("No buffered Photon instantiations needed clearing.");
        }

        /// <summary>
        /// Buffered RPCs are stored by view ID, not by network object. Removing the
        /// UpdateLevelRPC from the finished level must not also remove the StatsManager
        /// RPCs later attached to the same RunManager view.
        /// </summary>
        internal static PhotonView RunManagerView()
        {
            try
            {
                // Both fields are read by reflection; any missing step gives null rather than an
                // exception.
                object runManager =
                    Reflect.Field(typeof(RunManager), "runManagerPUN")?.GetValue(RunManager.instance);
                return runManager != null
                    ? Reflect.Field(runManager.GetType(), "photonView")?.GetValue(runManager) as PhotonView
                    : null;
            }
            catch { return null; }
        }

        /// <summary>Stops an old view from later replaying its own buffered RPCs to new players.</summary>
        internal static void ClearBufferedRpcs(PhotonView view)
        {
            // View ID 0 is unassigned, so there is nothing buffered under it.
            if (view == null || view.ViewID == 0) return;

            try { PhotonNetwork.RemoveBufferedRPCs(view.ViewID); }
            catch (Exception e)
            {
                Log.Debug("Could not clear buffered RPCs for view " + view.ViewID + ": " + e);
            }
        }

        /// <summary>
        /// Removes the previous level's buffered UpdateLevelRPC and AllPlayersDeadRPC from the
        /// RunManager view while keeping its other buffered RPCs.
        /// </summary>
        internal static void ClearStaleLevelUpdateRpc()
        {
            if (!PunGate.Ready) return;
            if (!PhotonNetwork.IsMasterClient || RunManager.instance == null) return;

            try
            {
                PhotonView view = RunManagerView();
                if (view == null) return;

                // Removed by name so other buffered RPCs on this view, such as the StatsManager
                // ones, stay.
                PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "UpdateLevelRPC");
                PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "AllPlayersDeadRPC");
                Log.Debug("Removed the previous level's buffered UpdateLevelRPC and AllPlayersDeadRPC.");
            }
            catch (Exception e)
            {
                Log.Debug("Could not remove the stale level update RPC: " + e);
            }
        }

        /// <summary>
        /// Removes the level generator's buffered RPCs from an earlier level, but only while
        /// generation has not finished yet.
        /// </summary>
        internal static void ClearStaleGenerationRpcs(LevelGenerator generator)
        {
            if (!PunGate.Ready) return;
            if (!PhotonNetwork.IsMasterClient || generator == null) return;
            // After generation is done its buffered RPCs belong to the current level, which
            // newcomers need.
            if (generator.Generated)
            {
                Log.Debug("Generation already reported done; leaving its buffered RPCs alone.");
                return;
            }

            try
            {
                PhotonView view = generator.PhotonView;
                if (view == null || view.ViewID == 0) return;
                PhotonNetwork.RemoveBufferedRPCs(view.ViewID);
                Log.Debug("Removed the previous level's buffered generation RPCs.");
            }
            catch (Exception e)
            {
                Log.Debug("Could not remove stale generation RPCs: " + e);
            }
        }

        /// <summary>Removes one view's buffered instantiation from the room cache.</summary>
        internal static bool ClearOne(PhotonView view)
        {
            if (view == null || !Available) return false;
            // Scene-placed views and views without an instantiation ID have no instantiation event
            // in the cache.
            if (!view.isRuntimeInstantiated || view.InstantiationId < 1) return false;

            try
            {
                // These are Photon's shared static objects; they are changed in place before each
                // send.
                Hashtable filter = RemoveFilterField.GetValue(null) as Hashtable;
                object indexByte = KeyByteSevenField.GetValue(null);
                RaiseEventOptions options = ServerCleanOptionsField.GetValue(null) as RaiseEventOptions;
                if (filter == null || indexByte == null || options == null) return false;

                // The filter matches the cached instantiation event by its instantiation ID.
                filter[indexByte] = view.InstantiationId;
                options.CachingOption = EventCaching.RemoveFromRoomCache;

                return RaiseInternal(InstantiationEvent, filter, options);
            }
            catch (Exception e)
            {
                Log.Debug("Could not clear Photon cache for view " + view.ViewID + ": " + e);
                return false;
            }
        }

        internal static bool RaiseInternal(byte code, object data, RaiseEventOptions options)
        {
            if (RaiseEventInternalMethod == null) return false;
            try
            {
                object sent = RaiseEventInternalMethod.Invoke(null, new object[]
                {
                    code, data, options, SendOptions.SendReliable
                });
                // Anything other than a true return, including null, counts as not sent.
                return sent is bool ok && ok;
            }
            catch (Exception e)
            {
                Log.Debug("Photon internal event " + code + " failed: " + e);
                return false;
            }
        }
    }
}
