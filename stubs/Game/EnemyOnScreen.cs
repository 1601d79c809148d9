// Stand-in for the game's EnemyOnScreen (not its real code): per-player on-screen flags of an enemy.
using System.Collections.Generic;
using UnityEngine;

public class EnemyOnScreen : MonoBehaviour
{
    public Dictionary<int, bool> OnScreenPlayer = new Dictionary<int, bool>();

    private void OnEnable() => Calls.Add("EnemyOnScreen.OnEnable");

    public void PlayerAdded(int _photonID)
    {
        if (!OnScreenPlayer.ContainsKey(_photonID)) OnScreenPlayer.Add(_photonID, false);
    }

    public bool GetOnScreen(PlayerAvatar _playerAvatar)
    {
        Calls.Add("EnemyOnScreen.GetOnScreen");
        return OnScreenPlayer[_playerAvatar.photonView.ViewID];
    }
}
