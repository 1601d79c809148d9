/*
 * Sends RPCs that a joiner's client accepts only from a view's owner. For each listed avatar,
 * ForOthers hands ownership of its view, and in full mode its death head's view, to the local
 * player on the joiner's client only. It then sends the owner-gated RPCs and hands ownership back
 * to each view's recorded owner. VoiceToOthers works the other way round: it links the joiner's
 * voice locally by a direct call, then lends the joiner's avatar view to us on each other client
 * in turn. Both methods return how many sends succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;

namespace RepoLateJoin.Join
{
    // Briefly lends ownership of other players' views to us on a joiner's client, so that
    // RPCs which must come from the owner are accepted there, and always restores it.
    internal static class Vouch
    {
        /// <summary>
        /// PhotonNetwork's non-public OwnershipUpdate, invoked by reflection; when it cannot be
        /// found, both public methods return 0 and send nothing.
        /// </summary>
        private static readonly MethodInfo OwnershipUpdate = Reflect.Method(typeof(PhotonNetwork), "OwnershipUpdate");

        private static readonly FieldInfo IsDisabledField = Reflect.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo VoiceChatField = Reflect.Field(typeof(PlayerAvatar), "voiceChat");

        private static readonly FieldInfo DeathHeadField = Reflect.Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo ColoursField = Reflect.Field(typeof(PlayerCosmetics), "colorsEquipped");

        // ---- ownership ---------------------------------------------------------------

        internal static int ForOthers(Player joiner, bool full)
        {
            if (OwnershipUpdate == null || GameDirector.instance == null) return 0;

            int vouched = 0;
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                PhotonView view = avatar != null ? avatar.photonView : null;
                // The joiner's own avatar is skipped.
                if (view == null || view.ViewID == 0 || view.OwnerActorNr == joiner.ActorNumber) continue;

                // Without full, head and headView stay null, so only the avatar view is lent and
                // only the loading RPC is sent.
                PlayerCosmetics head = full ? Reflect.Get<PlayerDeathHead>(DeathHeadField, avatar)?.playerCosmetics : null;
                PhotonView headView = head != null ? head.GetComponent<PhotonView>() : null;
                PhotonView[] views = { view, headView };
                try
                {
                    // Ownership is handed over before the RPCs go out, so they reach the joiner
                    // after the owner change.
                    Lend(views, joiner, true);
                    // Tells the joiner this player has finished loading the level.
                    view.RPC("LoadingLevelAnimationCompletedRPC", joiner);
                    if (full)
                    {
                        SendVoice(avatar, view, joiner);
                        SendColours(head, headView, joiner);
                    }
                    // Counted only when every send for this avatar finished without throwing.
                    vouched++;
                }
                catch (Exception e) { Log.Debug("Could not vouch for " + avatar.name + ": " + e); }
                finally
                {
                    // Restoring runs even after a failed send, and its own errors are caught so
                    // one avatar cannot stop the loop.
                    try { Lend(views, joiner, false); }
                    catch (Exception e) { Log.Warn("Could not restore " + avatar.name + "'s owner on " + JoinQueue.Name(joiner) + "'s client (" + e + ")."); }
                }
            }
            return vouched;
        }

        // ---- voice -------------------------------------------------------------------

        // Links the joiner's voice chat to their avatar locally and on every other client.
        internal static int VoiceToOthers(Player joiner, PlayerAvatar avatar)
        {
            // Disabled avatars, or a missing avatar or method, send nothing.
            if (OwnershipUpdate == null || avatar == null || Reflect.Get<bool>(IsDisabledField, avatar)) return 0;
            PhotonView avatarView = avatar.photonView;
            PhotonView voiceView = VoiceView(avatar);
            if (avatarView == null || voiceView == null) return 0;

            int sent = 0;
            try
            {
                // Applied locally by calling the handler directly, with a PhotonMessageInfo naming
                // the joiner as sender so the call looks as if it came from the joiner.
                avatar.UpdateMyPlayerVoiceChat(voiceView.ViewID,
                    new PhotonMessageInfo(joiner, PhotonNetwork.ServerTimestamp, avatarView));
                sent++;
            }
            catch (Exception e) { Log.Debug("Could not relink " + JoinQueue.Name(joiner) + "'s voice on our side: " + e); }

            PhotonView[] views = { avatarView };
            // Example: three other clients besides the joiner, all successful, plus the local link
            // give 4.
            foreach (Player client in PhotonNetwork.PlayerListOthers)
            {
                if (client.ActorNumber == joiner.ActorNumber) continue;
                try
                {
                    Lend(views, client, true);
                    avatarView.RPC("UpdateMyPlayerVoiceChat", client, voiceView.ViewID);
                    sent++;
                }
                catch (Exception e) { Log.Debug("Could not relink " + JoinQueue.Name(joiner) + "'s voice for " + JoinQueue.Name(client) + ": " + e); }
                finally
                {
                    try { Lend(views, client, false); }
                    catch (Exception e) { Log.Warn("Could not restore " + JoinQueue.Name(joiner) + "'s owner on " + JoinQueue.Name(client) + "'s client (" + e + ")."); }
                }
            }
            return sent;
        }

        /// <summary>
        /// Builds a flat array of view id and actor pairs for one client. Example: views 1001 and
        /// 2001 owned by actors 3 and 5, local actor 1: lending sends [1001,1,2001,1] and restoring
        /// sends [1001,3,2001,5].
        /// </summary>
        private static void Lend(PhotonView[] views, Player client, bool toUs)
        {
            // Views we already own are left alone.
            List<int> batch = new List<int>();
            foreach (PhotonView view in views)
            {
                // Null, unassigned and locally owned views are skipped, so lending and restoring
                // always cover the same views.
                if (view == null || view.ViewID == 0 || view.IsMine) continue;
                batch.Add(view.ViewID);
                batch.Add(toUs ? PhotonNetwork.LocalPlayer.ActorNumber : view.OwnerActorNr);
            }
            // With nothing to change, no update is sent.
            if (batch.Count > 0) OwnershipUpdate.Invoke(null, new object[] { batch.ToArray(), client.ActorNumber });
        }

        private static void SendVoice(PlayerAvatar avatar, PhotonView view, Player joiner)
        {
            if (Reflect.Get<bool>(IsDisabledField, avatar)) return;
            PhotonView voiceView = VoiceView(avatar);
            if (voiceView != null) view.RPC("UpdateMyPlayerVoiceChat", joiner, voiceView.ViewID);
        }

        private static PhotonView VoiceView(PlayerAvatar avatar)
        {
            PlayerVoiceChat voiceChat = Reflect.Get<PlayerVoiceChat>(VoiceChatField, avatar);
            return voiceChat != null ? voiceChat.GetComponent<PhotonView>() : null;
        }

        // Sends the death head's equipped colours, skipping any set that holds a negative entry.
        private static void SendColours(PlayerCosmetics head, PhotonView headView, Player joiner)
        {
            int[] colours = head != null ? Reflect.Get<int[]>(ColoursField, head) : null;
            // Example: colours {2,-1,4} hold a negative entry, so nothing is sent.
            if (headView == null || colours == null || Array.Exists(colours, c => c < 0)) return;
            headView.RPC("SetupColorsRPC", joiner, colours);
        }
    }
}
