using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using RepoLateJoin.Core;
using RepoLateJoin.Join;
using UnityEngine;

namespace RepoLateJoin.Client;

/// <summary>
/// On a late joiner, a room's connections may not have arrived from the host yet.
///
/// The layout already says what the host knows: every module sits on a grid, and adjacent
/// cells are assumed to be connected rooms. So a module reads its own connections off the
/// occupancy grid and sets up its switches now.
///
/// The host's own report is awaited as well and replaces the estimate when it differs, and
/// a room whose connections have already been set up is never altered here.
/// </summary>
internal static class ModuleEstimate
{
    private static readonly FieldInfo SetupDoneField = Reflect.Field(typeof(Module), "SetupDone");
    private static readonly FieldInfo TopField = Reflect.Field(typeof(Module), "ConnectingTop");
    private static readonly FieldInfo BottomField = Reflect.Field(typeof(Module), "ConnectingBottom");
    private static readonly FieldInfo RightField = Reflect.Field(typeof(Module), "ConnectingRight");
    private static readonly FieldInfo LeftField = Reflect.Field(typeof(Module), "ConnectingLeft");
    private static readonly FieldInfo FirstField = Reflect.Field(typeof(Module), "First");
    private static readonly FieldInfo ConnectedField = Reflect.Field(typeof(ModulePropSwitch), "Connected");
    private static readonly MethodInfo ConnectionRpc = Reflect.Method(typeof(Module), "ModuleConnectionSetRPC");

    /// <summary>
    /// One grid cell is a module width in tiles times the tile size.
    /// </summary>
    private static readonly float Cell = LevelGenerator.ModuleWidth * LevelGenerator.TileSize;

    private static readonly Dictionary<Module, Guess> Guesses = new Dictionary<Module, Guess>();

    internal static void Reset()
    {
        Guesses.Clear();
        _checked = null;
        _matched = _corrected = 0;
    }

    private sealed class Guess
    {
        internal bool[] Sides;
        internal readonly Dictionary<ModulePropSwitch, ModulePropSwitch.Connection> InitialSides =
            new Dictionary<ModulePropSwitch, ModulePropSwitch.Connection>();
    }

    private static LevelGenerator _checked;
    private static int _matched, _corrected;

    /// <summary>
    /// Run each frame, until the loaded level's layout has been estimated once.
    /// <para>The module in cell (0, 0) is treated as the first one.</para>
    /// </summary>
    internal static void Tick()
    {
        var level = LevelGenerator.Instance;
        // Each loaded level is estimated once; comparing against the last instance resets this on
        // a new level.
        if (level == null || !level.Generated || level == _checked || PhotonNetwork.IsMasterClient) return;
        // Marked checked before the lookups, so missing members do not cause a retry every frame.
        _checked = level;
        if (ConnectionRpc == null || SetupDoneField == null) return;

        var modules = Object.FindObjectsOfType<Module>();
        var rooms = new HashSet<(int x, int z)>();
        foreach (var module in modules)
            if (module.GetComponent<StartRoom>() == null) rooms.Add(CellOf(module));

        foreach (var module in modules)
        {
            if (module.GetComponent<StartRoom>() != null) continue;
            if (Reflect.Get(SetupDoneField, module, true)) continue; // the host already connected it
            var view = module.GetComponent<PhotonView>();
            if (view == null) continue;

            var cell = CellOf(module);
            // The cell (0, 0) also gets a bottom connection, even when no room lies below it.
            var start = cell.x == 0 && cell.z == 0; // the first module is always reached from below
            var guess = new Guess
            {
                Sides = new[]
                {
                    rooms.Contains((cell.x, cell.z + 1)),  // Top
                    rooms.Contains((cell.x, cell.z - 1)) || start, // Bottom
                    rooms.Contains((cell.x + 1, cell.z)),  // Right
                    rooms.Contains((cell.x - 1, cell.z)),  // Left
                    start                                  // First
                }
            };

            // Each switch's side before the estimate is applied is remembered, so the
            // host's own data can be applied from the same starting point.
            foreach (var item in module.GetComponentsInChildren<ModulePropSwitch>())
                guess.InitialSides[item] = item.ConnectionSide;

            // The connection RPC is run locally, with the master client as sender, as if the host
            // had sent it.
            ConnectionRpc.Invoke(module, new object[]
            {
                guess.Sides[0], guess.Sides[1], guess.Sides[2], guess.Sides[3], guess.Sides[4],
                new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, view)
            });
            // Stored after the call so OnHostData can compare and, if needed, undo it.
            Guesses[module] = guess;
        }

        if (Guesses.Count > 0)
            Log.Info("The host has not sent " + Guesses.Count + " room connection(s) yet; rebuilt them from the " +
                     "level layout. The host's data replaces them if it arrives and differs.");
    }

    /// <summary>
    /// Where a module sits on the grid.
    /// </summary>
    private static (int x, int z) CellOf(Module module)
    {
        var position = module.transform.position;
        // z is shifted by half a cell before rounding; for example, with a cell of 10 a module at
        // z = 15 falls in row 1.
        return (Mathf.RoundToInt(position.x / Cell), Mathf.RoundToInt((position.z - Cell / 2f) / Cell));
    }

    /// <summary>
    /// Handles the host's connection data for a module that was estimated here.
    /// Returning false stops the vanilla receiver, which would otherwise act on the
    /// module a second time.
    /// </summary>
    internal static bool OnHostData(Module module, bool[] sides, PhotonMessageInfo info)
    {
        // Modules that were never estimated here go to the vanilla receiver unchanged.
        if (Guesses.Count == 0 || module == null || !Guesses.TryGetValue(module, out var guess)) return true;
        // Data from anyone but the master client is handed to the vanilla receiver too.
        if (info.Sender != PhotonNetwork.MasterClient) return true;
        // Removed before comparing, so a second message for the module goes to the vanilla
        // receiver.
        Guesses.Remove(module);

        var same = true;
        // Assumes the host sends at least five sides, as many as the estimate holds.
        for (var i = 0; i < sides.Length; i++) same &= (sides[i] == guess.Sides[i]);

        if (same)
        {
            _matched++;
        }
        else
        {
            _corrected++;
            Reflect.Set(TopField, module, sides[0]);
            Reflect.Set(BottomField, module, sides[1]);
            Reflect.Set(RightField, module, sides[2]);
            Reflect.Set(LeftField, module, sides[3]);
            Reflect.Set(FirstField, module, sides[4]);
            foreach (var item in guess.InitialSides)
            {
                if (item.Key == null) continue;
                // Each switch goes back to its side from before the estimate, then is set up again
                // against the host's data.
                item.Key.ConnectionSide = item.Value;
                Reflect.Set(ConnectedField, item.Key, false);
                item.Key.Setup();
            }
            Log.Debug("Room " + module.name + ": estimated " + Describe(guess.Sides) + ", host sent " + Describe(sides) + "; applied the host's.");
        }

        if (Guesses.Count == 0)
        {
            Log.Info("Host room connections received: " + _matched + " matched our estimate, " + _corrected +
                     " corrected to the host's.");
            // The walkable area was built on the estimate, so it is rebuilt after corrections, but
            // only if the catch-up already ran.
            if (_corrected > 0 && LocalCatchUp.Ran && !Handshake.HostHasMod) LocalCatchUp.RebuildNavMesh();
        }
        return false;
    }

    private static string Describe(bool[] s) =>
        "T" + (s[0] ? 1 : 0) + " B" + (s[1] ? 1 : 0) + " R" + (s[2] ? 1 : 0) + " L" + (s[3] ? 1 : 0) + " F" + (s[4] ? 1 : 0);
}
