// Stand-in for the game's PlayerController (not its real code): the local player's controller and its avatar.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;

    private void Awake() => instance = this;
}
