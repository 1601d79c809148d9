// Stand-in for the game's PlayerNameChecker (not its real code): checks each frame which player the camera looks at.
using UnityEngine;

public class PlayerNameChecker : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    public void Update()
    {
        Calls.Add("PlayerNameChecker.Update");
        _ = playerAvatar.transform.position - Camera.main.transform.position;
    }
}
