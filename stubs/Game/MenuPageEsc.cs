// Stand-in for the game's MenuPageEsc (not its real code): the escape menu page.
using UnityEngine;

public class MenuPageEsc : MonoBehaviour
{
    public void Start() => Calls.Add("MenuPageEsc.Start");
}
