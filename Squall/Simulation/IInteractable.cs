using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// A stateful world object the instigator acts on at close range, released back to
    /// idle when tick time strays past reach; targeting adds the
    /// crosshair-proximate driving overload [doc/connect.md].
    /// </summary>
    public interface IInteractable
    {
        int EntityId { get; }
        Vector3 Position { get; }
        /// <summary>Usable by anyone by default; an implementation may restrict it per character.</summary>
        bool IsAvailableTo(int characterId, MatchSimulation match) => IsAvailable;
        /// <summary>
        /// The default IsAvailableTo forwards here, so overriding only this property still gates
        /// every character.
        /// </summary>
        bool IsAvailable { get; }
        float HoldTime { get; }
        string Prompt { get; }

        /// <summary>The outcome belongs to this match: two instances never share a tick, one authority travels.</summary>
        bool Interact(int characterId, MatchSimulation match);
    }
}
