// Stand-in for the game's EnvironmentDirector (not its real code): light and fog that follow the local avatar.
using UnityEngine;

public class EnvironmentDirector : MonoBehaviour
{
    public void AmbientLightLogic()
    {
        Calls.Add("EnvironmentDirector.AmbientLightLogic");
        _ = PlayerController.instance.playerAvatarScript.transform.position;
    }

    public void FogLogic()
    {
        Calls.Add("EnvironmentDirector.FogLogic");
        _ = PlayerController.instance.playerAvatarScript.transform.position;
    }
}
