using Squall.AI;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Input;
using Squall.Net;
using Squall.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Squall.UI
{
    /// <summary>
    /// In an offline team match, one bot becomes the player's party mate when the scene
    /// loads: the player and that bot are put on a team of their own, the bot takes the
    /// party mate's name, the sharpest bot profile and the look that was made for it.
    /// </summary>
    public static class DuoSetup
    {
        /// <summary>
        /// Runs once after the first scene loads; later loads arrive through sceneLoaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Removing before adding keeps one subscription even if Install runs twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var session = NetSession.Instance;
            // Proceeds when there is no session at all, as well as when it is offline.
            if (session != null && session.Current != NetSession.Role.None) return;

            var flow = Object.FindAnyObjectByType<MatchFlow>();
            var input = Object.FindAnyObjectByType<PlayerInputSource>();
            if (flow == null || flow.TeamSize < 2 || input == null
                || input.Character == null || input.Character.TeamId != 0) return;

            SimCharacter player = input.Character;

            BotBrain mate = PickMate(player);
            // With no eligible bot the player stays on team 0.
            if (mate == null) return;

            // The player and the mate share a team of their own.
            player.TeamId = 1;
            mate.Character.TeamId = 1;
            mate.Character.DisplayName = PartyMate.Name;
            BotProfile profile = BestProfile();
            if (profile != null) mate.Configure(profile);

            // Dress the mate in the look that was made for it, if there is one.
            CharacterAppearance looks = mate.GetComponentInChildren<CharacterAppearance>(true);
            if (looks != null && PartyMate.Made)
            {
                looks.Randomize = false;
                looks.Wear(PartyMate.Look);
            }
        }

        // An active bot other than the player: preferably one whose body matches the made
        // look, else the first one. Candidates are ordered by id rather than by whichever
        // the search happens to return first.
        static BotBrain PickMate(SimCharacter player)
        {
            BotBrain first = null;
            BotBrain firstWearingLook = null;
            string wanted = PartyMate.Made ? PartyMate.Look.Body : null;
            foreach (BotBrain bot in Object.FindObjectsByType<BotBrain>(FindObjectsInactive.Exclude))
            {
                if (bot.Character == null || bot.Character == player || !bot.isActiveAndEnabled) continue;
                if (Before(bot, first)) first = bot;

                // Without a made look, only the first bot by id is tracked.
                if (string.IsNullOrEmpty(wanted)) continue;
                var look = bot.GetComponentInChildren<CharacterAppearance>(true);
                // Matches if the bot's body name contains the wanted body, ignoring case.
                if (look != null && look.BodyName.IndexOf(wanted, System.StringComparison.OrdinalIgnoreCase) >= 0
                    && Before(bot, firstWearingLook))
                    firstWearingLook = bot;
            }
            return firstWearingLook != null ? firstWearingLook : first;
        }

        // The profile with the smallest aim error among the bots; ties go to the bot that
        // comes first.
        static BotProfile BestProfile()
        {
            BotProfile best = null;
            BotBrain bestBot = null;
            foreach (BotBrain bot in Object.FindObjectsByType<BotBrain>(FindObjectsInactive.Exclude))
            {
                if (bot.Profile == null || bot.Character == null) continue;
                // Keeps the lowest aim error; on equal error the earlier bot by id then name wins,
                // so the result does not depend on search order.
                if (best == null || bot.Profile.AimError < best.AimError
                    || bot.Profile.AimError == best.AimError && Before(bot, bestBot))
                {
                    best = bot.Profile;
                    bestBot = bot;
                }
            }
            return best;
        }

        // Bots are prefabs on different hierarchy paths, so the order Unity returns them in
        // is arbitrary; id, then name, is defined.
        static bool Before(BotBrain bot, BotBrain other)
        {
            if (other == null) return true;
            int id = bot.Character.EntityId.CompareTo(other.Character.EntityId);
            return id != 0 ? id < 0 : string.CompareOrdinal(bot.name, other.name) < 0;
        }
    }
}
