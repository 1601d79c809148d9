using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using HarmonyLib;
using RepoLateJoin.Client;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using RepoLateJoin.Lobby;

namespace RepoLateJoin.Patches.Late
{
    // Every RPC, before it touches the game. If the check itself throws, the
    // RPC is dropped.
    [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
    internal static class RpcSenderPatch
    {
        /// <summary>
        /// First among prefixes, so the checks run before any other patch can let the RPC through.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Hashtable rpcData, Player sender)
        {
            // Entered before the try, and left in the Finalizer, which runs whether the prefix
            // returns false, the RPC runs or something throws.
            RpcContext.Enter(sender);

            try
            {
                if (TeleportGuard.ShouldDrop(rpcData, sender)) return false;
                // Returning false skips the original, so the RPC is never executed.
                return !ForeignRpc.Drop(rpcData);
            }
            catch (Exception e)
            {
                Log.Debug("RPC check failed: " + e);
                return false;
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            RpcContext.Leave();
            // Passed on unchanged, so an exception from the RPC itself still propagates.
            return __exception;
        }
    }

    // Publishes the local user id in the parameters of a room being created.
    [HarmonyPatch]
    internal static class PublishUserIdPatch
    {
        // Both room-creating calls: OpCreateRoom and OpJoinOrCreateRoom.
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(LoadBalancingClient), "OpCreateRoom");
            yield return AccessTools.Method(typeof(LoadBalancingClient), "OpJoinOrCreateRoom");
        }

        private static void Prefix(EnterRoomParams enterRoomParams)
        {
            // Runs before the operation is sent, so the id is in the parameters the server
            // receives.
            TeleportGuard.PublishUserId(enterRoomParams);
        }
    }

    // Removal from the room cache of a view owned by the master client when it
    // is destroyed, together with its buffered RPCs.
    [HarmonyPatch(typeof(PhotonView), "OnDestroy")]
    internal static class DestroyedViewCachePatch
    {
        private static readonly System.Reflection.FieldInfo RemovedField =
            Reflect.Field(typeof(PhotonView), "removedFromLocalViewList");

        private static void Prefix(PhotonView __instance)
        {
            try
            {
                if (__instance == null || !PunGate.Ready) return;
                if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom
                    || !PhotonNetwork.IsMessageQueueRunning) return;

                // Only the root view of a networked instantiation.
                if (__instance.InstantiationId < 1 || __instance.ViewID != __instance.InstantiationId) return;

                // Skips views this client does not own and views already taken out of the local
                // list; the default of true counts a failed read as removed.
                if (!__instance.IsMine || Reflect.Get<bool>(RemovedField, __instance, true)) return;
                // A build index of -1 means the object is not in a loaded build scene, such as
                // during scene teardown.
                if (__instance.gameObject.scene.buildIndex == -1) return;

                if (PhotonCacheCleaner.ClearOne(__instance))
                    Log.Debug("Removed destroyed " + __instance.gameObject.name
                              + " (view " + __instance.ViewID + ") from the room cache.");

                // Runs even when ClearOne reports nothing removed, so buffered RPCs are cleared
                // either way.
                PhotonCacheCleaner.ClearBufferedRpcs(__instance);
            }
            catch { }
        }
    }
}
