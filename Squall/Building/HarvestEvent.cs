/*
 * Carries one successful harvest hit as an immutable value: the character id, the amount, the
 * world point struck and the harvest kind.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building
{
    /// <summary>A successful hit on a node.</summary>
    public readonly struct HarvestEvent
    {
        public readonly int CharacterId;
        public readonly int Amount;
        public readonly Vector3 Point;
        public readonly HarvestKind Kind;

        public HarvestEvent(int characterId, int amount, Vector3 point, HarvestKind kind)
        {
            CharacterId = characterId;
            Amount = amount;
            Point = point;
            Kind = kind;
        }
    }
}
