using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using RepoLateJoin.Lobby;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace RepoLateJoin.Join
{
    /// <summary>
    /// Everything the host sends a late joiner to catch them up with the run,
    /// from the moment they connect until their character has finished loading.
    /// </summary>
    internal static class JoinQueue
    {
        /// <summary>Give up after this many seconds of a late joiner never spawning.</summary>
        private const float GiveUpAfter = 180f;
        /// <summary>While a late joiner is still on the loading screen, make sure every item has been vouched for at least this often.</summary>
        private const float RevouchInterval = 5f;
        /// <summary>A host-side catch-up step slower than this is worth an entry.</summary>
        private const long SlowStepMs = 15;

        /// <summary>
        /// What to send a player once their avatar exists, in order.
        /// </summary>
        private static readonly (string Name, Func<Player, int> Send)[] Steps =
        {
            ("run statistics",    StatsSync.SendTo),
            ("item identities",   WorldStateSync.SendItemNamesTo),
            ("battery states",    WorldStateSync.SendBatteryStateTo),
            ("equipped items",    WorldStateSync.SendEquippedItemsTo),
            ("item values",       WorldStateSync.SendValuesTo),
            ("extraction points", ExtractionSync.SendTo),
            ("truck screen",      TruckScreen.SendTo),
        };

        /// <summary>
        /// Set once through Attach; with no runner set, OnPlayerEntered and OnPlayerLeft do
        /// nothing, because every coroutine starts on it.
        /// </summary>
        private static MonoBehaviour _runner;

        internal static MonoBehaviour Runner => _runner;
        internal static void Attach(MonoBehaviour runner) => _runner = runner;

        /// <summary>
        /// Actor numbers the host is still catching up. A player leaves this set on finishing
        /// loading, on leaving, on giving up or when Stopped says so.
        /// </summary>
        private static readonly HashSet<int> Active = new HashSet<int>();
        /// <summary>
        /// Actor numbers that joined during the current level. Unlike Active, they stay here after
        /// loading, until the player leaves or Reset runs.
        /// </summary>
        private static readonly HashSet<int> JoinedThisLevel = new HashSet<int>();

        /// <summary>
        /// A player who joined during this level but has no mod.
        /// </summary>
        internal static bool IsSlotless(int actor) => JoinedThisLevel.Contains(actor) && !Handshake.HasMod(actor);

        /// <summary>
        /// Late joiners the host is still catching up. Everyone else is from the start.
        /// </summary>
        internal static HashSet<int> StillLoading() => new HashSet<int>(Active);

        /// <summary>
        /// Clears every per-level record here and in the helper classes, so nothing from one level
        /// carries into the next.
        /// </summary>
        internal static void Reset()
        {
            Active.Clear();
            JoinedThisLevel.Clear();
            InventoryGuard.Reset();
            JoinStatus.Clear();
            ModuleConnectionSync.Clear();
            ExtractionSync.Clear();
        }

        internal static void OnPlayerEntered(Player player)
        {
            if (!PunGate.Ready || player == null || player.IsLocal || _runner == null) return;
            if (!MidRun())
            {
                // Before the first level: the normal catch-up configures them.
                Log.Debug($"{Name(player)} joined before the run started; nothing to catch up.");
                return;
            }

            // On every client, not just the host: everyone shows the status toast.
            JoinStatus.Started(player);

            if (!PhotonNetwork.IsMasterClient) return;
            // Add returns false for a duplicate entry, so a player seen twice never gets a second
            // catch-up coroutine.
            if (!Active.Add(player.ActorNumber)) return;
            JoinedThisLevel.Add(player.ActorNumber);

            // Runs before any wait, so it captures the state at the moment of connecting rather
            // than after the catch-up starts.
            ExtractionSync.RememberAtEntry(player);

            StatsSync.ResyncStatDictionaries(player);

            Log.Info($"Late joiner {Name(player)} connected ({Where()}). Catching them up.");
            _runner.StartCoroutine(CatchUp(player));
        }

        internal static void OnPlayerLeft(Player player)
        {
            if (player == null) return;

            // Removing the player from Active makes a running CatchUp see Stopped on its next
            // check and end.
            if (Active.Remove(player.ActorNumber))
                Log.Info($"Late joiner {Name(player)} left before finishing loading.");
            JoinedThisLevel.Remove(player.ActorNumber);

            // Only during a run. Before it, every player's toast is rebuilt from
            // the loading room when it reopens, and marking them while Photon is
            // still delivering the initial roster would mark the whole lobby.
            if (MidRun()) JoinStatus.Left(player);

            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || _runner == null) return;
            // Runs on the host only, which is the side that releases the leaver's items.
            _runner.StartCoroutine(ReleaseAfterLeave());
        }

        private static bool MidRun()
        {
            // Counts the shop and the truck as part of a run, not just levels. A throw here is
            // taken as "not mid-run".
            try { return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby(); }
            catch { return false; }
        }

        /// <summary>
        /// Gives up a leaver's items once the level allows, even with nobody
        /// left to join.
        /// </summary>
        private static IEnumerator ReleaseAfterLeave()
        {
            // Long enough for the leaving player's destruction to reach everyone.
            yield return new WaitForSeconds(0.5f);
            // With a transition under way or the level not yet generated, there is nothing to
            // release.
            if (LobbyGate.InTransition) yield break;
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) yield break;
            InventoryGuard.ReleaseOrphans();
        }

        private static IEnumerator CatchUp(Player player)
        {
            int actor = player.ActorNumber;
            // Captured once. Every later check compares against it, so a level change during the
            // waits ends the catch-up.
            string level = CurrentLevel();
            // Unscaled time, so the give-up limit keeps counting when the game's time scale
            // changes.
            float start = Time.unscaledTime;

            // Give their scene a moment to start building before anything is sent.
            yield return new WaitForSeconds(1.5f);
            if (Stopped(player, level)) yield break;

            // Level connections first, before their avatar exists.
            int modules = Timed("module connections", () => ModuleConnectionSync.ReplayTo(player));
            Log.Debug($"Sent {modules} module connection(s) to {Name(player)}.");

            PlayerAvatar avatar;
            // Polls every 0.5 s. The 180 s limit is measured from the connect, so the opening 1.5
            // s wait counts against it too.
            while ((avatar = FindAvatar(player)) == null)
            {
                if (Time.unscaledTime - start > GiveUpAfter)
                {
                    Active.Remove(actor);
                    Log.Warn($"Late joiner {Name(player)} never spawned within {GiveUpAfter} s{RoomSceneNote()}. " +
                             "They are probably stuck loading and need to rejoin.");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
                if (Stopped(player, level)) yield break;
            }
            Log.Debug($"{Name(player)}'s avatar appeared after {Since(start)}.");

            // Stale items of leavers must be gone before the items are re-sent.
            Timed("leavers' items", InventoryGuard.ReleaseOrphans);

            // One step per 0.25 s, in the order the Steps table lists them, so seven steps add
            // about 1.75 s.
            foreach (var (name, send) in Steps)
            {
                if (Stopped(player, level)) yield break;
                int sent = Timed(name, () => send(player));
                Log.Debug($"Sent {sent} {name} update(s) to {Name(player)}.");
                yield return new WaitForSeconds(0.25f);
            }

            // The level's one-off events, one part per frame.
            int state = 0;
            foreach (var (name, send) in LevelStateSync.Parts)
            {
                if (Stopped(player, level)) yield break;
                state += Timed("level state: " + name, () => send(player));
                // A plain yield waits a single frame, which spreads the work of the level-state
                // parts across frames.
                yield return null;
            }
            Log.Debug($"Sent {state} level state update(s) to {Name(player)}.");
            yield return new WaitForSeconds(0.25f);

            // Once: a repeat would re-send every object's state.
            if (Stopped(player, level)) yield break;
            // Turns the bool into 1 or 0 so it can go through Timed. A throw inside it also reads
            // as "not sent".
            bool snapshotSent = Timed("level snapshot", () => LevelSnapshot.SendTo(player) ? 1 : 0) > 0;
            Log.Debug($"Level snapshot to {Name(player)}{(snapshotSent ? " sent." : " not sent.")}");

            // After everything else, so the walkable area is rebuilt only once.
            if (modules > 0 && ModuleConnectionSync.RebuildNavMeshFor(player))
                Log.Debug($"Asked {Name(player)}'s game to rebuild its walkable area.");

            // Unconditional and targeted, because the host's own handshake was
            // already resolved and nothing else re-greets a player who joins an
            // existing run.
            int vouched = Timed("vouching", () => Vouch.ForOthers(player, true));
            Log.Debug($"Vouched for {vouched} other player(s) to {Name(player)}.");

            // The first re-vouch comes 5 s after the full vouch above.
            float nextVouch = Time.unscaledTime + RevouchInterval;
            // This still uses the avatar found before the sends. Unity's overloaded null check
            // turns true once that avatar object is destroyed.
            while (!JoinStatus.Loaded(avatar))
            {
                // Destroyed objects compare equal to null in Unity, which is how a player leaving
                // mid-load is spotted here.
                if (avatar == null)
                {
                    // Left while loading: their items are gone, nothing to give up.
                    Active.Remove(actor);
                    yield break;
                }
                if (Time.unscaledTime - start > GiveUpAfter)
                {
                    Active.Remove(actor);
                    Log.Warn($"Late joiner {Name(player)} is still on the loading screen after " +
                             $"{GiveUpAfter} s ({ModNote(actor)}){RoomSceneNote()}.");
                    yield break;
                }
                // Vouch again once in a while, without the values, in case
                // something arrived after the last vouch.
                if (Time.unscaledTime >= nextVouch)
                {
                    nextVouch = Time.unscaledTime + RevouchInterval;
                    int again = Vouch.ForOthers(player, full: false);
                    Log.Debug($"Still loading; vouched again for {again} player(s) to {Name(player)}.");
                }
                yield return new WaitForSeconds(0.5f);
                if (Stopped(player, level)) yield break;
            }

            // From here on StillLoading leaves this player out, so the end of the level waits for
            // their outro again.
            Active.Remove(actor);
            Log.Info($"Late joiner {Name(player)} finished loading in {Since(start)} ({ModNote(actor)}).");

            int voicePeers = Vouch.VoiceToOthers(player, avatar);
            Log.Debug($"Relinked {Name(player)}'s voice for {voicePeers} player(s).");

            yield return new WaitForSeconds(1.0f);
            // Rechecked by hand after the wait instead of through Stopped, because the player has
            // already left Active and Stopped would always end it.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || CurrentLevel() != level
                || PhotonNetwork.CurrentRoom.GetPlayer(actor) == null) yield break;

            // Last: re-send every object's position and state so the joiner
            // ends up with the host's current view of the level.
            if (WorldStateSync.ResendObjectStates())
                Log.Debug($"Re-sent every object's position and state for {Name(player)}.");
        }

        /// <summary>
        /// Runs one host-side send and records it when it was slow enough to
        /// matter. Everything here is synchronous inside whichever frame the
        /// coroutine resumes on, so a slow entry is a real frame hitch on the
        /// host. A step's own failure must not silently skip every step queued
        /// behind it, so it is logged and counted as nothing sent.
        /// </summary>
        private static int Timed(string what, Func<int> step)
        {
            var sw = Stopwatch.StartNew();
            int count;
            try
            {
                count = step();
            }
            catch (Exception e)
            {
                // A failed pass sent nothing, so its count must not read as success.
                Log.Warn($"Catch-up step '{what}' failed; continuing with the rest. {e}");
                // Returning 0 here also keeps the module count at 0 on failure, which skips the
                // walkable-area rebuild.
                return 0;
            }
            if (sw.ElapsedMilliseconds >= SlowStepMs)
                Log.Debug($"[perf] Catch-up step '{what}' took {sw.ElapsedMilliseconds} ms in one frame.");
            return count;
        }

        /// <summary>
        /// Whether the catch-up must stop: the host changed, the level changed, the
        /// mod was turned off, or the player is gone.
        /// </summary>
        private static bool Stopped(Player player, string level)
        {
            // Order matters only for cost; any single condition stops the catch-up. The room
            // checks come first so the level lookup is not reached outside a room.
            bool stop = !Active.Contains(player.ActorNumber) || !ModConfig.On
                || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient
                || CurrentLevel() != level;
            if (!stop) return false;

            // Logs only the first time, since the removal succeeds just once per player.
            if (Active.Remove(player.ActorNumber))
                Log.Debug($"Stopped catching up {Name(player)}: the level changed, the host changed or the mod was turned off.");
            return true;
        }

        private static string ModNote(int actor) => Handshake.HasMod(actor) ? "has RepoLateJoin" : "without RepoLateJoin";

        /// <summary>
        /// The room's current scene as stored in its properties, for the give-up
        /// warnings.
        /// </summary>
        private static string RoomSceneNote()
        {
            object value = null;
            var room = PhotonNetwork.CurrentRoom;
            // A missing property leaves the value null, which shows as "unset".
            if (room != null) room.CustomProperties.TryGetValue(RepoLateJoin.Join.Handshake.SceneKey, out value);
            return $" (room scene: '{value ?? "unset"}')";
        }

        private static string Since(float start) => $"{Time.unscaledTime - start:0.0} s";

        private static string CurrentLevel()
        {
            // An empty string means no level. Two calls that both fail compare equal, so Stopped
            // does not fire on a lookup that keeps failing.
            try { return RunManager.instance?.levelCurrent?.name ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string Where()
        {
            try
            {
                if (SemiFunc.RunIsShop()) return "shop";
                if (SemiFunc.RunIsLobby()) return "truck";
                return "level " + CurrentLevel();
            }
            catch { return "unknown"; }
        }

        private static PlayerAvatar FindAvatar(Player player)
        {
            try { return SemiFunc.PlayerAvatarGetFromPhotonPlayer(player); }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to "#actor number" when the nickname is null or empty.
        /// </summary>
        internal static string Name(Player player) => player == null ? "unknown" : player.NickName is { Length: > 0 } ? player.NickName : $"#{player.ActorNumber}";
    }
}
