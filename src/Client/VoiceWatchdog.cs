using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Client;

/// <summary>
/// Voice speakers do not always play a player's stream.
///
/// A player whose speaker stays silent while their PlayerVoiceChat says they are talking
/// gets their stream relinked once they have been silent for four seconds, at most once
/// every twenty seconds per speaker. Speakers are checked every half second.
///
/// The newest cached stream for that player is preferred over the one the Speaker last
/// held, and what the Speaker is holding is released first: LinkSpeaker reuses a link
/// that already exists.
/// </summary>
internal static class VoiceWatchdog
{
    private const float CheckEvery = 0.5f;
    private const float SilentFor = 4f;
    private const float Cooldown = 20f;

    private sealed class State
    {
        internal float Silent;
        internal float NextRepair;
    }

    internal static bool NewStreamArriving;

    private static readonly FieldInfo ChatsField = Reflect.Field(typeof(RunManager), "voiceChats");
    private static readonly FieldInfo TalkingField = Reflect.Field(typeof(PlayerVoiceChat), "isTalking");
    private static readonly FieldInfo ViewField = Reflect.Field(typeof(PlayerVoiceChat), "photonView");
    private static readonly FieldInfo SpeakerField = Reflect.Field(typeof(PlayerVoiceChat), "speaker");
    private static readonly FieldInfo AvatarField = Reflect.Field(typeof(PlayerVoiceChat), "playerAvatar");
    private static readonly FieldInfo RecorderField = Reflect.Field(typeof(PlayerVoiceChat), "recorder");
    private static readonly FieldInfo CachedField =
        Reflect.Field(typeof(VoiceConnection), "cachedRemoteVoices");
    private static readonly MethodInfo LinkSpeaker = Reflect.Method(typeof(VoiceConnection), "LinkSpeaker");
    private static readonly MethodInfo StopPlayback = Reflect.Method(typeof(Speaker), "StopPlayback");
    private static readonly MethodInfo Unlink = Reflect.Method(typeof(Speaker), "Unlink");

    private static readonly Dictionary<PlayerVoiceChat, State> States = new Dictionary<PlayerVoiceChat, State>();

    private static float _next;

    internal static void Tick()
    {
        // Throttled to one pass per CheckEvery seconds of unscaled time.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + CheckEvery;

        if (!PhotonNetwork.InRoom || RunManager.instance == null || PunVoiceClient.Instance == null)
        {
            // Outside a room, or without a run or voice client, all silence counts and cooldowns
            // are dropped.
            States.Clear();
            return;
        }
        if (!(ChatsField?.GetValue(RunManager.instance) is List<PlayerVoiceChat> chats)) return;

        try { foreach (var chat in chats) if (chat != null) Check(chat); }
        catch (Exception e) { Log.Debug("Voice check failed: " + e); }
    }

    /// <summary>
    /// Only a player's own chat and its main Speaker are checked.
    /// </summary>
    private static void Check(PlayerVoiceChat chat)
    {
        var view = Reflect.Get<PhotonView>(ViewField, chat);
        var speaker = Reflect.Get<Speaker>(SpeakerField, chat);
        if (view == null || speaker == null || !speaker.isActiveAndEnabled) return;

        bool talking;
        State state;
        if (view.IsMine)
        {
            // Echo mode keeps hearing own voice; otherwise an own speaker is never linked.
            var recorder = Reflect.Get<Recorder>(RecorderField, chat);
            // An own voice only counts as talking in echo mode while it is transmitting.
            talking = recorder != null && recorder.DebugEchoMode && recorder.IsCurrentlyTransmitting;
        }
        else
        {
            talking = Reflect.Get(TalkingField, chat, false);
        }

        // A state is kept per chat, so silence and cooldown are tracked for each speaker
        // separately.
        if (!States.TryGetValue(chat, out state)) States[chat] = state = new State();

        if (!talking || speaker.IsPlaying)
        {
            // Any sound, or not talking, resets the count, so only unbroken silence adds up.
            state.Silent = 0f;
            return;
        }

        // Each check adds the check interval: eight checks of 0.5 s make the four-second
        // threshold.
        state.Silent += CheckEvery;
        // The cooldown is still honoured once the threshold is reached; the count keeps growing
        // until it ends.
        if (state.Silent < SilentFor || Time.unscaledTime < state.NextRepair) return;
        state.Silent = 0f;
        // The cooldown starts before the repair, so a failing repair is not retried sooner.
        state.NextRepair = Time.unscaledTime + Cooldown;

        Repair(chat, speaker, view);
    }

    private static void Repair(PlayerVoiceChat chat, Speaker speaker, PhotonView view)
    {
        var who = view.IsMine ? "our own voice" : Who(chat, view);
        var client = PunVoiceClient.Instance;

        // The newest cached stream for this player is preferred over the one the Speaker
        // last held.
        var stream = Newest(client, view.ViewID, speaker.RemoteVoice);
        // A new stream is linked only when it differs from the one held and LinkSpeaker was found.
        if (stream != null && stream != speaker.RemoteVoice && LinkSpeaker != null)
        {
            // LinkSpeaker reuses a link that already exists: the old link has to be
            // released before the new one is created.
            if (speaker.IsLinked) Release(speaker);
            LinkSpeaker.Invoke(client, new object[] { speaker, stream });
            Log.Info("Voice: " + who + " had no sound for " + SilentFor + " s while talking; linked the current voice stream.");
        }
        else if (speaker.IsLinked)
        {
            // What the Speaker holds is still the newest cached stream (or the cache is
            // empty): restart its playback instead.
            speaker.RestartPlayback();
            Log.Info("Voice: " + who + " had no sound for " + SilentFor + " s while talking; restarted its playback.");
        }
    }

    /// <summary>
    /// The newest stream cached for this player's view, from the same sender as the
    /// current stream when there is one.
    /// </summary>
    private static RemoteVoiceLink Newest(VoiceConnection client, int viewId, RemoteVoiceLink current)
    {
        if (!(CachedField?.GetValue(client) is List<RemoteVoiceLink> cached)) return null;
        // The list is walked from its end, so the entry added last is returned first.
        for (var i = cached.Count - 1; i >= 0; i--)
        {
            var link = cached[i];
            // Streams are matched to this player by the view ID stored in their user data.
            if (link == null || !Equals(link.VoiceInfo.UserData, viewId)) continue;
            // With a current stream, only a stream from the same sender is taken.
            if (current == null || link.PlayerId == current.PlayerId) return link;
        }
        return null;
    }

    /// <summary>
    /// Called before VoiceConnection.LinkSpeaker. While a new stream is arriving, a
    /// Speaker that still holds another stream from the same player is released, so the
    /// new stream is the one that gets linked.
    /// </summary>
    internal static void BeforeLink(Speaker speaker, RemoteVoiceLink stream)
    {
        // Only acts while a new stream is arriving; other link calls pass through.
        if (!NewStreamArriving) return;
        var held = speaker.RemoteVoice;
        // Only a different stream from the same player causes a release.
        if (held == null || stream == null || held == stream || held.PlayerId != stream.PlayerId) return;
        Release(speaker);
        Log.Debug("A voice stream restarted before the old one ended (player #" + stream.PlayerId + "); playing the new one.");
    }

    /// <summary>
    /// Stops the Speaker's playback and takes its link away, leaving the Speaker itself.
    /// </summary>
    private static void Release(Speaker speaker)
    {
        // If either method is missing nothing is released, so a link is never left half undone.
        if (StopPlayback == null || Unlink == null) return;
        // Playback is stopped before the link is removed.
        StopPlayback.Invoke(speaker, null);
        Unlink.Invoke(speaker, null);
    }

    private static string Who(PlayerVoiceChat chat, PhotonView view)
    {
        try
        {
            var player = Reflect.Get<PlayerAvatar>(AvatarField, chat);
            if (player != null) return SemiFunc.PlayerGetName(player) + "'s voice";
        }
        catch { }
        // Falls back to the network nickname, then a generic phrase, if the avatar name cannot be
        // read.
        return (view.Owner?.NickName ?? "a player") + "'s voice";
    }
}
