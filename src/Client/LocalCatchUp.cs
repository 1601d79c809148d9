using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using RepoLateJoin.Core;
using RepoLateJoin.Join;
using UnityEngine;

namespace RepoLateJoin.Client;

/// <summary>
/// On a modded host, a late joiner is corrected by the host's own resynchronization.
/// On a vanilla host, it corrects itself here.
///
/// Two things are set up locally: decoration spots that are not set up yet, and the
/// walkable area for the map's guide line.
/// </summary>
internal static class LocalCatchUp
{
    private static readonly FieldInfo SwitchDoneField = Reflect.Field(typeof(ValuablePropSwitch), "SetupComplete");
    private static readonly MethodInfo NavMeshRpc = Reflect.Method(typeof(LevelGenerator), "NavMeshSetupRPC");

    private const float Delay = 5f;

    private static float _since;
    private static bool _done;

    internal static void Reset()
    {
        _since = 0f;
        _done = false;
    }

    internal static bool Ran => _done;

    internal static void Tick()
    {
        // Runs once per join; only a late-joining non-master client catches up.
        if (_done || !IntroSkip.LateJoined || PhotonNetwork.IsMasterClient) return;
        // The wait starts from the first tick after the late join, not from the join itself.
        if (_since == 0f) _since = Time.unscaledTime;
        if (Time.unscaledTime - _since < Delay) return;
        // Marked done before the host check, so a modded host also stops further ticks.
        _done = true;
        // A modded host resynchronizes the joiner itself, so nothing is done locally.
        if (Handshake.HostHasMod) return;

        var switched = SetUpPropSwitches();
        var navMesh = RebuildNavMesh();
        Log.Info("The host is not running RepoLateJoin: set up " + switched + " decoration spot(s) here" +
                 (navMesh ? " and rebuilt the walkable area for the map's guide line." : "."));
    }

    private static int SetUpPropSwitches()
    {
        if (SwitchDoneField == null) return 0;
        try
        {
            // The unfinished switches are collected first so the set is fixed before any Setup
            // changes their flag.
            var undone = new List<ValuablePropSwitch>();
            foreach (var item in Object.FindObjectsOfType<ValuablePropSwitch>(true))
                if (!Reflect.Get(SwitchDoneField, item, true)) undone.Add(item);

            foreach (var item in undone)
                foreach (var volume in item.GetComponentsInChildren<ValuableVolume>(true)) volume.Setup();
            foreach (var item in undone) item.Setup();
            return undone.Count;
        }
        catch (System.Exception e)
        {
            Log.Debug("Could not set up the decorations: " + e);
            return 0;
        }
    }

    /// <summary>
    /// Runs the level's NavMeshSetupRPC locally, as if the master client had sent it.
    /// </summary>
    internal static bool RebuildNavMesh()
    {
        var level = LevelGenerator.Instance;
        // The call needs a master client to stand as the sender of the message.
        if (NavMeshRpc == null || level == null || level.PhotonView == null || PhotonNetwork.MasterClient == null) return false;
        try
        {
            NavMeshRpc.Invoke(level, new object[]
            {
                new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, level.PhotonView)
            });
            return true;
        }
        catch (System.Exception e)
        {
            Log.Debug("Could not rebuild the walkable area: " + e);
            return false;
        }
    }
}
