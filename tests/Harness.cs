/*
 * Provides the base class for every test, and disables xUnit parallelism because its state is
 * shared and static. The plugin is loaded once per run through the BepInEx chainloader, using a
 * temporary config with debug logging on. Each test's constructor then clears the scene, Photon
 * state, recorded calls, the join queue and level sync, and restores every config entry except
 * Language to its value at load. Helpers build game objects, networked views, a room of players
 * with the game's managers, avatars, and incoming RPCs or events. Tests can then drive patched
 * game code and read only the log lines written since their own start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RepoLateJoin.Tests;

/// <summary>
/// The plug-in loaded once per test run, as BepInEx and the game start it, and the game's stand-ins set up
/// afresh for each test.
/// </summary>
public abstract class PluginTest
{
    /// <summary>
    /// Lazy runs Load the first time any test reads Plugin, so the chainloader sees the plugin
    /// exactly once per run however many test classes exist.
    /// </summary>
    private static readonly Lazy<Plugin> Loaded = new Lazy<Plugin>(Load);
    internal static string ConfigPath;
    internal static int LoadLogEnd;
    private static readonly Dictionary<ConfigEntryBase, object> Defaults = new Dictionary<ConfigEntryBase, object>();
    private readonly int _mark;

    internal static Plugin Plugin => Loaded.Value;

    private static Plugin Load()
    {
        // A fresh GUID-named directory keeps this run's config file apart from any left by earlier
        // runs.
        string dir = Path.Combine(Path.GetTempPath(), "RepoLateJoin.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        ConfigPath = Path.Combine(dir, RepoLateJoin.Plugin.Guid + ".cfg");
        // Debug logging is switched on before loading so the debug lines that tests search for
        // through LoggedLine are written at all.
        File.WriteAllText(ConfigPath, "[LateJoin]\nDebugLogging = true\n");
        var plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin), dir);
        // The game's NetworkManager coming alive is what marks Photon as initialised.
        UnityEngine.Object.DontDestroyOnLoad(new GameObject("NetworkManager").AddComponent<NetworkManager>().gameObject);
        // Everything in the shared log before this count was written during loading; LoadTests
        // looks for the load message only within that range.
        LoadLogEnd = ManualLogSource.Lines.Count;
        // Snapshots the boxed value of every static config entry on ModConfig after loading; the
        // constructor writes these back so a value one test changes cannot leak into the next,
        // while Language is left as it stands.
        foreach (FieldInfo f in typeof(ModConfig).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase entry && entry != ModConfig.Language) Defaults[entry] = entry.BoxedValue;
        return plugin;
    }

    protected PluginTest()
    {
        // Touching Plugin forces the one-time load to happen here, before the resets below, so the
        // load never lands between a reset and the test body.
        _ = Plugin;
        Loop.ClearScene();
        PhotonNetwork.Reset();
        Calls.Made.Clear();
        SceneManager_Reset();
        foreach (var pair in Defaults) pair.Key.BoxedValue = pair.Value;
        // Coroutines are stopped before the queue is reset so none left running by a previous test
        // can act on the fresh queue.
        Join.JoinQueue.Runner.StopAllCoroutines();
        Join.JoinQueue.Reset();
        Join.LevelStateSync.Clear();
        // Lines before this index belong to earlier tests or the load; Logged skips them.
        _mark = ManualLogSource.Lines.Count;
    }

    private static void SceneManager_Reset()
    {
        // Tests compare the room's curScn property against this active scene name.
        UnityEngine.SceneManagement.SceneManager.ActiveSceneName = "Level - Test";
        UnityEngine.SceneManagement.SceneManager.ActiveBuildIndex = 1;
    }

    /// <summary>The plug-in's log since this test started.</summary>
    internal List<string> Logged => ManualLogSource.Lines.Skip(_mark).ToList();

    /// <summary>
    /// A substring match against each line, so tests can check a fragment without the log prefix.
    /// </summary>
    internal bool LoggedLine(string part) => Logged.Any(l => l.Contains(part));

    internal static GameObject Make<T>(string name, out T component) where T : Component
    {
        var go = new GameObject(name);
        component = go.AddComponent<T>();
        return go;
    }

    /// <summary>
    /// With no name given the object is named after the component type, e.g.
    /// Make&lt;GameManager&gt;() gives an object called "GameManager".
    /// </summary>
    internal static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

    /// <summary>A networked object: a view with the given id and owner, then the component.</summary>
    internal static T Networked<T>(int viewId, int owner = 1, string name = null) where T : Component
    {
        var go = new GameObject(name ?? typeof(T).Name);
        var view = go.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.OwnerActorNr = owner;
        return go.AddComponent<T>();
    }

    internal static readonly Level LevelLobbyMenu = new Level { name = "Level - Lobby Menu" };
    internal static readonly Level LevelLobby = new Level { name = "Level - Lobby" };
    internal static readonly Level LevelShop = new Level { name = "Level - Shop" };
    internal static readonly Level LevelArena = new Level { name = "Level - Arena" };
    internal static readonly Level LevelMenu = new Level { name = "Level - Main Menu" };
    internal static readonly Level LevelManor = new Level { name = "Level - Manor" };

    /// <summary>
    /// The game's managers in a generated level in state Main, and a room of the given players whose first
    /// is the local one. Returns the players.
    /// </summary>
    internal static Player[] World(Level level, bool host = true, int players = 1)
    {
        // Players are numbered from 1, each with nickname "P" plus the number and a user id made
        // by appending the number to a fixed digit prefix; players = 3 gives P1, P2 and P3 with
        // ids ending in 1, 2 and 3.
        var list = Enumerable.Range(1, players).Select(n => new Player(n, "P" + n, "7656119800000000" + n)).ToArray();
        // The host is the first player; otherwise the local player is the second, or the only one
        // when players is 1, since Math.Min(1, 0) picks index 0.
        Player local = host ? list[0] : list[Math.Min(1, players - 1)];
        PhotonNetwork.JoinTestRoom(local, list.Where(p => p != local).ToArray());
        Make<GameManager>();
        // RunManager shares the object of RunManagerPUN, which holds view 1, so RPC removals for
        // RunManager show up in the outbox under view id 1.
        var run = Networked<RunManagerPUN>(1, name: "RunManager").gameObject.AddComponent<RunManager>();
        run.levelLobbyMenu = LevelLobbyMenu; run.levelLobby = LevelLobby; run.levelShop = LevelShop;
        run.levelArena = LevelArena; run.levelMainMenu = LevelMenu; run.levelCurrent = level;
        Make<GameDirector>().currentState = GameDirector.gameState.Main;
        // The generator gets view 2 and is marked generated, so the level counts as already built
        // until a test clears the flag.
        var generator = Networked<LevelGenerator>(2);
        generator.Level = level;
        generator.Generated = true;
        Make<SteamManager>();
        return list;
    }

    /// <summary>An avatar for a player, as the game spawns it.</summary>
    internal static PlayerAvatar Avatar(Player player, int viewId)
    {
        var avatar = Networked<PlayerAvatar>(viewId, player.ActorNumber, "Player " + player.NickName);
        avatar.steamID = player.UserId;
        avatar.playerName = player.NickName;
        return avatar;
    }

    /// <summary>An RPC arriving from another actor, through Photon's own dispatch.</summary>
    internal static void Rpc(Player sender, PhotonView view, string method, params object[] args)
        => PhotonNetwork.ExecuteRpc(new Hashtable { { (byte)0, view.ViewID }, { (byte)3, method }, { (byte)4, args } }, sender);

    internal static void Event(Player sender, byte code, object content)
        => PhotonNetwork.Deliver(new EventData { Code = code, Sender = sender.ActorNumber, CustomData = content });

    /// <summary>
    /// Keeps only outbox entries addressed to this single actor, leaving broadcasts out.
    /// </summary>
    internal static List<Sent> SentTo(int actor) => PhotonNetwork.Outbox.Where(s => s.OnlyTo(actor)).ToList();
}
