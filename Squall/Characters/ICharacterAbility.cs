using Squall.Simulation;

namespace Squall.Characters
{
    /// <summary>
    /// A tick action a character can carry (DESIGN.md 3: "same tick action code runs anywhere").
    /// Weapon use, throwing, building will each be one of these, so the player, the bots
    /// and the replay playback all run exactly the same code.
    /// </summary>
    public interface ICharacterAbility
    {
        /// <summary>Runs once per tick after movement, while the character stands and is on foot.</summary>
        void TickActions(SimCharacter character, in TickContext context);

        /// <summary>Runs once per tick before any ability's actions.</summary>
        void BeforeActions(SimCharacter character, in TickContext context) { }

        /// <summary>An elimination ended every action this character had.</summary>
        void OnEliminated(SimCharacter character) { }

        /// <summary>The character enters the match again and may act at once.</summary>
        void OnRespawned(SimCharacter character) { }

        /// <summary>The character takes a ride instead of walking (DESIGN.md 6).</summary>
        void OnBoarded(SimCharacter character) { }

        /// <summary>A knock-down ended any action in progress, as an elimination does.</summary>
        void OnKnocked(SimCharacter character) => OnEliminated(character);
    }
}
