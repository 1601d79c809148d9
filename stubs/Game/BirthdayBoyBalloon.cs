// Stand-in for the game's BirthdayBoyBalloon (not its real code): one balloon of the birthday enemy.
using UnityEngine;

public class BirthdayBoyBalloon : MonoBehaviour
{
    public bool popped;
    public Transform moveTransform;
    public float randomSpeed;
}
