// Stand-in for the game's SemiFunc (not its real code): run and player helpers, answered from RunManager and GameDirector.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    private static bool LevelIs(Func<RunManager, Level> level)
    {
        RunManager run = RunManager.instance;
        return run != null && run.levelCurrent != null && run.levelCurrent == level(run);
    }

    public static bool RunIsShop() => LevelIs(run => run.levelShop);

    public static bool RunIsLobby() => LevelIs(run => run.levelLobby);

    public static bool RunIsLobbyMenu() => LevelIs(run => run.levelLobbyMenu);

    public static bool RunIsArena() => LevelIs(run => run.levelArena);

    public static bool MenuLevel() => LevelIs(run => run.levelMainMenu) || RunIsLobbyMenu();

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent != null
        && !MenuLevel() && !RunIsShop() && !RunIsLobby() && !RunIsArena();

    public static List<PlayerAvatar> PlayerGetList()
        => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _player)
    {
        foreach (PlayerAvatar avatar in PlayerGetList())
            if (avatar != null && avatar.photonView != null && avatar.photonView.OwnerActorNr == _player.ActorNumber)
                return avatar;
        return null;
    }

    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;

    public static string PlayerGetName(PlayerAvatar _player) => _player.playerName;

    public static LayerMask LayerMaskGetShouldHits() => LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");
}
