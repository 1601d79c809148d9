// Stand-in for the game's ItemAttributes (not its real code): an item's value and instance name.
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public int value;
    public string instanceName;
}
