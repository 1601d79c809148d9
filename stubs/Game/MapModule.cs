// Stand-in for the game's MapModule (not its real code): a room's cover on the map.
using UnityEngine;

public class MapModule : MonoBehaviour
{
}
