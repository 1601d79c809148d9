// Stand-in for the game's MenuPageServerListCreateNew (not its real code): the page that names a new server.
using UnityEngine;

public class MenuPageServerListCreateNew : MonoBehaviour
{
    public MenuTextInput menuTextInput;

    public void ButtonConfirm()
    {
        Calls.Add("MenuPageServerListCreateNew.ButtonConfirm");
        if (DataDirector.instance != null) DataDirector.instance.networkServerName = menuTextInput.textCurrent;
    }
}
