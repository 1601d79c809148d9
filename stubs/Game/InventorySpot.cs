// Stand-in for the game's InventorySpot (not its real code): one HUD slot and the item it holds.
using UnityEngine;

public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public ItemEquippable CurrentItem;
}
