// Stand-in for the game's ItemReviveItem (not its real code): a revive item that follows its target player.
using Photon.Pun;
using UnityEngine;

public class ItemReviveItem : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    public bool hasTarget;

    public void Update()
    {
        Calls.Add("ItemReviveItem.Update");
        if (hasTarget) _ = playerTarget.transform.position;
    }

    public void FixedUpdate()
    {
        Calls.Add("ItemReviveItem.FixedUpdate");
        if (hasTarget) _ = playerTarget.transform.position;
    }

    [PunRPC]
    public void UpdatePlayerTargetRPC(int _photonViewID)
    {
        PhotonView view = _photonViewID == -1 ? null : PhotonView.Find(_photonViewID);
        playerTarget = view != null ? view.GetComponent<PlayerAvatar>() : null;
        hasTarget = playerTarget != null;
    }
}
