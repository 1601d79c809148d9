// Stand-in for the game's RoomVolume (not its real code): a room's volume, whether it is explored and its map cover.
using UnityEngine;

public class RoomVolume : MonoBehaviour
{
    public bool Explored;
    public bool Extraction;
    public MapModule MapModule;

    public bool SetExplored()
    {
        if (Explored) return false;
        Explored = true;
        return true;
    }
}
