// Stand-in for the game's ValuableArcticSnowBike (not its real code): a snow bike valuable, whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class ValuableArcticSnowBike : MonoBehaviour
{
    public enum States { Idle, Active }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
