// Stand-in for the game's ItemUpgradePlayerTumbleWingsLogic (not its real code): wings that follow their player.
using UnityEngine;

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    public void FixedUpdate()
    {
        Calls.Add("ItemUpgradePlayerTumbleWingsLogic.FixedUpdate");
        transform.position = playerAvatar.transform.position;
    }
}
