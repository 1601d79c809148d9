// Stand-in for the game's ExtractionPoint (not its real code): an extraction point's state and haul goal.
using Photon.Pun;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public enum State { None, Idle, Active, Extracting, Complete }

    public PhotonView photonView;
    public State currentState;
    public bool isLocked;
    public int haulGoal;
    public bool haulGoalFetched;

    private void Awake() => photonView = GetComponent<PhotonView>();

    public void ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck()
        => Calls.Add("ExtractionPoint.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck");

    [PunRPC]
    public void StateSetRPC(State _state) => currentState = _state;

    [PunRPC]
    public void HaulGoalSetRPC(int _value)
    {
        haulGoal = _value;
        haulGoalFetched = true;
    }
}
