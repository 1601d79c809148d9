using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Join
{
    // Relays how each map module is connected to its neighbours, and asks a joiner to
    // rebuild its walkable area, so a late joiner sees the same open and closed passages
    // as the host.
    internal static class ModuleConnectionSync
    {
        private static readonly System.Reflection.FieldInfo PhotonViewField = Reflect.Field(typeof(Module), "photonView");
        private static readonly System.Reflection.FieldInfo SetupDoneField = Reflect.Field(typeof(Module), "SetupDone");
        private static readonly System.Reflection.FieldInfo TopField = Reflect.Field(typeof(Module), "ConnectingTop");
        private static readonly System.Reflection.FieldInfo BottomField = Reflect.Field(typeof(Module), "ConnectingBottom");
        private static readonly System.Reflection.FieldInfo RightField = Reflect.Field(typeof(Module), "ConnectingRight");
        private static readonly System.Reflection.FieldInfo LeftField = Reflect.Field(typeof(Module), "ConnectingLeft");
        private static readonly System.Reflection.FieldInfo FirstField = Reflect.Field(typeof(Module), "First");

        // Actors already told about the current run, so periodic checks do not keep spamming them.
        private static readonly HashSet<int> ServedActors = new HashSet<int>();

        private static bool Wanted => PunGate.Ready;

        internal static void Clear() => ServedActors.Clear();

        // Tells the named player how every module already set up on the map is connected.
        // Each actor is served once until Clear() is called.
        internal static int ReplayTo(Player target)
        {
            // Only the host replays connections, and only while the network gate reports ready;
            // any other case sends nothing and does not mark the actor as served.
            if (!Wanted || target == null || !PhotonNetwork.IsMasterClient) return 0;
            // HashSet.Add returns false for an actor already served, so a rejoin with the same
            // actor number gets nothing until Clear() empties the set.
            if (!ServedActors.Add(target.ActorNumber))
            {
                Log.Debug("Already sent module connections to " + JoinQueue.Name(target) + "; not resending.");
                return 0;
            }

            int sent = 0;
            // Modules without a view, with view id 0, or not yet set up are skipped, so the count
            // returned can be lower than the number of modules found.
            foreach (Module module in Object.FindObjectsOfType<Module>())
            {
                PhotonView view = module != null ? ViewOf(module) : null;
                if (view == null || view.ViewID == 0 || !Reflect.Get<bool>(SetupDoneField, module, false)) continue;

                // A failed send for one module is logged and skipped so the remaining modules
                // still go out; that module is not counted.
                try
                {
                    view.RPC(
                        "ModuleConnectionSetRPC",
                        target,
                        Reflect.Get<bool>(TopField, module, false),
                        Reflect.Get<bool>(BottomField, module, false),
                        Reflect.Get<bool>(RightField, module, false),
                        Reflect.Get<bool>(LeftField, module, false),
                        Reflect.Get<bool>(FirstField, module, false));
                    sent++;
                }
                catch (System.Exception e)
                {
                    Log.Debug("Could not send module connection " + view.ViewID + ": " + e);
                }
            }
            return sent;
        }

        // Asks the named player to rebuild its walkable area through the level generator's
        // PhotonView. Returns false when there is no usable view or we are not the host.
        internal static bool RebuildNavMeshFor(Player target)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            PhotonView view = generator != null ? generator.PhotonView : null;
            // A view id below 1 means the generator's view has no network id yet, so the request
            // could not be routed.
            if (target == null || view == null || view.ViewID < 1 || !PhotonNetwork.IsMasterClient) return false;

            try
            {
                view.RPC("NavMeshSetupRPC", target);
                return true;
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not ask a joiner to rebuild the walkable area: " + e);
                return false;
            }
        }

        private static PhotonView ViewOf(Module module)
        {
            // The cached field is tried first; when reflection found no field or it holds no view,
            // the view component on the module is used instead.
            PhotonView view = PhotonViewField?.GetValue(module) as PhotonView;
            return view != null ? view : module.GetComponent<PhotonView>();
        }
    }
}
