// Stand-in for Photon Realtime (not the real library): players, the room, room and event options, the client and its peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName = null, string userId = null)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = userId;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
    }

    public class Room
    {
        public Room(string name) { Name = name; }

        public string Name { get; set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; set; }
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges into the room's properties; a null value removes the key.
        [MethodImpl(MethodImplOptions.NoInlining)] // kept out of line so Harmony patches always apply
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // Unlike Photon, nothing is sent and the table changes at once; Photon sends the
            // properties to the server and updates its local copy when the server sends the change
            // back.
            if (propertiesToSet == null) return false;
            foreach (KeyValuePair<object, object> pair in propertiesToSet.ToList())
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id <= 0) id = MasterClientId;
            return Players.TryGetValue(id, out Player player) ? player : null;
        }

        // Stand-in only: players entering and leaving. The first one in is master; when the master
        // leaves, the lowest remaining actor number takes over.
        public void AddPlayer(Player player)
        {
            Players[player.ActorNumber] = player;
            if (MasterClientId == 0) MasterClientId = player.ActorNumber;
        }

        public void RemovePlayer(Player player)
        {
            Players.Remove(player.ActorNumber);
            if (MasterClientId == player.ActorNumber) MasterClientId = Players.Count > 0 ? Players.Keys.Min() : 0;
        }
    }

    public class RoomOptions
    {
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; set; }
        public bool PublishUserId { get; set; }
        public Hashtable CustomRoomProperties { get; set; }
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
        public EventCaching CachingOption;
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    /// <summary>
    /// The numbers differ from Photon's, where AddToRoomCache is 4 and RemoveFromRoomCache is 6.
    /// </summary>
    public enum EventCaching { DoNotCache, AddToRoomCache, RemoveFromRoomCache }

    public enum ClientState { PeerCreated, ConnectedToMasterServer, JoinedLobby, Joining, Joined, Disconnected }

    public static class ErrorCode
    {
        public const int GameFull = 32765;
        public const int GameClosed = 32764;
    }

    public class LoadBalancingPeer
    {
        public int DisconnectTimeout { get; set; } = 10000;
        public int SentCountAllowance { get; set; } = 7;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public LoadBalancingPeer LoadBalancingPeer { get; internal set; } = new LoadBalancingPeer();

        // With no server behind it, creating a room makes it here at once with the local player as master.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpCreateRoom(EnterRoomParams enterRoomParams) => PhotonNetwork.EnterNewRoom("CreateRoom", enterRoomParams);

        /// <summary>
        /// With no server there is no room to join, so on success this makes a new room just as
        /// OpCreateRoom does; Photon's call joins the named room when it exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams) => PhotonNetwork.EnterNewRoom("JoinOrCreateRoom", enterRoomParams);

        internal void Dispatch(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}
