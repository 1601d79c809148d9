// Stand-in for the game's PlayerCosmetics (not its real code): the colours a player has equipped.
using Photon.Pun;
using UnityEngine;

public class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped;

    [PunRPC]
    public void SetupColorsRPC(int[] _colors) => colorsEquipped = _colors;
}
