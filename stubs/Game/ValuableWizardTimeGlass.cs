// Stand-in for the game's ValuableWizardTimeGlass (not its real code): a wizard's time glass valuable, whose state a late joiner is sent.
using Photon.Pun;
using UnityEngine;

public class ValuableWizardTimeGlass : MonoBehaviour
{
    public enum States { Idle, Active }

    public States currentState;

    [PunRPC]
    public void SetStateRPC(int _state) => currentState = (States)_state;
}
