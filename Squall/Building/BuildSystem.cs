using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building
{
    /// <summary>
    /// Keeps an index of every placed piece by slot, collider, shared segment and 8 m patch, so
    /// placing, support checks and collapse never scan the whole map.
    /// </summary>
    public sealed class BuildSystem : MonoBehaviour, IBuildWorld
    {
        [SerializeField] private BuildingSettings _settings;
        [SerializeField] private BuildPiece _wallPrefab;
        [SerializeField] private BuildPiece _floorPrefab;
        [SerializeField] private BuildPiece _rampPrefab;

        /// <summary>
        /// Layer bitmasks: bit n stands for physics layer n, so this one covers layers 0 and 11.
        /// </summary>
        private const int LevelMask = (1 << GameLayers.Default) | GameLayers.VehicleMask;
        private const int SupportMask = 1 << GameLayers.Default;
        private const int CharacterMask = 1 << GameLayers.Character;

        private MatchSimulation _match;
        private Transform _root;
        private int _nextId;

        /// <summary>Side (m) of the patches pieces are grouped by.</summary>
        private const float AreaSize = 8f;

        private readonly Dictionary<PieceSlot, BuildPiece> _bySlot = new Dictionary<PieceSlot, BuildPiece>();
        private readonly Dictionary<Collider, BuildPiece> _byCollider = new Dictionary<Collider, BuildPiece>();
        private readonly Dictionary<Segment, List<BuildPiece>> _bySegment = new Dictionary<Segment, List<BuildPiece>>();
        private readonly List<BuildPiece> _pieces = new List<BuildPiece>();
        /// <summary>Pieces per patch (8 m), so a position does not walk the whole map.</summary>
        private readonly Dictionary<(int, int), List<BuildPiece>> _byArea = new Dictionary<(int, int), List<BuildPiece>>();

        /// <summary>Material taken per source.</summary>
        private readonly Dictionary<long, int> _harvested = new Dictionary<long, int>();

        private readonly List<Segment> _segments = new List<Segment>();
        private readonly Collider[] _overlaps = new Collider[16];

        private readonly HashSet<BuildPiece> _collapseStanding = new HashSet<BuildPiece>();
        private readonly List<BuildPiece> _collapseGroup = new List<BuildPiece>();
        private readonly HashSet<BuildPiece> _collapseInGroup = new HashSet<BuildPiece>();
        private readonly Queue<BuildPiece> _collapseQueue = new Queue<BuildPiece>();
        private readonly List<BuildPiece> _collapseNeighbours = new List<BuildPiece>();
        private readonly List<BuildPiece> _blastHit = new List<BuildPiece>();

        public BuildingSettings Settings => _settings;

        public int PieceCost => _settings != null ? _settings.Cost : 0;

        public IReadOnlyList<BuildPiece> Pieces => _pieces;

        /// <summary>Removes every piece on the map, a new round starts empty.</summary>
        public void RemoveAll()
        {
            // Walks backwards because Remove takes each piece out of _pieces during the loop.
            for (int i = _pieces.Count - 1; i >= 0; i--)
            {
                // Passing collapsed: false with no support pass afterwards, since every piece goes
                // anyway.
                Remove(_pieces[i], collapsed: false);
            }
        }

        /// <summary>A piece was placed, here or shown from the host.</summary>
        public event Action<BuildPiece> Placed;
        /// <summary>A piece was hurt and is still standing.</summary>
        public event Action<BuildPiece, int, Vector3> Damaged;
        /// <summary>A piece is gone; the flag says it was removed by a support collapsing.</summary>
        public event Action<BuildPiece, bool> Destroyed;
        /// <summary>Material a pickaxe blow put in someone's pocket.</summary>
        public event Action<HarvestEvent> Harvested;

        public static BuildSystem For(MatchSimulation match)
        {
            // Returns null when the match is null, has no BuildSystem, or has one that is
            // disabled.
            return match != null
                ? match.GetComponent<BuildSystem>() is { enabled: true } b ? b : null
                : null;
        }

        public void Configure(BuildingSettings settings, BuildPiece wall, BuildPiece floor, BuildPiece ramp)
        {
            _settings = settings;
            _wallPrefab = wall;
            _floorPrefab = floor;
            _rampPrefab = ramp;
        }

        private void OnEnable()
        {
            _match = GetComponent<MatchSimulation>();

            if (_match != null)
            {
                // Registers with the match only while enabled; OnDisable undoes it.
                _match.Building = this;
            }
        }

        private void OnDisable()
        {
            // Clears the match's reference only if it still points here, so another world
            // registered since is left alone.
            if (_match != null && _match.Building == (IBuildWorld)this)
            {
                _match.Building = null;
            }
        }

        // --- the grid in the air ---

        /// <summary>
        /// The height offset of the building grid near a point: the bottom of the nearest placed piece
        /// within reach on about the same storey, or else the feet, wrapped into one floor height.
        /// </summary>
        public float LatticeOffset(Vector3 feet)
        {
            // Starting from reach squared, only pieces closer than the reach on the ground plane
            // can win.
            float reach = _settings.LatticeReach;
            float best = reach * reach;
            // With no piece near, the grid is aligned just below the feet.
            float bestBottom = feet.y - 0.05f;
            int bestId = int.MaxValue;
            // Pieces' feet up to two floors either side of the feet.
            const float Slack = 8f;

            // Visits every 8 m patch the reach square overlaps, e.g. feet.x 3 and reach 12 give
            // patches -2 to 1.
            for (int area = AreaOf(feet.x - reach); area <= AreaOf(feet.x + reach); area++)
            {
                for (int row = AreaOf(feet.z - reach); row <= AreaOf(feet.z + reach); row++)
                {
                    if (!_byArea.TryGetValue((area, row), out List<BuildPiece> inside))
                    {
                        continue;
                    }

                    foreach (BuildPiece piece in inside)
                    {
                        Vector3 delta = piece.transform.position - feet;
                        float sqrDistance = delta.x * delta.x + delta.z * delta.z;

                        // On equal distance the lower Id wins, so the result does not depend on
                        // the order pieces sit in a patch.
                        if (sqrDistance >= best && (sqrDistance != best || piece.Id >= bestId))
                        {
                            continue;
                        }

                        if (Mathf.Abs(delta.y) >= Slack)
                        {
                            continue; // another storey
                        }

                        best = sqrDistance;
                        bestId = piece.Id;
                        bestBottom = piece.Slot.Bottom;
                    }
                }
            }

            // Wraps into one 4 m floor height, e.g. a bottom of 9.5 gives 1.5.
            return Mathf.Repeat(bestBottom, BuildGrid.Cell);
        }

        private static int AreaOf(float coordinate)
        {
            // Floors rather than truncates, so -0.1 falls in patch -1 and not patch 0.
            return Mathf.FloorToInt(coordinate / AreaSize);
        }

        private static (int, int) AreaOf(Vector3 position)
        {
            return (AreaOf(position.x), AreaOf(position.z));
        }

        // --- validation ---

        /// <summary>Would a piece at this slot stand? Predicted and checked by the host, the same rule.</summary>
        public PlacementResult Check(in PieceSlot slot, int builderId)
        {
            if (slot.Kind == BuildPieceKind.None)
            {
                return PlacementResult.Unsupported;
            }

            // A taken slot is refused before any physics query is made.
            if (_bySlot.ContainsKey(slot))
            {
                return PlacementResult.Occupied;
            }

            BuildGrid.Box(slot, out Vector3 center, out Vector3 size, out Quaternion rotation);

            if (BlockedByCharacter(slot, center, size, rotation, builderId))
            {
                return PlacementResult.Blocked;
            }

            // On the ground or touching a placed piece; anything else would float.
            bool supported = TouchesLevel(center, size, rotation) || HasNeighbour(slot);
            return supported ? PlacementResult.Ok : PlacementResult.Unsupported;
        }

        /// <summary>Places a piece if it stands there; needs the material in the builder's pocket.</summary>
        public BuildPiece TryPlace(int builderId, in PieceSlot slot, out PlacementResult result)
        {
            // The same Check the host runs, so a prediction and the host agree on the rule.
            result = Check(slot, builderId);

            if (result != PlacementResult.Ok)
            {
                return null;
            }

            // A missing, downed or reviving builder gets Blocked, not Unsupported.
            if (!_match.TryGet(builderId, out SimCharacter builder) || !builder.IsStanding || builder.Reviving)
            {
                result = PlacementResult.Blocked;
                return null;
            }

            CharacterInventory inventory = builder.GetComponent<CharacterInventory>();

            if (inventory == null || inventory.Inventory.Material < _settings.Cost)
            {
                result = PlacementResult.NoMaterial;
                return null;
            }

            // Material is taken before the piece exists; nothing here gives it back if the host
            // later drops the piece.
            inventory.Inventory.TakeMaterial(_settings.Cost);

            BuildPiece piece = Spawn(slot, builderId);

            // Without authority the piece waits for the host's confirmation; the host's own never expires.
            if (_match != null && _match.HasAuthority == false)
            {
                // The tick recorded here is what DropUnconfirmed compares against.
                _unconfirmed[piece] = _match.Clock.Tick;
            }

            return piece;
        }

        private BuildPiece Spawn(in PieceSlot slot, int builderId)
        {
            BuildPiece prefab = slot.Kind switch
            {
                BuildPieceKind.Wall => _wallPrefab,
                BuildPieceKind.Floor => _floorPrefab,
                _ => _rampPrefab,
            };

            if (_root == null)
            {
                _root = new GameObject("Builds").transform;
            }

            // Without a prefab a bare BuildPiece is made and parented below.
            BuildPiece piece = prefab != null
                ? Instantiate(prefab, _root)
                : new GameObject(slot.Kind.ToString()).AddComponent<BuildPiece>();

            if (prefab == null)
            {
                piece.transform.SetParent(_root, false);
            }

            // Ids start at 1 and only grow, so LatticeOffset's lowest-Id tie-break always has an
            // order.
            piece.Setup(++_nextId, slot, _settings.Health, builderId);
            piece.name = $"{slot.Kind}_{piece.Id}";

            // Pushes pending transform changes into the physics scene so the query below sees
            // current positions.
            Physics.SyncTransforms();

            BuildGrid.Box(slot, out Vector3 center, out Vector3 size, out Quaternion rotation);
            // Grounded is worked out once, here; later removal of level geometry does not change
            // it.
            piece.Grounded = TouchesLevel(center, size, rotation);

            // Every index filled here must be emptied again in Remove, or stale entries would keep
            // holding up pieces.
            _bySlot[slot] = piece;
            _byCollider[piece.Collider] = piece;
            _pieces.Add(piece);

            (int, int) area = AreaOf(piece.transform.position);

            if (!_byArea.TryGetValue(area, out List<BuildPiece> inside))
            {
                _byArea[area] = inside = new List<BuildPiece>(4);
            }

            inside.Add(piece);

            // A piece is listed under each grid segment it covers; two pieces sharing a segment
            // are neighbours.
            BuildGrid.Segments(slot, _segments);

            foreach (Segment segment in _segments)
            {
                if (!_bySegment.TryGetValue(segment, out List<BuildPiece> list))
                {
                    _bySegment[segment] = list = new List<BuildPiece>(2);
                }

                list.Add(piece);
            }

            Placed?.Invoke(piece);
            return piece;
        }

        private bool TouchesLevel(Vector3 center, Vector3 size, Quaternion rotation)
        {
            // A tenth of a metre larger on every side, so touching the level's geometry counts.
            Vector3 scaled = size * 0.5f + Vector3.one * 0.1f;
            // SupportMask only, and triggers ignored, so other pieces and characters never count
            // as ground.
            return Physics.CheckBox(center, scaled, rotation, SupportMask, QueryTriggerInteraction.Ignore);
        }

        private bool BlockedByCharacter(in PieceSlot slot, Vector3 center, Vector3 size, Quaternion rotation, int builderId)
        {
            // Shrunk a little: feet on the floor and a body leaning on a wall don't count as in the way.
            Vector3 half = size * 0.5f - Vector3.one * 0.05f;
            // At most 16 overlaps are looked at; extra characters in the box are not seen.
            int count = Physics.OverlapBoxNonAlloc(center, half, _overlaps, rotation, CharacterMask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                SimCharacter character = _overlaps[i].GetComponent<SimCharacter>();

                // A collider with no SimCharacter, or a dead one, does not block.
                if (character == null || !character.IsAlive)
                {
                    continue;
                }

                // A wall never goes through anyone; other pieces may overlap the builder.
                if (slot.Kind != BuildPieceKind.Wall && character.EntityId == builderId)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private bool HasNeighbour(in PieceSlot slot)
        {
            BuildGrid.Segments(slot, _segments);

            foreach (Segment segment in _segments)
            {
                // One piece already on any shared segment is enough to hold the new one up.
                if (_bySegment.TryGetValue(segment, out List<BuildPiece> list) && list.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>All the pieces standing on one of this piece's segments, except itself.</summary>
        private void Neighbours(BuildPiece piece, List<BuildPiece> results)
        {
            BuildGrid.Segments(piece.Slot, _segments);

            foreach (Segment segment in _segments)
            {
                if (!_bySegment.TryGetValue(segment, out List<BuildPiece> list))
                {
                    continue;
                }

                foreach (BuildPiece other in list)
                {
                    // Contains keeps a piece sharing several segments from being listed twice.
                    if (other != piece && !results.Contains(other))
                    {
                        results.Add(other);
                    }
                }
            }
        }

        // --- damage ---

        public BuildPiece PieceOf(Collider collider)
        {
            return collider != null && _byCollider.TryGetValue(collider, out BuildPiece piece) ? piece : null;
        }

        public bool IsPiece(Collider collider)
        {
            return PieceOf(collider) != null;
        }

        /// <summary>A bullet, a shot or a melee blow; the weapon's damage times what this kind of shot does to a piece.</summary>
        public bool DamagePiece(Collider collider, in DamageRequest request)
        {
            BuildPiece piece = PieceOf(collider);

            if (piece == null)
            {
                return false;
            }

            // Explosion and melee have their own multipliers; every other type is treated as a
            // bullet.
            float multiplier = request.Type switch
            {
                DamageType.Explosion => _settings.ExplosionMultiplier,
                DamageType.Melee => _settings.MeleeMultiplier,
                _ => _settings.BulletMultiplier,
            };

            // RoundToInt rounds half to even, e.g. 2.5 gives 2; a result of 0 does nothing in
            // Damage.
            Damage(piece, Mathf.RoundToInt(request.Amount * multiplier), request.Point);
            return true;
        }

        /// <summary>
        /// A blast: every piece within the radius takes the damage for its distance from the centre,
        /// times the explosion multiplier.
        /// </summary>
        public void DamagePiecesInRadius(Vector3 center, float radius, Func<float, int> damageAtDistance, int instigatorId, int weaponId)
        {
            // Collects first because Damage can remove pieces from _pieces, which must not change
            // while being enumerated.
            _blastHit.Clear();

            foreach (BuildPiece piece in _pieces)
            {
                if (Vector3.Distance(piece.Collider.ClosestPoint(center), center) <= radius)
                {
                    _blastHit.Add(piece);
                }
            }

            foreach (BuildPiece piece in _blastHit)
            {
                // An earlier hit in this blast may already have destroyed or collapsed this piece.
                if (piece == null || piece.Health <= 0 || !Stands(piece))
                {
                    continue;
                }

                Vector3 point = piece.Collider.ClosestPoint(center);
                // The distance is measured to the closest point of the collider, not its centre,
                // e.g. a wall 1 m from the blast takes damageAtDistance(1) times 3.
                int damage = Mathf.RoundToInt(damageAtDistance(Vector3.Distance(point, center)) * _settings.ExplosionMultiplier);
                Damage(piece, damage, point);
            }
        }

        public void Damage(BuildPiece piece, int amount, Vector3 point)
        {
            // Zero or negative amounts and pieces already at or below zero are ignored, so a piece
            // is destroyed at most once.
            if (piece == null || amount <= 0 || piece.Health <= 0)
            {
                return;
            }

            piece.Health -= amount;
            Damaged?.Invoke(piece, amount, point);

            if (piece.Health <= 0)
            {
                DestroyPiece(piece, collapsed: false);
            }
        }

        private void DestroyPiece(BuildPiece piece, bool collapsed)
        {
            // Neighbours must be gathered before Remove, which takes the piece off its segments.
            List<BuildPiece> support = new List<BuildPiece>();
            Neighbours(piece, support);

            Remove(piece, collapsed);

            // Pieces removed by a collapse start no pass of their own; CollapseUnsupported removes
            // the whole unheld group itself.
            if (!collapsed)
            {
                CollapseUnsupported(support);
            }
        }

        private void Remove(BuildPiece piece, bool collapsed)
        {
            // Health at or below zero marks the piece as gone for every later check, even before
            // Unity destroys it.
            piece.Health = Mathf.Min(piece.Health, 0);

            _bySlot.Remove(piece.Slot);
            _byCollider.Remove(piece.Collider);
            _pieces.Remove(piece);

            (int, int) area = AreaOf(piece.transform.position);

            if (_byArea.TryGetValue(area, out List<BuildPiece> inside))
            {
                inside.Remove(piece);

                if (inside.Count == 0)
                {
                    _byArea.Remove(area);
                }
            }

            BuildGrid.Segments(piece.Slot, _segments);

            foreach (Segment segment in _segments)
            {
                if (!_bySegment.TryGetValue(segment, out List<BuildPiece> list))
                {
                    continue;
                }

                list.Remove(piece);

                if (list.Count == 0)
                {
                    _bySegment.Remove(segment);
                }
            }

            // Raised while the piece still exists, so handlers can read its slot and id.
            Destroyed?.Invoke(piece, collapsed);
            // Destroy only takes effect later in the frame; deactivating now keeps its collider
            // out of physics queries meanwhile.
            piece.gameObject.SetActive(false);
            Destroy(piece.gameObject);
        }

        private bool Stands(BuildPiece piece)
        {
            // Checks the slot still holds this very piece, not a newer one placed in the same
            // slot.
            return _bySlot.TryGetValue(piece.Slot, out BuildPiece standing) && standing == piece;
        }

        /// <summary>
        /// After a piece is removed: each group of connected pieces that touched it falls unless one of
        /// its pieces is grounded.
        /// </summary>
        private void CollapseUnsupported(List<BuildPiece> starts)
        {
            // Pieces already proven to stand in this pass are not walked again as a start.
            HashSet<BuildPiece> standing = _collapseStanding;
            standing.Clear();

            List<BuildPiece> group = _collapseGroup;
            HashSet<BuildPiece> inGroup = _collapseInGroup;
            Queue<BuildPiece> queue = _collapseQueue;
            List<BuildPiece> neighbours = _collapseNeighbours;

            foreach (BuildPiece start in starts)
            {
                // Skips starts already removed with an earlier group or already found in a
                // grounded group.
                if (start == null || start.Health <= 0 || standing.Contains(start) || !Stands(start))
                {
                    continue;
                }

                group.Clear();
                inGroup.Clear();
                queue.Clear();
                queue.Enqueue(start);
                group.Add(start);
                inGroup.Add(start);
                bool grounded = false;

                // Breadth-first walk over shared segments; the whole connected group is gathered
                // even after a grounded piece is found.
                while (queue.Count > 0)
                {
                    BuildPiece current = queue.Dequeue();
                    grounded |= current.Grounded;

                    neighbours.Clear();
                    Neighbours(current, neighbours);

                    foreach (BuildPiece other in neighbours)
                    {
                        if (inGroup.Add(other))
                        {
                            group.Add(other);
                            queue.Enqueue(other);
                        }
                    }
                }

                if (grounded)
                {
                    // Remembers the whole group so other starts inside it are not walked again.
                    standing.UnionWith(group);
                    continue;
                }

                // No piece in the group is grounded: all of it falls, raising Destroyed with
                // collapsed set.
                foreach (BuildPiece piece in group)
                {
                    Remove(piece, collapsed: true);
                }
            }
        }

        // --- pieces shown from the host ---

        /// <summary>Pieces placed here that the host hasn't confirmed yet, with the tick they were placed at.</summary>
        private readonly Dictionary<BuildPiece, long> _unconfirmed = new Dictionary<BuildPiece, long>();
        private readonly List<BuildPiece> _expired = new List<BuildPiece>();

        public int UnconfirmedCount => _unconfirmed.Count;

        public BuildPiece PieceAt(in PieceSlot slot)
        {
            return _bySlot.TryGetValue(slot, out BuildPiece piece) ? piece : null;
        }

        /// <summary>Shows a piece the host put down: the one already at that slot, or a new one.</summary>
        public BuildPiece ShowPlaced(in PieceSlot slot, int health, int builderId)
        {
            if (slot.Kind == BuildPieceKind.None)
            {
                return null;
            }

            // Reuses a predicted piece in that slot, or spawns one for a piece placed elsewhere.
            BuildPiece piece = _bySlot.TryGetValue(slot, out BuildPiece existing) ? existing : Spawn(slot, builderId);

            _unconfirmed.Remove(piece);
            piece.BuilderId = builderId;
            // Clamped to at least 1 so a shown piece is never created already destroyed.
            piece.Health = Mathf.Clamp(health, 1, piece.MaxHealth);
            return piece;
        }

        public void ShowDamaged(in PieceSlot slot, int health, int amount, Vector3 point)
        {
            // A health of zero or less is left alone here; removal only comes through ShowRemoved.
            if (!_bySlot.TryGetValue(slot, out BuildPiece piece) || health <= 0)
            {
                return;
            }

            piece.Health = Mathf.Min(health, piece.MaxHealth);
            Damaged?.Invoke(piece, amount, point);
        }

        public void ShowRemoved(in PieceSlot slot, bool collapsed)
        {
            if (!_bySlot.TryGetValue(slot, out BuildPiece piece))
            {
                return;
            }

            _unconfirmed.Remove(piece);
            Remove(piece, collapsed);
        }

        /// <summary>Material the host put in our pocket, only shown.</summary>
        public void ShowHarvest(in HarvestEvent harvest)
        {
            Harvested?.Invoke(harvest);
        }

        /// <summary>Removes the unconfirmed pieces placed before this tick.</summary>
        public void DropUnconfirmed(long tick)
        {
            _expired.Clear();

            // Collects first, since entries cannot be removed from the dictionary while it is
            // enumerated.
            foreach (KeyValuePair<BuildPiece, long> pair in _unconfirmed)
            {
                BuildPiece piece = pair.Key;
                long at = pair.Value;

                // Strictly before: a piece placed exactly at the given tick stays.
                if (at < tick)
                {
                    _expired.Add(piece);
                }
            }

            foreach (BuildPiece piece in _expired)
            {
                _unconfirmed.Remove(piece);

                if (piece != null && Stands(piece))
                {
                    // Removed as collapsed so no support pass runs; pieces resting only on it stay
                    // until the host says otherwise.
                    Remove(piece, collapsed: true);
                }
            }
        }

        /// <summary>
        /// A pickaxe blow on the level: material goes into the pocket, up to what the struck source
        /// still holds.
        /// </summary>
        public void Harvest(int characterId, Collider collider, Vector3 point)
        {
            // Blows on placed pieces give nothing.
            if (collider == null || _byCollider.ContainsKey(collider) || _match == null)
            {
                return;
            }

            if (!_match.TryGet(characterId, out SimCharacter character) || !character.IsStanding)
            {
                return;
            }

            CharacterInventory inventory = character.GetComponent<CharacterInventory>();

            if (inventory == null)
            {
                return;
            }

            HarvestKind kind = Classify(collider, point, out long source);

            if (kind == HarvestKind.None)
            {
                return;
            }

            (int perBlow, int perSource) = kind switch
            {
                HarvestKind.Wood => (_settings.TreePerBlow, _settings.TreeSource),
                HarvestKind.Stone => (_settings.RockPerBlow, _settings.RockSource),
                _ => (_settings.OtherPerBlow, _settings.OtherSource),
            };

            int taken = _harvested.TryGetValue(source, out int got) ? got : 0;
            // Capped by what is left in the source, e.g. a tree of 64 with 60 taken gives 4, not
            // 8.
            int amount = Mathf.Min(perBlow, perSource - taken);

            if (amount <= 0)
            {
                return;
            }

            // The pocket may already be full: the source keeps what it couldn't give out.
            int gained = inventory.Inventory.AddMaterial(amount);

            if (gained <= 0)
            {
                return;
            }

            // Records only what was really gained, so a full pocket leaves the rest in the source.
            _harvested[source] = taken + gained;
            Harvested?.Invoke(new HarvestEvent(characterId, gained, point, kind));
        }

        private HarvestKind Classify(Collider collider, Vector3 point, out long source)
        {
            // Each collider is its own source, split into patches of SourceCell metres.
            int cellX = Mathf.FloorToInt(point.x / _settings.SourceCell);
            int cellZ = Mathf.FloorToInt(point.z / _settings.SourceCell);
            // Collider hash in the high 32 bits, cell x in bits 16 to 31, cell z in the low 16;
            // cells repeat every 65536 along each axis. E.g. with 2 m cells a point at x 5 is cell
            // 2.
            source = ((long)collider.GetHashCode() << 32) ^ ((long)(cellX & 0xffff) << 16) ^ (uint)(cellZ & 0xffff);

            // On the map's terrain only its trees give material.
            if (collider is TerrainCollider terrainCollider)
            {
                Terrain terrain = terrainCollider.GetComponent<Terrain>();
                // Without a Terrain component, or away from a tree, the terrain gives nothing.
                return terrain != null && LevelMaterials.OnTerrainTree(terrain, point) ? HarvestKind.Wood : HarvestKind.None;
            }

            string name = LevelMaterials.ModelName(collider.transform);

            if (LevelMaterials.IsStone(name))
            {
                return HarvestKind.Stone;
            }

            if (LevelMaterials.IsTree(name))
            {
                return HarvestKind.Wood;
            }

            // What stands on the ground (a fence, lamp posts, a bench, a car, a machine) counts as other;
            // only what the ground itself is made of is nothing to take.
            bool onGround = Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 0.6f, LevelMask, QueryTriggerInteraction.Ignore)
                            && hit.collider == collider && hit.normal.y > 0.7f;
            return onGround ? HarvestKind.None : HarvestKind.Other;
        }
    }
}
