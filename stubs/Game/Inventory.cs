// Stand-in for the game's Inventory (not its real code): the local player's inventory slots.
using System.Collections.Generic;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public List<InventorySpot> inventorySpots = new List<InventorySpot> { null, null, null };

    private void Awake() => instance = this;

    public List<InventorySpot> GetAllSpots() => inventorySpots;

    public InventorySpot GetSpotByIndex(int _index)
        => _index >= 0 && _index < inventorySpots.Count ? inventorySpots[_index] : null;

    public void InventorySpotAddAtIndex(InventorySpot _spot, int _index) => inventorySpots[_index] = _spot;

    public bool IsItemEquipped(ItemEquippable _item)
        => inventorySpots.Exists(spot => spot != null && spot.CurrentItem == _item);
}
