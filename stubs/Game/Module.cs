// Stand-in for the game's Module (not its real code): a level room and the sides it connects on.
using Photon.Pun;
using UnityEngine;

public class Module : MonoBehaviour
{
    public PhotonView photonView;
    public bool SetupDone;
    public bool ConnectingTop;
    public bool ConnectingBottom;
    public bool ConnectingRight;
    public bool ConnectingLeft;
    public bool First;

    private void Awake() => photonView = GetComponent<PhotonView>();

    [PunRPC]
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first, PhotonMessageInfo _info = default)
    {
        Calls.Add("Module.ModuleConnectionSetRPC");
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
        First = _first;
        SetupDone = true;
        foreach (ModulePropSwitch item in GetComponentsInChildren<ModulePropSwitch>()) item.Setup();
    }
}
