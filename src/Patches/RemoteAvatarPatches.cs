using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Client;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using RepoLateJoin.Join;
using RepoLateJoin.Lobby;
using RepoLateJoin.Menu;
using Steamworks;

namespace RepoLateJoin.Patches {
    /// <summary>
    /// On the Master Client, remembers every grab object that is destroyed over the network so
    /// the level state can be passed on to late joiners.
    /// </summary>
    [HarmonyPatch]
    internal static class GrabObjectDestroyPatch {
        private static IEnumerable<MethodBase> TargetMethods() {
            foreach (var typeName in new[] { "PhysGrabObject", "StaticGrabObject" }) {
                // A type or method that cannot be found is left out, so the patch covers whichever
                // of the two exist.
                var method = Reflect.Method(Reflect.TypeByName(typeName), "DestroyPhysGrabObjectRPC", null);
                if (method != null) yield return method;
            }
        }

        private static void Prefix(object __instance) {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient) return;
            // The Unity null check also skips components already destroyed on the native side.
            if (__instance is UnityEngine.Component component && component != null)
                LevelStateSync.RememberDestroyed(component.GetComponent<PhotonView>());
        }
    }

    /// <summary>
    /// Re-apply the room size after the game's own GameManager.Awake.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class GameManagerAwakePatch {
        private static void Postfix() => PlayerLimit.Apply();
    }

    /// <summary>
    /// Adds the invite button to the escape menu.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageEsc), "Start")]
    internal static class MenuPageEscStartPatch {
        private static void Postfix(MenuPageEsc __instance) => InviteButton.TryAdd(__instance);
    }

    /// <summary>
    /// Tracks the teleport depth; the finalizer balances every enter, also when Teleport throws.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "Teleport", typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion))]
    internal static class TeleportDepthPatch {
        private static void Prefix() => TeleportGuard.TeleportEnter();
        /// <summary>
        /// The finalizer always runs, so every TeleportEnter is balanced by one TeleportLeave, even
        /// when Teleport throws.
        /// </summary>
        private static Exception Finalizer(Exception __exception) {
            TeleportGuard.TeleportLeave();
            return __exception;
        }
    }

    /// <summary>
    /// Refuse a kick event that did not come from the Master Client.
    /// </summary>
    [HarmonyPatch(typeof(NetworkManager), "OnEventReceivedCustom")]
    internal static class FakeKickPatch {
        private const byte KickEventCode = 199;

        private static bool Prefix(EventData photonEvent) {
            // Events with other codes, or with no sender actor, are passed to the game untouched.
            if (photonEvent == null || photonEvent.Code != KickEventCode || photonEvent.Sender <= 0) return true;
            var host = PhotonNetwork.MasterClient;
            // When no master client is known, every kick event with a sender is refused.
            if (host != null && photonEvent.Sender == host.ActorNumber) return true;
            var sender = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender, false);
            // The key includes the sender's actor number, so repeated kicks from one sender share
            // one key.
            HostReports.Warn("fake-kick:" + photonEvent.Sender, () =>
                $"[Blocked] a fake kick from {(sender != null ? TeleportGuard.Describe(sender) : "#" + photonEvent.Sender)} - only the host can kick.");
            return false;
        }
    }

    /// <summary>Lets the teleport guard decide whether a position change is applied.</summary>
    [HarmonyPatch(typeof(PhysGrabObject), "SetPositionRPC")]
    internal static class SetPositionRpcPatch {
        private static bool Prefix(PhysGrabObject __instance) {
            try { return TeleportGuard.AllowSetPosition(__instance); }
            catch (Exception ex) {
                Log.Debug("SetPositionRPC check failed: " + ex);
                return true;
            }
        }
    }

    /// <summary>
    /// Moves a spawned valuable that has fallen into the void back to the truck.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    internal static class VoidRescuePatch {
        /// <summary>
        /// Objects at or above this height are never moved.
        /// </summary>
        private const float VoidY = -50f;

        private static void Prefix(PhysGrabObject __instance) {
            // Checked first because this runs every frame for every grab object and the height
            // test costs least.
            if (__instance.transform.position.y >= VoidY) return;
            if (!TeleportGuard.Active || !TeleportGuard.CanMoveObjects) return;
            if (__instance.dead || !__instance.spawned) return;
            if (__instance.GetComponent<ValuableObject>() == null) return;
            if (TeleportGuard.MoveToTruck(__instance, 0f)) HostReports.Share("rescue", $"[Rescued] {HostReports.NameOf(__instance)} -> truck");
        }
    }

    /// <summary>
    /// Lets the cart rescue save an object instead of it being destroyed by its impact detector.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    internal static class CartRescuePatch {
        private static bool Prefix(PhysGrabObjectImpactDetector __instance) {
            // Destruction goes ahead unless the rescue is on, protects this detector, and actually
            // saves the object.
            return !CartRescue.On
                || !CartRescue.Protects(__instance)
                || !CartRescue.Rescue(__instance.GetComponent<PhysGrabObject>());
        }
    }

    /// <summary>
    /// A player who joins after a gumball valuable built its hypnosis lists leaves those lists
    /// shorter than the player list. Growing them before they are updated keeps the game's own
    /// per-player indexing in range.
    /// </summary>
    [HarmonyPatch(typeof(GumballValuable), "UpdateHypnosisLinesList")]
    internal static class GumballValuableHypnosisPatch {
        private static readonly FieldInfo LinesField = Reflect.Field(typeof(GumballValuable), "hypnosisLines");
        private static readonly FieldInfo InSightField = Reflect.Field(typeof(GumballValuable), "playerInSight");
        private static readonly FieldInfo SeenField = Reflect.Field(typeof(GumballValuable), "previouslySeenList");

        private static void Prefix(GumballValuable __instance) {
            if (!ModConfig.On || __instance == null) return;
            try {
                var players = SemiFunc.PlayerGetList();
                if (players == null) return;
                // Flag lists get false padding up to the player count; an existing longer list is
                // left as it is.
                GrowFlags(InSightField, __instance, players.Count);
                GrowFlags(SeenField, __instance, players.Count);
                GrowLines(__instance, players);
            } catch (Exception ex) {
                Log.Debug("Could not grow the gumball hypnosis lists: " + ex);
            }
        }

        private static void GrowFlags(FieldInfo field, GumballValuable instance, int target) {
            if (!(field?.GetValue(instance) is List<bool> list)) return;
            while (list.Count < target) list.Add(false);
        }

        private static void GrowLines(GumballValuable instance, List<PlayerAvatar> players) {
            var lines = LinesField?.GetValue(instance) as List<UnityEngine.GameObject>;
            if (lines == null) return;
            // Lines are only added, never removed, so a list at or above the player count is left
            // alone.
            if (lines.Count >= players.Count) return;
            // The game's own prefab and parent, used the same way it creates its lines.
            var prefab = instance.hypnosisLine;
            var parent = instance.HypnosisLinesParenTransform;
            if (prefab == null) return;
            var added = 0;
            // New entries start at the current count, so index i stays aligned with player i.
            for (var i = lines.Count; i < players.Count; i++) {
                var player = players[i];
                // A null placeholder keeps the indices aligned when a player slot is empty.
                if (player == null) { lines.Add(null); continue; }
                var line = UnityEngine.Object.Instantiate(prefab, instance.transform.position, UnityEngine.Quaternion.identity);
                UnityEngine.Transform eye = null;
                // Any failure getting the eye transform is ignored; the line then stays unparented
                // to an eye.
                try { eye = player.localCamera?.GetOverrideTransform(); } catch { }
                if (eye != null) {
                    line.transform.SetParent(eye);
                    line.transform.localPosition = UnityEngine.Vector3.zero;
                    line.transform.localRotation = UnityEngine.Quaternion.identity;
                }
                var eyeLines = line.GetComponent<EyeLines>();
                if (eyeLines != null) eyeLines.InitializeLine(player);
                // Reparented to the lines parent after init, while keeping the position taken from
                // the eye.
                if (parent != null) line.transform.SetParent(parent);
                // Created inactive, like the other hypnosis lines.
                line.SetActive(false);
                lines.Add(line);
                added++;
            }
            if (added > 0) Log.Debug($"Grew a gumball valuable's hypnosis line list by {added} so it stops throwing once somebody joins mid-level.");
        }
    }
}
