using System.Collections.Generic;
using Photon.Realtime;

namespace RepoLateJoin.Core;

/// <summary>
/// Who the RPC currently being handled on this machine arrived from.
///
/// A list doubles as the value's whole state: it is empty before a dispatch and holds the
/// sender for the length of each nested dispatch.
/// </summary>
internal static class RpcContext
{
    /// <summary>False until the first dispatch is observed.</summary>
    internal static bool Available { get; private set; }

    internal static bool InDispatch => Senders.Count > 0;

    /// <summary>
    /// Who sent the RPC being handled; null outside a dispatch.
    /// </summary>
    internal static Player Sender => Senders.Count > 0 ? Senders[Senders.Count - 1] : null;

    /// <summary>In case a Leave was lost, the stack empties out on its own once more than
    /// 64 senders sit on it.</summary>
    private static readonly List<Player> Senders = new List<Player>();

    internal static void Enter(Player sender)
    {
        Available = true;
        // Clearing at more than 64 entries drops every sender, including any still in a dispatch.
        if (Senders.Count > 64) Senders.Clear();
        Senders.Add(sender);
    }

    internal static void Leave()
    {
        // A Leave with nothing on the stack is ignored, so an extra Leave cannot underflow.
        if (Senders.Count > 0) Senders.RemoveAt(Senders.Count - 1);
    }
}
