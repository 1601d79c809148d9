// Stand-in for the game's SteamManager (not its real code): the Steam lobby the game is in, its lock and invites.
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;

    public Lobby currentLobby;
    public bool privateLobby;

    private void Awake() => instance = this;

    public void LockLobby()
    {
        Calls.Add("SteamManager.LockLobby");
        currentLobby.SetJoinable(false);
    }

    public void UnlockLobby(bool open)
    {
        Calls.Add("SteamManager.UnlockLobby");
        currentLobby.SetJoinable(true);
        if (open) currentLobby.SetPublic();
        else currentLobby.SetPrivate();
    }

    public void OnLobbyEntered(Lobby _lobby)
    {
        Calls.Add("SteamManager.OnLobbyEntered");
        if (currentLobby.Id.IsValid) LeaveLobby();
        currentLobby = _lobby;
    }

    public void LeaveLobby()
    {
        Calls.Add("SteamManager.LeaveLobby");
        currentLobby = default;
    }

    public void OpenSteamOverlayToInvite()
    {
        Calls.Add("SteamManager.OpenSteamOverlayToInvite");
        SteamFriends.OpenGameInviteOverlay(currentLobby.Id);
    }
}
