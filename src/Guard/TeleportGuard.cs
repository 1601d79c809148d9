using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Guard
{
    /// <summary>
    /// Stops other players from moving a level's objects by cheat menu.
    /// RepoLateJoin's own host-side placements pass through untouched.
    /// </summary>
    internal static class TeleportGuard
    {
        /// <summary>Off stands the guard down: no RPC is dropped and every SetPosition is allowed.</summary>
        internal static bool Active = true;

        /// <summary>The standalone AntiItemTeleport mod's BepInEx GUID.</summary>
        internal const string StandaloneGuid = "com.sybelio.anti_Item_teleport";

        /// <summary>Actor numbers already kicked in this room.</summary>
        private static readonly HashSet<int> Kicked = new HashSet<int>();

        /// <summary>
        /// Runs once per room, so a player kicked in an earlier room is kicked again if they
        /// teleport here.
        /// </summary>
        internal static void NewRoom()
        {
            Kicked.Clear();
        }

        /// <summary>
        /// Photon's RPC hashtable keys: view id, method name, and the byte index that replaces the
        /// name when the method is in the RPC list.
        /// </summary>
        private static readonly object KeyViewId = (byte)0;
        private static readonly object KeyMethodName = (byte)3;
        private static readonly object KeyRpcIndex = (byte)5;

        private static int _frame = -1;
        private static bool _hostInGame;
        private static bool _levelReady;

        /// <summary>True when the host (or a singleplayer game) is outside the menu levels.</summary>
        internal static bool HostInGame
        {
            get
            {
                Refresh();
                return _hostInGame;
            }
        }

        /// <summary>The host in a generated level whose game state is Main.</summary>
        internal static bool CanMoveObjects
        {
            get
            {
                Refresh();
                return _hostInGame && _levelReady;
            }
        }

        private static void Refresh()
        {
            // Caches the state for the rest of the frame, since the guard can be asked many times
            // per frame.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            try
            {
                _hostInGame = RunManager.instance != null && !SemiFunc.MenuLevel() && SemiFunc.IsMasterClientOrSingleplayer();
                _levelReady = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                    && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
            }
            catch
            {
                // Any failure while the game's singletons are being torn down or built counts as
                // not in game, which stands the guard down.
                _hostInGame = _levelReady = false;
            }
        }

        /// <summary>
        /// Depth of the local teleports in progress; reset if it ever runs past 64.
        /// </summary>
        private static int _teleportDepth;

        internal static bool InLocalTeleport => _teleportDepth > 0;

        internal static void TeleportEnter()
        {
            // Past 64 the count is taken to be unbalanced and starts over, so a missing Leave
            // cannot block reports forever.
            if (++_teleportDepth > 64) _teleportDepth = 0;
        }

        internal static void TeleportLeave()
        {
            // Never goes below zero, so an extra Leave cannot hide a later Enter.
            if (_teleportDepth > 0) _teleportDepth--;
        }

        /// <summary>
        /// Filter a received RPC before the game dispatches it.
        /// Returns true when this guard consumed it and the game must not see it.
        /// </summary>
        internal static bool ShouldDrop(Hashtable rpcData, Player sender)
        {
            // The host's own RPCs, and any RPC outside a hosted game, go through unchecked.
            if (!Active || rpcData == null || sender == null || sender.IsLocal || !HostInGame) return false;

            string name;
            try
            {
                name = MethodName(rpcData);
            }
            catch (System.Exception ex)
            {
                // A malformed RPC is reported and then passed on to the game, not dropped.
                HostReports.Warn("rpc-unreadable", "Unreadable RPC: " + ex.Message);
                return false;
            }
            // Only SetPosition is filtered; every other RPC reaches the game.
            if (name != nameof(PhysGrabObject.SetPositionRPC)) return false;

            // The RPC is dropped even when its view cannot be found, but only a found view is
            // reported.
            PhotonView view = rpcData[KeyViewId] is int id ? PhotonView.Find(id) : null;
            if (view != null) Handle(view.gameObject, sender);
            return true;
        }

        /// <summary>
        /// Lets a SetPosition run unless it is dispatched from another player's RPC while the host is in game.
        /// </summary>
        internal static bool AllowSetPosition(PhysGrabObject target)
        {
            // Teleports this mod starts between Enter and Leave are always allowed.
            if (!Active || !HostInGame || InLocalTeleport) return true;
            // A call made outside RPC dispatch is the host's own.
            // When the RPC context is unavailable the call is blocked and reported against
            // RpcContext.Sender.
            if (RpcContext.Available && !RpcContext.InDispatch) return true;
            Handle(target.gameObject, RpcContext.Sender);
            return false;
        }

        internal static string MethodName(Hashtable rpcData)
        {
            if (rpcData.ContainsKey(KeyRpcIndex)) // byte index into PhotonServerSettings.RpcList (NetworkingPeer.ExecuteRpc)
            {
                // The index arrives boxed as a byte; an index out of the list's range gives a null
                // name, which ShouldDrop then passes on.
                int index = System.Convert.ToInt32(rpcData[KeyRpcIndex]);
                List<string> list = PhotonNetwork.PhotonServerSettings.RpcList;
                return index >= 0 && index < list.Count ? list[index] : null;
            }
            return rpcData[KeyMethodName] as string;
        }

        private static void Handle(GameObject target, Player sender)
        {
            try
            {
                // Redundant moves are still blocked, only not reported or punished.
                if (target == null || IsRedundantMove(target)) return;

                // Kicks before reporting so the report can say whether the kick happened.
                string kicked = Kick(sender) ? " (kicked)" : "";
                // Shared under one key per actor number, which lets HostReports group repeats from
                // the same sender.
                HostReports.Share("tp:" + sender?.ActorNumber, () => "[Teleport] "
                    + Describe(sender) + " -> " + Category(target) + ": " + HostReports.NameOf(target) + kicked);
            }
            catch (System.Exception ex)
            {
                HostReports.Warn("tp-error", "Teleport report failed: " + ex.Message);
            }
        }

        /// <summary>Moves that are not reported: a slow mouth's parts, a mine in the shop, a player's tumble.</summary>
        private static bool IsRedundantMove(GameObject target)
        {
            EnemyParent mouth = target.GetComponentInParent<EnemyParent>();
            // Any object under an enemy that has a slow mouth among its children counts, not only
            // the mouth's own parts.
            if (mouth != null && mouth.GetComponentInChildren<EnemySlowMouth>(true) != null) return true;
            if (target.GetComponentInParent<ItemMine>() != null && SemiFunc.RunIsShop()) return true; // shop mine setup
            PlayerTumble tumble = target.GetComponentInParent<PlayerTumble>();
            return tumble != null;
        }

        private static string Category(GameObject target)
        {
            // Checked in this order, so an object carrying several of these components gets the
            // first match.
            if (target.GetComponent<CosmeticWorldObject>() != null) return "Cosmetic box";
            if (target.GetComponent<ValuableObject>() != null) return "Valuable";
            if (target.GetComponent<ItemAttributes>() != null) return "Item";
            if (target.GetComponentInParent<EnemyParent>() != null) return "Monster";
            if (target.GetComponentInParent<PlayerDeathHead>() != null) return "Death head";
            if (target.GetComponent<PhysGrabCart>() != null) return "Cart";
            return "Object";
        }

        private static bool Kick(Player sender)
        {
            if (sender is null || !ModConfig.KickTeleporters.Value) return false;
            // A sender already kicked reports as kicked without a second KickPlayer call.
            if (Kicked.Contains(sender.ActorNumber)) return true;
            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender);
            // With no avatar or no NetworkManager nothing is kicked and the sender is not
            // remembered, so a later teleport tries again.
            if (avatar == null || NetworkManager.instance == null) return false;
            NetworkManager.instance.KickPlayer(avatar);
            Kicked.Add(sender.ActorNumber);
            return true;
        }

        internal static string Describe(Player player)
        {
            if (player is null) return "unknown";
            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
            string claimed = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : null;
            var actual = LobbyMember(player.UserId);
            // Without a matching lobby member the shown id is the Photon user id, else the
            // avatar's claimed Steam id, else "?".
            if (actual is null) return (avatar != null ? SemiFunc.PlayerGetName(avatar) : player.NickName)
                                      + " (" + (string.IsNullOrEmpty(player.UserId) ? claimed ?? "?" : player.UserId) + ", unverified)";
            string id = actual.Value.Id.Value.ToString();
            string name = actual.Value.Name + " (" + id + ")";
            // The claimed id is only shown when it differs from the lobby's Steam id.
            return claimed != null && claimed != id ? name + " [claims " + claimed + "]" : name;
        }

        private static Steamworks.Friend? LobbyMember(string userId)
        {
            if (string.IsNullOrEmpty(userId) || SteamManager.instance == null) return null;
            try
            {
                Steamworks.Data.Lobby? lobby = Lobby.SteamLobbyJoin.Current();
                if (lobby is null) return null;
                // Matches by comparing the Steam id's decimal text with the Photon user id.
                foreach (Steamworks.Friend m in lobby.Value.Members)
                    if (m.Id.Value.ToString() == userId) return m;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Make the players' user ids visible in every room this client enters,
        /// so Describe can match them against the Steam lobby's member list.</summary>
        internal static void PublishUserId(EnterRoomParams enterRoomParams)
        {
            // Only set while the guard is active, so with it off the room keeps the game's
            // setting.
            if (Active && enterRoomParams?.RoomOptions is { } o) o.PublishUserId = true;
        }

        /// <summary>
        /// Move an object to the truck's safety spawn point, raised by <paramref name="height"/>.
        /// Returns true when the truck was known and the move was applied.
        /// </summary>
        internal static bool MoveToTruck(PhysGrabObject obj, float height = 0f)
        {
            TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
            if (truck == null || obj == null) return false;
            if (obj.rb != null)
            {
                // Cleared before the teleport so the object does not keep moving or spinning from
                // its old motion.
                obj.rb.velocity = Vector3.zero;
                obj.rb.angularVelocity = Vector3.zero;
            }
            obj.Teleport(truck.transform.position + Vector3.up * height, truck.transform.rotation);
            return true;
        }
    }
}
