// Stand-in for the game's StatsManager (not its real code): the run's statistics and each player's inventory slots.
using System.Collections.Generic;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> stripTheseDictionaries = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();

    private void Awake() => instance = this;

    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot, bool sync = true)
    {
        Dictionary<string, int>[] spots = { playerInventorySpot1, playerInventorySpot2, playerInventorySpot3 };
        spots[spot][_steamID] = itemName.GetHashCode();
    }
}
