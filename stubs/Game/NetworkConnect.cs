// Stand-in for the game's NetworkConnect (not its real code): connecting to Photon and joining a room.
using Photon.Pun;

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    public override void OnConnectedToMaster() => Calls.Add("NetworkConnect.OnConnectedToMaster");

    public override void OnJoinedRoom() => Calls.Add("NetworkConnect.OnJoinedRoom");

    public override void OnJoinRoomFailed(short returnCode, string _cause)
        => Calls.Add($"NetworkConnect.OnJoinRoomFailed({returnCode}, {_cause})");

    private void TryJoiningRoom() => Calls.Add("NetworkConnect.TryJoiningRoom");
}
