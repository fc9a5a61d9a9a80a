using System;

namespace Squall.Net
{
    /// <summary>
    /// One match on the signal server's list of the games that are up.
    /// </summary>
    [Serializable]
    public sealed class MatchListing
    {
        public const string Solo = "solo";
        public const string Duos = "duos";
        public const string Lobby = "lobby";
        public const string Playing = "playing";

        /// <summary>How long a name may be</summary>
        public const int MaxNameLength = 24;

        /// <summary>Whether this match is one the host listed at all</summary>
        public bool listed;

        /// <summary>The room's id on the signal server</summary>
        public string room;

        /// <summary>
        /// These fields are filled by JsonUtility from the server's JSON, so their names have to
        /// match its keys.
        /// </summary>
        public string name;
        public string mode;
        public int players;
        public int max;
        public bool locked;
        public int game;
        public string state;

        /// <summary>Whether this listing is of a match this version can play</summary>
        public bool SameVersion => game == NetProtocol.Version;

        /// <summary>Whether the match is still in its lobby — after that it
        /// belongs to the fight, and likely to refuse a join</summary>
        public bool InLobby => state != Playing;

        /// <summary>The name a host who did not say one of their own gets</summary>
        public static string DefaultName(string hostName) =>
            NetProtocol.CleanName(hostName) + "'s match";

        /// <summary>The name cleaned and cut to MaxNameLength, or the default
        /// name where none is left</summary>
        public static string CleanName(string name, string hostName) =>
            NetProtocol.CleanText(name, MaxNameLength, DefaultName(hostName));

        /// <summary>The listing this value is of, copied</summary>
        public MatchListing Clone() => (MatchListing)MemberwiseClone();

        /// <summary>Whether two listings say the same about a match —
        /// everything but the room's id</summary>
        public bool SameAs(MatchListing other)
        {
            // Leaves out room, so a listing that moved to a new room id but says the same things
            // still compares equal.
            return other != null
                && listed == other.listed
                && name == other.name && mode == other.mode
                && players == other.players && max == other.max
                && locked == other.locked && game == other.game
                && state == other.state;
        }
    }
}
