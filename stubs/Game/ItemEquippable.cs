// Stand-in for the game's ItemEquippable (not its real code): an item's equip state, slot and owner.
using Photon.Pun;
using UnityEngine;

public enum ItemState { Idle, Equipping, Equipped, Unequipping }

public class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }

    public ItemState currentState;
    public int inventorySpotIndex = -1;
    public int ownerPlayerId = -1;
    public bool isForceUnequipping;

    public bool IsEquipped() => currentState == ItemState.Equipped;

    public PlayerAvatar GetOwnerPlayerAvatar()
    {
        PhotonView view = ownerPlayerId == -1 ? null : PhotonView.Find(ownerPlayerId);
        return view != null ? view.GetComponent<PlayerAvatar>() : null;
    }

    [PunRPC]
    public void RPC_RequestEquip(int _spotIndex, int physGrabberPhotonViewID) => Calls.Add("ItemEquippable.RPC_RequestEquip");

    [PunRPC]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId)
    {
        Calls.Add("ItemEquippable.RPC_UpdateItemState");
        currentState = (ItemState)state;
        inventorySpotIndex = spotIndex;
        ownerPlayerId = ownerId;
    }
}
