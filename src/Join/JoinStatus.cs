using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace RepoLateJoin.Join
{
    /// <summary>
    /// Tracks and shows the loading status of other joining players.
    /// </summary>
    internal static class JoinStatus
    {
        /// <summary>How long a joined or departed entry stays visible, in seconds.</summary>
        private const float ShowFor = 10f;

        private sealed class Entry
        {
            internal Player Player;
            internal float JoinedAt;   // 0 while still loading
            internal float LeftAt;     // 0 while still here
        }

        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();

        /// <summary>Vanilla's own "finished loading" flag.</summary>
        private static readonly FieldInfo AnimDoneField = Reflect.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
        /// <summary>Vanilla's spawn flag.</summary>
        private static readonly FieldInfo SpawnedField = Reflect.Field(typeof(PlayerAvatar), "spawned");

        /// <summary>
        /// Replaces any earlier entry, so someone who rejoins starts over at Connecting.
        /// </summary>
        internal static void Started(Player player) => Entries[player.ActorNumber] = new Entry { Player = player };

        internal static void Left(Player player)
            => Entries[player.ActorNumber] = new Entry { Player = player, LeftAt = Time.unscaledTime };

        internal static void Clear() => Entries.Clear();

        /// <summary>
        /// True once the joiner's character has finished loading. Vanilla's own
        /// animation flag decides that; in the truck a spawned avatar is enough.
        /// </summary>
        internal static bool Loaded(PlayerAvatar avatar)
        {
            if (avatar == null) return false;
            // The default of false means a flag that cannot be read keeps the player counted as
            // loading until the catch-up gives up.
            if (Reflect.Get(AnimDoneField, avatar, false)) return true;
            try { return SemiFunc.RunIsLobby() && Reflect.Get(SpawnedField, avatar, false); }
            catch { return false; }
        }

        private static readonly List<(string Text, Phase Stage)> Lines = new List<(string Text, Phase Stage)>();
        private static float _nextRefresh;

        /// <summary>
        /// Returns the same shared list every time. Callers see it change on the next refresh and
        /// should not keep it between frames.
        /// </summary>
        internal static List<(string Text, Phase Stage)> Current()
        {
            // Loading changes in whole seconds, so a quarter-second refresh is
            // unnoticeable and saves rebuilding the list every frame.
            if (Time.unscaledTime < _nextRefresh) return Lines;
            _nextRefresh = Time.unscaledTime + 0.25f;

            Lines.Clear();
            var gone = new List<int>();

            foreach (var pair in Entries)
            {
                Entry entry = pair.Value;

                Phase phase;
                if (entry.LeftAt > 0f)
                {
                    // Entries for departed players drop out 10 s after leaving.
                    if (Time.unscaledTime - entry.LeftAt > ShowFor) { gone.Add(pair.Key); continue; }
                    phase = Phase.Left;
                }
                else
                {
                    PlayerAvatar avatar = null;
                    try { avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(entry.Player); }
                    catch { }

                    if (avatar == null) phase = Phase.Connecting;
                    else if (!Loaded(avatar)) phase = Phase.Loading;
                    else
                    {
                        // The 10 s "joined" display is counted from the first refresh that sees
                        // the player loaded, not from when they actually loaded.
                        if (entry.JoinedAt == 0f) entry.JoinedAt = Time.unscaledTime;
                        if (Time.unscaledTime - entry.JoinedAt > ShowFor) { gone.Add(pair.Key); continue; }
                        phase = Phase.Joined;
                    }
                }

                // [O] marks a player with the mod, [X] one without.
                string mark = Handshake.HasMod(pair.Key) ? "[O] " : "[X] ";
                Lines.Add((mark + JoinQueue.Name(entry.Player), phase));
            }

            // Removed after the loop, because changing a Dictionary while enumerating it throws.
            foreach (int key in gone) Entries.Remove(key);
            return Lines;
        }

        internal enum Phase { Connecting, Loading, Joined, Left }
    }
}
