// Stand-in for the game's UpgradeStand (not its real code): a shop upgrade stand that can be broken.
using Photon.Pun;
using UnityEngine;

public class UpgradeStand : MonoBehaviour
{
    public bool isBroken;

    [PunRPC]
    public void SetBrokenRPC() => isBroken = true;
}
