// Stand-in for the game's LoadingUI (not its real code): the loading screen and its level intro.
using UnityEngine;

public class LoadingUI : MonoBehaviour
{
    public bool levelAnimationStarted;
    public bool levelAnimationCompleted;

    public void LevelAnimationStart()
    {
        Calls.Add("LoadingUI.LevelAnimationStart");
        levelAnimationStarted = true;
    }
}
