// Stand-in for the game's PlayerAvatar (not its real code): a player's avatar, its spawn, loading and voice link.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public bool spawned;
    public bool deadSet;
    public bool isDisabled;
    public bool levelAnimationCompleted;
    public bool outroDone;
    public Transform playerTransform;
    public PlayerHealth playerHealth;
    public PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;
    public PlayerLocalCamera localCamera;
    public WorldSpaceUIPlayerName worldSpaceUIPlayerName;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (!SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine))
        {
            instance = this;
            isLocal = true;
        }
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(this);
    }

    public void Start() => StartCoroutine(LateStart());

    private void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
    }

    public IEnumerator LateStart()
    {
        Calls.Add("PlayerAvatar.LateStart");
        yield break;
    }

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        Calls.Add("PlayerAvatar.Spawn");
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
    }

    public void LoadingLevelAnimationCompleted()
    {
        Calls.Add("PlayerAvatar.LoadingLevelAnimationCompleted");
        if (SemiFunc.IsMultiplayer()) photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
        else LoadingLevelAnimationCompletedRPC();
    }

    [PunRPC]
    public void LoadingLevelAnimationCompletedRPC() => levelAnimationCompleted = true;

    [PunRPC]
    public void PlayerDeathRPC(int _enemyIndex) => deadSet = true;

    [PunRPC]
    public void UpdateMyPlayerVoiceChat(int _voiceChatViewID, PhotonMessageInfo _info = default)
    {
        Calls.Add("PlayerAvatar.UpdateMyPlayerVoiceChat");
        PhotonView view = PhotonView.Find(_voiceChatViewID);
        voiceChat = view != null ? view.GetComponent<PlayerVoiceChat>() : null;
        if (voiceChat != null) voiceChat.playerAvatar = this;
    }
}
