// Stand-in for the game's PlayerTumble (not its real code): a player's tumble body and its setup.
using System.Collections;
using UnityEngine;

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    private void Start() => StartCoroutine(Setup());

    public IEnumerator Setup()
    {
        Calls.Add("PlayerTumble.Setup");
        yield break;
    }
}
