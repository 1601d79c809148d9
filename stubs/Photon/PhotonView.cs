// Stand-in for Photon PUN (not the real library): PhotonView, PhotonMessageInfo, PunRPC, RpcTarget and the PUN behaviours.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int viewId;
        private int creatorActorNr = -1;
        private bool removedFromLocalViewList;

        public MonoBehaviour[] RpcMonoBehaviours;

        // Setting an id registers the view for Find.
        public int ViewID
        {
            get => viewId;
            set
            {
                // Unlike PUN, setting the id leaves owner and creator alone; PUN derives both from
                // the id divided by MAX_VIEW_IDS.
                Unregister();
                viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        public int OwnerActorNr { get; set; }
        // Follows the owner unless set.
        public int CreatorActorNr
        {
            get => creatorActorNr >= 0 ? creatorActorNr : OwnerActorNr;
            set => creatorActorNr = value;
        }
        public int InstantiationId { get; set; }
        public bool isRuntimeInstantiated => InstantiationId > 0;
        public int Prefix { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        // A view without an owner in the room is run by the master client.
        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => Controller != null && Controller.IsLocal;

        public static PhotonView Find(int viewID) =>
            Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.SendRpc(this, methodName, target, null, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.SendRpc(this, methodName, null, targetPlayer, parameters);

        public void RefreshRpcMonoBehaviourCache() => RpcMonoBehaviours = GetComponents<MonoBehaviour>();

        private void OnDestroy()
        {
            if (removedFromLocalViewList) return;
            removedFromLocalViewList = true;
            Unregister();
        }

        private void Unregister()
        {
            if (Views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this)) Views.Remove(viewId);
        }
    }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;

        /// <summary>
        /// The timestamp is dropped here, so a message's send time cannot be read back; PUN keeps
        /// it for SentServerTime.
        /// </summary>
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            photonView = view;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;
        public PhotonView photonView => pvCache != null ? pvCache : pvCache = GetComponent<PhotonView>();
    }

    // The callbacks the game's network classes override; the stand-in does not call them by itself.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        /// <summary>
        /// Empty here; in PUN, OnEnable and OnDisable add and remove the object as a callback
        /// target.
        /// </summary>
        public virtual void OnEnable() { }
        public virtual void OnDisable() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
}
