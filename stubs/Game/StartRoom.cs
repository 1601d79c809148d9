// Stand-in for the game's StartRoom (not its real code): marks the module the level starts in.
using UnityEngine;

public class StartRoom : MonoBehaviour
{
}
