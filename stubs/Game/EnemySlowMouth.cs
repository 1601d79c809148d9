// Stand-in for the game's EnemySlowMouth (not its real code): the enemy whose mouth attaches to players.
using UnityEngine;

public class EnemySlowMouth : MonoBehaviour
{
}
