// Stand-in for Photon Voice (not the real library): Speaker, Recorder, remote voice links, VoiceConnection and PunVoiceClient.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public struct VoiceInfo
    {
        public object UserData { get; set; }   // the voice's PhotonView id
    }

    public class RemoteVoiceLink
    {
        public RemoteVoiceLink(VoiceInfo info, int playerId, int voiceId, int channelId)
        {
            VoiceInfo = info;
            PlayerId = playerId;
            VoiceId = voiceId;
            ChannelId = channelId;
        }

        public VoiceInfo VoiceInfo { get; }
        public int PlayerId { get; }
        public int VoiceId { get; }
        public int ChannelId { get; }
    }

    // Plays one linked stream. IsPlaying is settable so a test can make a linked speaker go silent.
    public class Speaker : MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; private set; }
        public bool IsLinked => RemoteVoice != null;
        public bool IsPlaying { get; set; }

        // A speaker already holding a stream refuses another until it is unlinked.
        [MethodImpl(MethodImplOptions.NoInlining)] // kept out of line so Harmony patches always apply
        public bool Link(RemoteVoiceLink stream)
        {
            if (IsLinked || stream == null) return false;
            RemoteVoice = stream;
            IsPlaying = true;
            return true;
        }

        public void Unlink()
        {
            IsPlaying = false;
            RemoteVoice = null;
        }

        public void StopPlayback() => IsPlaying = false;

        public void RestartPlayback() => IsPlaying = IsLinked;
    }

    public class Recorder : MonoBehaviour
    {
        public bool DebugEchoMode { get; set; }
        public bool IsCurrentlyTransmitting { get; set; }
    }

    public class VoiceConnection : MonoBehaviour
    {
        public List<RemoteVoiceLink> cachedRemoteVoices = new List<RemoteVoiceLink>();

        // A remote stream announced: cached, then linked to the speaker under the view its user data names.
        public void OnRemoteVoiceInfo(int channelId, int playerId, int voiceId, VoiceInfo voiceInfo)
        {
            var link = new RemoteVoiceLink(voiceInfo, playerId, voiceId, channelId);
            cachedRemoteVoices.Add(link);
            foreach (Speaker speaker in FindObjectsOfType<Speaker>())
            {
                PhotonView view = speaker.GetComponentInParent<PhotonView>();
                if (view != null && Equals(voiceInfo.UserData, view.ViewID))
                {
                    LinkSpeaker(speaker, link);
                    return;
                }
            }
        }

        public bool LinkSpeaker(Speaker speaker, RemoteVoiceLink remoteVoice) => speaker != null && speaker.Link(remoteVoice);
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : Photon.Voice.Unity.VoiceConnection
    {
        private static PunVoiceClient instance;
        public static PunVoiceClient Instance => instance;

        private void Awake() => instance = this;
    }
}
