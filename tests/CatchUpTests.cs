/*
 * Checks how a player who joins after the run has started is caught up. Level builds a two-member
 * run holding one networked object for each kind of state that is re-sent, and Enter puts the
 * joiner in the room and fires the room-entered callback. Each test then advances simulated time
 * with Loop.Seconds and inspects the traffic. Show turns the messages addressed to one actor into
 * a single line, so one string comparison checks both what was sent and its order. Other tests
 * cover a join before the run, a joiner who never gets an avatar, one who leaves while loading,
 * the greeting handshake on event 173, and the end-of-level outro wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Join;
using UnityEngine;
using Xunit;

namespace RepoLateJoin.Tests;

public class CatchUpTests : PluginTest
{
    /// <summary>
    /// Level creates one object per name, looked up in the assembly that holds FanTrap. Each gets
    /// view id 60 plus its index, so the 13 names use views 60 to 72.
    /// </summary>
    private static readonly string[] StateTypes = { "ItemValuableBox", "FanTrap", "ValuableEgg", "BlenderValuable", "CrystalBallValuable",
        "FlamethrowerValuable", "IceSawValuable", "FireExtinguisherValuable", "ScreamDollValuable", "JackhammerValuable",
        "TrafficLightValuable", "ValuableWizardTimeGlass", "ValuableArcticSnowBike" };

    /// <summary>
    /// Example: an RPC named SyncHaul on view 6 reads "SyncHaul@6", event 200 reads "E200", and an
    /// ownership message whose content is the int array {20,1,21,1} reads "Own20,1,21,1". Any other
    /// kind shows as its Kind, as "ResetSerialize" does.
    /// </summary>
    private static string Show(IEnumerable<Sent> sent) => string.Join(" ", sent.Select(s =>
        s.Kind == "RPC" ? s.Name + "@" + s.ViewId : s.Kind == "Event" ? "E" + s.Code
        : s.Kind == "Ownership" ? "Own" + string.Join(",", (int[])s.Content) : s.Kind));

    /// <summary>
    /// SetParent without a flag keeps the world position, so the child stays where Make put it.
    /// </summary>
    private static T Child<T>(Component parent) where T : Component
    {
        var c = Make<T>();
        c.transform.SetParent(parent.transform);
        return c;
    }

    /// <summary>
    /// Uses three consecutive view ids: the avatar at id, its death head at id + 1 and voice chat
    /// at id + 2. For id 10 the expected line names SetupRPC@11, UpdateHealthRPC@10 and
    /// SetupColorsRPC@11, the colours coming from the death head's {1, 2}.
    /// </summary>
    private static PlayerAvatar Member(Player p, int id)
    {
        var a = Avatar(p, id);
        a.voiceChat = Networked<PlayerVoiceChat>(id + 2, p.ActorNumber);
        a.playerDeathHead = Networked<PlayerDeathHead>(id + 1, p.ActorNumber);
        a.playerDeathHead.playerAvatar = a;
        (a.playerDeathHead.playerCosmetics = a.playerDeathHead.gameObject.AddComponent<PlayerCosmetics>()).colorsEquipped = new[] { 1, 2 };
        (a.playerHealth = a.gameObject.AddComponent<PlayerHealth>()).playerAvatar = a;
        a.playerHealth.health = 80;
        return a;
    }

    /// <summary>
    /// In Level, 42 is given owner 20 and 43 owner 99 plus a PhysGrabObject. The first test expects
    /// RPC_UpdateItemState for 43 in the outbox with target All as well as in the joiner's list.
    /// </summary>
    private static ItemEquippable Equip(int id, int owner)
    {
        var e = Networked<ItemEquippable>(id);
        e.currentState = ItemEquippable.ItemState.Equipped;
        e.ownerPlayerId = owner;
        return e;
    }

    /// <summary>Host, a second player (dead) and one object of each kind the catch-up sends for; returns the joiner, not yet in the room.</summary>
    private static Player Level(Level level, int joiner)
    {
        // Cleared first so that state held by the static LevelStateSync from an earlier test
        // cannot add to or reorder the expected messages.
        LevelStateSync.Clear();
        var p = World(level, players: 2);
        Member(p[0], 10);
        // The dead second member is what yields PlayerDeathRPC@20 in the expected line.
        Member(p[1], 20).deadSet = true;
        var module = Networked<Module>(5);
        // A set-up module at view 5 with an explored room volume and a prop switch. The expected
        // line carries ModuleConnectionSetRPC@5 near its start and VolumesAndSwitchSetupRPC@4, the
        // valuable director's view, further on.
        module.SetupDone = module.ConnectingTop = true;
        Child<RoomVolume>(module).Explored = true;
        var sw = Child<ValuablePropSwitch>(module);
        (sw.PropParent = new GameObject("Prop")).transform.SetParent(sw.transform);
        Networked<ValuableDirector>(4);
        Networked<PunManager>(6);
        // StatsManager and ShopManager are plain components without a view. Messages such as
        // SyncHaul and UpdateShoppingCostRPC are addressed to view 6, the PunManager.
        Make<StatsManager>().dictionaryOfDictionaries["runStats"] = new Dictionary<string, int> { ["level"] = 3 };
        var round = Networked<RoundDirector>(7);
        round.haulGoal = 500;
        Make<ShopManager>().totalCost = 50;
        // A completed extraction point with a fetched haul goal, listed in the round director's
        // extraction points. It shows up as HaulGoalSetRPC@8 and StateSetRPC@8 plus
        // ExtractionPointsUnlockRPC@7.
        var point = Networked<ExtractionPoint>(8);
        point.currentState = ExtractionPoint.State.Complete;
        point.haulGoal = 100;
        point.haulGoalFetched = true;
        round.extractionPointList.Add(point.gameObject);
        var screen = Networked<TruckScreenText>(9);
        screen.started = true;
        screen.currentPageIndex = 2;
        var item = Networked<ItemAttributes>(40);
        item.instanceName = "Item A";
        item.value = 30;
        Networked<ItemBattery>(41).batteryLifeInt = 3;
        Equip(42, 20);
        Equip(43, 99).gameObject.AddComponent<PhysGrabObject>();
        var v = Networked<ValuableObject>(44);
        v.dollarValueSet = v.discovered = true;
        v.dollarValueCurrent = 120;
        round.dollarHaulList.Add(v.gameObject);
        // Destroyed before the joiner arrives. The first test expects event 200 to the joiner with
        // 45 under key 0 and the RPC name under key 3.
        var gone = Networked<PhysGrabObject>(45);
        gone.photonView.InstantiationId = 46;
        gone.DestroyPhysGrabObjectRPC();
        var hinge = Networked<PhysGrabHinge>(47);
        hinge.broken = hinge.dead = true;
        Networked<EnemyParent>(48).Spawned = true;
        Networked<CosmeticWorldObject>(50);
        Networked<UpgradeStand>(51).isBroken = true;
        Networked<ShopKeycardDoor>(52).currentState = ShopKeycardDoor.State.Unlocked;
        var station = Networked<ChargingStation>(53);
        station.lastSentSegment = 3;
        station.isCharging = true;
        Networked<ItemMelee>(54).gameObject.AddComponent<PhysGrabObject>();
        Networked<ItemMine>(55).state = ItemMine.States.Armed;
        Networked<FlatScreenTV>(56);
        Networked<ItemVehicle>(57).currentDestructionStateIndex = 1;
        // Enum.ToObject sets currentState to the member whose underlying value is 1, whatever each
        // enum names it, so the same loop serves every type.
        for (int i = 0; i < StateTypes.Length; i++)
        {
            var go = new GameObject(StateTypes[i]);
            go.AddComponent<PhotonView>().ViewID = 60 + i;
            var c = go.AddComponent(typeof(FanTrap).Assembly.GetType(StateTypes[i]));
            var f = c.GetType().GetField("currentState");
            f.SetValue(c, Enum.ToObject(f.FieldType, 1));
        }
        // Two balloon placements and one balloon keyed by Vector3.one give
        // SyncBalloonPlacementsRPC@73 and SpawnBalloonRPC@73.
        var boy = Networked<EnemyBirthdayBoy>(73);
        boy.balloonPlacements = new List<int> { 1, 2 };
        var balloon = Make<BirthdayBoyBalloon>();
        balloon.moveTransform = balloon.transform;
        boy.balloons[Vector3.one] = balloon.gameObject;
        // Returned outside the room; Enter adds it. The actor number doubles as the digits of the
        // name, so joiner 31 is "P31".
        return new Player(joiner, "P" + joiner, "765611980000000" + joiner);
    }

    /// <summary>
    /// The player is added to the room before the callback runs, so the callback already finds them
    /// among the room's players.
    /// </summary>
    private static void Enter(Player joiner)
    {
        PhotonNetwork.CurrentRoom.AddPlayer(joiner);
        NetworkManager.instance.OnPlayerEnteredRoom(joiner);
    }

    /// <summary>
    /// The avatar is destroyed first, which in these stubs takes effect within the call. Only then
    /// is the player removed from the room and the left-room callback run.
    /// </summary>
    private static void Leave(Player player, PlayerAvatar avatar)
    {
        if (avatar != null) UnityEngine.Object.Destroy(avatar.gameObject);
        PhotonNetwork.CurrentRoom.RemovePlayer(player);
        NetworkManager.instance.OnPlayerLeftRoom(player);
    }

    /// <summary>A mid-run joiner gets, addressed to them alone and in order, every step, part, the snapshot, the rebuild and the vouching; once loaded, their voice is relinked and object states re-sent.</summary>
    [Fact]
    public void LateJoinerIsCaughtUpInOrder()
    {
        // Two seconds pass with no avatar, then the avatar appears and five more seconds pass. The
        // joiner has not yet sent LoadingLevelAnimationCompletedRPC, so they are still listed as
        // loading.
        var joiner = Level(LevelManor, 31);
        Enter(joiner);
        Loop.Seconds(2);
        var avatar = Member(joiner, 30);
        Loop.Seconds(5);
        Assert.Contains(31, JoinQueue.StillLoading());
        Assert.Equal("ReceiveSyncData@6 ModuleConnectionSetRPC@5 ReceiveSyncData@6 SyncHaul@6 UpdateShoppingCostRPC@6 SetItemNameRPC@6 "
            + "BatteryToggleRPC@41 BatteryFullPercentChangeRPC@41 BatteryToggleRPC@41 RPC_UpdateItemState@42 RPC_UpdateItemState@43 "
            + "GetValueRPC@40 DollarValueSetRPC@44 StartRoundRPC@7 ExtractionPointsUnlockRPC@7 HaulGoalSetRPC@8 StateSetRPC@8 "
            + "InitializeTextTypingRPC@9 GotoPageRPC@9 PlayerChatBoxStateUpdateRPC@9 VolumesAndSwitchSetupRPC@4 E200 HingeBreakRPC@47 "
            + "DestroyHingeRPC@47 SpawnRPC@48 DiscoverRPC@44 HealthUpdateRPC@50 SetupRPC@11 SetupRPC@21 SetupRPC@31 UpdateHealthRPC@10 "
            + "PlayerDeathRPC@20 AddToDollarHaulListRPC@44 SetBrokenRPC@51 StateSetRPC@52 ChargingStationSegmentChangedRPC@53 "
            + "StartChargeRPC@53 MeleeBreakRPC@54 StateSetRPC@55 BrokenOrNotRPC@56 ChangeDestructionStateRPC@57 StateSetRPC@60 SetStateRPC@61"
            + string.Concat(Enumerable.Range(63, 10).Select(i => " SetStateRPC@" + i))
            + " SyncBalloonPlacementsRPC@73 SpawnBalloonRPC@73 E172 NavMeshSetupRPC@2 LoadingLevelAnimationCompletedRPC@10 "
            + "UpdateMyPlayerVoiceChat@10 SetupColorsRPC@11 Own20,1,21,1 LoadingLevelAnimationCompletedRPC@20 UpdateMyPlayerVoiceChat@20 "
            + "SetupColorsRPC@21 Own20,2,21,2", Show(SentTo(31)));
        var dead = (ExitGames.Client.Photon.Hashtable)SentTo(31).Single(s => s.Code == 200).Content;
        Assert.Equal((45, "DestroyPhysGrabObjectRPC"), ((int)dead[(byte)0], (string)dead[(byte)3]));
        // Event 172 must carry exactly these two int arrays, matched element by element.
        Assert.Equal(new object[] { new[] { 5, 0 }, new[] { 5, 0, 1 } }, (object[])SentTo(31).Single(s => s.Code == 172).Content);
        Assert.Contains(PhotonNetwork.Outbox, s => s.Name == "RPC_UpdateItemState" && s.RpcTarget == RpcTarget.All && s.ViewId == 43);
        // Voice chat is not relinked while the joiner is still loading.
        Assert.Equal(0, Calls.Count("PlayerAvatar.UpdateMyPlayerVoiceChat"));

        // Both counts are taken before the load-finished RPC, so the later checks see only what
        // that RPC triggers.
        int mark = PhotonNetwork.Outbox.Count, toJoiner = SentTo(31).Count;
        Rpc(joiner, avatar.photonView, "LoadingLevelAnimationCompletedRPC");
        Loop.Seconds(2);
        Assert.DoesNotContain(31, JoinQueue.StillLoading());
        Assert.Equal(1, Calls.Count("PlayerAvatar.UpdateMyPlayerVoiceChat"));
        var after = PhotonNetwork.Outbox.Skip(mark).ToList();
        // Four messages follow: ownership and voice relink messages for avatar 30, then
        // ResetSerialize. The first three go only to actor 2, and the joiner's own count stays
        // unchanged.
        Assert.Equal("Own30,1 UpdateMyPlayerVoiceChat@30 Own30,31 ResetSerialize", Show(after));
        Assert.All(after.Take(3), s => Assert.True(s.OnlyTo(2)));
        Assert.Equal(toJoiner, SentTo(31).Count);
        Assert.True(LoggedLine("Late joiner P31 finished loading"));
    }

    /// <summary>A player entering before the run started is not caught up.</summary>
    [Fact]
    public void PlayerBeforeTheRunGetsNothing()
    {
        // On the lobby menu level nothing is sent even after eight seconds with an avatar, and the
        // joiner is never queued.
        var joiner = Level(LevelLobbyMenu, 32);
        Enter(joiner);
        Member(joiner, 30);
        Loop.Seconds(8);
        Assert.Empty(SentTo(32));
        Assert.DoesNotContain(32, JoinQueue.StillLoading());
    }

    /// <summary>A joiner whose avatar never appears is given up after 180 s with the warning.</summary>
    [Fact]
    public void JoinerWithoutAvatarIsGivenUp()
    {
        var joiner = Level(LevelManor, 33);
        Enter(joiner);
        // At 179 s only the two messages sent before any avatar exists have gone out. At 181 s the
        // joiner has been dropped.
        Loop.Seconds(179);
        Assert.Contains(33, JoinQueue.StillLoading());
        Assert.Equal("ReceiveSyncData@6 ModuleConnectionSetRPC@5", Show(SentTo(33)));
        Loop.Seconds(2);
        Assert.DoesNotContain(33, JoinQueue.StillLoading());
        Assert.True(LoggedLine("Late joiner P33 never spawned within 180 s"));
        // An avatar appearing after the 180 s limit brings no further messages; the count stays at
        // two.
        Member(joiner, 30);
        Loop.Seconds(5);
        Assert.Equal(2, SentTo(33).Count);
    }

    /// <summary>A joiner leaving while loading ends the catch-up and shows Left.</summary>
    [Fact]
    public void JoinerLeavingWhileLoadingEndsTheCatchUp()
    {
        var joiner = Level(LevelManor, 34);
        Enter(joiner);
        Loop.Seconds(2);
        var avatar = Member(joiner, 30);
        // 3.5 s after entering, SyncHaul has already gone out, so the leave falls in the middle of
        // the catch-up.
        Loop.Seconds(1.5f);
        Assert.Contains(SentTo(34), s => s.Name == "SyncHaul");
        Leave(joiner, avatar);
        int sent = SentTo(34).Count;
        // Nothing more reaches the joiner after the leave, and neither the final ResetSerialize
        // nor NavMeshSetupRPC is sent to anyone.
        Loop.Seconds(8);
        Assert.Equal(sent, SentTo(34).Count);
        Assert.DoesNotContain(PhotonNetwork.Outbox, s => s.Kind == "ResetSerialize" || s.Name == "NavMeshSetupRPC");
        Assert.DoesNotContain(34, JoinQueue.StillLoading());
        Assert.True(LoggedLine("Late joiner P34 left before finishing loading"));
        Assert.Contains(GUI.Drawn, d => d.text == "[X] P34: Left");
    }

    /// <summary>The host answers a greeting once per actor, and ignores one from an actor not in the room.</summary>
    [Fact]
    public void HostAnswersHandshakeOncePerActor()
    {
        World(LevelManor);
        var guest = new Player(173, "Guest");
        PhotonNetwork.CurrentRoom.AddPlayer(guest);
        // The greeting is a name, a version string and a flag. The answer must echo it unchanged,
        // to actor 173 only.
        var hello = new object[] { "RepoLateJoin", "2.8.0", true };
        Event(guest, 173, hello);
        var answer = Assert.Single(PhotonNetwork.Outbox);
        Assert.True(answer.Code == 173 && answer.OnlyTo(173));
        Assert.Equal(hello, (object[])answer.Content);
        Assert.True(LoggedLine("Guest is running RepoLateJoin 2.8.0."));
        // A repeat from the same actor, and one from actor 174, who is not in the room, must leave
        // the outbox at the single answer.
        Event(guest, 173, hello);
        Event(new Player(174, "Stranger"), 173, hello);
        Assert.Single(PhotonNetwork.Outbox);
        Assert.False(LoggedLine("Stranger"));
    }

    /// <summary>While restarting, a still-loading joiner's outro is marked done at once, anyone else's after 60 s.</summary>
    [Fact]
    public void LevelEndWaitsForLoadedPlayersOnly()
    {
        var p = World(LevelManor, players: 2);
        Member(p[0], 10).outroDone = true;
        var other = Member(p[1], 20);
        var joiner = new Player(35, "P35");
        Enter(joiner);
        var late = Member(joiner, 30);
        // After 3 s with an avatar but no load-finished RPC, the joiner still counts as loading.
        Loop.Seconds(3);
        var run = RunManager.instance;
        // The first RestartScene runs before restarting is set. The second, with restarting true,
        // marks the loading joiner's outro done at once while the other player's stays unset.
        run.ChangeLevel(true, false);
        run.RestartScene();
        run.restarting = true;
        run.RestartScene();
        Assert.True(late.outroDone);
        Assert.False(other.outroDone);
        Assert.True(LoggedLine("Not waiting for P35 at the end of the level"));
        // After 59 s from the restart the other player is still awaited; after 61 s their outro is
        // marked done and the 60 s warning is logged.
        Loop.Seconds(59);
        run.RestartScene();
        Assert.False(other.outroDone);
        Loop.Seconds(2);
        run.RestartScene();
        Assert.True(other.outroDone);
        Assert.True(LoggedLine("P2 never finished the end-of-level outro within 60 s"));
    }
}
