// Stand-in for the game's ItemValuableBox (not its real code): a box whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class ItemValuableBox : MonoBehaviour
{
    public enum States { Closed, Open }

    public States currentState;

    [PunRPC]
    public void StateSetRPC(int _state) => currentState = (States)_state;
}
