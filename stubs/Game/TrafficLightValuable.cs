// Stand-in for the game's TrafficLightValuable (not its real code): a traffic light valuable, whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class TrafficLightValuable : MonoBehaviour
{
    public enum States { Idle, Active }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
