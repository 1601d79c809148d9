// Stand-in for the game's ItemMine (not its real code): a mine and its arming state.
using Photon.Pun;
using UnityEngine;

public class ItemMine : MonoBehaviour
{
    public enum States { Disabled, Arming, Armed, Triggering, Triggered }

    public States state;

    [PunRPC]
    public void StateSetRPC(int _state) => state = (States)_state;
}
