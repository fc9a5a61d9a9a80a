using Squall.Characters;

namespace Squall.UI;

/// <summary>
/// A HUD element that follows one character. Watching nothing returns it to the
/// character it started with.
/// </summary>
public interface IHudTarget
{
    /// <summary>
    /// Passing null returns the element to its original character.
    /// </summary>
    void Watch(SimCharacter character);
}
