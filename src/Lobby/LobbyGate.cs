/*
 * Decides on the master client whether late joiners may enter, and opens or closes the Photon room
 * and the Steam lobby to match. Tick runs Apply at most once a second. Apply combines the network,
 * cooldown, scene and level-readiness checks in JoinAllowedNow, and acts only when the result
 * differs from the last applied state or the call is forced. BeginTransition must be called when a
 * stage starts: it marks the current level generator as stale and starts a four second cooldown,
 * so the room stays closed until a different generator has finished. Before the room is opened,
 * its scene property is rewritten to the active scene.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using RepoLateJoin.Core;

namespace RepoLateJoin.Lobby
{
    /// <summary>Controls whether extra players may join the live game.</summary>
    internal static class LobbyGate
    {
        /// <summary>
        /// Seconds after BeginTransition during which InTransition is true and joining is refused.
        /// It is measured on unscaled time, so pausing or time scaling does not stretch it.
        /// </summary>
        private const float TransitionCooldown = 4f;
        /// <summary>
        /// These two reflected fields are read in IsPrivateLobby and LobbyType and may be null. In
        /// that case IsPrivateLobby treats the lobby as private and LobbyType returns no type.
        /// </summary>
        private static readonly FieldInfo PrivateLobbyField =
            Reflect.Field(typeof(SteamManager), "privateLobby");
        private static readonly FieldInfo LobbyTypeField =
            Reflect.Field(typeof(GameManager), "lobbyType");
        /// <summary>
        /// Unscaled time at which the transition cooldown ends. It starts at zero, so InTransition
        /// is false until the first BeginTransition.
        /// </summary>
        private static float _cooldownUntil;
        /// <summary>
        /// Generator that existed when the last transition began. ReadyForJoiners refuses while
        /// LevelGenerator.Instance is still this object, even if it reports Generated.
        /// </summary>
        private static LevelGenerator _staleGenerator;
        private static float _nextTick;
        /// <summary>
        /// Last state Apply pushed to the room: true means open, false means closed, and null means
        /// unknown, so the next Apply always acts.
        /// </summary>
        private static bool? _appliedState;
        /// <summary>
        /// True only for the duration of CloseRoom's LockLobby call, and reset in a finally block
        /// even if that call throws.
        /// </summary>
        internal static bool SelfLocking;
        /// <summary>
        /// Room name and lobby type from the last time LobbyType could derive a type from the room
        /// itself. They are reused for the same room once neither signal is present.
        /// </summary>
        private static string _seenRoom;
        private static GameManager.LobbyTypes _seenType;

        internal static bool InTransition => Time.unscaledTime < _cooldownUntil;

        /// <summary>Whether the current scene is one where joining is allowed at all.</summary>
        internal static bool SceneAllowsJoin()
        {
            // Any exception from the game's scene checks counts as not allowed.
            try
            {
                // The first matching scene decides. The lobby menu always allows joining, the
                // other three scenes follow their config switches, and any other scene refuses.
                if (SemiFunc.RunIsLobbyMenu()) return true;
                if (SemiFunc.RunIsLobby()) return ModConfig.JoinInLobby.Value;
                if (SemiFunc.RunIsShop()) return ModConfig.JoinInShop.Value;
                if (SemiFunc.RunIsLevel()) return ModConfig.JoinInLevel.Value;
                return false;
            }
            catch (Exception e)
            {
                Log.Debug("Scene gate could not be evaluated: " + e);
                return false;
            }
        }

        /// <summary>Whether the current scene can actually use its save slots now.</summary>
        internal static bool ReadyForJoiners()
        {
            try
            {
                // Not ready until a generator exists and has finished generating.
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
                    return false;
                // Example: BeginTransition stored generator A. While the new scene still exposes
                // A, this returns false; it can return true only once a different generator B
                // exists and is generated.
                if (LevelGenerator.Instance == _staleGenerator)
                    return false;
                if (GameDirector.instance == null)
                    return false;
                // Only the Main and GoingToShop states count as ready.
                GameDirector.gameState state = GameDirector.instance.currentState;
                return state == GameDirector.gameState.Main ||
                       state == GameDirector.gameState.GoingToShop;
            }
            catch (Exception e)
            {
                Log.Debug("Ready gate could not be evaluated: " + e);
                return false;
            }
        }

        internal static bool JoinAllowedNow()
        {
            // All six conditions must hold. The cheap network and cooldown flags short-circuit
            // before the scene and readiness checks, which catch their own exceptions.
            return PunGate.Ready
                && PhotonNetwork.IsMasterClient
                && PhotonNetwork.InRoom
                && !InTransition
                && SceneAllowsJoin()
                && ReadyForJoiners();
        }

        /// <summary>A stage was triggered: close the room until the new level is ready.</summary>
        internal static void BeginTransition()
        {
            // If Apply returns early because this client is not master or not in a room, the state
            // stays null, so the next Apply acts whatever it decides.
            _appliedState = null;
            // Captured before the cooldown starts, so ReadyForJoiners can reject the outgoing
            // level's generator.
            _staleGenerator = LevelGenerator.Instance;
            _cooldownUntil = Time.unscaledTime + TransitionCooldown;
            // JoinAllowedNow is false during the new cooldown, so this forced Apply closes the
            // room.
            Apply("level transition started", force: true);
        }

        /// <summary>Applies the joining policy once per second.</summary>
        internal static void Tick()
        {
            if (!PunGate.Ready) return;
            if (Time.unscaledTime < _nextTick) return;
            // Throttles the work to one pass per second of unscaled time.
            _nextTick = Time.unscaledTime + 1f;

            Apply("periodic refresh");

            // While the room is open, the scene property is rechecked each pass without forcing,
            // so it is rewritten only when it no longer matches the active scene.
            if (_appliedState == true && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
                EnsureSceneProperty(PhotonNetwork.CurrentRoom);
        }

        /// <summary>
        /// The joining client opens the scene the room's curScn property names and only then
        /// joins, so a value left over from an earlier scene follows it down. We set the
        /// room property to our active scene before anyone can join.
        /// </summary>
        private static void EnsureSceneProperty(Room room, bool force = false)
        {
            try
            {
                string scene = SceneManager.GetActiveScene().name;

                object value;
                room.CustomProperties.TryGetValue(Join.Handshake.SceneKey, out value);

                // A missing or non-string value counts as wrong and is overwritten.
                bool correct = value is string current && current == scene;
                // Unforced calls stop here when the value already matches; forced calls rewrite it
                // anyway.
                if (correct && !force)
                    return;

                // Only the scene key is sent. Photon merges custom properties, so the other keys
                // are kept.
                room.SetCustomProperties(
                    new ExitGames.Client.Photon.Hashtable { { Join.Handshake.SceneKey, scene } });

                if (correct)
                    Log.Debug("Re-wrote the room scene property '" + scene + "' before opening.");
                else
                    Log.Info("Room scene property was '" + (value ?? "unset") + "' while we are in '" +
                             scene + "'; corrected so late joiners load the right scene.");
            }
            catch (Exception e)
            {
                Log.Debug("Could not check the room scene property: " + e);
            }
        }

        /// <summary>Sets the room and lobby from the current scene state.</summary>
        internal static void Apply(string reason, bool force = false)
        {
            // Only the master client in a room changes room state. Other clients return without
            // touching _appliedState.
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
                return;

            bool allow = JoinAllowedNow();
            // Example: the room is open and allow is still true, so nothing is sent. When allow
            // turns false, CloseRoom runs once, and later passes skip until allow flips again.
            if (!force && _appliedState.HasValue && _appliedState.Value == allow)
                return;
            // The state is recorded before acting. If OpenRoom or CloseRoom fails inside its
            // catch, the same state is not retried until the result changes or a call is forced.
            _appliedState = allow;

            if (allow) OpenRoom(reason);
            else CloseRoom(reason);
        }

        private static void OpenRoom(string reason)
        {
            // A private lobby is opened but not listed, because both Photon visibility and the
            // Steam unlock take advertise.
            bool advertise = !IsPrivateLobby();
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room != null)
                {
                    // Late joiners load the scene the room names, so set it before opening.
                    EnsureSceneProperty(room, force: true);
                    room.IsOpen = true;
                    room.IsVisible = advertise;
                }

                if (SteamManager.instance != null)
                    SteamManager.instance.UnlockLobby(advertise);

                // Random connecting is turned back on only for advertised matchmaking lobbies.
                if (advertise && IsMatchmaking() && GameManager.instance != null)
                    GameManager.instance.SetConnectRandom(true);

                Log.Debug("Lobby open for late joins (" + reason + "), advertised=" + advertise + ".");
            }
            catch (Exception e)
            {
                Log.Debug("Could not open the lobby after " + reason + ": " + e);
            }
        }

        private static void CloseRoom(string reason)
        {
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room != null)
                {
                    room.IsOpen = false;
                    // Closing also hides the room, which LobbyType later reads as a lost
                    // visibility signal.
                    room.IsVisible = false;
                }

                if (IsMatchmaking() && GameManager.instance != null)
                    GameManager.instance.SetConnectRandom(false);

                if (SteamManager.instance != null)
                {
                    SelfLocking = true;
                    try { SteamManager.instance.LockLobby(); }
                    finally { SelfLocking = false; }
                }

                Log.Debug("Lobby closed to new joins (" + reason + ").");
            }
            catch (Exception e)
            {
                Log.Debug("Could not close the lobby after " + reason + ": " + e);
            }
        }

        internal static bool IsPrivateLobby()
        {
            // A derived lobby type wins. Without one, a missing SteamManager or reflected field
            // counts as private; otherwise the Steam field is read with true as its default.
            GameManager.LobbyTypes? type = LobbyType();
            if (type.HasValue)
                return type.Value == GameManager.LobbyTypes.Private;

            return SteamManager.instance == null
                   || PrivateLobbyField == null
                   || Reflect.Get<bool>(PrivateLobbyField, SteamManager.instance, true);
        }

        internal static bool IsMatchmaking()
        {
            GameManager.LobbyTypes? type = LobbyType();
            return type.HasValue && type.Value == GameManager.LobbyTypes.Matchmaking;
        }

        private static GameManager.LobbyTypes? LobbyType()
        {
            // Sources are tried in order: room properties, then the type cached for the same room,
            // then GameManager's lobbyType field by reflection.
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            if (room != null)
            {
                object serverName;
                // A non-empty server name means Public; otherwise a visible room means
                // Matchmaking; otherwise there is no answer from the room. For example, a nameless
                // room that CloseRoom hid yields null here.
                GameManager.LobbyTypes? fromRoom =
                    room.CustomProperties.TryGetValue(RoomName.Key, out serverName) && serverName is string lobbyName && lobbyName.Length > 0
                        ? GameManager.LobbyTypes.Public
                        : room.IsVisible
                            ? GameManager.LobbyTypes.Matchmaking
                            : (GameManager.LobbyTypes?)null;

                if (fromRoom.HasValue)
                {
                    _seenRoom = room.Name;
                    _seenType = fromRoom.Value;
                    return fromRoom;
                }
                // A room once seen as Public or Matchmaking keeps that type after CloseRoom hides
                // it, as long as the room name matches.
                if (room.Name == _seenRoom)
                    return _seenType;
            }

            if (GameManager.instance == null || LobbyTypeField == null)
                return null;

            try
            {
                // Read errors and values that are not a LobbyTypes give null.
                object value = LobbyTypeField.GetValue(GameManager.instance);
                if (value is GameManager.LobbyTypes lobby)
                    return lobby;
            }
            catch { }

            return null;
        }
    }
}
