// Stand-in for the game's EnemySlowMouthAttached (not its real code): jaw parts that follow their enemy.
using UnityEngine;

public class EnemySlowMouthAttached : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public Transform otherTopJawTransform;
    public Transform otherBotJawTransform;
    public Transform localParentTransform;

    public void Update()
    {
        Calls.Add("EnemySlowMouthAttached.Update");
        transform.position = enemySlowMouth.transform.position;
    }
}
