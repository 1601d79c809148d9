/*
 * Checks the plugin's guards by building a level with World, spawning networked objects by view id
 * and sending calls as a chosen player through Rpc or Event. Each test then checks which game
 * methods ran (counted in Calls), which lines were logged and what went out in
 * PhotonNetwork.Outbox. The helpers below make extra players, a Steam lobby holding chosen players
 * and valuables, and filter the outbox for shared reports (event 171) and truck screen redraws
 * (view 130). Event 171 content is an object array whose first byte gives the kind: 0 a report
 * line, 1 a ping, 2 its answer. Several tests advance time with Loop to get past the one-second
 * report throttle.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using Steamworks;
using SteamLobbyData = Steamworks.Data.Lobby;
using UnityEngine;
using Xunit;

namespace RepoLateJoin.Tests;

public class GuardTests : PluginTest
{
    /// <summary>
    /// Shared by all tests and only ever increased, so every player from Joiner gets a fresh actor
    /// number and user id, even across tests.
    /// </summary>
    private static int _actor = 40;
    /// <summary>
    /// Target of the teleports; tests compare it with the object's position to see whether a move
    /// took effect.
    /// </summary>
    private static readonly Vector3 Far = new Vector3(9, 9, 9);

    /// <summary>A game RPC handler from another player that moves its object, directly or by teleport.</summary>
    public sealed class Mover : MonoBehaviour
    {
        /// <summary>
        /// Calls SetPositionRPC directly from inside another player's RPC, which the guard refuses.
        /// </summary>
        [PunRPC] public void Push(Vector3 to) => GetComponent<PhysGrabObject>().SetPositionRPC(to, Quaternion.identity);
        /// <summary>
        /// Moves through Teleport, which the third test's count shows reaches SetPositionRPC once
        /// and is allowed.
        /// </summary>
        [PunRPC] public void Carry(Vector3 to) => GetComponent<PhysGrabObject>().Teleport(to, Quaternion.identity);
    }

    private static Player Joiner(string name = "Cheater")
    {
        // Pre-increment, so the first joiner made gets actor 41.
        int n = ++_actor;
        // Actor 41 gives the user id "76561198000000041": the number padded to seven digits, so
        // SteamLobby can parse it as a ulong.
        var player = new Player(n, name, "7656119800" + n.ToString("D7"));
        PhotonNetwork.CurrentRoom.AddPlayer(player);
        return player;
    }

    private static SteamLobbyData SteamLobby(params Player[] members)
    {
        // The id is 900000 plus the latest actor number, so a lobby made after a new Joiner
        // differs from earlier ones.
        var lobby = new SteamLobbyData(900000UL + (ulong)_actor);
        // Cleared first so only the listed players are members; a sender left out is reported as
        // unverified.
        lobby.MemberList.Clear();
        // Each member's Steam id is the player's UserId and its name is "Steam " plus the
        // nickname, which is why verified senders appear as "Steam Cheater" in the expected lines.
        foreach (Player p in members) lobby.MemberList.Add(new Friend(ulong.Parse(p.UserId), "Steam " + p.NickName));
        SteamManager.instance.currentLobby = lobby;
        return lobby;
    }

    private static PhysGrabObject Valuable(int viewId, string name = "Gold Vase(Clone)")
    {
        var obj = Networked<PhysGrabObject>(viewId, 1, name);
        // Gives the object the ValuableObject that the report lines name as "Valuable:" and that
        // DiscoverRPC runs on; the default "(Clone)" suffix is dropped from the reported name.
        obj.gameObject.AddComponent<ValuableObject>();
        return obj;
    }

    /// <summary>
    /// Sends SetPositionRPC by name as the given player, with Far and no rotation: the move the
    /// guard treats as a teleport.
    /// </summary>
    private static void Teleport(Player sender, PhysGrabObject obj) => Rpc(sender, obj.photonView, "SetPositionRPC", Far, Quaternion.identity);

    /// <summary>
    /// Keeps only outgoing events with code 171, the code that shared reports and ping answers use.
    /// </summary>
    private List<Sent> Reports() => PhotonNetwork.Outbox.Where(s => s.Kind == "Event" && s.Code == 171).ToList();

    private static List<Sent> Redraws() => PhotonNetwork.Outbox.Where(s => s.Kind == "RPC" && s.ViewId == 130).ToList();

    /// <summary>
    /// Counts how many times the named game method actually ran, so 0 means the guard dropped every
    /// call.
    /// </summary>
    private static int Ran(string method) => Calls.Count(method);

    /// <summary>A client's SetPositionRPC, by name or by index, is dropped, reported with the lobby name and kicked once per room.</summary>
    [Fact]
    public void TeleportFromClientIsDroppedReportedAndKickedOncePerRoom()
    {
        Player host = World(LevelManor)[0];
        Player cheater = Joiner();
        Avatar(host, 101); Avatar(cheater, 102);
        // Only the cheater is listed, so the report uses its lobby name.
        SteamLobby(cheater);
        PhysGrabObject vase = Valuable(110);
        Loop.Frame();

        Teleport(cheater, vase);
        string line = $"[Teleport] Steam Cheater ({cheater.UserId}) -> Valuable: Gold Vase (kicked)";
        Assert.Equal(0, Ran("PhysGrabObject.SetPositionRPC"));
        Assert.True(LoggedLine(line));
        Sent shared = Assert.Single(Reports());
        Assert.Equal(ReceiverGroup.Others, shared.Receivers);
        // Element 1 of the shared content is the log line itself, and element 0 is the kind byte.
        Assert.Equal(line, ((object[])shared.Content)[1]);
        Assert.Equal(1, Ran("NetworkManager.KickPlayer"));

        // Registering the name lets the same RPC arrive by its RpcList index (key 5) instead of by
        // name (key 3). In Photon's RPC hashtable, key 0 is the view id and key 4 the arguments.
        PhotonNetwork.PhotonServerSettings.RpcList.Add("SetPositionRPC");
        PhotonNetwork.ExecuteRpc(new Hashtable { { (byte)0, 110 }, { (byte)5, (byte)0 }, { (byte)4, new object[] { Far, Quaternion.identity } } }, cheater);
        Assert.Equal(0, Ran("PhysGrabObject.SetPositionRPC"));
        Assert.NotEqual(Far, vase.transform.position);
        // The index form is resolved, not reported as unreadable.
        Assert.False(LoggedLine("Unreadable RPC"));
        // Still one kick, because a player is kicked at most once per room.
        Assert.Equal(1, Ran("NetworkManager.KickPlayer"));
        // Here the view does not exist, yet no "for view" line follows, unlike the unknown view in
        // the foreign RPC test, so this call is stopped before that path.
        PhotonNetwork.ExecuteRpc(new Hashtable { { (byte)0, 4322 }, { (byte)3, "SetPositionRPC" } }, cheater);
        Assert.False(LoggedLine("for view 4322"));

        // Joining a room again clears the kicked record, so the next teleport kicks a second time.
        Make<NetworkConnect>().OnJoinedRoom();
        Teleport(cheater, vase);
        Assert.Equal(2, Ran("NetworkManager.KickPlayer"));
    }

    /// <summary>The reported name is the lobby member's (with a differing claim) or unverified; Kick Teleporters off kicks nobody.</summary>
    [Fact]
    public void TeleportReportNamesTheSenderAndKickCanBeTurnedOff()
    {
        // With kicking off, reports still go out, but their lines lack "(kicked)".
        ModConfig.KickTeleporters.Value = false;
        Player host = World(LevelManor)[0];
        Player member = Joiner("Member"), stranger = Joiner("Stranger");
        // The member's avatar claims Steam id 111, which differs from its lobby id, so its line
        // adds "[claims 111]". The stranger is not in the lobby.
        Avatar(host, 101); Avatar(member, 102).steamID = "111"; Avatar(stranger, 103);
        SteamLobby(member);
        PhysGrabObject vase = Valuable(110);
        Loop.Frame();

        Teleport(member, vase);
        Teleport(stranger, vase);
        Assert.True(LoggedLine($"[Teleport] Steam Member ({member.UserId}) [claims 111] -> Valuable: Gold Vase"));
        Assert.True(LoggedLine($"[Teleport] Stranger ({stranger.UserId}, unverified) -> Valuable: Gold Vase"));
        Assert.DoesNotContain(Logged, l => l.Contains("(kicked)"));
        Assert.Equal(0, Ran("NetworkManager.KickPlayer"));
        // Even without a kick, both moves are dropped.
        Assert.Equal(0, Ran("PhysGrabObject.SetPositionRPC"));
    }

    /// <summary>SetPositionRPC inside another player's RPC is refused, inside Teleport it runs, and outside any dispatch it runs.</summary>
    [Fact]
    public void SetPositionInsideAnotherPlayersRpcIsRefusedButTeleportRuns()
    {
        Player host = World(LevelManor)[0];
        Player other = Joiner();
        Avatar(host, 101); Avatar(other, 102);
        PhysGrabObject vase = Valuable(110);
        vase.gameObject.AddComponent<Mover>();
        Loop.Frame();

        // No lobby was set, so the report uses the bare nickname "Cheater".
        Rpc(other, vase.photonView, "Push", Far);
        Assert.Equal(0, Ran("PhysGrabObject.SetPositionRPC"));
        Assert.True(LoggedLine("[Teleport] Cheater"));

        Rpc(other, vase.photonView, "Carry", Far);
        // The move made through Teleport runs, and the vase ends at Far.
        Assert.Equal(1, Ran("PhysGrabObject.SetPositionRPC"));
        Assert.Equal(Far, vase.transform.position);

        // A local call made outside any dispatch is not checked.
        vase.SetPositionRPC(Vector3.zero, Quaternion.identity);
        Assert.Equal(Vector3.zero, vase.transform.position);
    }

    /// <summary>In the menu nothing is dropped; a slow mouth's part, a shop mine and a tumbling player are dropped unreported.</summary>
    [Fact]
    public void TeleportPassesInMenuAndRedundantMovesAreDroppedSilently()
    {
        // In the menu level a client's teleport passes, which sets the count to 1 for the rest of
        // this test.
        Player[] players = World(LevelMenu, players: 2);
        PhysGrabObject vase = Valuable(110);
        Loop.Frame();
        Teleport(players[1], vase);
        Assert.Equal(1, Ran("PhysGrabObject.SetPositionRPC"));

        RunManager.instance.levelCurrent = LevelManor;
        var enemy = new GameObject("Enemy").AddComponent<EnemyParent>();
        // The jaw is a child of an enemy that also has an EnemySlowMouth child.
        new GameObject("Mouth").AddComponent<EnemySlowMouth>().transform.SetParent(enemy.transform);
        PhysGrabObject jaw = Networked<PhysGrabObject>(111, name: "Jaw");
        jaw.transform.SetParent(enemy.transform);
        PhysGrabObject tumble = Networked<PhysGrabObject>(112, name: "Tumble");
        tumble.gameObject.AddComponent<PlayerTumble>();
        Loop.Frame();
        Teleport(players[1], jaw);
        Teleport(players[1], tumble);

        RunManager.instance.levelCurrent = LevelShop;
        PhysGrabObject mine = Networked<PhysGrabObject>(113, name: "Mine");
        mine.gameObject.AddComponent<ItemMine>();
        Loop.Frame();
        Teleport(players[1], mine);

        // The count is still 1 from the menu, with no line and no report, so all three later moves
        // were dropped silently.
        Assert.Equal(1, Ran("PhysGrabObject.SetPositionRPC"));
        Assert.DoesNotContain(Logged, l => l.Contains("[Teleport]"));
        Assert.Empty(Reports());
    }

    /// <summary>Creating a room, either way, publishes the user ids.</summary>
    [Fact]
    public void CreatingARoomPublishesUserIds()
    {
        var create = new EnterRoomParams { RoomName = "a", RoomOptions = new RoomOptions() };
        var joinOrCreate = new EnterRoomParams { RoomName = "b", RoomOptions = new RoomOptions() };
        // Both room entry paths must set PublishUserId. Photon shares user ids with other clients
        // only when it is set, and the reports quote those ids.
        PhotonNetwork.NetworkingClient.OpCreateRoom(create);
        PhotonNetwork.NetworkingClient.OpJoinOrCreateRoom(joinOrCreate);
        Assert.True(create.RoomOptions.PublishUserId);
        Assert.True(joinOrCreate.RoomOptions.PublishUserId);
    }

    /// <summary>An undeclared RPC is dropped and logged once per name; a declared one runs; an unknown view passes.</summary>
    [Fact]
    public void ForeignRpcIsDroppedOnceLoggedDeclaredRunsUnknownViewPasses()
    {
        Player[] players = World(LevelManor, players: 2);
        PhysGrabObject vase = Valuable(110);
        Loop.Frame();

        Rpc(players[1], vase.photonView, "GuardsOtherModSyncRPC", 1);
        Rpc(players[1], vase.photonView, "GuardsOtherModSyncRPC", 2);
        // Two sends give one line, because undeclared names are logged once each.
        Assert.Single(Logged, l => l.Contains("Ignored RPC 'GuardsOtherModSyncRPC' on Gold Vase(Clone)"));
        // Photon's own "was not found" error never appears, so the call stops before Photon looks
        // up the method.
        Assert.DoesNotContain(Logged, l => l.Contains("was not found"));

        // DiscoverRPC exists on ValuableObject, so it is declared and runs.
        Rpc(players[1], vase.photonView, "DiscoverRPC");
        Assert.True(vase.GetComponent<ValuableObject>().discovered);

        // View 4321 does not exist, so the guard leaves the call to Photon, whose own message is
        // logged.
        PhotonNetwork.ExecuteRpc(new Hashtable { { (byte)0, 4321 }, { (byte)3, "GuardsLostRPC" } }, players[1]);
        Assert.True(LoggedLine("\"GuardsLostRPC\" for view 4321"));
        Assert.DoesNotContain(Logged, l => l.Contains("Ignored RPC 'GuardsLostRPC'"));
    }

    /// <summary>A kick event from anyone but the master is refused and reported; the master's kick and other codes run.</summary>
    [Fact]
    public void FakeKickIsRefusedOnlyFromNonMaster()
    {
        // With host false the local player is a client, and players[0] is the master.
        Player master = World(LevelManor, host: false, players: 2)[0];
        Player faker = Joiner("Faker");
        // Taken as a baseline so that only the events below are counted.
        int before = Ran("NetworkManager.OnEventReceivedCustom");

        Event(faker, 199, null);
        Assert.Equal(before, Ran("NetworkManager.OnEventReceivedCustom"));
        Assert.True(LoggedLine($"[Blocked] a fake kick from Faker ({faker.UserId}, unverified) - only the host can kick."));

        Event(master, 199, null);
        Event(faker, 198, null);
        // The master's kick and the faker's other code both reach the handler, giving the baseline
        // plus 2.
        Assert.Equal(before + 2, Ran("NetworkManager.OnEventReceivedCustom"));
    }

    /// <summary>Repeats within a second log once, the next line counts them, each written line is shared; a ping is answered to its sender.</summary>
    [Fact]
    public void HostReportsThrottleShareAndAnswerPing()
    {
        ModConfig.KickTeleporters.Value = false;
        World(LevelManor);
        Player cheater = Joiner();
        PhysGrabObject vase = Valuable(110);
        Loop.Frame();

        // Three teleports within a second give one line and one report.
        for (int i = 0; i < 3; i++) Teleport(cheater, vase);
        Assert.Single(Logged, l => l.Contains("[Teleport]"));
        Assert.Single(Reports());

        Loop.Seconds(1.1f);
        Teleport(cheater, vase);
        // After the 1.1-second wait, the next line ends in "(+2)" for the two repeats held back.
        Assert.EndsWith("-> Valuable: Gold Vase (+2)", Logged.Last(l => l.Contains("[Teleport]")));
        Assert.Equal(2, Reports().Count);

        // A ping (kind 1) is answered only to its sender, as kind 2 with the version string.
        Event(cheater, 171, new object[] { (byte)1, "ping" });
        Sent pong = Assert.Single(SentTo(cheater.ActorNumber), s => s.Code == 171);
        Assert.Equal(new object[] { (byte)2, "2.8.0" }, (object[])pong.Content);
    }

    /// <summary>A client logs the master's reports as [Host], nobody else's, and answers no ping.</summary>
    [Fact]
    public void ClientShowsOnlyTheMastersReports()
    {
        Player[] players = World(LevelManor, host: false, players: 3);
        Event(players[0], 171, new object[] { (byte)0, "[GuardsNote] from the host" });
        // This sender is not the master, so its line is ignored.
        Event(players[2], 171, new object[] { (byte)0, "[GuardsFake] from a client" });
        Event(players[2], 171, new object[] { (byte)1, "ping" });
        Assert.True(LoggedLine("[Host] [GuardsNote] from the host"));
        Assert.False(LoggedLine("[GuardsFake]"));
        // A client sends nothing back, not even an answer to the ping.
        Assert.Empty(Reports());
    }

    /// <summary>The host starts only an existing, unlocked, idle point; a client always runs the game's handler.</summary>
    [Fact]
    public void ExtractionRequestsStartOnlyIdleUnlockedPointsOnHost()
    {
        Player[] players = World(LevelManor, players: 2);
        RoundDirector round = Networked<RoundDirector>(120);
        ExtractionPoint idle = Networked<ExtractionPoint>(121), locked = Networked<ExtractionPoint>(122), busy = Networked<ExtractionPoint>(123);
        // The locked point is idle but locked, the busy one is active, and id 999 has no point.
        idle.currentState = locked.currentState = ExtractionPoint.State.Idle;
        locked.isLocked = true;
        busy.currentState = ExtractionPoint.State.Active;

        // Of the four requests, only 121 passes, so the game's handler runs once.
        foreach (int id in new[] { 121, 122, 123, 999 }) Rpc(players[1], round.GetComponent<PhotonView>(), "RequestExtractionPointActivationRPC", id);
        // Direct calls are held to the same point checks: across these four and the accepted
        // request, only two runs are counted.
        foreach (int id in new[] { 121, 122, 123, 999 }) round.ExtractionPointActivate(id);
        Assert.Equal(1, Ran("RoundDirector.RequestExtractionPointActivationRPC"));
        Assert.Equal(2, Ran("RoundDirector.ExtractionPointActivate"));

        Calls.Made.Clear();
        // Making actor 2 the master turns the local player into a client, so even the request for
        // the missing point 999 reaches the game's handler, which then calls
        // ExtractionPointActivate once.
        PhotonNetwork.CurrentRoom.MasterClientId = 2;
        Rpc(players[1], round.GetComponent<PhotonView>(), "RequestExtractionPointActivationRPC", 999);
        Assert.Equal(1, Ran("RoundDirector.RequestExtractionPointActivationRPC"));
        Assert.Equal(1, Ran("RoundDirector.ExtractionPointActivate"));
    }

    /// <summary>Long, broken, tagged or flooding messages from a client are dropped and reported, the screen redrawn later, at most every 10 s.</summary>
    [Fact]
    public void TruckScreenMessagesAreFilteredAndTheScreenRedrawn()
    {
        Player host = World(LevelManor)[0];
        Player sender = Joiner("Typer");
        TruckScreenText screen = Networked<TruckScreenText>(130);
        screen.started = true;
        // Page 3 is what the later GotoPageRPC must carry.
        screen.currentPageIndex = 3;
        PhotonView view = screen.GetComponent<PhotonView>();
        Loop.Frame();

        Rpc(sender, view, "MessageSendCustomRPC", "hello");
        Assert.Equal(1, Ran("TruckScreenText.MessageSendCustomRPC"));
        // The guard drops all three messages: 201 characters, a newline, and a rich-text tag. The
        // asserted line quotes the length of the first.
        foreach (string bad in new[] { new string('a', 201), "a\nb", "<b>x</b>" }) Rpc(sender, view, "MessageSendCustomRPC", bad);
        Assert.Equal(1, Ran("TruckScreenText.MessageSendCustomRPC"));
        Assert.True(LoggedLine($"[Blocked] Typer ({sender.UserId}, unverified) #{sender.ActorNumber} -> truck screen messages (201 characters)"));
        // The count rises from 1 to 5, so four of the five quick messages run and the fifth is
        // dropped as a flood.
        for (int i = 0; i < 5; i++) Rpc(sender, view, "MessageSendCustomRPC", "ok");
        Assert.Equal(5, Ran("TruckScreenText.MessageSendCustomRPC"));
        // The host's message is not filtered, even with a tag.
        Rpc(host, view, "MessageSendCustomRPC", "<b>host</b>");
        Assert.Equal(6, Ran("TruckScreenText.MessageSendCustomRPC"));

        // No redraw goes out right after the drops; it waits until later.
        Assert.Empty(Redraws());
        Loop.Seconds(1.1f);
        var redraw = Redraws();
        Assert.Equal(new[] { "InitializeTextTypingRPC", "GotoPageRPC" }, redraw.Select(s => s.Name));
        Assert.All(redraw, s => Assert.Equal(RpcTarget.Others, s.RpcTarget));
        // The redraw returns the other clients to the screen's current page, 3.
        Assert.Equal(3, redraw[1].Args[0]);

        Rpc(sender, view, "MessageSendCustomRPC", "<i>");
        // A new drop follows the redraw made at about 1.1 s. Eight seconds later that redraw is
        // still under 10 s old, so none is sent. After 2.5 s more it is 10.5 s old, and a second
        // pair goes out, 4 in all.
        Loop.Seconds(8f);
        Assert.Equal(2, Redraws().Count);
        Loop.Seconds(2.5f);
        Assert.Equal(4, Redraws().Count);
    }

    /// <summary>NextLineRPC with a page, line or index out of range is skipped.</summary>
    [Fact]
    public void TruckScreenLineOutOfRangeIsSkipped()
    {
        // The local player is a client, yet even the master's NextLineRPC calls are checked.
        Player[] players = World(LevelManor, host: false, players: 2);
        TruckScreenText screen = Networked<TruckScreenText>(130);
        var line = new TruckScreenText.Line();
        line.textLines.Add("a");
        var page = new TruckScreenText.Page();
        page.textLines.Add(line);
        // The screen holds one page with one line of one text line, so only 0, 0 at page 0 is in
        // range.
        screen.pages.Add(page);
        PhotonView view = screen.GetComponent<PhotonView>();

        // Page 1 does not exist.
        Rpc(players[0], view, "NextLineRPC", 1, 0);
        Rpc(players[0], view, "NextLineRPC", 0, 1);
        // A negative current page index is out of range too.
        screen.currentPageIndex = -1;
        Rpc(players[0], view, "NextLineRPC", 0, 0);
        Assert.Equal(0, Ran("TruckScreenText.NextLineRPC"));
        screen.currentPageIndex = 0;
        Rpc(players[0], view, "NextLineRPC", 0, 0);
        Assert.Equal(1, Ran("TruckScreenText.NextLineRPC"));
    }

    /// <summary>Grab reports for another's grabber or a view without one are refused and reported; the sender's own run.</summary>
    [Fact]
    public void GrabReportsForOthersHandsAreRefused()
    {
        World(LevelManor);
        Player sender = Joiner("Grabber"), other = Joiner("Other");
        StaticGrabObject lever = Networked<StaticGrabObject>(140);
        // Grabber 141 belongs to the sender and 142 to the other player; view 143 holds no
        // grabber.
        PhysGrabber own = Networked<PhysGrabber>(141, sender.ActorNumber), theirs = Networked<PhysGrabber>(142, other.ActorNumber);
        Networked<PhysGrabObject>(143);
        PhotonView view = lever.GetComponent<PhotonView>();

        Rpc(sender, view, "GrabStartedRPC", 142);
        Rpc(sender, view, "GrabEndedRPC", 142);
        // The two refusals share one line within the throttle window.
        Assert.True(LoggedLine($"#{sender.ActorNumber} -> grab reports for another player's hands"));
        // Waits out the throttle so the next refusal is written as its own line.
        Loop.Seconds(1.1f);
        Rpc(sender, view, "GrabStartedRPC", 143);
        Assert.True(LoggedLine($"#{sender.ActorNumber} -> grab reports for an unknown player"));
        Assert.Equal(0, Ran("StaticGrabObject.GrabStartedRPC") + Ran("StaticGrabObject.GrabEndedRPC"));

        Rpc(sender, view, "GrabStartedRPC", 141);
        Assert.Same(own, Assert.Single(lever.playerGrabbing));
        Rpc(sender, view, "GrabEndedRPC", 141);
        Assert.Empty(lever.playerGrabbing);
        // Two written lines give two shared reports.
        Assert.Equal(2, Reports().Count);
    }

    /// <summary>A joiner of this level without the mod has equip requests held back with one line; with the mod, or from the start, they run.</summary>
    [Fact]
    public void EquipRequestsOfSlotlessJoinersAreHeldBack()
    {
        Player[] players = World(LevelManor, players: 2);
        Player joiner = Joiner("Plain"), modded = Joiner("Modded");
        // Both players enter during the level, so both count as joiners of this level.
        foreach (Player p in new[] { joiner, modded }) NetworkManager.instance.OnPlayerEnteredRoom(p);
        // Event 173 with the mod name, version and true marks this joiner as having the mod.
        Event(modded, 173, new object[] { "RepoLateJoin", "2.8.0", true });
        ItemEquippable item = Networked<ItemEquippable>(150);
        // Grabber 153 belongs to actor 2, who was in the room from the start.
        Networked<PhysGrabber>(151, joiner.ActorNumber); Networked<PhysGrabber>(152, modded.ActorNumber); Networked<PhysGrabber>(153, 2);

        Rpc(joiner, item.GetComponent<PhotonView>(), "RPC_RequestEquip", 0, 151);
        Rpc(joiner, item.GetComponent<PhotonView>(), "RPC_RequestEquip", 1, 151);
        Assert.Equal(0, Ran("ItemEquippable.RPC_RequestEquip"));
        // Two held requests give one line.
        Assert.Single(Logged, l => l.Contains("Plain joined without RepoLateJoin"));

        Rpc(modded, item.GetComponent<PhotonView>(), "RPC_RequestEquip", 0, 152);
        Rpc(players[1], item.GetComponent<PhotonView>(), "RPC_RequestEquip", 0, 153);
        Assert.Equal(2, Ran("ItemEquippable.RPC_RequestEquip"));
    }

    /// <summary>A client refuses Equipped for an item in its own inventory; state 2 and UpdateLevel register skipped HUD slots.</summary>
    [Fact]
    public void ClientRefusesEquippedForOwnItemAndRegistersSkippedSlots()
    {
        Player[] players = World(LevelManor, host: false, players: 2);
        Inventory inventory = Make<Inventory>();
        ItemEquippable mine = Networked<ItemEquippable>(160), other = Networked<ItemEquippable>(161);
        // Spot i gets index i, for 0 to 2.
        InventorySpot[] spots = Enumerable.Range(0, 3).Select(i => Make<InventorySpot>("Spot" + i)).ToArray();
        for (int i = 0; i < 3; i++) spots[i].inventorySpotIndex = i;
        spots[0].CurrentItem = mine;
        // Spot 1 is inactive, and only spot 0 is in the inventory.
        spots[1].gameObject.SetActive(false);
        inventory.inventorySpots[0] = spots[0];

        // State 2 for an item in the local player's own spot is refused.
        Rpc(players[0], mine.GetComponent<PhotonView>(), "RPC_UpdateItemState", 2, 0, 102);
        Assert.Equal(0, Ran("ItemEquippable.RPC_UpdateItemState"));
        // Even though the call was refused, the inventory now holds all three spots, including the
        // inactive one, because the skipped slots were registered.
        Assert.Equal(spots, inventory.inventorySpots);

        Rpc(players[0], other.GetComponent<PhotonView>(), "RPC_UpdateItemState", 2, 1, 102);
        Assert.Equal(ItemEquippable.ItemState.Equipped, other.currentState);
        // State 3 on the player's own item is not refused, which brings the count to 2.
        Rpc(players[0], mine.GetComponent<PhotonView>(), "RPC_UpdateItemState", 3, -1, -1);
        Assert.Equal(2, Ran("ItemEquippable.RPC_UpdateItemState"));

        inventory.inventorySpots[2] = null;
        // UpdateLevel registers the cleared slot again.
        RunManager.instance.UpdateLevel("Level - Manor", 1, false);
        Assert.Same(spots[2], inventory.inventorySpots[2]);
    }
}
