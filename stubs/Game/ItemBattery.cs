// Stand-in for the game's ItemBattery (not its real code): an item's battery charge.
using Photon.Pun;
using UnityEngine;

public class ItemBattery : MonoBehaviour
{
    public bool batteryActive;
    public int batteryBars = 6;
    public float batteryLife = 100f;
    public int batteryLifeInt;

    [PunRPC]
    public void BatteryToggleRPC(bool _active) => batteryActive = _active;

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool _charge)
    {
        batteryLifeInt = _batteryLifeInt;
        batteryLife = _batteryLifeInt * (100f / batteryBars);
    }
}
