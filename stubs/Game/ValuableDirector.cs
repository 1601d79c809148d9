// Stand-in for the game's ValuableDirector (not its real code): sets up the level's valuable volumes and prop switches.
using Photon.Pun;
using UnityEngine;

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    private void Awake() => instance = this;

    [PunRPC]
    public void VolumesAndSwitchSetupRPC() => Calls.Add("ValuableDirector.VolumesAndSwitchSetupRPC");
}
