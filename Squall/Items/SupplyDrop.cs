/*
 * Lowers a locked loot container at a fixed speed on each simulation tick until it reaches the
 * highest static-layer surface below it, then unlocks it and raises Touchdown once. Awake locks
 * the container, and OnEnable registers the drop with the match, which calls TickMovement. After
 * landing, a short probe keeps following the surface, so a drop whose support vanishes falls again
 * without landing twice.
 */
using System;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// A care package under its balloon: descends until it rests on whatever is
    /// below, then opens to everyone. Movement is authority-side and deterministic.
    /// </summary>
    [RequireComponent(typeof(LootContainer))]
    public sealed class SupplyDrop : MonoBehaviour, ISimEntity
    {
        [SerializeField, Tooltip("Descent speed under the balloon (m/s).")]
        private float _fallSpeed = 6f;

        private const float ProbeHeight = 0.5f;
        private const float FallProbeDepth = 3000f;
        private const int GroundMask = GameLayers.StaticMask;

        private LootContainer _container;
        private MatchSimulation _match;

        public int EntityId { get; private set; }
        public bool Landed { get; private set; }
        public float FallSpeed => _fallSpeed;

        public event System.Action<SupplyDrop> Touchdown;

        public void AssignId(int id)
        {
            EntityId = id;
        }

        private void Awake()
        {
            _container = GetComponent<LootContainer>();
            // Kept locked until Land so the package cannot be opened in mid-air.
            _container.Locked = true;
        }

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
        }

        private void OnDisable()
        {
            if (_match != null)
            {
                _match.Unregister(this);
            }
        }

        public void TickMovement(in TickContext context)
        {
            var position = transform.position;

            // Landed drops re-check what is under their feet (the ground beneath may have gone).
            var goalY = Landed
                        && Physics.Raycast(position + Vector3.up * ProbeHeight, Vector3.down, out RaycastHit under,
                                           1.5f, GroundMask, QueryTriggerInteraction.Ignore)
                ? under.point.y
                : (Physics.Raycast(position + Vector3.up * ProbeHeight, Vector3.down, out RaycastHit ground,
                                   FallProbeDepth, GroundMask, QueryTriggerInteraction.Ignore)
                    ? ground.point.y
                    : 0f);

            // A drop already at or below its goal is not moved; it only lands if it hasn't yet.
            if (position.y <= goalY + 0.001f)
            {
                if (!Landed)
                {
                    Land();
                }

                return;
            }

            // Clamped so a step never passes the goal: at 6 m/s and a 0.05 s tick the drop moves
            // 0.3 m, so from 0.2 m above it stops exactly on the surface.
            position.y = Mathf.Max(goalY, position.y - _fallSpeed * context.DeltaTime);
            transform.position = position;

            // Landing in the same tick it arrives, rather than on the next tick's check.
            if (!Landed && position.y <= goalY + 0.001f)
            {
                Land();
            }
        }

        private void Land()
        {
            Landed = true;
            _container.Locked = false;
            Touchdown?.Invoke(this);
        }
    }
}
