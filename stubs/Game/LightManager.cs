// Stand-in for the game's LightManager (not its real code): the passes that turn the level's lights on.
using System.Collections.Generic;
using UnityEngine;

public class LightManager : MonoBehaviour
{
    public List<GameObject> lights = new List<GameObject>();
    public List<GameObject> emissions = new List<GameObject>();

    public void HandleLightActivation()
    {
        Calls.Add("LightManager.HandleLightActivation");
        foreach (GameObject light in lights) light.SetActive(true);
    }

    public void HandleEmissionActivation()
    {
        Calls.Add("LightManager.HandleEmissionActivation");
        foreach (GameObject emission in emissions) emission.SetActive(true);
    }
}
