// Stand-in for the game's RunManagerPUN (not its real code): the run's network view, level updates and Steam lobby.
using Photon.Pun;
using UnityEngine;

public class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;

    private void Awake() => photonView = GetComponent<PhotonView>();

    public void SendJoinSteamLobby() => Calls.Add("RunManagerPUN.SendJoinSteamLobby");

    [PunRPC]
    public void JoinSteamLobbyRPC(string _lobbyID) => Calls.Add("RunManagerPUN.JoinSteamLobbyRPC");

    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver)
        => RunManager.instance.UpdateLevel(_levelName, _levelsCompleted, _gameOver);
}
