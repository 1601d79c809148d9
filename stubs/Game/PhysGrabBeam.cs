// Stand-in for the game's PhysGrabBeam (not its real code): the beam drawn from a grabber to its grab point.
using UnityEngine;

public class PhysGrabBeam : MonoBehaviour
{
    public PhysGrabber physGrabber;

    public void DrawCurve()
    {
        Calls.Add("PhysGrabBeam.DrawCurve");
        _ = physGrabber.physGrabPoint.position - transform.position;
    }
}
