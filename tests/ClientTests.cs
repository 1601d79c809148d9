/*
 * Checks late-join behaviour from a client's side against the simulated game: the skipped intro,
 * the catch-up of decorations and the walkable area, estimated room connections, the master's
 * snapshot, the handshake and join retries. Each test builds a world with the shared PluginTest
 * helpers and drives time with Loop. It then reads three things: Calls, the game-method bodies
 * that actually ran; the PhotonNetwork Outbox of sent messages; and the plug-in's log lines.
 * Incoming traffic is simulated with Event and Rpc from a chosen player, with players[0] acting as
 * the master and players[1] as the local joiner.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;
using Xunit;

namespace RepoLateJoin.Tests;

public class ClientTests : PluginTest
{
    /// <summary>
    /// The handshake payload the tests send and expect: plug-in name, version text and a flag. An
    /// answer with these values yields the log line checked in
    /// JoiningGreetsAndTheHostsAnswerIsLogged.
    /// </summary>
    private static readonly object[] Greeting = { "RepoLateJoin", "2.8.0", true };

    private static Player[] Joiner(bool levelReady = true, int players = 2)
    {
        var list = World(LevelManor, host: false, players: players);
        // A null Level is how these tests mark a level still being generated, the state in which a
        // client skips the intro.
        if (!levelReady) LevelGenerator.Instance.Level = null;
        // One frame lets the plug-in's per-frame code see the starting state before the test acts.
        Loop.Frame();
        return list;
    }

    private static PlayerAvatar LocalAvatar(Player local)
    {
        var avatar = Avatar(local, 20);
        // Registering the avatar on a PlayerController lets code that reads playerAvatarScript
        // find it as the local avatar.
        Make<PlayerController>().playerAvatarScript = avatar;
        return avatar;
    }

    private static NetworkConnect Greet()
    {
        var connect = Make<NetworkConnect>();
        // OnJoinedRoom starts the handshake. It sends event 173 and begins the wait for the host's
        // answer, which decides whether this client catches up alone.
        connect.OnJoinedRoom();
        return connect;
    }

    /// <summary>
    /// Modules sit on a 15-unit grid offset by 7.5 on z, so neighbours are exactly 15 apart on x or
    /// z. done marks a module the game already set up, and start adds StartRoom.
    /// </summary>
    private static Module Room(int viewId, float x, float z, bool done = false, bool start = false)
    {
        var module = Networked<Module>(viewId, name: "Module" + viewId);
        module.transform.position = new Vector3(x, 0, z);
        module.SetupDone = done;
        if (start) module.gameObject.AddComponent<StartRoom>();
        return module;
    }

    /// <summary>
    /// This is the same order as the five booleans passed to ModuleConnectionSetRPC in these tests.
    /// </summary>
    private static bool[] Sides(Module m) => new[] { m.ConnectingTop, m.ConnectingBottom, m.ConnectingRight, m.ConnectingLeft, m.First };

    /// <summary>
    /// This counts every ModuleConnectionSetRPC body that ran, whether called by the estimate or by
    /// an incoming message the plug-in passed through.
    /// </summary>
    private static int Connections => Calls.Count("Module.ModuleConnectionSetRPC");

    /// <summary>Entering a level still being set up skips the intro and reports it through the local avatar.</summary>
    [Fact]
    public void IntroIsSkippedWhileTheLevelIsSetUp()
    {
        var players = Joiner(levelReady: false);
        var avatar = LocalAvatar(players[1]);
        var ui = Make<LoadingUI>();
        ui.LevelAnimationStart();
        // The game's intro body never runs. The flags are set directly, and the completion goes to
        // everyone as an RPC.
        Assert.Equal(0, Calls.Count("LoadingUI.LevelAnimationStart"));
        Assert.True(ui.levelAnimationStarted && ui.levelAnimationCompleted);
        Assert.Equal(1, Calls.Count("PlayerAvatar.LoadingLevelAnimationCompleted"));
        Assert.True(avatar.levelAnimationCompleted);
        Assert.Contains(PhotonNetwork.Outbox, s => s.Name == "LoadingLevelAnimationCompletedRPC" && s.RpcTarget == RpcTarget.All);
    }

    /// <summary>With no avatar yet, the skipped intro is reported once the local avatar starts.</summary>
    [Fact]
    public void SkippedIntroIsReportedWhenTheAvatarStarts()
    {
        var players = Joiner(levelReady: false);
        var ui = Make<LoadingUI>();
        ui.LevelAnimationStart();
        Assert.True(ui.levelAnimationCompleted);
        Assert.Equal(0, Calls.Count("PlayerAvatar.LoadingLevelAnimationCompleted"));
        // The report is held until an avatar exists; one frame after it starts, the avatar
        // receives it.
        var avatar = Avatar(players[1], 20);
        Loop.Frame();
        Assert.Equal(1, Calls.Count("PlayerAvatar.LoadingLevelAnimationCompleted"));
        Assert.True(avatar.levelAnimationCompleted);
    }

    /// <summary>The host, and a client that did not join late, play the intro and press the first extraction point.</summary>
    [Fact]
    public void IntroPlaysOnTheHostAndWithoutALateJoin()
    {
        Joiner();
        var ui = Make<LoadingUI>();
        ui.LevelAnimationStart();
        // The level is ready and no avatar has started in it, so this client is not a late joiner
        // and both calls go through.
        Make<ExtractionPoint>().ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
        Assert.False(ui.levelAnimationCompleted);

        World(LevelManor, host: true, players: 2);
        LevelGenerator.Instance.Level = null;
        Loop.Frame();
        LocalAvatar(PhotonNetwork.LocalPlayer);
        var hostUi = Make<LoadingUI>();
        hostUi.LevelAnimationStart();
        Assert.False(hostUi.levelAnimationCompleted);
        // Calls accumulate over both worlds: one intro from the client part and one from the host
        // part.
        Assert.Equal(2, Calls.Count("LoadingUI.LevelAnimationStart"));
        Assert.Equal(1, Calls.Count("ExtractionPoint.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck"));
    }

    /// <summary>An avatar starting in a generated level is a late join: the intro and the first extraction point are left to the host.</summary>
    [Fact]
    public void AvatarStartingInAGeneratedLevelIsALateJoin()
    {
        var players = Joiner();
        // An avatar starting after generation is what marks the join as late.
        Avatar(players[1], 20);
        Loop.Frame();
        var ui = Make<LoadingUI>();
        ui.LevelAnimationStart();
        Assert.True(ui.levelAnimationCompleted);
        Assert.Equal(0, Calls.Count("LoadingUI.LevelAnimationStart"));
        var point = Make<ExtractionPoint>();
        point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
        // While the master is in the room, nothing from ExtractionPoint runs, not even the game
        // body.
        Assert.DoesNotContain(Calls.Made, c => c.StartsWith("ExtractionPoint."));

        // Once players[0], the master, has left, the same call reaches the game.
        PhotonNetwork.CurrentRoom.RemovePlayer(players[0]);
        point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
        Assert.Equal(1, Calls.Count("ExtractionPoint.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck"));
    }

    /// <summary>5 s after a late join under a host without the mod, prop switches and the walkable area are set up here, once.</summary>
    [Fact]
    public void LateJoinerCatchesUpAloneUnderAPlainHost()
    {
        var players = Joiner();
        Greet();
        // There are three switches: one with a ValuableVolume child, one inactive, and one already
        // set up. The catch-up sets up the first two, inactive included, and skips the third.
        var open = Make<ValuablePropSwitch>();
        Make<ValuableVolume>().transform.SetParent(open.transform);
        var hidden = Make<ValuablePropSwitch>();
        hidden.gameObject.SetActive(false);
        Make<ValuablePropSwitch>().SetupComplete = true;
        Avatar(players[1], 20);
        // The catch-up waits 5 s from the avatar's start, so nothing has happened at 4.9 s and it
        // is done by 5.1 s.
        Loop.Seconds(4.9f);
        Assert.Equal(0, Calls.Count("ValuablePropSwitch.Setup"));
        Loop.Seconds(0.2f);
        // This gives 2 switch setups, 1 volume setup for the child of the first switch, and 1
        // walkable-area rebuild.
        Assert.Equal(2, Calls.Count("ValuablePropSwitch.Setup"));
        Assert.Equal(1, Calls.Count("ValuableVolume.Setup"));
        Assert.Equal(1, Calls.Count("LevelGenerator.NavMeshSetupRPC"));
        Assert.True(open.SetupComplete && hidden.SetupComplete);
        Assert.True(LoggedLine("set up 2 decoration spot(s) here and rebuilt the walkable area"));
        // Ten more seconds add nothing, because the catch-up runs once per join.
        Loop.Seconds(10);
        Assert.Equal(2, Calls.Count("ValuablePropSwitch.Setup"));
    }

    /// <summary>A host that answered the handshake catches the joiner up itself: nothing is done here.</summary>
    [Fact]
    public void LateJoinerUnderAModdedHostDoesNotCatchUpAlone()
    {
        var players = Joiner();
        Greet();
        // Event 173 from the master with the same payload is the modded host's answer, and it
        // stops the catch-up here.
        Event(players[0], 173, Greeting);
        Make<ValuablePropSwitch>();
        Avatar(players[1], 20);
        Loop.Seconds(6);
        Assert.Equal(0, Calls.Count("ValuablePropSwitch.Setup"));
        Assert.Equal(0, Calls.Count("LevelGenerator.NavMeshSetupRPC"));
    }

    /// <summary>Modules not set up get their connections read off the grid; set-up modules and the start room are left alone.</summary>
    [Fact]
    public void RoomConnectionsAreEstimatedFromTheGrid()
    {
        World(LevelManor, host: false, players: 2);
        var first = Room(400, 0, 7.5f);
        var above = Room(401, 0, 22.5f);
        var right = Room(402, 15, 22.5f);
        var done = Room(403, -15, 7.5f, done: true);
        var start = Room(404, 0, -7.5f, start: true);
        Loop.Frame();
        // There are three estimates, one for each module that is neither set up nor the start
        // room.
        Assert.Equal(3, Connections);
        // first at (0,7.5) has above 15 up (top), the start room 15 down (bottom, and First), done
        // 15 left (left), and nothing at x 15 (right false).
        Assert.Equal(new[] { true, true, false, true, true }, Sides(first));
        // above has first below and right beside it; right has only above to its left, since
        // (15,7.5) is empty.
        Assert.Equal(new[] { false, true, true, false, false }, Sides(above));
        Assert.Equal(new[] { false, false, false, true, false }, Sides(right));
        // The set-up module keeps ConnectingRight false although first lies to its right, and the
        // start room is left not set up.
        Assert.False(done.ConnectingRight || start.SetupDone);
        Assert.True(LoggedLine("The host has not sent 3 room connection(s) yet"));
        // Five more frames add no RPC, so the estimate runs once.
        Loop.Frames(5);
        Assert.Equal(3, Connections);
    }

    /// <summary>The master's data is counted when it matches and applied when it differs; other data reaches the game.</summary>
    [Fact]
    public void HostConnectionsReplaceTheEstimateWhenTheyDiffer()
    {
        // Three players let players[2] send as a non-master. above is turned 90 degrees and holds
        // a ModulePropSwitch.
        var players = World(LevelManor, host: false, players: 3);
        var first = Room(410, 0, 7.5f);
        var above = Room(411, 0, 22.5f);
        above.transform.rotation = Quaternion.Euler(0, 90, 0);
        var lamp = Make<ModulePropSwitch>();
        lamp.transform.SetParent(above.transform);
        var done = Room(412, 15, 7.5f, done: true);
        Loop.Frame();
        // After the estimate the lamp already faces Right but is not yet connected.
        Assert.Equal(ModulePropSwitch.Connection.Right, lamp.ConnectionSide);
        Assert.False(lamp.Connected);

        // A non-master message is not treated as host data: the game body runs, taking the count
        // from 2 to 3, and sets first's sides.
        Rpc(players[2], first.photonView, "ModuleConnectionSetRPC", false, false, false, false, false);
        Assert.Equal(3, Connections);
        Assert.False(first.ConnectingTop);
        // A master message for a module that was never estimated also goes to the game, raising
        // the count to 4.
        Rpc(players[0], done.photonView, "ModuleConnectionSetRPC", true, false, false, false, false);
        Assert.Equal(4, Connections);
        // Master messages for estimated modules do not call the game body, so the count stays at 4
        // whether they match or correct the estimate.
        Rpc(players[0], first.photonView, "ModuleConnectionSetRPC", true, true, true, false, true);
        Assert.Equal(4, Connections);
        Rpc(players[0], above.photonView, "ModuleConnectionSetRPC", false, false, true, true, false);
        Assert.Equal(4, Connections);
        Assert.Equal(new[] { false, false, true, true, false }, Sides(above));
        Assert.Equal(ModulePropSwitch.Connection.Right, lamp.ConnectionSide);
        // The correction writes the host's sides onto above and connects the lamp, whose side
        // stays Right.
        Assert.True(lamp.Connected);
        Assert.True(LoggedLine("Host room connections received: 1 matched our estimate, 1 corrected"));
        // No catch-up has run in this test, so the correction does not rebuild the walkable area.
        Assert.Equal(0, Calls.Count("LevelGenerator.NavMeshSetupRPC"));
    }

    /// <summary>A correction after the catch-up already ran rebuilds the walkable area.</summary>
    [Fact]
    public void CorrectionAfterTheCatchUpRebuildsTheWalkableArea()
    {
        var players = World(LevelManor, host: false, players: 2);
        var room = Room(420, 0, 7.5f);
        Make<NetworkConnect>().OnJoinedRoom();
        Avatar(players[1], 20);
        // 5.2 s after the avatar starts, with no host answer, the catch-up has rebuilt once.
        Loop.Seconds(5.2f);
        Assert.Equal(1, Calls.Count("LevelGenerator.NavMeshSetupRPC"));
        // The lone room was estimated with no neighbours, so these values differ. A correction
        // after the catch-up brings a second rebuild.
        Rpc(players[0], room.photonView, "ModuleConnectionSetRPC", true, true, false, false, true);
        Assert.Equal(2, Calls.Count("LevelGenerator.NavMeshSetupRPC"));
        Assert.True(room.ConnectingTop);
    }

    /// <summary>The master's snapshot marks rooms explored (waiting for their map cover up to 15 s) and sets prop switches.</summary>
    [Fact]
    public void SnapshotFromTheMasterIsApplied()
    {
        var players = Joiner();
        // Rooms sit under view 430 and switches under 431. Only rooms 0 and 3 have a MapModule.
        var (rooms, switches) = SnapshotScene(430);
        // Event 172 carries two int arrays. The first holds room entries as pairs of view id and
        // index (rooms 0, 1 and 2 of view 430). The second holds switch entries as triples of view
        // id, index and flag (switch 0 set to 1, switch 1 set to 0).
        Event(players[0], 172, new object[] { new[] { 430, 0, 430, 1, 430, 2 }, new[] { 431, 0, 1, 431, 1, 0 } });
        // Room 0 has its map cover and is marked at once; rooms 1 and 2 wait, and room 3 was not
        // listed.
        Assert.True(rooms[0].Explored);
        Assert.False(rooms[1].Explored || rooms[2].Explored || rooms[3].Explored);
        // Flag 1 shows the prop and hides the valuable; flag 0 does the reverse.
        AssertShown(switches, prop0: true, prop1: false);
        // Giving room 1 its MapModule lets its pending mark land on the next frame.
        rooms[1].MapModule = Make<MapModule>();
        Loop.Frame();
        Assert.True(rooms[1].Explored);
        Assert.False(rooms[2].Explored);
        // Room 2 never gets a MapModule and is marked when the 15 s wait ends.
        Loop.Seconds(15);
        Assert.True(rooms[2].Explored);
        Assert.False(rooms[3].Explored);
    }

    /// <summary>A snapshot from anyone but the master, on the host, or with the plug-in off changes nothing.</summary>
    [Fact]
    public void SnapshotIsIgnoredUnlessAClientGetsItFromTheMaster()
    {
        var snapshot = new object[] { new[] { 440, 0 }, new[] { 441, 0, 1, 441, 1, 1 } };
        var players = Joiner(players: 3);
        var (rooms, switches) = SnapshotScene(440);
        // Three deliveries are ignored: one from players[2], who is not the master; one from the
        // master with the plug-in off; and one on a host world from its own local player.
        Event(players[2], 172, snapshot);
        ModConfig.Enabled.Value = false;
        Event(players[0], 172, snapshot);
        ModConfig.Enabled.Value = true;
        World(LevelManor, host: true, players: 2);
        Event(PhotonNetwork.LocalPlayer, 172, snapshot);
        Assert.False(rooms[0].Explored);
        AssertShown(switches, prop0: false, prop1: false);
    }

    /// <summary>Joining greets the others with event 173; the master's answer is logged and no note follows.</summary>
    [Fact]
    public void JoiningGreetsAndTheHostsAnswerIsLogged()
    {
        var players = Joiner();
        Greet();
        // Exactly one greeting is sent, to every other player rather than to listed actors.
        var greeting = Assert.Single(PhotonNetwork.Outbox, s => s.Kind == "Event" && s.Code == 173);
        Assert.Equal(ReceiverGroup.Others, greeting.Receivers);
        Assert.Null(greeting.TargetActors);
        Assert.Equal(Greeting, (object[])greeting.Content);
        // The master's answer marks the host as modded, so the "did not answer" note never comes,
        // even after 20 s.
        Event(players[0], 173, Greeting);
        Assert.True(LoggedLine("The host is running RepoLateJoin 2.8.0, late join on: the host catches us up"));
        Assert.True(Join.Handshake.HostHasMod);
        Loop.Seconds(20);
        Assert.False(LoggedLine("The host did not answer"));
    }

    /// <summary>Without an answer, the note comes once, 15 s after the message queue runs again.</summary>
    [Fact]
    public void HostWithoutTheModIsNotedOnceAfterFifteenSeconds()
    {
        Joiner();
        Greet();
        // While the message queue is stopped the wait does not advance, so 20 s pass without the
        // note.
        PhotonNetwork.IsMessageQueueRunning = false;
        Loop.Seconds(20);
        PhotonNetwork.IsMessageQueueRunning = true;
        // Counting from the restart, there is no note at 14.9 s and one by 15.1 s.
        Loop.Seconds(14.9f);
        Assert.False(LoggedLine("The host did not answer"));
        Loop.Seconds(0.2f);
        Assert.True(LoggedLine("The host did not answer"));
        Loop.Seconds(30);
        // Thirty more seconds still leave a single note.
        Assert.Single(Logged, l => l.Contains("The host did not answer within 15 s: the host is not running RepoLateJoin"));
        Assert.False(Join.Handshake.HostHasMod);
    }

    /// <summary>A closed room is joined again by server name every 5 s, six times, then the failure reaches the game.</summary>
    [Fact]
    public void ClosedRoomIsRetriedSixTimesThenHandedToTheGame()
    {
        var connect = RandomJoin("[LateJoin v2.8] Fun");
        for (int i = 1; i <= 6; i++)
        {
            // Each GameClosed failure is logged as try i of 6 and schedules one JoinRoom by server
            // name 5 s later. At 4.9 s the count is still i-1, and at 5.1 s it is i.
            connect.OnJoinRoomFailed((short)ErrorCode.GameClosed, "Game closed");
            Assert.True(LoggedLine($"({i}/6)"));
            Loop.Seconds(4.9f);
            Assert.Equal(i - 1, PhotonNetwork.Outbox.Count(s => s.Kind == "JoinRoom"));
            Loop.Seconds(0.2f);
            Assert.Equal(i, PhotonNetwork.Outbox.Count(s => s.Kind == "JoinRoom" && s.Name == "[LateJoin v2.8] Fun"));
        }
        Assert.DoesNotContain(Calls.Made, c => c.StartsWith("NetworkConnect.OnJoinRoomFailed"));
        // The seventh failure reaches the game's handler exactly once.
        connect.OnJoinRoomFailed((short)ErrorCode.GameClosed, "Game closed");
        Assert.Equal(new[] { $"NetworkConnect.OnJoinRoomFailed({ErrorCode.GameClosed}, Game closed)" }, Calls.Made.Where(c => c.StartsWith("NetworkConnect.OnJoin")));
        Assert.True(LoggedLine("after 6 tries"));
    }

    /// <summary>A private join retries through TryJoiningRoom; joining logs the retries and resets the count.</summary>
    [Fact]
    public void PrivateJoinIsRetriedAndJoiningResetsTheCount()
    {
        var connect = Make<NetworkConnect>();
        // This is not a random join. From the lobby, a GameFull failure retries by calling the
        // game's TryJoiningRoom 5 s later instead of sending JoinRoom.
        PhotonNetwork.NetworkClientState = ClientState.JoinedLobby;
        connect.OnJoinRoomFailed((short)ErrorCode.GameFull, "Game full");
        Loop.Seconds(5);
        connect.OnJoinRoomFailed((short)ErrorCode.GameFull, "Game full");
        Loop.Seconds(5);
        Assert.Equal(2, Calls.Count("NetworkConnect.TryJoiningRoom"));
        // The third failure's retry is still pending when the room is joined; joining cancels it,
        // so TryJoiningRoom stays at 2.
        connect.OnJoinRoomFailed((short)ErrorCode.GameFull, "Game full");
        PhotonNetwork.JoinTestRoom(new Player(3, "P3"), new Player(1, "P1"));
        connect.OnJoinedRoom();
        // The second OnJoinedRoom logs nothing, since the first reset the count. The logged 3
        // counts failures, not TryJoiningRoom calls.
        connect.OnJoinedRoom();
        Loop.Seconds(5);
        Assert.Equal(2, Calls.Count("NetworkConnect.TryJoiningRoom"));
        Assert.Single(Logged, l => l.Contains("Joined the room after"));
        Assert.True(LoggedLine("Joined the room after 3 retries."));
        Assert.DoesNotContain(Calls.Made, c => c.StartsWith("NetworkConnect.OnJoinRoomFailed"));
        Assert.DoesNotContain(PhotonNetwork.Outbox, s => s.Kind == "JoinRoom");
    }

    /// <summary>Another code reaches the game at once; a retry away from the master server hands the failure over.</summary>
    [Fact]
    public void OtherFailuresReachTheGame()
    {
        var connect = RandomJoin("Fun");
        // This code goes to the game at once, with no retry.
        connect.OnJoinRoomFailed(32758, "Game does not exist");
        Assert.Contains("NetworkConnect.OnJoinRoomFailed(32758, Game does not exist)", Calls.Made);
        connect.OnJoinRoomFailed((short)ErrorCode.GameFull, "Game full");
        // The GameFull retry finds the client disconnected 5 s later, so it hands the failure to
        // the game and sends no JoinRoom.
        PhotonNetwork.NetworkClientState = ClientState.Disconnected;
        Loop.Seconds(5);
        Assert.Contains($"NetworkConnect.OnJoinRoomFailed({ErrorCode.GameFull}, Game full)", Calls.Made);
        Assert.Empty(PhotonNetwork.Outbox);
    }

    private static NetworkConnect RandomJoin(string server)
    {
        // A random join reads these two values: GameManager's random flag and DataDirector's
        // server name, which the retries join again.
        Make<GameManager>().SetConnectRandom(true);
        Make<DataDirector>().networkJoinServerName = server;
        return Make<NetworkConnect>();
    }

    private static (RoomVolume[], ValuablePropSwitch[]) SnapshotScene(int viewId)
    {
        // Builds the scene event 172 addresses: four rooms as children of view viewId and two
        // switches under viewId + 1, in that child order.
        var roomView = Make<PhotonView>("Rooms");
        roomView.ViewID = viewId;
        var rooms = Enumerable.Range(0, 4).Select(i => Make<RoomVolume>("Room" + i)).ToArray();
        foreach (var room in rooms) room.transform.SetParent(roomView.transform);
        rooms[0].MapModule = Make<MapModule>();
        rooms[3].MapModule = Make<MapModule>();
        var switchView = Make<PhotonView>("Switches");
        switchView.ViewID = viewId + 1;
        var switches = Enumerable.Range(0, 2).Select(i => Make<ValuablePropSwitch>("Switch" + i)).ToArray();
        foreach (var item in switches)
        {
            item.transform.SetParent(switchView.transform);
            item.PropParent = new GameObject("Prop");
            item.ValuableParent = new GameObject("Valuable");
            // Starting each switch with its prop hidden and its valuable shown lets AssertShown
            // tell an applied flag from the untouched state.
            item.PropParent.SetActive(false);
        }
        return (rooms, switches);
    }

    private static void AssertShown(ValuablePropSwitch[] switches, bool prop0, bool prop1)
    {
        // Each switch is flattened into its prop and valuable activity, so exactly one of the pair
        // is shown.
        Assert.Equal(new[] { prop0, !prop0, prop1, !prop1 },
            switches.SelectMany(s => new[] { s.PropParent.activeSelf, s.ValuableParent.activeSelf }));
    }
}
