// Stand-in for the game's EyeLines (not its real code): a hypnosis line drawn for one player.
using UnityEngine;

public class EyeLines : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    public void InitializeLine(PlayerAvatar _player) => playerAvatar = _player;
}
