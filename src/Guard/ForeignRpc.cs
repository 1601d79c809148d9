/*
 * Decides whether an incoming Photon RPC is dropped. It reads the view ID under key 0 and the
 * method name, finds the view, and drops the call only when no component on that view declares a
 * PunRPC method of that name. If the data is malformed, the name is empty or the view is unknown,
 * the RPC is let through. Declared names are cached per component type, and each dropped name is
 * logged once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using RepoLateJoin.Core;
using UnityEngine;

namespace RepoLateJoin.Guard;

/// <summary>
/// Drops a Photon RPC aimed at a view none of whose components declares a method of that
/// name, such as one sent by a mod this game does not have.
/// </summary>
internal static class ForeignRpc
{
    /// <summary>
    /// Per component type, the names of its PunRPC methods, built on first lookup and never
    /// cleared.
    /// </summary>
    private static readonly Dictionary<Type, HashSet<string>> RpcNames
        = new Dictionary<Type, HashSet<string>>();
    /// <summary>
    /// Method names already logged, so the debug line appears once per name.
    /// </summary>
    private static readonly HashSet<string> Reported = new HashSet<string>();

    private static readonly FieldInfo ComponentsField =
        Reflect.Field(typeof(Photon.Pun.PhotonView), "RpcMonoBehaviours");

    /// <returns>True to drop the RPC.</returns>
    internal static bool Drop(ExitGames.Client.Photon.Hashtable rpcData)
    {
        // A missing table or a non-int view ID lets the RPC through instead of dropping it.
        if (rpcData == null || !(rpcData[(byte)0] is int viewId))
        {
            return false;
        }

        string method = TeleportGuard.MethodName(rpcData);
        if (string.IsNullOrEmpty(method))
        {
            return false;
        }

        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
        {
            return false;
        }

        // Uses PUN's cached component array, read by reflection, when that cache is on; a null or
        // empty array falls back to GetComponents.
        MonoBehaviour[] components = Photon.Pun.PhotonNetwork.UseRpcMonoBehaviourCache
            ? Reflect.Get<MonoBehaviour[]>(ComponentsField, view) : null;
        if (components == null || components.Length == 0)
        {
            components = view.GetComponents<MonoBehaviour>();
        }

        foreach (MonoBehaviour component in components)
        {
            // One declaring component anywhere on the view is enough to keep the RPC.
            if (component != null && Declares(component.GetType(), method))
            {
                return false;
            }
        }

        if (Reported.Add(method))
        {
            Log.Debug("Ignored RPC '" + method + "' on " + view.gameObject.name + ": "
                + "from a mod this game does not have.");
        }
        return true;
    }

    private static bool Declares(Type type, string method)
    {
        if (!RpcNames.TryGetValue(type, out HashSet<string> set))
        {
            set = new HashSet<string>();
            // Only names are stored, so overloads share one entry and a name match is enough.
            foreach (MethodInfo m in ExitGames.Client.Photon.SupportClass.GetMethods(type, typeof(Photon.Pun.PunRPC)))
            {
                set.Add(m.Name);
            }
            RpcNames[type] = set;
        }
        return set.Contains(method);
    }
}
