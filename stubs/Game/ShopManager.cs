// Stand-in for the game's ShopManager (not its real code): the shop and the cost of the cart.
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public int totalCost;

    private void Awake() => instance = this;
}
