// Stand-in for the Steamworks client library (not the real one): a Steam lobby handle and its state.
using System.Collections.Generic;

namespace Steamworks.Data
{
    // A handle, like Steam's: every Lobby with the same id shares one state.
    public struct Lobby
    {
        private static readonly Dictionary<ulong, State> States = new Dictionary<ulong, State>();

        public Lobby(SteamId id) => Id = id;

        public SteamId Id { get; }

        public IEnumerable<Friend> Members => Get().Members;

        // Stand-in only: the members (tests add and remove them), and what the Set calls left.
        public List<Friend> MemberList => Get().Members;
        public bool Joinable => Get().Joinable;
        public string Visibility => Get().Visibility;

        public bool SetJoinable(bool b) { Get().Joinable = b; return true; }
        public bool SetPublic() => SetVisibility("Public");
        public bool SetPrivate() => SetVisibility("Private");

        private bool SetVisibility(string visibility) { Get().Visibility = visibility; return true; }

        private State Get()
        {
            if (!States.TryGetValue(Id.Value, out State state)) States[Id.Value] = state = new State();
            return state;
        }

        private sealed class State
        {
            public readonly List<Friend> Members = new List<Friend>();
            public bool Joinable = true;
            public string Visibility = "Public";
        }
    }
}
