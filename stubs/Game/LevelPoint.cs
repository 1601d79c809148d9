// Stand-in for the game's LevelPoint (not its real code): a path point and the points it links to.
using System.Collections.Generic;
using UnityEngine;

public class LevelPoint : MonoBehaviour
{
    public bool ModuleConnect;
    public bool inStartRoom;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();

    public void Start()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (level != null && !level.LevelPathPoints.Contains(this)) level.LevelPathPoints.Add(this);
    }
}
