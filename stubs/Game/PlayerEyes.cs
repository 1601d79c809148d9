// Stand-in for the game's PlayerEyes (not its real code): eyes that look at their player and the nearest grab point.
using UnityEngine;

public class PlayerEyes : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    public void LookAtTransform()
    {
        Calls.Add("PlayerEyes.LookAtTransform");
        transform.rotation = Quaternion.LookRotation(playerAvatar.transform.position - transform.position);
    }

    public Transform ClosestPhysGrabPoint()
    {
        Calls.Add("PlayerEyes.ClosestPhysGrabPoint");
        return playerAvatar.GetComponent<PhysGrabber>().physGrabPoint;
    }
}
