/*
 * Checks the host-side behaviour around joining a level in progress. It covers when the Photon
 * room and Steam lobby open or close as levels generate and config changes, and which cached room
 * entries and buffered RPCs are removed on a level change or destroy. It also covers how the Steam
 * lobby invitation is targeted and how the room's server name is tagged. Each test builds a world,
 * advances time with Loop.Seconds, and then reads the Photon outbox, room properties, the lobby
 * object, and Calls counts of game methods that actually ran. A static counter gives every lobby
 * and room a distinct id across tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

namespace RepoLateJoin.Tests;

public class HostLobbyTests : PluginTest
{
    /// <summary>
    /// Shared by NewLobby and room names; the first NewLobby call returns lobby 90001, and every
    /// later lobby or room takes the next number.
    /// </summary>
    private static ulong _lobbyIds = 90000;

    private static Steamworks.Data.Lobby NewLobby() => new Steamworks.Data.Lobby(++_lobbyIds);

    /// <summary>
    /// The flag lives in a private instance field of GameManager, so it is read by reflection on
    /// the current instance.
    /// </summary>
    private static bool ConnectRandom => (bool)typeof(GameManager)
        .GetField("connectRandom", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(GameManager.instance);

    /// <summary>
    /// InstantiationId decides whether the view counts as instantiated: in the ChangeLevel test a
    /// non-zero id gets a room-cache removal and 0 does not.
    /// </summary>
    private static PhotonView View(int id, int instantiation, int owner = 1)
    {
        var view = new GameObject("Item" + id).AddComponent<PhotonView>();
        view.ViewID = id;
        view.OwnerActorNr = owner;
        view.InstantiationId = instantiation;
        return view;
    }

    private static List<Sent> Sent(string kind) => PhotonNetwork.Outbox.Where(s => s.Kind == kind).ToList();

    // A host in a fresh room, closed while the level generates (any earlier cooldown runs out), then generated.
    private static Steamworks.Data.Lobby HostInReadyLevel(GameManager.LobbyTypes type)
    {
        World(LevelManor);
        Room room = PhotonNetwork.CurrentRoom;
        room.Name = "Room" + ++_lobbyIds;
        room.IsOpen = room.IsVisible = false;
        GameManager.instance.lobbyType = type;
        var lobby = NewLobby();
        SteamManager.instance.currentLobby = lobby;
        LevelGenerator.Instance.Generated = false;
        Loop.Seconds(4.1f);
        LevelGenerator.Instance.Generated = true;
        Loop.Seconds(1.1f);
        return lobby;
    }

    [Fact] // Lobby gate: a ready level opens room and Steam lobby, sets curScn and connect-random, corrects curScn.
    public void LobbyOpensOnceTheLevelIsReady()
    {
        var lobby = HostInReadyLevel(GameManager.LobbyTypes.Matchmaking);
        Room room = PhotonNetwork.CurrentRoom;
        Assert.True(room.IsOpen && room.IsVisible);
        Assert.Equal("Level - Test", room.CustomProperties["curScn"]);
        Assert.True(lobby.Joinable);
        Assert.Equal("Public", lobby.Visibility);
        Assert.True(ConnectRandom);

        // A stale scene name written by anyone is overwritten within about a second with the
        // active scene's name, and the old value is logged.
        room.SetCustomProperties(new Hashtable { { "curScn", "Level - Old" } });
        Loop.Seconds(1.1f);
        Assert.Equal("Level - Test", room.CustomProperties["curScn"]);
        Assert.True(LoggedLine("Room scene property was 'Level - Old'"));
    }

    [Fact] // Lobby gate: a private lobby opens hidden; with Level off the room closes and the lobby locks.
    public void PrivateLobbyOpensHiddenAndLevelSwitchClosesIt()
    {
        var lobby = HostInReadyLevel(GameManager.LobbyTypes.Private);
        Room room = PhotonNetwork.CurrentRoom;
        Assert.True(room.IsOpen);
        Assert.False(room.IsVisible);
        Assert.True(lobby.Joinable);
        Assert.Equal("Private", lobby.Visibility);
        Assert.False(ConnectRandom);

        // Switching Level joining off closes a room and lobby that were already open.
        ModConfig.JoinInLevel.Value = false;
        Loop.Seconds(1.1f);
        Assert.False(room.IsOpen);
        Assert.False(lobby.Joinable);
    }

    [Fact] // Lobby gate: the game's LockLobby is skipped while joining is allowed and runs while it is not.
    public void GameLockLobbyIsSkippedOnlyWhileJoiningIsAllowed()
    {
        var lobby = HostInReadyLevel(GameManager.LobbyTypes.Matchmaking);
        // Calls is cleared so only the LockLobby call below is counted; a count of 0 means the
        // game's own method did not run and the lobby stayed joinable.
        Calls.Made.Clear();
        SteamManager.instance.LockLobby();
        Assert.Equal(0, Calls.Count("SteamManager.LockLobby"));
        Assert.True(lobby.Joinable);

        ModConfig.JoinInLevel.Value = false;
        Loop.Seconds(1.1f);
        Calls.Made.Clear();
        SteamManager.instance.LockLobby();
        Assert.Equal(1, Calls.Count("SteamManager.LockLobby"));
    }

    [Fact] // Lobby gate: ChangeLevel closes until a new generator has generated and 4 s have passed.
    public void ChangeLevelClosesUntilTheNewLevelIsReady()
    {
        var lobby = HostInReadyLevel(GameManager.LobbyTypes.Matchmaking);
        Room room = PhotonNetwork.CurrentRoom;
        RunManager.instance.ChangeLevel(true, false);
        // ChangeLevel closes the room, hides it and locks the lobby at once; 5.5 s later it is
        // still closed because the old generator is not accepted as the new level.
        Assert.False(room.IsOpen || room.IsVisible || lobby.Joinable);
        Loop.Seconds(5.5f);
        Assert.False(room.IsOpen);

        // With a new generator (view 3) generated, 3.9 s is not enough and another 1.1 s (5.0 s
        // total) is, so the gate waits about 4 s after generation.
        RunManager.instance.ChangeLevel(true, false);
        Networked<LevelGenerator>(3).Generated = true;
        Loop.Seconds(3.9f);
        Assert.False(room.IsOpen);
        Loop.Seconds(1.1f);
        Assert.True(room.IsOpen && lobby.Joinable);
    }

    [Fact] // Room cache: ChangeLevel removes instantiated views of the level, RunManager's RPCs only by name.
    public void ChangeLevelClearsTheFinishedLevelFromTheRoomCache()
    {
        World(LevelManor);
        // View 1001 is instantiated and gets a removal event; 1002 has instantiation id 0 and gets
        // none; 1003 survives the load and is skipped entirely.
        View(1001, 1001);
        View(1002, 0);
        var kept = View(1003, 1003);
        UnityEngine.Object.DontDestroyOnLoad(kept.gameObject);
        try
        {
            RunManager.instance.ChangeLevel(true, false);
            // Photon event 202 with RemoveFromRoomCache caching; exactly one is expected, whose
            // content maps key 7 to view 1001.
            var removed = Sent("Event").Where(s => s.Code == 202 && s.Caching == EventCaching.RemoveFromRoomCache).ToList();
            Assert.Equal(1001, Assert.Single(removed).Content is Hashtable f ? f[(byte)7] : null);
            var rpcs = Sent("RemoveRPCs");
            // For RunManager's view only these two RPC names are removed, in this order, while
            // other buffered RPCs on that view are kept.
            Assert.Equal(new[] { "UpdateLevelRPC", "AllPlayersDeadRPC" }, rpcs.Where(s => s.ViewId == 1).Select(s => s.Name));
            // A null name means every buffered RPC of the view is removed, not a single method.
            Assert.Contains(rpcs, s => s.ViewId == 1001 && s.Name == null);
            Assert.DoesNotContain(rpcs, s => s.ViewId == 1003);
            // The game's own ChangeLevel still ran once after the plugin's work.
            Assert.Equal(1, Calls.Count("RunManager.ChangeLevel"));
        }
        finally { UnityEngine.Object.Destroy(kept.gameObject); }
    }

    [Fact] // Room cache: LevelGenerator.Start before generation, and destroying a host-instantiated view.
    public void GeneratorStartAndDestroyedViewsLeaveTheRoomCache()
    {
        World(LevelManor, players: 2);
        var generator = LevelGenerator.Instance;
        generator.Generated = false;
        // Start on a generator that has not generated yet removes every buffered RPC of its view
        // 2; a second Start after generation adds nothing, so the count stays at one.
        generator.Start();
        Assert.Single(Sent("RemoveRPCs"), s => s.ViewId == 2 && s.Name == null);
        generator.Generated = true;
        generator.Start();
        Assert.Single(Sent("RemoveRPCs"));

        PhotonNetwork.Outbox.Clear();
        var mine = View(1101, 1101);
        var theirs = View(1102, 1102, owner: 2);
        // A view owned by actor 2 sends nothing when destroyed; only the host-owned one produces a
        // cache removal and an RPC removal.
        UnityEngine.Object.Destroy(theirs.gameObject);
        Assert.Empty(PhotonNetwork.Outbox);
        UnityEngine.Object.Destroy(mine.gameObject);
        Assert.Equal(1101, Assert.Single(Sent("Event"), s => s.Code == 202).Content is Hashtable f ? f[(byte)7] : null);
        Assert.Single(Sent("RemoveRPCs"), s => s.ViewId == 1101);
    }

    [Fact] // Steam lobby: SendJoinSteamLobby unlocks, drops the old buffered RPC and sends only to non-members.
    public void SendJoinSteamLobbyGoesOnlyToPlayersNotInTheLobby()
    {
        Player[] players = World(LevelManor, players: 3);
        var lobby = NewLobby();
        // Player 2 is already a lobby member, so among the other players only actor 3 should be
        // invited.
        lobby.MemberList.Add(new Friend(ulong.Parse(players[1].UserId)));
        SteamManager.instance.currentLobby = lobby;
        RunManager.instance.runManagerPUN.SendJoinSteamLobby();
        // The game's SendJoinSteamLobby did not run; the plugin unlocked the lobby and made it
        // public itself.
        Assert.Equal(0, Calls.Count("RunManagerPUN.SendJoinSteamLobby"));
        Assert.Equal(1, Calls.Count("SteamManager.UnlockLobby"));
        Assert.Equal("Public", lobby.Visibility);
        var removal = Assert.Single(Sent("RemoveRPCs"));
        Assert.Equal((1, "JoinSteamLobbyRPC"), (removal.ViewId, removal.Name));
        var rpc = Assert.Single(Sent("RPC"));
        Assert.Equal(("JoinSteamLobbyRPC", 3, lobby.Id.ToString()), (rpc.Name, rpc.Target.ActorNumber, (string)rpc.Args[0]));
        // The old buffered invitation is removed before the new one is sent.
        Assert.True(PhotonNetwork.Outbox.IndexOf(removal) < PhotonNetwork.Outbox.IndexOf(rpc));
    }

    [Fact] // Steam lobby: in a random-connect room a newcomer gets the lobby once their Steam id is known, once.
    public void RandomConnectNewcomerGetsTheLobbyOnceTheirSteamIdIsKnown()
    {
        World(LevelManor);
        var lobby = NewLobby();
        SteamManager.instance.currentLobby = lobby;
        // A player who entered with a known id before random connect was switched on must never
        // receive the invitation, as the last assertion checks.
        var quiet = new Player(40, "P40", "76561198000000040");
        PhotonNetwork.CurrentRoom.AddPlayer(quiet);
        NetworkManager.instance.OnPlayerEnteredRoom(quiet);
        GameManager.instance.SetConnectRandom(true);
        // The newcomer has no user id yet, so no invitation goes out in the first 3 s; once the id
        // is set, one arrives within 2.5 s, and after the newcomer shows up in the lobby, 16 more
        // seconds bring no repeat.
        var newcomer = new Player(41, "P41");
        PhotonNetwork.CurrentRoom.AddPlayer(newcomer);
        NetworkManager.instance.OnPlayerEnteredRoom(newcomer);
        Loop.Seconds(3f);
        Func<int, int> lobbyRpcs = actor => SentTo(actor).Count(s => s.Name == "JoinSteamLobbyRPC");
        Assert.Equal(0, lobbyRpcs(41));
        newcomer.UserId = "76561198000000041";
        Loop.Seconds(2.5f);
        Assert.Equal(1, lobbyRpcs(41));
        lobby.MemberList.Add(new Friend(76561198000000041UL));
        Loop.Seconds(16f);
        Assert.Equal(1, lobbyRpcs(41));
        Assert.Equal(0, lobbyRpcs(40));
    }

    [Fact] // Steam lobby: entering the lobby already current keeps it; another lobby replaces it.
    public void EnteringTheCurrentLobbyKeepsIt()
    {
        var steam = Make<SteamManager>();
        var current = NewLobby();
        steam.currentLobby = current;
        // Re-entering the current lobby skips LeaveLobby; a different lobby triggers one
        // LeaveLobby call and becomes current.
        steam.OnLobbyEntered(current);
        Assert.Equal(0, Calls.Count("SteamManager.LeaveLobby"));
        Assert.Equal(current.Id.Value, steam.currentLobby.Id.Value);
        var other = NewLobby();
        steam.OnLobbyEntered(other);
        Assert.Equal(1, Calls.Count("SteamManager.LeaveLobby"));
        Assert.Equal(other.Id.Value, steam.currentLobby.Id.Value);
    }

    [Fact] // Room name: the typed name is tagged at creation, user ids are published, and later writes keep it.
    public void TypedServerNameIsTaggedAndKept()
    {
        var page = Make<MenuPageServerListCreateNew>();
        page.menuTextInput = Make<MenuTextInput>();
        page.menuTextInput.textCurrent = "Crew";
        // Confirming the create page records the typed name, so the later OpCreateRoom with
        // server_name "Crew" gets the version tag prepended and PublishUserId forced on.
        page.ButtonConfirm();
        var create = new EnterRoomParams
            { RoomName = "R", RoomOptions = new RoomOptions { CustomRoomProperties = new Hashtable { { "server_name", "Crew" } } } };
        Assert.True(PhotonNetwork.NetworkingClient.OpCreateRoom(create));
        Room room = PhotonNetwork.CurrentRoom;
        Assert.Equal("[LateJoin v2.8] Crew", room.CustomProperties["server_name"]);
        Assert.True(create.RoomOptions.PublishUserId);

        // A later write cannot replace the tagged server_name, but other keys in the same write
        // are still applied.
        room.SetCustomProperties(new Hashtable { { "server_name", "Other" }, { "x", 1 } });
        Assert.Equal("[LateJoin v2.8] Crew", room.CustomProperties["server_name"]);
        Assert.Equal(1, room.CustomProperties["x"]);
    }

    [Fact] // Room name: OnConnectedToMaster tags a random-join server name once and raises the peer's timeout.
    public void ConnectedToMasterTagsRandomServerNameOnceAndRaisesTimeout()
    {
        var data = Make<DataDirector>();
        Make<GameManager>().SetConnectRandom(true);
        var connect = Make<NetworkConnect>();
        data.networkServerName = "Lobby";
        // Called twice, the prefix is added only once, while the game's own method runs both
        // times.
        connect.OnConnectedToMaster();
        connect.OnConnectedToMaster();
        Assert.Equal("[LateJoin v2.8] Lobby", data.networkServerName);
        Assert.Equal(2, Calls.Count("NetworkConnect.OnConnectedToMaster"));
        var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
        // The peer's disconnect timeout is raised to 30000 and the sent-count allowance to 10.
        Assert.Equal((30000, 10), (peer.DisconnectTimeout, peer.SentCountAllowance));

        // Without random connect the server name is left as typed.
        GameManager.instance.SetConnectRandom(false);
        data.networkServerName = "Solo";
        connect.OnConnectedToMaster();
        Assert.Equal("Solo", data.networkServerName);
    }
}
