// Stand-in for the game's ValuablePropSwitch (not its real code): shows either a prop or a valuable spot.
using UnityEngine;

public class ValuablePropSwitch : MonoBehaviour
{
    public GameObject PropParent;
    public GameObject ValuableParent;
    public bool SetupComplete;

    public void Setup()
    {
        Calls.Add("ValuablePropSwitch.Setup");
        SetupComplete = true;
    }
}
