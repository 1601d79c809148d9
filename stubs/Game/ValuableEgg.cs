// Stand-in for the game's ValuableEgg (not its real code): an egg valuable that can explode, whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class ValuableEgg : MonoBehaviour
{
    public enum States { Idle, Explode }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
