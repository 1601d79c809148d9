// Stand-in for the game's ChargingStation (not its real code): charge level and charging flag.
using Photon.Pun;
using UnityEngine;

public class ChargingStation : MonoBehaviour
{
    public bool isCharging;
    public int lastSentSegment = -1;

    [PunRPC]
    public void ChargingStationSegmentChangedRPC(byte _segment) => lastSentSegment = _segment;

    [PunRPC]
    public void StartChargeRPC() => isCharging = true;
}
