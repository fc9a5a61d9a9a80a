using System;

namespace Squall.Net
{
    /// <summary>
    /// What every player must agree on before a match starts.
    /// </summary>
    public readonly struct MatchRules : IEquatable<MatchRules>
    {
        public const int MaxBattleRoyaleTeamSize = 2;

        /// <summary>Arena tops out at five a side</summary>
        public const int MaxArenaTeamSize = 5;

        public const int MaxRoundsToWin = 9;
        public const int DefaultRoundsToWin = 3;

        /// <summary>FFA seats eight</summary>
        public const int FreeForAllPlaces = 8;

        public readonly GameMode Mode;
        /// <summary>Players per side (1 = solos, 2 = duos in battle royale)</summary>
        public readonly int TeamSize;
        /// <summary>Arena only: every player on their own side.
        /// TeamSize is then 1 — it still names the size of a side</summary>
        public readonly bool FreeForAll;
        /// <summary>Arena only: rounds to win the match</summary>
        public readonly int RoundsToWin;
        /// <summary>Arena only: dead players come back at the start of the next
        /// round instead of sitting out the match</summary>
        public readonly bool Respawns;
        /// <summary>Arena respawn only: kills needed to win the match (first to)</summary>
        public readonly int KillsToWin;
        /// <summary>Arena respawn only: match length limit in minutes (0 = no limit)</summary>
        public readonly int TimeLimitMinutes;

        public const int MinKillsToWin = 5;
        public const int MaxKillsToWin = 100;
        public const int MaxTimeLimitMinutes = 30;

        /// <summary>Default kill target: 20 for FFA, 30 for team play</summary>
        public static int DefaultKillsToWin(bool freeForAll) =>
            freeForAll ? MaxTimeLimitMinutes - 10 : MaxTimeLimitMinutes;

        public const int DefaultTimeLimitMinutes = 10;

        public MatchRules(GameMode mode, int teamSize, bool freeForAll = false,
                          int roundsToWin = DefaultRoundsToWin, bool respawns = false,
                          int killsToWin = 0, int timeLimitMinutes = DefaultTimeLimitMinutes)
        {
            // An undefined mode, such as a bad byte read off the wire, falls back to battle
            // royale.
            Mode = Enum.IsDefined(typeof(GameMode), mode) ? mode : GameMode.BattleRoyale;
            bool arena = Mode == GameMode.Arena;
            FreeForAll = arena && freeForAll;
            // FreeForAll forces a side size of 1. Otherwise the size is clamped to the mode's cap,
            // so arena allows 1..5 and battle royale 1..2.
            TeamSize = FreeForAll ? 1 : Math.Clamp(teamSize, 1, arena ? MaxArenaTeamSize : MaxBattleRoyaleTeamSize);
            // Rounds, respawns, kills and time limit are zeroed outside the mode that uses them,
            // so two equal matches always compare Equal.
            RoundsToWin = arena ? Math.Clamp(roundsToWin, 1, MaxRoundsToWin) : 0;
            Respawns = arena && respawns;
            // If killsToWin is 0 or below, the mode's default is used, and the result is clamped
            // to 5..100. Example: 0 in FFA gives 20, and 200 gives 100.
            KillsToWin = Respawns ? Math.Clamp(killsToWin > 0 ? killsToWin : DefaultKillsToWin(FreeForAll), MinKillsToWin, MaxKillsToWin) : 0;
            // 0 means no limit and stays 0. Anything above 30 becomes 30.
            TimeLimitMinutes = Respawns ? Math.Clamp(timeLimitMinutes, 0, MaxTimeLimitMinutes) : 0;
        }

        public static MatchRules BattleRoyale(int teamSize = 1) =>
            new MatchRules(GameMode.BattleRoyale, teamSize);

        public static MatchRules Arena(int teamSize, int roundsToWin = DefaultRoundsToWin) =>
            new MatchRules(GameMode.Arena, teamSize, roundsToWin: roundsToWin);

        public static MatchRules ArenaFreeForAll(int roundsToWin = DefaultRoundsToWin) =>
            new MatchRules(GameMode.Arena, 1, freeForAll: true, roundsToWin: roundsToWin);

        public static MatchRules Default => BattleRoyale();

        /// <summary>Whether this match is played in the Elimination Arena</summary>
        public bool IsArena => Mode == GameMode.Arena;

        /// <summary>Arena places — one per fighter taking part in a round:
        /// eight in a free-for-all, both sides' worth in a team match</summary>
        public int ArenaPlaces => FreeForAll ? FreeForAllPlaces : TeamSize * 2;

        /// <summary>Battle royale with sides of two</summary>
        public bool Duos => Mode == GameMode.BattleRoyale && TeamSize >= MaxBattleRoyaleTeamSize;

        /// <summary>
        /// This passes the current KillsToWin back in, and the constructor clamps it again. A 0
        /// picks up the default only if respawns are on.
        /// </summary>
        public MatchRules WithRoundsToWin(int rounds) => new MatchRules(Mode, TeamSize, FreeForAll, rounds, Respawns, KillsToWin, TimeLimitMinutes);

        /// <summary>Turns Elimination Arena respawn style on or off. Kills to
        /// win and time limit apply when respawns are enabled.</summary>
        public MatchRules WithRespawns(bool respawns, int killsToWin = 0,
                                       int timeLimitMinutes = DefaultTimeLimitMinutes) =>
            new MatchRules(Mode, TeamSize, FreeForAll, RoundsToWin, respawns, killsToWin, timeLimitMinutes);

        /// <summary>What a listing's mode reads as to a player, from the mode
        /// word the listing carries.</summary>
        public static string Label(string listingMode)
        {
            switch (listingMode)
            {
                case "duos": return "DUOS";
                case "arena-ffa": return "ARENA FFA";
            }
            // Matches only "arena-NvN" with a single-digit N, which is nine characters, such as
            // "arena-5v5" giving "ARENA 5V5". Any other word reads as SOLO.
            if (listingMode != null
                && listingMode.StartsWith("arena-", StringComparison.Ordinal)
                && listingMode.Length == 9)
                return "ARENA " + listingMode.Substring(6).ToUpperInvariant();
            return "SOLO";
        }

        /// <summary>The mode as a listing names it: "solo", "duos",
        /// "arena-5v5", "arena-ffa".</summary>
        public string ListingMode
        {
            get
            {
                if (IsArena) return FreeForAll ? "arena-ffa"
                                               : "arena-" + TeamSize + "v" + TeamSize;
                return Duos ? "duos" : "solo";
            }
        }

        public string Name => Label(ListingMode);

        public void Write(NetWriter writer)
        {
            // Each field takes one byte, and every stored value fits: kills go up to 100 and
            // minutes up to 30. Read must keep exactly this order.
            writer.WriteByte((byte)Mode);
            writer.WriteByte((byte)TeamSize);
            writer.WriteBool(FreeForAll);
            writer.WriteByte((byte)RoundsToWin);
            writer.WriteBool(Respawns);
            writer.WriteByte((byte)KillsToWin);
            writer.WriteByte((byte)TimeLimitMinutes);
        }

        public static MatchRules Read(NetReader reader)
        {
            var mode = (GameMode)reader.ReadByte();
            int teamSize = reader.ReadByte();
            bool freeForAll = reader.ReadBool();
            int rounds = reader.ReadByte();
            bool respawns = reader.ReadBool();
            int killsToWin = reader.ReadByte();
            int timeLimit = reader.ReadByte();
            // Goes back through the constructor, so whatever the peer sent is clamped into legal
            // rules.
            return new MatchRules(mode, teamSize, freeForAll, rounds, respawns, killsToWin, timeLimit);
        }

        public bool Equals(MatchRules other) =>
            Mode == other.Mode && TeamSize == other.TeamSize
            && FreeForAll == other.FreeForAll && RoundsToWin == other.RoundsToWin
            && Respawns == other.Respawns && KillsToWin == other.KillsToWin
            && TimeLimitMinutes == other.TimeLimitMinutes;

        public override bool Equals(object obj) => obj is MatchRules other && Equals(other);
        public override int GetHashCode() =>
            HashCode.Combine(Mode, TeamSize, FreeForAll, RoundsToWin, Respawns, KillsToWin, TimeLimitMinutes);
        public override string ToString() =>
            IsArena ? (Respawns ? $"{Name}, respawns, first to {KillsToWin} kills" : $"{Name}, first to {RoundsToWin}")
                    : Name;
    }
}
