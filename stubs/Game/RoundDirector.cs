// Stand-in for the game's RoundDirector (not its real code): the round's haul, extraction points and their activation.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public int haulGoal;
    public int totalHaul;
    public bool allExtractionPointsCompleted;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<GameObject> dollarHaulList = new List<GameObject>();

    private void Awake() => instance = this;

    [PunRPC]
    public void RequestExtractionPointActivationRPC(int photonViewID, PhotonMessageInfo _info = default)
    {
        Calls.Add("RoundDirector.RequestExtractionPointActivationRPC");
        ExtractionPointActivate(photonViewID);
    }

    public void ExtractionPointActivate(int photonViewID) => Calls.Add("RoundDirector.ExtractionPointActivate");

    [PunRPC]
    public void ExtractionPointActivateRPC(int _photonViewID) => Calls.Add("RoundDirector.ExtractionPointActivateRPC");

    [PunRPC]
    public void ExtractionPointsUnlockRPC() => Calls.Add("RoundDirector.ExtractionPointsUnlockRPC");

    [PunRPC]
    public void ExtractionCompletedAllRPC() => allExtractionPointsCompleted = true;

    [PunRPC]
    public void StartRoundRPC(int _haulGoal) => haulGoal = _haulGoal;
}
