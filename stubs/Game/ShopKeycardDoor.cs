// Stand-in for the game's ShopKeycardDoor (not its real code): a shop door opened with a keycard.
using Photon.Pun;
using UnityEngine;

public class ShopKeycardDoor : MonoBehaviour
{
    public enum State { Locked, Unlocking, Unlocked }

    public State currentState;

    [PunRPC]
    public void StateSetRPC(int _state) => currentState = (State)_state;
}
