// Stand-in for Photon PUN (not the real library): PhotonNetwork as a client with no server behind it.
// Everything sent goes to Outbox in order; what is addressed to the local player also runs here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class ServerSettings
    {
        public List<string> RpcList = new List<string>();
    }

    // Stand-in only: one thing sent. Kind is "RPC", "Event", "RemoveRPCs", "Ownership", "ResetSerialize",
    // "JoinRoom", "CreateRoom" or "JoinOrCreateRoom".
    public sealed class Sent
    {
        public string Kind;
        public string Name;              // RPC method, method of RemoveRPCs, or room name
        public byte Code;                // event code
        public int ViewId;
        public Player Target;            // an RPC to one player
        public RpcTarget? RpcTarget;     // an RPC to a group
        public ReceiverGroup Receivers;  // an event or ownership update without target actors
        public int[] TargetActors;
        public EventCaching Caching;
        public object[] Args;            // RPC arguments
        public object Content;           // event content, ownership pairs, EnterRoomParams

        public bool OnlyTo(int actorNumber) => Target != null
            ? Target.ActorNumber == actorNumber
            : TargetActors != null && TargetActors.Length == 1 && TargetActors[0] == actorNumber;

        public override string ToString()
        {
            string text = Kind + (Name != null ? " " + Name : "") + (Kind == "Event" ? " " + Code : "")
                + (ViewId != 0 ? " view " + ViewId : "");
            if (Kind == "RPC" || Kind == "Event" || Kind == "Ownership")
                text += " -> " + (Target != null ? "#" + Target.ActorNumber
                    : RpcTarget?.ToString() ?? (TargetActors != null ? "#" + string.Join(",#", TargetActors) : Receivers.ToString()));
            if (Caching != EventCaching.DoNotCache) text += " " + Caching;
            object shown = Args ?? Content;
            return shown != null ? text + " " + Show(shown) : text;
        }

        private static string Show(object value) => value is IEnumerable items && !(value is string)
            ? "[" + string.Join(", ", items.Cast<object>().Select(Show)) + "]"
            : value?.ToString() ?? "null";
    }

    public static class PhotonNetwork
    {
        private static readonly Hashtable removeFilter = new Hashtable();
        private static readonly object keyByteSeven = (byte)7;
        private static readonly RaiseEventOptions ServerCleanOptions =
            new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
        private static readonly List<EventData> Waiting = new List<EventData>();
        private static bool queueRunning = true;

        public static readonly List<Sent> Outbox = new List<Sent>();
        public static bool UseRpcMonoBehaviourCache = true;

        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static ClientState NetworkClientState { get; set; } = ClientState.ConnectedToMasterServer;
        public static bool IsConnectedAndReady => NetworkClientState == ClientState.ConnectedToMasterServer
            || NetworkClientState == ClientState.JoinedLobby || NetworkClientState == ClientState.Joined;
        /// <summary>
        /// Read from the local Unity clock here; in PUN it is the Photon server's time in
        /// milliseconds, shared by every client in the room.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000f);
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();

        // Events wait while the queue is paused and arrive once it runs again.
        public static bool IsMessageQueueRunning
        {
            get => queueRunning;
            set
            {
                queueRunning = value;
                // Only events passed to Deliver wait here, and ExecuteRpc runs at once even while
                // paused; PUN holds incoming RPCs too until the queue runs again.
                while (queueRunning && Waiting.Count > 0)
                {
                    EventData next = Waiting[0];
                    Waiting.RemoveAt(0);
                    NetworkingClient.Dispatch(next);
                }
            }
        }

        // ---- stand-in only: test set-up and delivery from other actors ----

        // Joins a room holding the local player and the others; the lowest actor number is master.
        public static Room JoinTestRoom(Player local, params Player[] others)
        {
            var room = new Room("TestRoom");
            room.AddPlayer(local);
            foreach (Player player in others) room.AddPlayer(player);
            room.MasterClientId = room.Players.Keys.Min();
            LocalPlayer = local;
            CurrentRoom = room;
            NetworkClientState = ClientState.Joined;
            return room;
        }

        // An event arriving from the server (Sender says who raised it).
        public static void Deliver(EventData photonEvent)
        {
            if (queueRunning) NetworkingClient.Dispatch(photonEvent);
            else Waiting.Add(photonEvent);
        }

        // Out of the room, outbox empty; event listeners and live views stay.
        public static void Reset()
        {
            Outbox.Clear();
            Waiting.Clear();
            queueRunning = true;
            CurrentRoom = null;
            LocalPlayer = new Player(-1);
            NetworkClientState = ClientState.ConnectedToMasterServer;
            NetworkingClient.LoadBalancingPeer = new LoadBalancingPeer();
            PhotonServerSettings.RpcList.Clear();
        }

        // ---- sending ----

        public static bool JoinRoom(string roomName)
        {
            // Only records the request: no reply ever comes, so the client stays outside any room
            // and neither OnJoinedRoom nor OnJoinRoomFailed is called, as it would be in PUN.
            if (InRoom || !IsConnectedAndReady || string.IsNullOrEmpty(roomName)) return false;
            Outbox.Add(new Sent { Kind = "JoinRoom", Name = roomName });
            return true;
        }

        internal static bool EnterNewRoom(string kind, EnterRoomParams enterRoomParams)
        {
            if (InRoom || !IsConnectedAndReady) return false;
            Outbox.Add(new Sent { Kind = kind, Name = enterRoomParams?.RoomName, Content = enterRoomParams });
            RoomOptions options = enterRoomParams?.RoomOptions ?? new RoomOptions();
            var room = new Room(enterRoomParams?.RoomName ?? "Room")
                { IsOpen = options.IsOpen, IsVisible = options.IsVisible, MaxPlayers = options.MaxPlayers };
            if (options.CustomRoomProperties != null)
                foreach (KeyValuePair<object, object> pair in options.CustomRoomProperties) room.CustomProperties[pair.Key] = pair.Value;
            LocalPlayer.ActorNumber = 1;
            room.AddPlayer(LocalPlayer);
            CurrentRoom = room;
            NetworkClientState = ClientState.Joined;
            return true;
        }

        internal static void SendRpc(PhotonView view, string methodName, RpcTarget? group, Player target, object[] parameters)
        {
            if (!InRoom || (group == null && target == null))
            {
                Debug.LogError("RPC " + methodName + " not sent: " + (InRoom ? "no target player." : "not in a room."));
                return;
            }
            object[] args = parameters == null ? new object[0] : (object[])parameters.Clone();
            Outbox.Add(new Sent { Kind = "RPC", Name = methodName, ViewId = view.ViewID, Target = target, RpcTarget = group, Args = args });

            // AllViaServer and AllBufferedViaServer run locally at once here, while in PUN the
            // sender runs them only when the server sends them back.
            bool local = target != null ? target.IsLocal
                : group == Pun.RpcTarget.All || group == Pun.RpcTarget.AllBuffered || group == Pun.RpcTarget.AllViaServer
                  || group == Pun.RpcTarget.AllBufferedViaServer || (group == Pun.RpcTarget.MasterClient && IsMasterClient);
            if (!local) return;
            var rpcData = new Hashtable { [(byte)0] = view.ViewID, [(byte)2] = ServerTimestamp, [(byte)3] = methodName };
            if (args.Length > 0) rpcData[(byte)4] = args;
            ExecuteRpc(rpcData, LocalPlayer);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
            => RaiseEventInternal(eventCode, eventContent, raiseEventOptions, sendOptions);

        private static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            // Shared tables are changed in place before each send, so the entry keeps a copy.
            object content = eventContent;
            if (eventContent is Hashtable table)
            {
                var kept = new Hashtable();
                foreach (KeyValuePair<object, object> pair in table) kept[pair.Key] = pair.Value;
                content = kept;
            }
            Outbox.Add(new Sent
            {
                Kind = "Event", Code = eventCode, Content = content, Receivers = options.Receivers,
                TargetActors = (int[])options.TargetActors?.Clone(), Caching = options.CachingOption,
            });

            bool local = options.TargetActors != null
                ? Array.IndexOf(options.TargetActors, LocalPlayer.ActorNumber) >= 0
                : options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            // The local handler gets the very object passed in, at once; PUN serializes the
            // content, so even the sender gets a copy, and only when the server sends it back.
            if (local) Deliver(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null)
        {
            if (InRoom) Outbox.Add(new Sent { Kind = "RemoveRPCs", ViewId = viewId, Name = methodName });
        }

        // Pairs of view id and new owner actor, sent to targetActor (or everyone else when -1).
        private static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor = -1)
        {
            if (InRoom)
                Outbox.Add(new Sent
                {
                    Kind = "Ownership", Content = (int[])viewOwnerPairs.Clone(),
                    TargetActors = targetActor < 0 ? null : new[] { targetActor },
                });
        }

        /// <summary>
        /// Only records the call; PUN resets the serialization state of every PhotonView.
        /// </summary>
        private static void ResetPhotonViewsOnSerialize()
        {
            Outbox.Add(new Sent { Kind = "ResetSerialize" });
        }

        // ---- receiving ----

        // An RPC arriving: key 0 view id, 2 timestamp, 3 method name (or 5, an index into RpcList), 4 arguments.
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !(rpcData[(byte)0] is int viewId)) return;
            PhotonView view = PhotonView.Find(viewId);
            string name = rpcData[(byte)3] as string;
            if (view == null)
            {
                Debug.LogWarning("Received RPC \"" + name + "\" for view " + viewId + ", which does not exist here. Ignored.");
                return;
            }

            if (rpcData.ContainsKey((byte)5))
            {
                int index = (byte)rpcData[(byte)5];
                name = index >= 0 && index < PhotonServerSettings.RpcList.Count ? PhotonServerSettings.RpcList[index] : null;
            }
            object[] args = rpcData[(byte)4] as object[] ?? new object[0];
            var info = new PhotonMessageInfo(sender, rpcData[(byte)2] is int time ? time : ServerTimestamp, view);

            // Refreshes on every call whatever UseRpcMonoBehaviourCache says; PUN rebuilds the
            // list only when that flag is off or the view has no cached components.
            view.RefreshRpcMonoBehaviourCache();
            bool found = false;
            foreach (MonoBehaviour component in view.RpcMonoBehaviours)
            {
                if (component == null) continue;
                foreach (MethodInfo method in SupportClass.GetMethods(component.GetType(), typeof(PunRPC)))
                {
                    object[] call = method.Name == name ? Arguments(method.GetParameters(), args, info) : null;
                    if (call == null) continue;
                    found = true;
                    try { method.Invoke(component, call); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    break;
                }
            }
            if (!found) Debug.LogError("RPC method '" + name + "' with these arguments was not found on view " + viewId + ".");
        }

        // The arguments for one method, a PhotonMessageInfo last when it takes one; null when they do not fit.
        private static object[] Arguments(ParameterInfo[] parameters, object[] args, PhotonMessageInfo info)
        {
            bool withInfo = parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            if (parameters.Length != args.Length + (withInfo ? 1 : 0)) return null;
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // Stricter than PUN: a null argument fits only a reference type and an int never
                // fits an enum parameter, while PUN accepts null anywhere and an enum's underlying
                // type for the enum.
                if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i])) return null;
            }
            var call = new object[parameters.Length];
            args.CopyTo(call, 0);
            if (withInfo) call[args.Length] = info;
            return call;
        }
    }
}
