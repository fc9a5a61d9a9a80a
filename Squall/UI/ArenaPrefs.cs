using Squall.Net;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>
    /// What the arena rematch asks for: the format, how many rounds, and the choices under it.
    /// Kept between matches, since it is a preference and not part of a fight, and read by every
    /// button that makes or remakes one.
    /// </summary>
    public static class ArenaPrefs
    {
        private const string FormatKey = "Arena.Mode";
        private const string RoundsKey = "Arena.Rounds";
        private const string RespawnsKey = "Arena.Respawns";
        private const string KillsKey = "Arena.Kills";
        private const string MinutesKey = "Arena.Minutes";

        public const int MaxRounds = 5;

        /// <summary>Every format offered, cycled through with the arrows: singles first.</summary>
        public static readonly MatchRules[] Formats =
        {
            MatchRules.Arena(1, 3),
            MatchRules.Arena(2, 3),
            MatchRules.Arena(3, 3),
            MatchRules.Arena(4, 3),
            MatchRules.Arena(5, 3),
            MatchRules.ArenaFreeForAll(3),
        };

        public static int Format
        {
            // An out-of-range saved value is clamped, so a shorter Formats list still gives a
            // valid index.
            get => Mathf.Clamp(PlayerPrefs.GetInt(FormatKey, 2), 0, Formats.Length - 1);
            // Double modulo wraps both ways: -1 becomes the last format, and Length becomes 0.
            set => Set(FormatKey, ((value % Formats.Length) + Formats.Length) % Formats.Length);
        }

        public static int Rounds
        {
            get => Mathf.Clamp(PlayerPrefs.GetInt(RoundsKey, 3), 1, MaxRounds);
            // Wraps within 1..MaxRounds: 0 becomes 5, and 6 becomes 1.
            set => Set(RoundsKey, ((value - 1 + MaxRounds) % MaxRounds) + 1);
        }

        /// <summary>Respawns instead of rounds: the difference that decides how the fight looks.</summary>
        public static bool Respawns
        {
            get => PlayerPrefs.GetInt(RespawnsKey, 0) != 0;
            set => Set(RespawnsKey, value ? 1 : 0);
        }

        /// <summary>
        /// Kept apart for free for all and for teams, since one kill count does not suit both.
        /// </summary>
        private static bool Alone => Formats[Format].FreeForAll;
        /// <summary>
        /// The key depends on the current Format, so changing the format also changes which saved
        /// kill count is read.
        /// </summary>
        private static string KillsKeyFor => KillsKey + (Alone ? ".Alone" : ".Team");

        public static int Kills
        {
            get
            {
                int saved = PlayerPrefs.GetInt(KillsKeyFor, 0);
                // A saved value of zero or less falls back to the default for this kind of game.
                return saved > 0 ? saved : MatchRules.DefaultKillsToWin(Alone);
            }
            set => Set(KillsKeyFor, value);
        }

        public static int Minutes
        {
            // Saved minutes are clamped to between 0 and 30, where 0 means no limit.
            get => Mathf.Clamp(PlayerPrefs.GetInt(MinutesKey, MatchRules.DefaultTimeLimitMinutes), 0, MatchRules.MaxTimeLimitMinutes);
            set => Set(MinutesKey, value);
        }

        /// <summary>What the next match, and the one after a rematch, is played to.</summary>
        public static MatchRules Rules => Formats[Format].WithRoundsToWin(Rounds)
            .WithRespawns(Respawns, Kills, Minutes);

        public static readonly int[] KillChoices = { 10, 15, 20, 25, 30, 40, 50 };
        /// <summary>
        /// 0 comes last, so stepping forward from 20 gives no limit and one more step gives 5.
        /// </summary>
        public static readonly int[] MinuteChoices = { 5, 10, 15, 20, 0 };

        /// <summary>The next value along, from the same list every button reads in the same order.</summary>
        public static int Step(int[] values, int current, int direction)
        {
            int at = System.Array.IndexOf(values, current);
            // A value not in the list is treated as the first entry, so stepping from it goes on
            // from index 0.
            if (at < 0) at = 0;
            // Wraps both ways: stepping back from index 0 goes to the last entry.
            return values[((at + direction) % values.Length + values.Length) % values.Length];
        }

        public static void StepKills(int direction) => Kills = Step(KillChoices, Kills, direction);
        public static void StepMinutes(int direction) => Minutes = Step(MinuteChoices, Minutes, direction);

        /// <summary>What is written where the host asks how big a side is.</summary>
        public static string FormatName(MatchRules rules)
            => rules.FreeForAll ? "FREE FOR ALL" : $"{rules.TeamSize} VS {rules.TeamSize}";

        public static string GameName(MatchRules rules) => rules.Respawns ? "RESPAWNS" : "ROUNDS";

        /// <summary>How a game is won, in the words the button that changes it uses.</summary>
        public static string ToWin(MatchRules rules)
            => rules.Respawns ? $"{rules.KillsToWin} KILLS" : $"{rules.RoundsToWin} ROUNDS";

        /// <summary>0 means that a game runs without a time limit at all.</summary>
        public static string TimeLimit(MatchRules rules) => rules.Respawns
            ? rules.TimeLimitMinutes > 0 ? $"{rules.TimeLimitMinutes} MIN" : "NONE"
            : "-";

        private static void Set(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
            // It is saved at once so that the choice survives even if the game stops before it
            // would otherwise save.
            PlayerPrefs.Save();
        }
    }
}
