// Stand-in for the game's ItemMelee (not its real code): a melee weapon that can break.
using Photon.Pun;
using UnityEngine;

public class ItemMelee : MonoBehaviour
{
    [PunRPC]
    public void MeleeBreakRPC() => Calls.Add("ItemMelee.MeleeBreakRPC");
}
