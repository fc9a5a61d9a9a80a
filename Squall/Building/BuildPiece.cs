/*
 * Builds a placed piece's transform and collider from its slot through BuildGrid.Pose and Box, and
 * holds its id, health, builder and grounded flag. Setup must run before Center is read, because
 * Collider stays null until then.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building
{
    /// <summary>One placed piece.</summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class BuildPiece : MonoBehaviour
    {
        public int Id { get; private set; }
        public PieceSlot Slot { get; private set; }
        public BuildPieceKind Kind => Slot.Kind;
        public int Health { get; internal set; }
        public int MaxHealth { get; private set; }

        public int BuilderId { get; internal set; }
        public bool Grounded { get; internal set; }

        public BoxCollider Collider { get; private set; }

        /// <summary>World-space centre of the piece's collider.</summary>
        public Vector3 Center => Collider.bounds.center;

        internal void Setup(int id, in PieceSlot slot, int health, int builderId)
        {
            Id = id;
            Slot = slot;
            Health = MaxHealth = health;
            BuilderId = builderId;
            gameObject.layer = GameLayers.Building;
            BuildGrid.Pose(slot, out Vector3 position, out Quaternion rotation);
            transform.SetPositionAndRotation(position, rotation);
            BuildGrid.Box(slot, out Vector3 boxCenter, out Vector3 boxSize, out Quaternion boxRotation);

            Collider = GetComponent<BoxCollider>();
            // A BoxCollider cannot rotate within its own transform, and a ramp's box is tilted
            // away from the piece's yaw. So the root collider is disabled, and Collider, and with
            // it Center, refers to the child's collider instead.
            if (slot.Kind == BuildPieceKind.Ramp)
            {
                Collider.enabled = false;
                // The tilted box lives on a child placed at the box's own pose.
                var collider = new GameObject("RampCollider") { layer = GameLayers.Building };
                collider.transform.SetParent(transform, false);
                collider.transform.SetPositionAndRotation(boxCenter, boxRotation);
                Collider = collider.AddComponent<BoxCollider>();
                Collider.size = boxSize;
            }
            else
            {
                // Floors and walls share the root's rotation, so only the box centre needs
                // converting into local space.
                Collider.center = transform.InverseTransformPoint(boxCenter);
                Collider.size = boxSize;
            }
        }
    }
}
