// Stand-in for the game's PhysGrabCart (not its real code): marks a grab object as a cart.
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
}
