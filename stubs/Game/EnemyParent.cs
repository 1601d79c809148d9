// Stand-in for the game's EnemyParent (not its real code): an enemy's root, spawned or not.
using Photon.Pun;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public bool Spawned;

    [PunRPC]
    public void SpawnRPC() => Spawned = true;

    [PunRPC]
    public void DespawnRPC() => Spawned = false;
}
