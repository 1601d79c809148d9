/*
 * Drives the on-screen status overlay and the escape-menu invite button through a simulated loop,
 * then checks what gets drawn or built. Helpers advance time with Loop and read GUI.Drawn, which
 * holds a shadow entry followed by a main entry for each line. So even indexes give plain text,
 * and odd ones carry colour tags. Enter puts a player in the current room before firing the
 * network manager's entered callback. Page builds an escape page whose buttons step 10 px right
 * and 40 px down per slot, and Copies finds the invite clones by name once frames have run.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoLateJoin.Tests;

public class ScreenTests : PluginTest
{
    /// <summary>
    /// Object name given to the invite clone; Copies matches children on it, so a second clone
    /// under the same page would show up as a duplicate.
    /// </summary>
    private const string Copy = "RepoLateJoin_InviteButton";

    /// <summary>
    /// Runs the loop for the given time, then returns the shadow entries' text, which is the line
    /// without colour tags; separate checks look for the tagged main entry.
    /// </summary>
    private static List<string> Seen(float seconds = 0.3f)
    {
        Loop.Seconds(seconds);
        return GUI.Drawn.Where((_, i) => i % 2 == 0).Select(d => d.text).ToList();
    }

    private static Player Enter(int actor, string name)
    {
        Loop.Frame();
        // The user id is a fixed prefix with the actor number appended, so each test actor gets a
        // distinct id.
        var player = new Player(actor, name, "7656119800000" + actor);
        // The player is in the room before the callback fires, so the count already includes them,
        // as the 3/6 line in the corner test expects.
        PhotonNetwork.CurrentRoom.AddPlayer(player);
        NetworkManager.instance.OnPlayerEnteredRoom(player);
        return player;
    }

    private static MenuPageEsc Page(params string[] labels)
    {
        var page = Make<MenuPageEsc>("Menu Page Esc");
        for (int i = 0; i < labels.Length; i++)
        {
            var go = new GameObject("Button " + labels[i], typeof(RectTransform));
            go.transform.SetParent(page.transform, false);
            // Button i sits at (10·i, -40·i), so in a three-button page the third is at (20, -80).
            go.transform.localPosition = new Vector3(10 * i, -40 * i, 0);
            go.AddComponent<MenuButton>().buttonTextString = labels[i];
            go.AddComponent<MenuButtonPopUp>();
            // Each original button records quit when clicked, which lets the invite test prove the
            // clone did not inherit this listener.
            go.AddComponent<Button>().onClick.AddListener(() => Calls.Add("quit"));
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(go.transform, false);
            // The label is set both on MenuButton and on a child TextMeshPro object, so a clone
            // has two texts to rewrite.
            text.AddComponent<TextMeshProUGUI>().text = labels[i];
        }
        return page;
    }

    private static GameObject[] Copies(MenuPageEsc page)
        => page.transform.Cast<Transform>().Where(t => t.name == Copy).Select(t => t.gameObject).ToArray();

    // A joiner's line goes Connecting, Loading, Joined (in green) for 10 s, then disappears.
    [Fact]
    public void JoinLineFollowsAJoinerUntilTenSecondsAfterLoading()
    {
        World(LevelManor);
        var joiner = Enter(8801, "Jo");
        Assert.Equal(new[] { "[X] Jo: Connecting" }, Seen());
        Assert.Contains(GUI.Drawn, d => d.text == "[X] Jo: <color=#FFE8A1>Connecting</color>");
        // Spawning an avatar for the joiner moves the line from Connecting to Loading.
        var avatar = Avatar(joiner, 88011);
        Assert.Equal(new[] { "[X] Jo: Loading" }, Seen());
        // The loading-complete RPC from that avatar's view marks the joiner Joined and starts the
        // 10 s count.
        Rpc(joiner, avatar.photonView, "LoadingLevelAnimationCompletedRPC");
        Assert.Equal(new[] { "[X] Jo: Joined" }, Seen());
        Assert.Contains(GUI.Drawn, d => d.text == "[X] Jo: <color=#A6F2A6>Joined</color>");
        // 0.3 s plus 9.4 s puts this check 9.7 s after Joined, so the line is still shown; one
        // more second passes 10 s and it is gone.
        Assert.Equal(new[] { "[X] Jo: Joined" }, Seen(9.4f));
        Assert.Empty(Seen(1f));
    }

    // A player who answered the handshake is marked [O]; one leaving mid-run reads Left (in red) for 10 s.
    [Fact]
    public void HandshakeMarksThePlayerAndALeaverReadsLeftForTenSeconds()
    {
        World(LevelManor);
        var player = Enter(8802, "Mo");
        // Event 173 carrying the plug-in's name, a version and true is the handshake reply; it
        // turns the marker from [X] to [O].
        Event(player, 173, new object[] { "RepoLateJoin", "2.8.0", true });
        Assert.Equal(new[] { "[O] Mo: Connecting" }, Seen());
        // Removing the player from the room and then raising the left callback turns the line to
        // Left instead of dropping it at once.
        PhotonNetwork.CurrentRoom.RemovePlayer(player);
        NetworkManager.instance.OnPlayerLeftRoom(player);
        Assert.Equal(new[] { "[O] Mo: Left" }, Seen());
        Assert.Contains(GUI.Drawn, d => d.text == "[O] Mo: <color=#FFA8A8>Left</color>");
        Assert.Equal(new[] { "[O] Mo: Left" }, Seen(9.4f));
        Assert.Empty(Seen(1f));
    }

    // Room info reads the count, lobby type, open state (shut or full is Closed) and name.
    [Fact]
    public void RoomInfoReadsCountTypeStateAndName()
    {
        // A non-host client in a two-player room; ShowStatus switches on the three room lines.
        World(LevelManor, host: false, players: 2);
        ModConfig.ShowStatus.Value = true;
        var room = PhotonNetwork.CurrentRoom;
        room.Name = "screens-a";
        room.MaxPlayers = 6;
        // With a server_name property the lobby reads Public and the name line shows that
        // property.
        room.SetCustomProperties(new Hashtable { { "server_name", "Fun Run" } });
        Assert.Equal(new[] { "Players: 2/6", "Room: Public - Open", "Name: Fun Run" }, Seen());
        Assert.Contains(GUI.Drawn, d => d.text == "Room: Public - <color=#A6F2A6>Open</color>");
        // Clearing server_name turns the lobby label to Matchmaking, and the name line falls back
        // to the room name.
        room.SetCustomProperties(new Hashtable { { "server_name", null } });
        room.IsOpen = false;
        Assert.Equal(new[] { "Players: 2/6", "Room: Matchmaking - Closed", "Name: screens-a" }, Seen());
        Assert.Contains(GUI.Drawn, d => d.text == "Room: Matchmaking - <color=#FFA8A8>Closed</color>");
        room.Name = "screens-b";
        room.IsVisible = false;
        room.IsOpen = true;
        // IsOpen is true here, yet 2 of 2 players makes the room full, which reads Closed; the
        // hidden Private room shows Private Game instead of its name.
        room.MaxPlayers = 2;
        GameManager.instance.lobbyType = GameManager.LobbyTypes.Private;
        Assert.Equal(new[] { "Players: 2/2", "Room: Private - Closed", "Name: Private Game" }, Seen());
    }

    // InfoPosition puts the block in each corner of the screen, room info above the join lines at the top and below at the bottom; each line has a plain shadow 1 px off.
    [Fact]
    public void InfoPositionMovesTheBlockToEachCorner()
    {
        World(LevelManor, host: false, players: 2);
        ModConfig.ShowStatus.Value = true;
        PhotonNetwork.CurrentRoom.MaxPlayers = 6;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "server_name", "Corner" } });
        Enter(8803, "Cy");
        string[] info = { "Players: 3/6", "Room: Public - Open", "Name: Corner" };
        var top = info.Append("[X] Cy: Connecting").ToArray();
        var bottom = info.Prepend("[X] Cy: Connecting").ToArray();
        // 1280×720 gives fixed corner coordinates; the finally block restores 1920×1080 so later
        // tests are not shifted.
        Screen.width = 1280;
        Screen.height = 720;
        try
        {
            // Left corners start at x 12, right ones at 568 with right alignment; top blocks start
            // at y 10 with room info first, bottom ones at y 618 with the join line first.
            foreach (var (corner, x, y, lines, anchor) in new[]
            {
                (ModConfig.Corner.TopLeft, 12f, 10f, top, TextAnchor.UpperLeft),
                (ModConfig.Corner.TopRight, 568f, 10f, top, TextAnchor.UpperRight),
                (ModConfig.Corner.BottomLeft, 12f, 618f, bottom, TextAnchor.UpperLeft),
                (ModConfig.Corner.BottomRight, 568f, 618f, bottom, TextAnchor.UpperRight),
            })
            {
                ModConfig.InfoPosition.Value = corner;
                Assert.Equal(lines, Seen());
                for (int i = 0; i < lines.Length; i++)
                {
                    var (shadow, main) = (GUI.Drawn[2 * i], GUI.Drawn[2 * i + 1]);
                    // Lines are 22 px apart, so the fourth line in a top corner is at y 10 + 66 =
                    // 76; its shadow, drawn first in 70 % black, sits one pixel right and down.
                    Assert.Equal((x, y + 22 * i), (main.rect.x, main.rect.y));
                    Assert.Equal((x + 1, y + 22 * i + 1), (shadow.rect.x, shadow.rect.y));
                    Assert.Equal((anchor, anchor), (main.style.alignment, shadow.style.alignment));
                    Assert.Equal((Color.white, new Color(0, 0, 0, 0.7f)), (main.style.normal.textColor, shadow.style.normal.textColor));
                }
            }
        }
        finally
        {
            Screen.width = 1920;
            Screen.height = 1080;
        }
    }

    // Nothing is drawn outside a room, on a non-Repaint pass, or with both switches off; the join lines need the plug-in on.
    [Fact]
    public void NothingIsDrawnOutsideARoomOnOtherEventsOrSwitchedOff()
    {
        ModConfig.ShowStatus.Value = true;
        Assert.Empty(Seen());
        World(LevelManor, host: false, players: 2);
        PhotonNetwork.CurrentRoom.MaxPlayers = 6;
        Enter(8804, "Di");
        // Three room lines plus Di's join line.
        Assert.Equal(4, Seen().Count);
        // A Layout pass on its own draws nothing.
        Loop.GuiPass(EventType.Layout);
        Assert.Empty(GUI.Drawn);
        // With the plug-in off the room lines stay, since ShowStatus is a separate switch, but the
        // join line goes.
        ModConfig.Enabled.Value = false;
        Assert.Equal(new[] { "Players: 3/6", "Room: Matchmaking - Open", "Name: TestRoom" }, Seen());
        ModConfig.Enabled.Value = true;
        ModConfig.ShowStatus.Value = false;
        ModConfig.ShowJoinStatus.Value = false;
        Assert.Empty(Seen());
    }

    // MenuPageEsc.Start adds one INVITE copy of QUIT GAME that opens the Steam invite overlay, placed a slot below a frame later.
    [Fact]
    public void EscapeMenuGetsAnInviteButtonBelowQuitGame()
    {
        World(LevelManor);
        var page = Page("Resume", "Settings", "Quit Game");
        var quit = (RectTransform)page.transform.GetChild(2);
        Loop.Frame();
        var copy = Assert.Single(Copies(page));
        Assert.Equal("INVITE", copy.GetComponent<MenuButton>().buttonTextString);
        var text = copy.GetComponentInChildren<TextMeshProUGUI>(true);
        Assert.Equal(("INVITE", "INVITE"), (text.text, text.MeshText));
        // The clone drops MenuButtonPopUp while Quit Game keeps its own.
        Assert.Null(copy.GetComponent<MenuButtonPopUp>());
        Assert.NotNull(quit.GetComponent<MenuButtonPopUp>());
        var click = copy.GetComponent<Button>().onClick;
        Assert.Equal(1, click.ListenerCount);
        click.Invoke();
        // Including quit in the filter shows the clone does not also fire the original's quit
        // listener.
        Assert.Equal(new[] { "SteamManager.OpenSteamOverlayToInvite" }, Calls.Made.Where(c => c.Contains("Invite") || c == "quit"));

        // Quit Game's layout changes after the clone exists; on the next frame the clone must
        // mirror its anchors, pivot, size and scale.
        quit.anchorMin = quit.anchorMax = quit.pivot = new Vector2(0, 1);
        quit.sizeDelta = new Vector2(300, 50);
        quit.localScale = new Vector3(0.9f, 0.9f, 1);
        Loop.Frame();
        var rect = (RectTransform)copy.transform;
        Assert.Equal((quit.anchorMin, quit.anchorMax, quit.pivot, quit.sizeDelta), (rect.anchorMin, rect.anchorMax, rect.pivot, rect.sizeDelta));
        Assert.True(rect.localScale == quit.localScale);
        // Quit Game is at (20, -80), so one 40 px slot below is (20, -120); the stored original
        // position of MenuButton moves with it.
        Assert.True(rect.localPosition == new Vector3(20, -120, 0));
        Assert.Equal(new Vector2(20, -120), copy.GetComponent<MenuButton>().originalButtonPosition);
        Assert.Contains("MenuButton.ResizeToText", Calls.Made);

        // Calling Start again and running two frames must not add a second clone.
        page.Start();
        Loop.Frames(2);
        Assert.Single(Copies(page));
    }

    // A label holding QUIT anchors the copy when none reads QUIT GAME; QUIT GAME wins over it.
    [Fact]
    public void QuitLabelIsTheFallbackAnchor()
    {
        World(LevelManor);
        var fallback = Page("Resume", "Settings", "Leave or Quit");
        var both = Page("Quit to Menu", "QUIT GAME", "Back");
        Loop.Frames(2);
        // Leave or Quit only contains QUIT, yet the clone still lands one slot below it at (20,
        // -120).
        Assert.True(Assert.Single(Copies(fallback)).transform.localPosition == new Vector3(20, -120, 0));
        // In this page QUIT GAME beats Quit to Menu: the clone takes its x of 10 rather than 0,
        // and y -120 is one slot below Back at -80.
        Assert.True(Assert.Single(Copies(both)).transform.localPosition == new Vector3(10, -120, 0));
    }

    // No copy outside a room, in a scene that does not accept joins, or with the plug-in off.
    [Fact]
    public void NoInviteButtonWhereJoinsAreNotAccepted()
    {
        // Built before World, so there is no room yet.
        var outside = Page("Quit Game");
        Loop.Frame();
        World(LevelArena);
        var arena = Page("Quit Game");
        Loop.Frame();
        // Back in Manor, only the disabled plug-in keeps the third page from getting a clone.
        RunManager.instance.levelCurrent = LevelManor;
        ModConfig.Enabled.Value = false;
        var off = Page("Quit Game");
        Loop.Frames(2);
        Assert.Empty(Copies(outside).Concat(Copies(arena)).Concat(Copies(off)));
    }
}
