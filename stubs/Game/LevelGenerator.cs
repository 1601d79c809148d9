// Stand-in for the game's LevelGenerator (not its real code): the level being generated and its path points.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public const int ModuleWidth = 3;
    public const float TileSize = 5f;

    public static LevelGenerator Instance;

    public PhotonView PhotonView;
    public Level Level;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
    }

    public void Start()
    {
        Calls.Add("LevelGenerator.Start");
        if (SemiFunc.IsMultiplayer()) return;
        _ = RunManager.instance.levelCurrent;
        if (typeof(RunManager).GetField("singleplayerPool") == null)
            throw new MissingFieldException(nameof(RunManager), "singleplayerPool");
    }

    // Only the master client's message is acted on (the plug-in passes the master as sender for that reason).
    [PunRPC]
    public void NavMeshSetupRPC(PhotonMessageInfo _info = default)
    {
        if (SemiFunc.IsMultiplayer() && _info.Sender != PhotonNetwork.MasterClient) return;
        Calls.Add("LevelGenerator.NavMeshSetupRPC");
    }
}
