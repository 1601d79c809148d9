// Stand-in for the game's GumballValuable (not its real code): one hypnosis line and sight flag per player.
using System.Collections.Generic;
using UnityEngine;

public class GumballValuable : MonoBehaviour
{
    public GameObject hypnosisLine;
    public Transform HypnosisLinesParenTransform;
    public List<GameObject> hypnosisLines = new List<GameObject>();
    public List<bool> playerInSight = new List<bool>();
    public List<bool> previouslySeenList = new List<bool>();

    public void UpdateHypnosisLinesList()
    {
        Calls.Add("GumballValuable.UpdateHypnosisLinesList");
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        for (int i = 0; i < players.Count; i++)
        {
            bool show = playerInSight[i] && !previouslySeenList[i];
            if (hypnosisLines[i] != null) hypnosisLines[i].SetActive(show);
        }
    }
}
