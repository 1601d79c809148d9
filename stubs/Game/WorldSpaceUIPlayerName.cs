// Stand-in for the game's WorldSpaceUIPlayerName (not its real code): the name tag above one player.
using UnityEngine;

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}
