/*
 * Rewrites the room's server name property on the host. Typed captures the trimmed text the host
 * entered. Create replaces the name in the creation properties with the config prefix, a space and
 * that text. Keep restores the created name when a later property write on the master client
 * carries a different one.
 */
using ExitGames.Client.Photon;
using System.Reflection;
using RepoLateJoin.Core;

namespace RepoLateJoin.Lobby
{
    /// <summary>
    /// Prefixes the server name the host typed when the room is created,
    /// and keeps that name when the room properties are written again.
    /// </summary>
    internal static class RoomName
    {
        internal const string Key = "server_name";
        private static readonly FieldInfo TextField = Reflect.Field(typeof(MenuTextInput), "textCurrent");
        private static string _typed;
        private static string _created;

        internal static void Typed(MenuPageServerListCreateNew page)
        {
            string raw = page != null && page.menuTextInput != null
                ? Reflect.Get<string>(TextField, page.menuTextInput)
                : null;
            // Blank or whitespace input stores null, which makes Create leave the name alone.
            _typed = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }

        internal static void Create(Hashtable properties)
        {
            // Reset first, so a room created with the mod off or without a typed name leaves
            // nothing for Keep to enforce.
            _created = null;
            if (!ModConfig.On || properties == null || !properties.ContainsKey(Key) || _typed == null) return;

            _created = ModConfig.RoomPrefix() + " " + _typed;
            if (properties[Key] as string != _created)
                Log.Debug("Server name '" + properties[Key] + "' set to '" + _created + "'.");
            properties[Key] = _created;
        }

        internal static void Keep(Hashtable properties)
        {
            if (_created == null || properties == null || !properties.ContainsKey(Key) || !Photon.Pun.PhotonNetwork.IsMasterClient) return;
            if (properties[Key] as string == _created) return;
            Log.Debug("Kept the server name '" + _created + "' instead of '" + properties[Key] + "'.");
            properties[Key] = _created;
        }
    }
}
