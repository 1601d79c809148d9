// Stand-in for the game's MenuTextInput (not its real code): a menu text field.
using UnityEngine;

public class MenuTextInput : MonoBehaviour
{
    public string textCurrent;
}
