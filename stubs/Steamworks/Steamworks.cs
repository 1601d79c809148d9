// Stand-in for the Steamworks client library (not the real one): SteamClient, SteamId, Friend, SteamFriends.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamClient
    {
        // Stand-in: settable; Steam counts as running unless a test says otherwise.
        public static bool IsValid { get; set; } = true;
    }

    public struct SteamId
    {
        public ulong Value;

        public bool IsValid => Value != 0;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;

        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public Friend(SteamId id, string name = null)
        {
            Id = id;
            Name = name;
        }

        public SteamId Id { get; }
        public string Name { get; }
    }

    public static class SteamFriends
    {
        // Stand-in only: the lobby of every invite overlay opened, in order.
        public static readonly List<SteamId> InviteOverlays = new List<SteamId>();

        public static void OpenGameInviteOverlay(SteamId lobbyId) => InviteOverlays.Add(lobbyId);
    }
}
