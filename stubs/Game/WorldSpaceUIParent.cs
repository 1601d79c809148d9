// Stand-in for the game's WorldSpaceUIParent (not its real code): holds the name tags shown above players.
using UnityEngine;

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;

    private void Awake() => instance = this;

    public void PlayerName(PlayerAvatar _player)
    {
        Calls.Add("WorldSpaceUIParent.PlayerName");
        GameObject tag = new GameObject("PlayerName");
        tag.transform.SetParent(transform);
        WorldSpaceUIPlayerName playerName = tag.AddComponent<WorldSpaceUIPlayerName>();
        playerName.playerAvatar = _player;
        _player.worldSpaceUIPlayerName = playerName;
    }
}
