// Stand-in for the game's HurtCollider (not its real code): a hurting trigger, possibly a death pit.
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}
