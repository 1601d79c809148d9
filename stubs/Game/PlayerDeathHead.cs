// Stand-in for the game's PlayerDeathHead (not its real code): the head a dead player leaves, with its owner and colours.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;

    private void Start() => StartCoroutine(Setup());

    public IEnumerator Setup()
    {
        Calls.Add("PlayerDeathHead.Setup");
        yield break;
    }

    public void UpdateParticleColors()
    {
        Calls.Add("PlayerDeathHead.UpdateParticleColors");
        _ = playerCosmetics.colorsEquipped.Length;
    }

    [PunRPC]
    public void SetupRPC(string _steamID)
    {
        playerAvatar = SemiFunc.PlayerGetList().Find(p => p != null && p.steamID == _steamID);
    }
}
