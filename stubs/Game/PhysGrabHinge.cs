// Stand-in for the game's PhysGrabHinge (not its real code): a door hinge that can break or be destroyed.
using Photon.Pun;
using UnityEngine;

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;

    [PunRPC]
    public void HingeBreakRPC() => broken = true;

    [PunRPC]
    public void DestroyHingeRPC() => dead = true;
}
