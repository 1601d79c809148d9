// Stand-in for the game's MenuButton (not its real code): a menu button's label and resting position.
using UnityEngine;

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public Vector2 originalButtonPosition;

    public void ResizeToText() => Calls.Add("MenuButton.ResizeToText");
}
