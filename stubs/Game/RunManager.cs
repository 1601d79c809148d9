// Stand-in for the game's RunManager (not its real code): the current level of the run, level changes and voices.
using System.Collections.Generic;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public bool restarting;
    public bool restartingDone;
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();
    public RunManagerPUN runManagerPUN;

    private void Awake()
    {
        instance = this;
        runManagerPUN = GetComponent<RunManagerPUN>();
    }

    public void ChangeLevel(bool _completedLevel, bool _levelFailed) => Calls.Add("RunManager.ChangeLevel");

    public void RestartScene() => Calls.Add("RunManager.RestartScene");

    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver) => Calls.Add("RunManager.UpdateLevel");
}
