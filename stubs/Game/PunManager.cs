// Stand-in for the game's PunManager (not its real code): the network side of run statistics, haul and item names.
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    public bool syncStripPlayers;

    private void Awake() => instance = this;

    public void SyncAllDictionaries() => Calls.Add("PunManager.SyncAllDictionaries");

    [PunRPC]
    public void ReceiveSyncData(Hashtable _data, bool _finalChunk) => Calls.Add("PunManager.ReceiveSyncData");

    [PunRPC]
    public void SyncHaul(int _totalHaul) => Calls.Add("PunManager.SyncHaul");

    [PunRPC]
    public void UpdateShoppingCostRPC(int _cost) => Calls.Add("PunManager.UpdateShoppingCostRPC");

    [PunRPC]
    public void SetItemNameRPC(string _name, int _photonViewID) => Calls.Add("PunManager.SetItemNameRPC");
}
