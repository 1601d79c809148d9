// Stand-in for the game's ScreamDollValuable (not its real code): a scream doll valuable, whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class ScreamDollValuable : MonoBehaviour
{
    public enum States { Idle, Active }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
