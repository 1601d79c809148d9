// Stand-in for the game's PlayerVoiceChat (not its real code): a player's voice, its speaker, recorder and mixer.
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public bool isTalking;
    public Speaker speaker;
    public Recorder recorder;
    public AudioSource audioSource;

    private void Awake() => photonView = GetComponent<PhotonView>();

    public void Start() => Calls.Add("PlayerVoiceChat.Start");

    public void ToggleMixer(bool _lowPass, bool _instant)
    {
        Calls.Add("PlayerVoiceChat.ToggleMixer");
        _ = audioSource.enabled;
    }
}
