// Stand-in for the game's SpectateCamera (not its real code): the camera a dead player spectates with.
using UnityEngine;

public class SpectateCamera : MonoBehaviour
{
    public Transform normalTransformPivot;
    public PlayerAvatar player;

    public void StopSpectate()
    {
        Calls.Add("SpectateCamera.StopSpectate");
        normalTransformPivot.SetParent(player.transform);
        Destroy(gameObject);
    }
}
