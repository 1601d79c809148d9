// The host's part of one short round, played on the stand-ins: BepInEx loads the plug-in, the local player hosts a
// room in a generated level, and a second player joins while the level runs and is caught up.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

string configFolder = Path.Combine(Path.GetTempPath(), "RepoLateJoin.Example");
Directory.CreateDirectory(configFolder);
File.WriteAllText(Path.Combine(configFolder, "repolatejoin.unified.cfg"), "[LateJoin]\nDebugLogging = true\n");
Chainloader.LoadPlugin(typeof(RepoLateJoin.Plugin), configFolder);

T Add<T>(string name, int viewId = 0, int owner = 1) where T : Component
{
    var go = new GameObject(name);
    if (viewId != 0)
    {
        var view = go.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.OwnerActorNr = owner;
    }
    return go.AddComponent<T>();
}

// The game's managers wake; an enabled NetworkManager means Photon is initialised.
var host = new Player(1, "Host", "76561198000000001");
Room room = PhotonNetwork.JoinTestRoom(host);
var network = Add<NetworkManager>("NetworkManager");
Add<GameManager>("GameManager");
Add<SteamManager>("SteamManager");
var level = new Level { name = "Level - Manor" };
var run = Add<RunManager>("RunManager", 1);
run.levelCurrent = level;
Add<GameDirector>("GameDirector").currentState = GameDirector.gameState.Main;
var generator = Add<LevelGenerator>("LevelGenerator", 2);
generator.Level = level;
generator.Generated = true;
Add<PlayerAvatar>("Host avatar", 1001).steamID = host.UserId;
Loop.Seconds(2);

// A second player enters mid-level; their avatar appears a few seconds later and then finishes loading.
var joiner = new Player(2, "Joiner", "76561198000000002");
room.AddPlayer(joiner);
network.OnPlayerEnteredRoom(joiner);
Loop.Seconds(3);
var avatar = Add<PlayerAvatar>("Joiner avatar", 2001, owner: 2);
avatar.steamID = joiner.UserId;
Loop.Seconds(4);
PhotonNetwork.ExecuteRpc(new Hashtable { { (byte)0, 2001 }, { (byte)3, "LoadingLevelAnimationCompletedRPC" }, { (byte)4, new object[0] } }, joiner);
for (int i = 0; i < 600 && !ManualLogSource.Lines.Any(l => l.Contains("finished loading")); i++) Loop.Frame();
Loop.Seconds(2);

Console.WriteLine();
Console.WriteLine("Sent to the joiner:");
foreach (Sent sent in PhotonNetwork.Outbox.Where(s => s.OnlyTo(joiner.ActorNumber))) Console.WriteLine("  " + sent);
