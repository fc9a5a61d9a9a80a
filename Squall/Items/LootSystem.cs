using Squall.Building;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// The match's map of loot: every pickup on the ground, and the authority's eliminated-
    /// player drops. Other systems create loot through Spawn/Place/Drop/Scatter only — this is the
    /// single choke point where stacks become entities.
    /// </summary>
    public sealed class LootSystem : MonoBehaviour
    {
        // Ground spawns: a pickup is dropped this far above what sits there and snapped down.
        private const float GroundProbeHeight = 1.5f;
        /// <summary>
        /// The probe ray is GroundProbeHeight + GroundProbeDepth = 7.5 long. Ground more than 6
        /// below the point is not found, and the pickup stays where it was asked to go.
        /// </summary>
        private const float GroundProbeDepth = 6f;
        /// <summary>
        /// Shared by every instance and every call. RaycastNonAlloc fills at most 16 hits, so
        /// further hits under a tall stack are not seen.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[16];

        // Supply drops land anywhere — even out over open water.
        private const float FallProbeDepth = 2000f;
        // The water probe starts high above the point.
        private const float WaterProbeHeight = 50f;

        // Layers probed for ground, for walls and for water.
        private const int GroundMask = GameLayers.StaticMask;
        private const int WallMask = GameLayers.EnvironmentMask;
        private const int WaterMask = GameLayers.WaterMask;

        [SerializeField, Tooltip("Prefab with a WorldPickup (and its view) that loot is spawned from.")]
        private WorldPickup _pickupPrefab;

        [SerializeField] private LootCatalog _catalog;

        private MatchSimulation _match;
        private Transform _container;

        public LootCatalog Catalog => _catalog;

        /// <summary>Every spawned pickup.</summary>
        public event System.Action<WorldPickup> Spawned;

        /// <summary>An existing pickup was resettled under a building piece (deploy-smash aftermath).</summary>
        public event System.Action<WorldPickup> Moved;

        /// <summary>The system driving this match. Created on first use until bootstrap owns it.</summary>
        public static LootSystem For(MatchSimulation match)
        {
            // Only one LootSystem is kept per match object, so repeated calls return the same
            // instance.
            if (match.GetComponent<LootSystem>() is { } system)
            {
                return system;
            }

            // AddComponent runs OnEnable at once. OnEnable needs MatchSimulation on this same
            // object, which holds because it is added to the match itself.
            return match.gameObject.AddComponent<LootSystem>();
        }

        /// <summary>Bootstrap's hook: the pickup prefab and the catalogue.</summary>
        public void Configure(WorldPickup pickupPrefab, LootCatalog catalog)
        {
            _pickupPrefab = pickupPrefab;
            _catalog = catalog;
        }

        private void OnEnable()
        {
            _match = GetComponent<MatchSimulation>();
            _match.Eliminated += OnEliminated;
        }

        private void OnDisable()
        {
            if (_match != null)
            {
                _match.Eliminated -= OnEliminated;
            }

            if (_builds != null)
            {
                _builds.Destroyed -= OnPieceDestroyed;
            }

            _builds = null;
        }

        /// <summary>Spawns a pickup resting on the ground at (x,z), snapped to whatever is actually there.</summary>
        public WorldPickup Spawn(ItemStack stack, Vector3 position)
        {
            return SpawnAt(stack, SnapToGround(position));
        }

        /// <summary>Spawns a pickup at exactly <paramref name="point"/> — for loot that already has a place (chest contents).</summary>
        public WorldPickup Place(ItemStack stack, Vector3 point)
        {
            return SpawnAt(stack, point);
        }

        private WorldPickup SpawnAt(ItemStack stack, Vector3 point)
        {
            // Empty stacks never become entities, and callers get null back.
            if (stack.IsEmpty)
            {
                return null;
            }

            if (_container == null)
            {
                _container = new GameObject("Loot").transform;
            }

            // The BuildSystem subscription is made lazily at the first spawn rather than in
            // OnEnable, and only once (see WatchBuilds).
            WatchBuilds();

            WorldPickup pickup;
            if (_pickupPrefab != null)
            {
                var prefabActive = _pickupPrefab.gameObject.activeSelf;
                _pickupPrefab.gameObject.SetActive(false);
                pickup = Object.Instantiate(_pickupPrefab, point, Quaternion.identity, _container);
                _pickupPrefab.gameObject.SetActive(prefabActive);

                // Configure before activation: EntityId assignment on enable must not beat
                // the stack, and no OnEnable may run against a default-constructed pickup first.
                pickup.gameObject.SetActive(false);
            }
            else
            {
                // Without a prefab, a bare pickup is built inactive. Its OnEnable then runs only
                // after Configure, the same order as the prefab path.
                var pickupObject = new GameObject("Pickup");
                pickupObject.SetActive(false);
                pickupObject.transform.SetParent(_container);
                pickupObject.transform.position = point;
                pickup = pickupObject.AddComponent<WorldPickup>();
            }

            // Reading Item is only reached for a non-empty stack.
            pickup.name = "Pickup " + stack.Item.name;
            pickup.Configure(stack);
            pickup.gameObject.SetActive(true);
            // Spawned fires after activation, so listeners see a pickup that already holds its
            // stack and has registered with the match.
            Spawned?.Invoke(pickup);
            return pickup;
        }

        /// <summary>A player's Q drop: on the ground in front of them, snapped down.</summary>
        public WorldPickup Drop(ItemStack stack, Vector3 from, Vector3 offset)
        {
            // The wall check starts at the dropper, so an item dropped against a wall lands just
            // in front of it.
            return Spawn(stack, KeepOutOfWalls(from, from + offset));
        }

        /// <summary>
        /// Spreads several loot entities around a center (chests). They draw on the match's host
        /// stream.
        /// </summary>
        /// <param name="facing">A supply drop's descent direction: entities spread across the drift so
        /// each lands in its own slot instead of stacking at one point. Without
        /// it — a chest — they spread evenly around a random start.</param>
        /// <param name="settle">Drops rest where they land — on buildings, cliffs, water —
        /// instead of snapping to the ground at their slot.</param>
        public void Scatter(System.Collections.Generic.IReadOnlyList<ItemStack> stacks, Vector3 center,
                            Vector3? facing = null, float radius = 1f, bool settle = false)
        {
            var count = 0;
            foreach (var stack in stacks)
            {
                // Only non-empty stacks take a slot, so the spacing is computed from what actually
                // spawns.
                count += stack.IsEmpty ? 0 : 1;
            }

            if (count == 0)
            {
                return;
            }

            var random = _match.HostRandom;
            // Atan2(x, z) gives the yaw that Quaternion.Euler about Y maps back onto forward. For
            // example, facing (1,0,0) gives 90.
            var start = facing.HasValue
                ? Mathf.Atan2(facing.Value.x, facing.Value.z) * Mathf.Rad2Deg
                : random.Range(0f, 360f);

            // A flown drop fans across its facing — up to this many degrees; a chest goes all round.
            var spread = facing.HasValue ? Mathf.Min(150f, 50f * (count - 1)) : 360f;
            // Flown: 3 stacks give spread 100, step 50, angles -50, 0, +50 around start. A single
            // stack gets step 0 and lands at start. Chest: 4 stacks sit 90 apart.
            var step = facing.HasValue ? (count > 1 ? spread / (count - 1) : 0f) : 360f / count;
            var first = facing.HasValue ? start - spread * 0.5f : start;

            var index = 0;
            foreach (var stack in stacks)
            {
                if (stack.IsEmpty)
                {
                    continue;
                }

                // About ±8 degrees of jitter, drawn from the host stream so every replica that
                // replays it gets the same layout.
                var angle = first + step * index + random.Range(-8f, 8f);
                // The distance varies by ±15% of radius, so with radius 1.1 it falls between about
                // 0.94 and 1.27.
                var distance = radius * random.Range(0.85f, 1.15f);
                var point = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                // Each slot is pulled back from walls, measured from the center.
                var target = KeepOutOfWalls(center, center + point);

                if (settle)
                {
                    // Settled stacks rest on the highest surface (building, water) instead of the
                    // ground at the slot.
                    SpawnAt(stack, Settle(target));
                }
                else
                {
                    Spawn(stack, target);
                }

                index++;
            }
        }

        private void OnEliminated(EliminationEvent elimination)
        {
            // Only the authority scatters belongings, so replicas never spawn duplicates.
            if (!_match.HasAuthority)
            {
                return;
            }

            if (!_match.TryGet(elimination.TargetId, out SimCharacter target))
            {
                return;
            }

            var component = target.GetComponent<CharacterInventory>();
            if (component == null || !component.DropsOnElimination)
            {
                return;
            }

            var held = component.Inventory;

            // The capacity is 5 slots + 5 ammo pools + 1 material.
            var stacks = new System.Collections.Generic.List<ItemStack>(11);
            // This assumes the inventory has at least 5 slots. Empty slots are added here but
            // skipped by Scatter.
            for (var i = 0; i < Inventory.SlotCount; i++)
            {
                stacks.Add(held[i]);
            }

            if (_catalog != null)
            {
                for (var i = 0; i < AmmoRules.TypeCount; i++)
                {
                    // Casting 0..4 to AmmoType assumes five ammo types. Pools of zero and types
                    // with no catalogue entry are dropped.
                    var pool = held.Ammo((AmmoType)i);
                    var definition = _catalog.AmmoFor((AmmoType)i);
                    if (pool > 0 && definition != null)
                    {
                        stacks.Add(new ItemStack(definition, null, pool));
                    }
                }

                if (held.Material > 0 && _catalog.Material != null)
                {
                    stacks.Add(new ItemStack(_catalog.Material, null, held.Material));
                }
            }

            // The inventory is cleared before scattering, so nothing is both held and on the
            // ground.
            held.Clear();
            // The center is settled first, so belongings fan out from where the body actually
            // rests.
            Scatter(stacks, Settle(target.Position), null, 1.1f, settle: true);
        }

        private static Vector3 SnapToGround(Vector3 position)
        {
            var origin = position + Vector3.up * GroundProbeHeight;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit,
                                GroundProbeHeight + GroundProbeDepth, GroundMask,
                                QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            return position;
        }

        /// <summary>Where a falling drop rests on the XZ of <paramref name="point"/>: the highest of ground, building or water below.</summary>
        private static Vector3 Settle(Vector3 point, Collider gone = null)
        {
            // NegativeInfinity means nothing was hit yet. It is the only case in which the point
            // is returned unchanged.
            var highestY = float.NegativeInfinity;
            var hitCount = Physics.RaycastNonAlloc(point + Vector3.up * GroundProbeHeight, Vector3.down, _hits,
                                                   FallProbeDepth + GroundProbeHeight, GroundMask,
                                                   QueryTriggerInteraction.Ignore);
            for (var i = 0; i < hitCount; i++)
            {
                // The destroyed piece isn't ground any more.
                if (_hits[i].collider == gone)
                {
                    continue;
                }

                if (_hits[i].point.y > highestY)
                {
                    highestY = _hits[i].point.y;
                }
            }

            // Triggers are included here, unlike the ground probe, so water volumes count. The ray
            // starts 50 above, so a surface above the point is still found.
            if (Physics.Raycast(point + Vector3.up * WaterProbeHeight, Vector3.down, out RaycastHit water,
                                FallProbeDepth + WaterProbeHeight, WaterMask,
                                QueryTriggerInteraction.Collide)
                && water.point.y > highestY)
            {
                highestY = water.point.y;
            }

            // With no ground and no water below, the drop keeps its own height.
            return float.IsNegativeInfinity(highestY) ? point : new Vector3(point.x, highestY, point.z);
        }

        /// <summary>
        /// Pickups resting on a destroyed piece would drop with it to the bottom of a collapsing
        /// stack; they settle again instead. Authority-side, like the destruction.
        /// </summary>
        private BuildSystem _builds;

        private void WatchBuilds()
        {
            // Subscribes once. With no match yet, it retries at the next spawn.
            if (_builds != null || _match == null)
            {
                return;
            }

            _builds = BuildSystem.For(_match);
            if (_builds != null)
            {
                _builds.Destroyed += OnPieceDestroyed;
            }
        }

        private void OnPieceDestroyed(BuildPiece piece, bool collapsed)
        {
            // Re-settling is authority-side, like the destruction it follows.
            if (_container == null || piece.Collider == null || !_match.HasAuthority)
            {
                return;
            }

            var bounds = piece.Collider.bounds;
            // The bounds grow 0.2 sideways and 1 upwards, so pickups resting on the top face fall
            // inside them.
            bounds.Expand(new Vector3(0.2f, 1f, 0.2f));
            foreach (Transform child in _container)
            {
                if (child.TryGetComponent(out WorldPickup pickup) && pickup.IsAvailable
                    && bounds.Contains(pickup.Position))
                {
                    // The destroyed collider is passed as excluded, because it can still be hit by
                    // the ray this frame.
                    child.position = Settle(pickup.Position, piece.Collider);
                    Moved?.Invoke(pickup);
                }
            }
        }

        /// <summary>
        /// Pulls a drop target back towards the dropper until the straight line from the eye is clear:
        /// a drop never lands in a wall.
        /// </summary>
        private static Vector3 KeepOutOfWalls(Vector3 center, Vector3 target)
        {
            var eye = center + Vector3.up * 0.5f;
            var goal = target + Vector3.up * 0.5f;
            var span = goal - eye;
            var distance = span.magnitude;
            // For a span under 0.01 there is no direction to cast along, so the target is kept.
            if (distance < 0.01f
                || !Physics.SphereCast(eye, 0.15f, span / distance, out RaycastHit blocked, distance,
                                       WallMask, QueryTriggerInteraction.Ignore))
            {
                return target;
            }

            // The target is backed off 0.2 from the hit and never behind the dropper. A hit at 2
            // gives 1.8. The result is measured from center, so it stays at center height.
            return center + (span / distance) * Mathf.Max(0f, blocked.distance - 0.2f);
        }
    }
}
