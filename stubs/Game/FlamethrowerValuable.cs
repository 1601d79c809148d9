// Stand-in for the game's FlamethrowerValuable (not its real code): a valuable whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class FlamethrowerValuable : MonoBehaviour
{
    public enum States { Idle, Active }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
