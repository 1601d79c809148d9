// Stand-in for the game's PlayerCollisionStand (not its real code): the standing body's capsule and what it collides with.
using UnityEngine;

public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;

    public LayerMask LayerMask;

    private void Awake() => instance = this;
}
