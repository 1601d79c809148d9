// Stand-in for the game's PlayerLocalCamera (not its real code): the camera at a player's eyes.
using UnityEngine;

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}
