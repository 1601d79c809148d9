// Stand-in for the game's TruckScreenText (not its real code): the truck's chat screen, its pages, lines and messages.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class TruckScreenText : MonoBehaviour
{
    public enum PlayerChatBoxState { Idle, Typing, Locked }

    public class Page
    {
        public List<Line> textLines = new List<Line>();
    }

    public class Line
    {
        public List<string> textLines = new List<string>();
    }

    public static TruckScreenText instance;

    public List<Page> pages = new List<Page>();
    public int currentPageIndex;
    public bool started;
    public PlayerChatBoxState playerChatBoxState;

    private void Awake() => instance = this;

    [PunRPC]
    public void NextLineRPC(int index, int _currentLineIndex)
    {
        Calls.Add("TruckScreenText.NextLineRPC");
        _ = pages[currentPageIndex].textLines[_currentLineIndex].textLines[index];
    }

    [PunRPC]
    public void MessageSendCustomRPC(string message, PhotonMessageInfo _info = default)
        => Calls.Add("TruckScreenText.MessageSendCustomRPC");

    [PunRPC]
    public void InitializeTextTypingRPC() => started = true;

    [PunRPC]
    public void GotoPageRPC(int _pageIndex) => currentPageIndex = _pageIndex;

    [PunRPC]
    public void PlayerChatBoxStateUpdateRPC(int _state) => playerChatBoxState = (PlayerChatBoxState)_state;
}
