// Stand-in for the game's GameDirector (not its real code): the game state and the list of player avatars.
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main, GoingToShop }

    public static GameDirector instance;

    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}
