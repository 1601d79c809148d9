using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using RepoLateJoin.Core;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RepoLateJoin.Tests;

public class CrashGuardTests : PluginTest
{
    private static PlayerVoiceChat Chat(int viewId, int owner)
    {
        var chat = Networked<PlayerVoiceChat>(viewId, owner);
        chat.speaker = chat.gameObject.AddComponent<Speaker>();
        chat.isTalking = true;
        RunManager.instance.voiceChats.Add(chat);
        return chat;
    }

    private static RemoteVoiceLink Stream(int viewId, int player, int voice)
        => new RemoteVoiceLink(new VoiceInfo { UserData = viewId }, player, voice, 0);

    private static void Boom() => throw new InvalidOperationException("boom");

    // Runs call with the game method's body made to throw another exception; the guard must let it out.
    private static void OtherExceptionPropagates(Type type, string method, Action call)
    {
        var harmony = new Harmony("tests.crashguards");
        var original = AccessTools.Method(type, method);
        harmony.Patch(original, prefix: new HarmonyMethod(typeof(CrashGuardTests), nameof(Boom)));
        try { Assert.Throws<InvalidOperationException>(call); }
        finally { harmony.Unpatch(original, HarmonyPatchType.Prefix, harmony.Id); }
    }

    // Voice watchdog: a silent linked speaker of a talking player gets the newest stream of the same sender after 4 s.
    [Fact]
    public void SilentSpeakerGetsNewestStreamOfSameSender()
    {
        World(LevelManor, players: 3);
        var client = Make<PunVoiceClient>();
        var chat = Chat(301, 2);
        var old = Stream(301, 2, 1);
        var newest = Stream(301, 2, 2);
        chat.speaker.Link(old);
        chat.speaker.IsPlaying = false;
        client.cachedRemoteVoices.AddRange(new[] { old, newest, Stream(301, 3, 3), Stream(302, 2, 4) });
        Loop.Seconds(3);
        Assert.Same(old, chat.speaker.RemoteVoice);
        Loop.Seconds(2);
        Assert.Same(newest, chat.speaker.RemoteVoice);
        Assert.True(LoggedLine("Voice: P2's voice had no sound for 4 s while talking; linked the current voice stream."));
    }

    // Voice watchdog: with no newer stream the playback restarts, and the next repair waits 20 s.
    [Fact]
    public void RepairRestartsPlaybackThenWaitsCooldown()
    {
        World(LevelManor, players: 2);
        var client = Make<PunVoiceClient>();
        var chat = Chat(303, 2);
        var only = Stream(303, 2, 1);
        chat.speaker.Link(only);
        client.cachedRemoteVoices.Add(only);
        chat.speaker.IsPlaying = false;
        Loop.Seconds(5);
        Assert.True(chat.speaker.IsPlaying);
        Assert.True(LoggedLine("restarted its playback"));
        chat.speaker.IsPlaying = false;
        Loop.Seconds(14);
        Assert.False(chat.speaker.IsPlaying);
        Loop.Seconds(7);
        Assert.True(chat.speaker.IsPlaying);
    }

    // Voice watchdog: sound or silence resets the count; an own voice counts only in echo mode while transmitting.
    [Fact]
    public void SoundOrSilenceResetsCountAndOwnVoiceNeedsEcho()
    {
        World(LevelManor, players: 2);
        Make<PunVoiceClient>();
        var chat = Chat(305, 2);
        chat.speaker.Link(Stream(305, 2, 1));
        chat.speaker.IsPlaying = false;
        Loop.Seconds(3);
        chat.speaker.IsPlaying = true;
        Loop.Seconds(1);
        chat.speaker.IsPlaying = false;
        Loop.Seconds(3);
        chat.isTalking = false;
        Loop.Seconds(1);
        chat.isTalking = true;
        Loop.Seconds(3);
        Assert.False(chat.speaker.IsPlaying);

        var own = Chat(306, 1);
        var recorder = own.recorder = own.gameObject.AddComponent<Recorder>();
        own.speaker.Link(Stream(306, 1, 2));
        own.speaker.IsPlaying = false;
        recorder.IsCurrentlyTransmitting = true;
        Loop.Seconds(5);
        Assert.False(own.speaker.IsPlaying);
        recorder.DebugEchoMode = true;
        recorder.IsCurrentlyTransmitting = false;
        Loop.Seconds(5);
        Assert.False(own.speaker.IsPlaying);
        recorder.IsCurrentlyTransmitting = true;
        Loop.Seconds(5);
        Assert.True(own.speaker.IsPlaying);
    }

    // Voice relink: while a stream arrives, a new stream of the same player replaces the held one; otherwise Link refuses.
    [Fact]
    public void ArrivingStreamOfSamePlayerReplacesHeldOne()
    {
        World(LevelManor, players: 3);
        var client = Make<PunVoiceClient>();
        var chat = Chat(307, 2);
        var old = Stream(307, 2, 1);
        chat.speaker.Link(old);
        client.OnRemoteVoiceInfo(0, 3, 5, new VoiceInfo { UserData = 307 });
        Assert.Same(old, chat.speaker.RemoteVoice);
        client.OnRemoteVoiceInfo(0, 2, 6, new VoiceInfo { UserData = 307 });
        Assert.Equal(6, chat.speaker.RemoteVoice.VoiceId);
        Assert.False(chat.speaker.Link(Stream(307, 2, 9)));
        Assert.Equal(6, chat.speaker.RemoteVoice.VoiceId);
    }

    // Enemy awareness: enabled enemies get every player's view id, and an avatar waking later reaches them all.
    [Fact]
    public void EnemiesLearnEveryPlayerAndLateAvatars()
    {
        var p = World(LevelManor, players: 3);
        Avatar(p[0], 401);
        Avatar(p[1], 402);
        var screen = Make<EnemyOnScreen>();
        var vision = Make<EnemyVision>();
        Assert.Equal(new[] { 401, 402 }, screen.OnScreenPlayer.Keys.OrderBy(k => k));
        Assert.Equal(new[] { 401, 402 }, vision.VisionTriggered.Keys.OrderBy(k => k));
        Avatar(p[2], 403);
        Assert.Contains(403, screen.OnScreenPlayer.Keys);
        Assert.Contains(403, vision.VisionTriggered.Keys);
    }

    // Enemy awareness: GetOnScreen for a player the enemy does not know adds that player first.
    [Fact]
    public void GetOnScreenAddsUnknownPlayer()
    {
        var p = World(LevelManor, players: 2);
        var screen = Make<EnemyOnScreen>();
        var late = Avatar(p[1], 0);
        late.photonView.ViewID = 404;
        Assert.False(screen.GetOnScreen(late));
        Assert.True(screen.OnScreenPlayer.ContainsKey(404));
    }

    // Enemy awareness: with the plug-in off enemies are only tracked, and reached once it is back on.
    [Fact]
    public void PluginOffEnemiesOnlyTracked()
    {
        var p = World(LevelManor, players: 3);
        Avatar(p[0], 411);
        ModConfig.Enabled.Value = false;
        var screen = Make<EnemyOnScreen>();
        var vision = Make<EnemyVision>();
        Avatar(p[1], 412);
        Assert.Empty(screen.OnScreenPlayer);
        Assert.Empty(vision.VisionTriggered);
        ModConfig.Enabled.Value = true;
        Avatar(p[2], 413);
        Assert.Equal(3, screen.OnScreenPlayer.Count);
        Assert.Equal(3, vision.VisionTriggered.Count);
    }

    // Death head: a colour update throwing is swallowed while on, passed on while off.
    [Fact]
    public void DeathHeadColourErrorSwallowedOnlyWhileOn()
    {
        var head = Make<PlayerDeathHead>();
        head.UpdateParticleColors();
        ModConfig.Enabled.Value = false;
        Assert.Throws<NullReferenceException>(head.UpdateParticleColors);
    }

    // Death effects: colours that cannot be read give white at 0 and gray at 1.
    [Fact]
    public void DeathColoursFallBackToWhiteAndGray()
    {
        var keys = Make<PlayerDeathEffects>().GetColors();
        Assert.Equal(new[] { (Color.white, 0f), (Color.gray, 1f) }, keys.Select(k => (k.color, k.time)));
    }

    // Steam id wait, host: avatar, grabber, tumble and death head start their bodies once the id is there.
    [Fact]
    public void HostCoroutinesWaitForSteamId()
    {
        var p = World(LevelManor, players: 2);
        var avatar = Avatar(p[1], 501);
        avatar.steamID = null;
        Make<PhysGrabber>().playerAvatar = avatar;
        Make<PlayerTumble>().playerAvatar = avatar;
        Make<PlayerDeathHead>().playerAvatar = avatar;
        var bodies = new[] { "PlayerAvatar.LateStart", "PhysGrabber.LateStart", "PlayerTumble.Setup", "PlayerDeathHead.Setup" };
        Loop.Seconds(2);
        Assert.Empty(Calls.Made.Intersect(bodies));
        avatar.steamID = p[1].UserId;
        Loop.Seconds(0.3f);
        Assert.All(bodies, b => Assert.Equal(1, Calls.Count(b)));
    }

    // Steam id wait, client: tumble and death head start at once; the avatar's body starts after 10 s without an id.
    [Fact]
    public void ClientWaitsOnlyForAvatarAndAtMostTenSeconds()
    {
        var p = World(LevelManor, host: false, players: 2);
        var avatar = Avatar(p[0], 502);
        avatar.steamID = null;
        Make<PlayerTumble>().playerAvatar = avatar;
        Make<PlayerDeathHead>().playerAvatar = avatar;
        Loop.Frame();
        Assert.Equal(1, Calls.Count("PlayerTumble.Setup"));
        Assert.Equal(1, Calls.Count("PlayerDeathHead.Setup"));
        Loop.Seconds(9.5f);
        Assert.Equal(0, Calls.Count("PlayerAvatar.LateStart"));
        Loop.Seconds(1);
        Assert.Equal(1, Calls.Count("PlayerAvatar.LateStart"));
    }

    // Voice mixer: ToggleMixer is skipped while the audio source is missing, and runs once it is there.
    [Fact]
    public void ToggleMixerSkippedWithoutAudioSource()
    {
        var chat = Make<PlayerVoiceChat>();
        chat.ToggleMixer(true, false);
        Assert.Equal(0, Calls.Count("PlayerVoiceChat.ToggleMixer"));
        chat.audioSource = chat.gameObject.AddComponent<AudioSource>();
        chat.ToggleMixer(true, false);
        Assert.Equal(1, Calls.Count("PlayerVoiceChat.ToggleMixer"));
    }

    // Voice start: a voice claimed by an avatar gets ToggleMixer after Start; unclaimed or menu voices do not.
    [Fact]
    public void ClaimedVoiceTogglesMixerAfterStart()
    {
        var p = World(LevelManor, players: 2);
        PlayerVoiceChat Voice(PlayerAvatar owner)
        {
            var chat = Make<PlayerVoiceChat>();
            chat.audioSource = chat.gameObject.AddComponent<AudioSource>();
            chat.playerAvatar = owner;
            return chat;
        }
        var avatar = Avatar(p[1], 511);
        Voice(avatar);
        Voice(null);
        Loop.Frame();
        Assert.Equal(2, Calls.Count("PlayerVoiceChat.Start"));
        Assert.Equal(1, Calls.Count("PlayerVoiceChat.ToggleMixer"));
        RunManager.instance.levelCurrent = LevelMenu;
        Voice(avatar);
        Loop.Frame();
        Assert.Equal(3, Calls.Count("PlayerVoiceChat.Start"));
        Assert.Equal(1, Calls.Count("PlayerVoiceChat.ToggleMixer"));
    }

    // Balloons: removal only for a key still there; spawning skipped while that key's balloon exists.
    [Fact]
    public void BalloonRpcsFollowExistingBalloons()
    {
        var p = World(LevelManor, host: false, players: 2);
        var boy = Networked<EnemyBirthdayBoy>(601, 1);
        var view = boy.GetComponent<PhotonView>();
        var key = new Vector3(1, 2, 3);
        Rpc(p[0], view, "RemoveBalloonRPC", key);
        Rpc(p[0], view, "SpawnBalloonRPC", key, key, Vector3.one, 1f);
        Rpc(p[0], view, "SpawnBalloonRPC", key, key, Vector3.one, 1f);
        Assert.Equal(0, Calls.Count("EnemyBirthdayBoy.RemoveBalloonRPC"));
        Assert.Equal(1, Calls.Count("EnemyBirthdayBoy.SpawnBalloonRPC"));
        Object.Destroy(boy.balloons[key]);
        Rpc(p[0], view, "SpawnBalloonRPC", key, key, Vector3.one, 1f);
        Assert.Equal(2, Calls.Count("EnemyBirthdayBoy.SpawnBalloonRPC"));
        Assert.True(boy.balloons[key] != null);
        Rpc(p[0], view, "RemoveBalloonRPC", key);
        Assert.Equal(1, Calls.Count("EnemyBirthdayBoy.RemoveBalloonRPC"));
        Assert.Empty(boy.balloons);
    }

    // Level points: after generation a connecting point links once to near points facing it; before generation none.
    [Fact]
    public void LevelPointsLinkToFacingNeighboursAfterGeneration()
    {
        World(LevelManor);
        LevelPoint Point(float x, float z, float yaw, bool connect = true)
        {
            var point = Make<LevelPoint>();
            point.ModuleConnect = connect;
            point.transform.position = new Vector3(x, 0, z);
            point.transform.rotation = Quaternion.Euler(0, yaw, 0);
            return point;
        }
        LevelGenerator.Instance.Generated = false;
        var early = Point(100, 0, 0);
        var earlyPair = Point(100, 10, 180);
        Loop.Frames(2);
        LevelGenerator.Instance.Generated = true;
        var a = Point(0, 0, 0);
        var b = Point(0, 10, 180);
        var far = Point(0, 15, 180);
        var side = Point(3, 8, 270);
        var behind = Point(0, -5, 180);
        var plain = Point(0, 5, 180, connect: false);
        Loop.Frames(3);
        a.Start();
        Loop.Frames(2);
        Assert.Equal(new[] { b }, a.ConnectedPoints);
        Assert.Equal(new[] { a }, b.ConnectedPoints);
        Assert.All(new[] { early, earlyPair, far, side, behind, plain }, pt => Assert.Empty(pt.ConnectedPoints));
    }

    // Lights: an error in either activation pass is swallowed while on, passed on while off.
    [Fact]
    public void LightPassErrorsSwallowedOnlyWhileOn()
    {
        var lights = Make<LightManager>();
        lights.lights.Add(null);
        lights.emissions.Add(null);
        lights.HandleLightActivation();
        lights.HandleEmissionActivation();
        ModConfig.Enabled.Value = false;
        Assert.Throws<NullReferenceException>(lights.HandleEmissionActivation);
    }

    // Level generation: a missing singleplayerPool field is swallowed; any other error still propagates.
    [Fact]
    public void SingleplayerPoolMissSwallowedOthersPropagate()
    {
        Make<RunManager>();
        var generator = Make<LevelGenerator>();
        generator.Start();
        Assert.Equal(1, Calls.Count("LevelGenerator.Start"));
        RunManager.instance = null;
        Assert.Throws<NullReferenceException>(generator.Start);
    }

    // Torn-down players: null and missing references in the seven methods are swallowed; other errors propagate.
    [Fact]
    public void TornDownPlayerMethodsSwallowMissingReferences()
    {
        var p = World(LevelManor, players: 2);
        var gone = Avatar(p[1], 521);
        Object.Destroy(gone.gameObject);
        var eyes = Make<PlayerEyes>();
        eyes.LookAtTransform();
        eyes.ClosestPhysGrabPoint();
        Make<PhysGrabBeam>().DrawCurve();
        var grabber = Make<PhysGrabber>();
        grabber.ObjectTurning();
        grabber.OverrideDisableGrabLookAt();
        var wings = Make<ItemUpgradePlayerTumbleWingsLogic>();
        wings.playerAvatar = gone;
        wings.FixedUpdate();
        var attack = Make<SlowWalkerAttack>();
        attack.suckInList.Add(gone);
        attack.SuckInListPlayerUpdate();
        Assert.Equal(7, Calls.Made.Count(c => c != "GameManager.Awake"));
        OtherExceptionPropagates(typeof(PlayerEyes), "LookAtTransform", eyes.LookAtTransform);
    }

    // Spectate: a failing StopSpectate is finished by destroying the pivot and the camera; a clean one is left alone.
    [Fact]
    public void FailingStopSpectateDestroysPivotAndCamera()
    {
        var p = World(LevelManor, players: 2);
        SpectateCamera Camera(out GameObject pivot)
        {
            var cam = Make<SpectateCamera>();
            pivot = new GameObject("Pivot");
            cam.normalTransformPivot = pivot.transform;
            return cam;
        }
        var broken = Camera(out var brokenPivot);
        broken.StopSpectate();
        Assert.True(brokenPivot == null && broken == null);
        var clean = Camera(out var cleanPivot);
        clean.player = Avatar(p[1], 531);
        clean.StopSpectate();
        Assert.True(cleanPivot != null && clean == null);
        Assert.Same(clean.player.transform, cleanPivot.transform.parent);
    }

    // Revive item: a destroyed target is cleared in Update and FixedUpdate, and the host tells everyone; a live one stays.
    [Fact]
    public void ReviveItemDropsDestroyedTarget()
    {
        var p = World(LevelManor, players: 2);
        var item = Networked<ItemReviveItem>(701);
        var target = Avatar(p[1], 702);
        item.playerTarget = target;
        item.hasTarget = true;
        item.Update();
        Assert.True(item.hasTarget && item.playerTarget == target);
        Object.Destroy(target.gameObject);
        item.Update();
        Assert.False(item.hasTarget);
        Assert.True(item.playerTarget is null);
        item.playerTarget = target;
        item.hasTarget = true;
        item.FixedUpdate();
        Assert.False(item.hasTarget);
        var sent = PhotonNetwork.Outbox.Where(s => s.Name == "UpdatePlayerTargetRPC").ToList();
        Assert.Equal(2, sent.Count);
        Assert.All(sent, s => Assert.True(s.RpcTarget == RpcTarget.All && s.ViewId == 701 && (int)s.Args[0] == -1));
    }

    // Static grab object: grabbers that are gone or have no grab point are dropped before Update.
    [Fact]
    public void StaticGrabDropsGoneGrabbers()
    {
        var gone = Make<PhysGrabber>();
        Object.Destroy(gone.gameObject);
        var ok = Make<PhysGrabber>();
        ok.physGrabPoint = new GameObject("Point").transform;
        var obj = Make<StaticGrabObject>();
        obj.playerGrabbing.AddRange(new[] { gone, Make<PhysGrabber>(), ok });
        obj.Update();
        Assert.Equal(new[] { ok }, obj.playerGrabbing);
    }

    // Grab object: grabbers that are gone or lost their avatar are dropped before the manipulation.
    [Fact]
    public void GrabObjectDropsGrabbersWithoutAvatar()
    {
        var p = World(LevelManor, players: 3);
        var gone = Make<PhysGrabber>();
        Object.Destroy(gone.gameObject);
        var lost = Make<PhysGrabber>();
        lost.playerAvatar = Avatar(p[2], 541);
        Object.Destroy(lost.playerAvatar.gameObject);
        var ok = Make<PhysGrabber>();
        ok.playerAvatar = Avatar(p[1], 542);
        var obj = Make<PhysGrabObject>();
        obj.playerGrabbing.AddRange(new[] { gone, lost, ok });
        obj.PhysicsGrabbingManipulation();
        Assert.Equal(new[] { ok }, obj.playerGrabbing);
        Assert.Equal(1, Calls.Count("PhysGrabObject.PhysicsGrabbingManipulation"));
    }

    // Avatar wake: a grabber on the avatar's object gets the avatar's view and the avatar when it lacks them.
    [Fact]
    public void AvatarGivesGrabberItsViewAndItself()
    {
        var p = World(LevelManor, players: 3);
        var go = new GameObject("Player");
        var grabber = go.AddComponent<PhysGrabber>();
        var view = go.AddComponent<PhotonView>();
        view.ViewID = 551;
        view.OwnerActorNr = 2;
        var avatar = go.AddComponent<PlayerAvatar>();
        Assert.Same(view, grabber.photonView);
        Assert.Same(avatar, grabber.playerAvatar);
        var other = Avatar(p[2], 552);
        var held = Make<PhysGrabber>("Held");
        held.playerAvatar = other;
        held.gameObject.AddComponent<PlayerAvatar>();
        Assert.Same(other, held.playerAvatar);
    }

    // Health: an update without avatar is skipped, except a menu avatar's, which takes the local avatar and runs.
    [Fact]
    public void HealthUpdateWaitsForAvatar()
    {
        var p = World(LevelManor, players: 2);
        PlayerAvatar.instance = null;
        var health = Make<PlayerHealth>();
        var menu = Make<PlayerHealth>();
        menu.isMenuAvatar = true;
        health.Update();
        menu.Update();
        var local = Avatar(p[0], 561);
        health.Update();
        menu.Update();
        Assert.Equal(1, Calls.Count("PlayerHealth.Update"));
        Assert.Same(local, menu.playerAvatar);
        Assert.True(health.playerAvatar is null);
    }

    // Environment: ambient light and fog passes are skipped while the controller has no avatar.
    [Fact]
    public void AmbientAndFogSkippedWithoutAvatar()
    {
        var p = World(LevelManor, players: 2);
        var env = Make<EnvironmentDirector>();
        var controller = Make<PlayerController>();
        env.AmbientLightLogic();
        env.FogLogic();
        Assert.DoesNotContain(Calls.Made, c => c.StartsWith("EnvironmentDirector"));
        controller.playerAvatarScript = Avatar(p[0], 571);
        env.AmbientLightLogic();
        env.FogLogic();
        Assert.Equal(2, Calls.Made.Count(c => c.StartsWith("EnvironmentDirector")));
    }

    // Unity log: the kinematic velocity and negative box size warnings are kept out; others reach the log.
    [Fact]
    public void KnownUnityWarningsKeptOutOfLog()
    {
        Debug.LogWarning("Setting linear velocity of a kinematic body is not supported.");
        Debug.LogWarning("BoxCollider does not support negative scale or size.");
        Debug.LogWarning("Some other warning");
        Assert.Equal(new[] { "[Warning:Unity Log] Some other warning" }, Logged);
    }

    // Name tags: no check without a main camera; with one, its errors are swallowed and a tagless player gets a tag after 5 s.
    [Fact]
    public void NameCheckerGuardsAndGivesMissingTag()
    {
        var p = World(LevelManor, players: 2);
        Make<WorldSpaceUIParent>();
        Avatar(p[0], 581);
        var other = Avatar(p[1], 582);
        Make<PlayerNameChecker>();
        Loop.Seconds(2);
        Assert.Equal(0, Calls.Count("PlayerNameChecker.Update"));
        new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        Loop.Seconds(4.9f);
        Assert.True(Calls.Count("PlayerNameChecker.Update") > 90);
        Assert.Equal(0, Calls.Count("WorldSpaceUIParent.PlayerName"));
        Loop.Seconds(2.2f);
        Assert.Equal(1, Calls.Count("WorldSpaceUIParent.PlayerName"));
        Assert.True(other.worldSpaceUIPlayerName != null);
        Assert.DoesNotContain(Logged, l => l.Contains("Exception"));
        var checker = Object.FindObjectOfType<PlayerNameChecker>();
        OtherExceptionPropagates(typeof(PlayerNameChecker), "Update", checker.Update);
    }

    // Spewer mouth: once its enemy is gone, the error is swallowed and the jaw parts and mouth are destroyed.
    [Fact]
    public void SpewerMouthRemovedOnceEnemyGone()
    {
        var enemy = Make<EnemySlowMouth>();
        var mouth = Make<EnemySlowMouthAttached>();
        mouth.enemySlowMouth = enemy;
        var parts = new[] { "Top", "Bottom", "Parent" }.Select(n => new GameObject(n).transform).ToArray();
        (mouth.otherTopJawTransform, mouth.otherBotJawTransform, mouth.localParentTransform) = (parts[0], parts[1], parts[2]);
        mouth.Update();
        Assert.True(mouth != null && parts.All(t => t != null));
        Object.Destroy(enemy.gameObject);
        mouth.Update();
        Assert.True(mouth == null && parts.All(t => t == null));
        var kept = Make<EnemySlowMouthAttached>();
        kept.enemySlowMouth = Make<EnemySlowMouth>();
        OtherExceptionPropagates(typeof(EnemySlowMouthAttached), "Update", kept.Update);
        Assert.True(kept != null);
    }

    // Oogly: ceiling roam treats a missing level point as not in the start room and reads a present point's flag.
    [Fact]
    public void OoglyCeilingRoamCopesWithoutLevelPoint()
    {
        var oogly = Make<EnemyOogly>();
        oogly.leavingStartRoom = true;
        oogly.StateCeilingRoam();
        Assert.False(oogly.leavingStartRoom);
        oogly.currentLevelPoint = Make<LevelPoint>();
        oogly.currentLevelPoint.inStartRoom = true;
        oogly.StateCeilingRoam();
        Assert.True(oogly.leavingStartRoom);
    }

    // Gumball: short hypnosis lists grow per player with false flags and an inactive, initialised line at the eye.
    [Fact]
    public void GumballListsGrowForLatePlayers()
    {
        var p = World(LevelManor, players: 3);
        var avatars = p.Select((player, i) =>
        {
            var avatar = Avatar(player, 591 + i);
            avatar.localCamera = new GameObject("Eye").AddComponent<PlayerLocalCamera>();
            avatar.localCamera.transform.position = new Vector3(i, 1.6f, 2);
            return avatar;
        }).ToArray();
        var gum = Make<GumballValuable>();
        gum.hypnosisLine = new GameObject("Line");
        gum.hypnosisLine.AddComponent<EyeLines>();
        gum.HypnosisLinesParenTransform = new GameObject("Lines").transform;
        gum.hypnosisLines.Add(new GameObject("Line0"));
        gum.playerInSight.Add(true);
        gum.previouslySeenList.Add(false);
        gum.UpdateHypnosisLinesList();
        Assert.Equal(new[] { true, false, false }, gum.playerInSight);
        Assert.Equal(new[] { false, false, false }, gum.previouslySeenList);
        Assert.Equal(3, gum.hypnosisLines.Count);
        for (int i = 1; i < 3; i++)
        {
            var line = gum.hypnosisLines[i];
            Assert.Same(avatars[i], line.GetComponent<EyeLines>().playerAvatar);
            Assert.Same(gum.HypnosisLinesParenTransform, line.transform.parent);
            Assert.Equal(avatars[i].localCamera.transform.position, line.transform.position);
        }
        ModConfig.Enabled.Value = false;
        var bare = Make<GumballValuable>();
        bare.hypnosisLine = gum.hypnosisLine;
        Assert.Throws<ArgumentOutOfRangeException>(bare.UpdateHypnosisLinesList);
    }
}
