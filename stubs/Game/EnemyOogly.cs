// Stand-in for the game's EnemyOogly (not its real code): the ceiling-roam state that reads its level point.
using UnityEngine;

public class EnemyOogly : MonoBehaviour
{
    public LevelPoint currentLevelPoint;
    public bool leavingStartRoom;

    public void StateCeilingRoam()
    {
        Calls.Add("EnemyOogly.StateCeilingRoam");
        leavingStartRoom = currentLevelPoint.inStartRoom;
    }
}
