// Stand-in for the game's ItemVehicle (not its real code): a vehicle and how damaged it is.
using Photon.Pun;
using UnityEngine;

public class ItemVehicle : MonoBehaviour
{
    public int currentDestructionStateIndex;

    [PunRPC]
    public void ChangeDestructionStateRPC(int _index) => currentDestructionStateIndex = _index;
}
