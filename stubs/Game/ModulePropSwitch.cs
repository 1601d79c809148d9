// Stand-in for the game's ModulePropSwitch (not its real code): a prop that shows whether its room side connects.
using UnityEngine;

public class ModulePropSwitch : MonoBehaviour
{
    public enum Connection { Top, Right, Bottom, Left }

    public Connection ConnectionSide;
    public bool Connected;

    public void Setup()
    {
        Calls.Add("ModulePropSwitch.Setup");
        Module module = GetComponentInParent<Module>();
        Vector3 f = module.transform.forward;
        int turns = Mathf.Abs(f.x) > Mathf.Abs(f.z) ? (f.x > 0f ? 1 : 3) : (f.z > 0f ? 0 : 2);
        ConnectionSide = (Connection)(((int)ConnectionSide + turns) % 4);
        switch (ConnectionSide)
        {
            case Connection.Top: Connected = module.ConnectingTop; break;
            case Connection.Right: Connected = module.ConnectingRight; break;
            case Connection.Bottom: Connected = module.ConnectingBottom; break;
            default: Connected = module.ConnectingLeft; break;
        }
    }
}
