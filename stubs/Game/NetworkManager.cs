// Stand-in for the game's NetworkManager (not its real code): room callbacks, custom events and kicking.
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;

    private void Awake() => instance = this;

    public override void OnEnable()
    {
        base.OnEnable();
        PhotonNetwork.NetworkingClient.EventReceived += OnEventReceivedCustom;
    }

    public override void OnDisable()
    {
        base.OnDisable();
        PhotonNetwork.NetworkingClient.EventReceived -= OnEventReceivedCustom;
    }

    public override void OnPlayerEnteredRoom(Player newPlayer) => Calls.Add("NetworkManager.OnPlayerEnteredRoom");

    public override void OnPlayerLeftRoom(Player otherPlayer) => Calls.Add("NetworkManager.OnPlayerLeftRoom");

    public void OnEventReceivedCustom(EventData photonEvent) => Calls.Add("NetworkManager.OnEventReceivedCustom");

    public void KickPlayer(PlayerAvatar _playerAvatar) => Calls.Add("NetworkManager.KickPlayer");
}
