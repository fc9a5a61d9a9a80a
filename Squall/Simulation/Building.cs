/*
 * Declares the kinds of build piece and the contract the simulation uses to price, identify,
 * damage and harvest built pieces by their colliders.
 */
namespace Squall.Simulation
{
    using System;
    using UnityEngine;

    public enum BuildPieceKind : byte
    {
        /// <summary>
        /// None is the zero value, so a default or unset kind reads as no piece.
        /// </summary>
        None,
        Wall,
        Floor,
        Ramp
    }

    public interface IBuildWorld
    {
        int PieceCost { get; }

        bool IsPiece(Collider collider);

        bool DamagePiece(Collider collider, in DamageRequest request);

        void DamagePiecesInRadius(Vector3 center, float radius, Func<float, int> damageAtDistance, int instigatorId, int weaponId);

        void Harvest(int characterId, Collider collider, Vector3 point);
    }
}
