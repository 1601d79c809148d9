// Stand-in for the game's EnemyVision (not its real code): per-player sight flags of an enemy.
using System.Collections.Generic;
using UnityEngine;

public class EnemyVision : MonoBehaviour
{
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();

    private void OnEnable() => Calls.Add("EnemyVision.OnEnable");

    public void PlayerAdded(int _photonID)
    {
        if (!VisionTriggered.ContainsKey(_photonID)) VisionTriggered.Add(_photonID, false);
    }
}
