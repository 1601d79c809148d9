// Stand-in for the game's FlatScreenTV (not its real code): a TV that can be broken.
using Photon.Pun;
using UnityEngine;

public class FlatScreenTV : MonoBehaviour
{
    public bool broken;

    [PunRPC]
    public void BrokenOrNotRPC(bool _broken) => broken = _broken;
}
