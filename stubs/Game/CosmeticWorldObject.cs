// Stand-in for the game's CosmeticWorldObject (not its real code): a breakable cosmetic box.
using Photon.Pun;
using UnityEngine;

public class CosmeticWorldObject : MonoBehaviour
{
    public float healthAmountTarget = 1f;

    [PunRPC]
    public void HealthUpdateRPC(float _health) => healthAmountTarget = _health;
}
