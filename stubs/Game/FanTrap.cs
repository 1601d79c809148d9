// Stand-in for the game's FanTrap (not its real code): a trap whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class FanTrap : MonoBehaviour
{
    public enum States { Idle, Active }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
