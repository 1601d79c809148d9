// Stand-in for the game's PhysGrabObjectImpactDetector (not its real code): destroys its object when it breaks.
using UnityEngine;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isCart;

    public void DestroyObject()
    {
        Calls.Add("PhysGrabObjectImpactDetector.DestroyObject");
        Destroy(gameObject);
    }
}
