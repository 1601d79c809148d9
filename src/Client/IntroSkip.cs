using System;
using System.Reflection;
using Photon.Pun;
using RepoLateJoin.Core;

namespace RepoLateJoin.Client;

/// <summary>
/// A player who joins while the level is being entered goes straight to their avatar.
/// </summary>
internal static class IntroSkip
{
    private static readonly FieldInfo UiCompletedField = Reflect.Field(typeof(LoadingUI), "levelAnimationCompleted");
    private static readonly FieldInfo UiStartedField = Reflect.Field(typeof(LoadingUI), "levelAnimationStarted");

    private static bool _lateJoined;
    private static bool _flagPending;

    internal static void Reset()
    {
        _lateJoined = _flagPending = false;
    }

    internal static bool LateJoined => _lateJoined;

    /// <summary>
    /// When this player's avatar starts in a level that was already generated, this is a
    /// late join.
    /// A skipped intro that could not be reported yet, because the avatar did not exist,
    /// is reported here instead.
    /// </summary>
    internal static void OnLocalAvatarStart(PlayerAvatar avatar)
    {
        // The pending report takes the whole call; the late-join test below does not run for it.
        if (_flagPending)
        {
            _flagPending = false;
            avatar.LoadingLevelAnimationCompleted();
            Log.Debug("Reported our skipped intro now that our avatar exists.");
            return;
        }

        try
        {
            // A level that is already generated when our avatar starts means we arrived after
            // generation.
            if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()))
            {
                _lateJoined = true;
                Log.Debug("Our avatar started in a level that was already generated: this is a late join.");
            }
        }
        catch { }
    }

    /// <summary>False for a player who joined while the level was being entered: they
    /// skip the intro and go straight into their avatar.</summary>
    internal static bool Prefix(LoadingUI ui)
    {
        // The master client hosts the level and always plays the intro normally.
        if (!PunGate.Ready || ui == null || PhotonNetwork.IsMasterClient) return true;

        try
        {
            // A null Level while a generator exists means we are entering a level that is still
            // being set up.
            var joinedInTime = _lateJoined ||
                (LevelGenerator.Instance != null && LevelGenerator.Instance.Level == null);
            if (!joinedInTime) return true;
            _lateJoined = true;

            // Mark the intro as started and finished, so the loading screen lets go.
            Reflect.Set(UiStartedField, ui, true);
            // Both flags are set because the loading screen checks that the animation started as
            // well as finished.
            Reflect.Set(UiCompletedField, ui, true);

            // Report the finished intro through our avatar now, or once it exists.
            var avatar = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
            // Without an avatar the report is deferred to OnLocalAvatarStart.
            if (avatar != null) avatar.LoadingLevelAnimationCompleted(); else _flagPending = true;

            Log.Debug("Joined a level in progress: skipped the intro and released the loading screen.");
            return false;
        }
        catch (Exception e)
        {
            Log.Debug("Could not skip the intro: " + e);
            return true;
        }
    }
}
