// Stand-in for the game's PlayerHealth (not its real code): a player's health, updated each frame from its avatar.
using Photon.Pun;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isMenuAvatar;
    public int health;
    public int maxHealth;

    public void Update()
    {
        Calls.Add("PlayerHealth.Update");
        _ = playerAvatar.transform.position;
    }

    [PunRPC]
    public void UpdateHealthRPC(int _health, int _maxHealth, bool _effect, bool _hurt)
    {
        health = _health;
        maxHealth = _maxHealth;
    }
}
