// Stand-in for the game's ValuableVolume (not its real code): a spot where a valuable can spawn.
using UnityEngine;

public class ValuableVolume : MonoBehaviour
{
    public void Setup() => Calls.Add("ValuableVolume.Setup");
}
