// Stand-in for the game's MenuButtonPopUp (not its real code): the confirm pop-up a menu button opens.
using UnityEngine;

public class MenuButtonPopUp : MonoBehaviour
{
}
