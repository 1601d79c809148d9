// Stand-in for the game's GameManager (not its real code): lobby type, random connect and the player limit.
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, Matchmaking }

    public static GameManager instance;

    public int maxPlayers;
    public LobbyTypes lobbyType;
    private bool connectRandom;

    private void Awake()
    {
        instance = this;
        Calls.Add("GameManager.Awake");
    }

    public void SetMaxPlayers(int _maxPlayers) => maxPlayers = _maxPlayers;

    public void SetConnectRandom(bool _connectRandom) => connectRandom = _connectRandom;
}
