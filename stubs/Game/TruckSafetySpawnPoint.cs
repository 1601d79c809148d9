// Stand-in for the game's TruckSafetySpawnPoint (not its real code): a safe spot in the truck.
using UnityEngine;

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}
