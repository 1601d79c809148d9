// Stand-in for the game's DataDirector (not its real code): the server names typed in the menus.
using UnityEngine;

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;

    public string networkServerName;
    public string networkJoinServerName;

    private void Awake() => instance = this;
}
