using System.Collections.Generic;
using Squall.Building;
using Squall.Characters;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Weapons;
using Unity.Profiling;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>
    /// Records the last stretch of the match so it can be rewound. This component subscribes to the
    /// simulation, keeps what a replay needs, and forgets it as the window moves on.
    /// </summary>
    public sealed class ReplayRecorder : MonoBehaviour
    {
        private static readonly ProfilerMarker RecordMarker = new("Squall.Replay.Record");
        public const int DefaultSeconds = 15;

        private int _capacity;
        private MatchSimulation _match;
        private ProjectileSystem _projectiles;
        private BuildSystem _builds;
        private CharacterFrame[][] _frames;
        private Car.Pose[][] _carPoses;
        private List<ProjectileSystem.Projectile>[] _flying;

        // Ring buffers with one slot per recorded tick. Each slot remembers which tick it holds, so a
        // stale slot is not mistaken for a kept one.
        private long[] _ticks;
        private int _count;

        private const string CopiesName = "ReplayPieceCopies";

        // The match and build system whose piece changes are still recorded once recording is frozen.
        private MatchSimulation _pieceMatch;
        private BuildSystem _pieceBuilds;

        private readonly List<SimCharacter> _characters = new();
        private readonly List<CharacterWeapons> _weapons = new();
        private readonly List<CharacterInventory> _inventories = new();
        private readonly List<List<(long Tick, Inventory Inventory)>> _inventoryCopies = new();
        private readonly List<Car> _cars = new();
        private long _newest = -1;
        private int _castScannedId = -1;

        private readonly List<(long Tick, ShotEvent Event)> _shots = new();
        private readonly List<(long Tick, ExplosionEvent Event)> _explosions = new();
        private readonly List<(long Tick, EliminationEvent Event)> _eliminations = new();
        private readonly List<(long Tick, DamageEvent Event)> _damage = new();
        private readonly List<ProjectileEnd> _ends = new();
        private readonly List<PieceRecord> _pieces = new();
        private readonly Dictionary<BuildPiece, PieceRecord> _pieceRecords = new();

        public struct CharacterFrame
        {
            public CharacterSnapshot State;
            public ItemDefinition Item;
            public RarityDefinition Rarity;
            public bool Aiming;
            public Vitals Vitals;
            public int Magazine;
            public bool Reloading;
            public int Reserve;
        }

        public struct ProjectileEnd
        {
            public long Tick;
            public ProjectileSystem.Projectile Projectile;
            public Vector3 Point;
        }

        public sealed class PieceRecord
        {
            public BuildPiece Piece;
            public GameObject Copy;
            internal CopyUsers Users;
            public long PlacedTick = long.MinValue;
            public long DestroyedTick = long.MaxValue;
        }

        internal sealed class CopyUsers
        {
            public int Count = 1;
        }

        public IReadOnlyList<SimCharacter> Characters => _characters;
        public IReadOnlyList<Car> Cars => _cars;
        public IReadOnlyList<(long Tick, ShotEvent Event)> Shots => _shots;
        public IReadOnlyList<(long Tick, ExplosionEvent Event)> Explosions => _explosions;
        public IReadOnlyList<(long Tick, EliminationEvent Event)> Eliminations => _eliminations;
        public IReadOnlyList<(long Tick, DamageEvent Event)> Damage => _damage;
        public IReadOnlyList<ProjectileEnd> ProjectileEnds => _ends;
        public IReadOnlyList<PieceRecord> Pieces => _pieces;

        /// <summary>
        /// _count is capped at the capacity, so with a newest tick of 1000 and 450 kept slots the
        /// oldest is 551. Before any tick has been recorded this is _newest + 1.
        /// </summary>
        public long OldestTick => _newest - _count + 1;
        public long NewestTick => _newest;

        public void Configure(MatchSimulation match, int seconds = DefaultSeconds)
        {
            // Unsubscribes from any match configured earlier, so its events stop arriving here.
            Stop();
            _match = match;
            // At least two slots are always kept. For example, 15 seconds at 30 ticks per second
            // gives 450 slots, and a zero or negative length still yields 2.
            _capacity = Mathf.Max(2, seconds * match.Clock.TickRate);
            _ticks = new long[_capacity];
            _frames = null;
            _carPoses = null;
            _castScannedId = -1;
            _count = 0;
            _frozen = false;
            _eliminationCounts.Clear();
            _flying = new List<ProjectileSystem.Projectile>[_capacity];
            for (int i = 0; i < _capacity; i++)
            {
                _flying[i] = new List<ProjectileSystem.Projectile>(4);
            }

            _projectiles = ProjectileSystem.For(match);
            _builds = BuildSystem.For(match);

            _match.TickCompleted += OnTick;
            _match.ShotFired += OnShot;
            _match.Exploded += OnExploded;
            _match.RemoteShotShown += OnShot;
            _match.RemoteExplosionShown += OnExploded;
            _match.Eliminated += OnEliminated;
            _match.DamageApplied += OnDamage;
            _projectiles.Ended += OnProjectileEnded;
            if (_builds != null)
            {
                _builds.Placed += OnPiecePlaced;
                _builds.Destroyed += OnPieceDestroyed;
            }
            // An existing copies object under this transform is reused rather than made twice.
            _copies = CopiesRoot();
        }

        private void OnDestroy()
        {
            Stop();
            foreach (var record in _pieces)
            {
                Release(record);
            }
            _pieces.Clear();
        }

        /// <summary>
        /// Ends this recorder's claim on a destroyed piece's copy, destroying the copy when no other
        /// recorder still shows it.
        /// </summary>
        private static void Release(PieceRecord record)
        {
            // Standing pieces have no copy, so there is nothing to release.
            if (record.Copy == null) { return; }
            // A record without a user count has one owner, so its copy is destroyed at once.
            if (record.Users == null || --record.Users.Count <= 0)
            {
                Object.Destroy(record.Copy);
            }
            record.Copy = null;
        }

        /// <summary>
        /// Stops recording and keeps the recorded history as it is. Only pieces placed or destroyed
        /// afterwards are still recorded, and each character's elimination count is kept as it stands now.
        /// </summary>
        public void Freeze()
        {
            // Stop clears _match, so the match and build system are read first to keep recording
            // piece changes afterwards.
            var builds = _builds;
            var match = _match;
            Stop();
            KeepPieceChanges(match, builds);
            KeepEliminationCounts();
        }

        private void KeepPieceChanges(MatchSimulation match, BuildSystem builds)
        {
            if (match == null || builds == null) { return; }
            _pieceMatch = match;
            _pieceBuilds = builds;
            builds.Placed += OnPiecePlaced;
            builds.Destroyed += OnPieceDestroyed;
        }

        /// <summary>
        /// Copies the recording into a new ReplayRecorder on the same object. The copy is frozen and keeps
        /// only piece changes from here, while this one records on. Copies of destroyed pieces are shared
        /// between the two.
        /// </summary>
        public ReplayRecorder FreezeCopy()
        {
            var copy = gameObject.AddComponent<ReplayRecorder>();
            copy._capacity = _capacity;
            copy._characters.AddRange(_characters);
            copy._weapons.AddRange(_weapons);
            copy._inventories.AddRange(_inventories);
            foreach (var copies in _inventoryCopies)
            {
                copy._inventoryCopies.Add(new List<(long, Inventory)>(copies));
            }
            copy._cars.AddRange(_cars);
            if (_frames != null)
            {
                // Frame arrays are cloned per slot, so later ticks recorded by this recorder do
                // not reach the copy.
                copy._frames = new CharacterFrame[_frames.Length][];
                copy._carPoses = new Car.Pose[_carPoses.Length][];
                for (int i = 0; i < _frames.Length; i++)
                {
                    copy._frames[i] = (CharacterFrame[])_frames[i].Clone();
                    copy._carPoses[i] = (Car.Pose[])_carPoses[i].Clone();
                }
            }
            if (_flying != null)
            {
                copy._flying = new List<ProjectileSystem.Projectile>[_flying.Length];
                for (int i = 0; i < _flying.Length; i++)
                {
                    // Each in-flight list is copied, because the source reuses its lists as it
                    // records on.
                    copy._flying[i] = new List<ProjectileSystem.Projectile>(_flying[i]);
                }
            }
            copy._ticks = _ticks != null ? (long[])_ticks.Clone() : null;
            copy._newest = _newest;
            copy._count = _count;
            copy._castScannedId = _castScannedId;
            copy._shots.AddRange(_shots);
            copy._explosions.AddRange(_explosions);
            copy._eliminations.AddRange(_eliminations);
            copy._damage.AddRange(_damage);
            copy._ends.AddRange(_ends);
            // Both recorders put new copies under the same parent object.
            copy._copies = _copies;
            foreach (var record in _pieces)
            {
                // Each recorder holding a copy counts as one user. The copy is destroyed only when
                // the last of them releases it.
                if (record.Copy != null) { record.Users.Count++; }
                var held = new PieceRecord
                {
                    PlacedTick = record.PlacedTick,
                    DestroyedTick = record.DestroyedTick,
                    Piece = record.Piece,
                    Copy = record.Copy,
                    Users = record.Users,
                };
                copy._pieces.Add(held);
                // A record with no piece is a destroyed piece: it only keeps its copy shown until it is
                // trimmed, and nothing in the live match refers to it again.
                if (held.Piece != null)
                {
                    // Only standing pieces are indexed, so a later destruction can find their
                    // record.
                    copy._pieceRecords[held.Piece] = held;
                }
            }
            copy.KeepPieceChanges(_match, _builds);
            copy.KeepEliminationCounts();
            return copy;
        }

        /// <summary>
        /// The eliminations to show for a character: the count kept when the recording was frozen, or
        /// <paramref name="live"/> when none was kept.
        /// </summary>
        public int EliminationsAtNewest(SimCharacter character, int live)
        {
            int count;
            // Before freezing, or for a character with no kept count, the live value passes
            // through.
            return _frozen && character != null && _eliminationCounts.TryGetValue(character.EntityId, out count)
                ? count
                : live;
        }

        private readonly Dictionary<int, int> _eliminationCounts = new();

        // Set once the recording is frozen and the elimination counts are kept.
        private bool _frozen;

        private void KeepEliminationCounts()
        {
            _frozen = true;
            _eliminationCounts.Clear();
            // With no match flow in the scene, no counts are kept, and the live values are shown
            // even though the recording is frozen.
            var flow = FindAnyObjectByType<Squall.World.MatchFlow>();
            if (flow == null) { return; }
            foreach (var character in _characters)
            {
                // A character destroyed since it was recorded is skipped.
                if (character == null) { continue; }
                // Counts are keyed by entity id rather than character, so they can still be looked
                // up by id.
                _eliminationCounts[character.EntityId] = flow.ResultOf(character.EntityId).Eliminations;
            }
        }

        private void Stop()
        {
            if (_pieceBuilds != null)
            {
                _pieceBuilds.Placed -= OnPiecePlaced;
                _pieceBuilds.Destroyed -= OnPieceDestroyed;
                _pieceBuilds = null;
                _pieceMatch = null;
            }
            if (_match == null) { return; }
            _match.TickCompleted -= OnTick;
            _match.ShotFired -= OnShot;
            _match.Exploded -= OnExploded;
            _match.RemoteShotShown -= OnShot;
            _match.RemoteExplosionShown -= OnExploded;
            _match.Eliminated -= OnEliminated;
            _match.DamageApplied -= OnDamage;
            if (_projectiles != null)
            {
                _projectiles.Ended -= OnProjectileEnded;
            }
            if (_builds != null)
            {
                _builds.Placed -= OnPiecePlaced;
                _builds.Destroyed -= OnPieceDestroyed;
            }
            _match = null;
        }

        /// <summary>The tick an event is recorded at: the one after the match clock's current tick.</summary>
        private long EventTick => _match.Clock.Tick + 1;

        /// <summary>The tick a piece change is recorded at, on the live match's clock or, once frozen, on
        /// the clock of the match whose pieces are still recorded.</summary>
        private long PieceTick => (_match ?? _pieceMatch).Clock.Tick + 1;

        private void OnTick(long tick)
        {
            using var _ = RecordMarker.Auto();
            // The cast is checked for new characters and cars before each tick is recorded.
            RefreshCast();
            _newest = tick;
            _count = Mathf.Min(_count + 1, _capacity);
            int slot = Slot(tick);
            _ticks[slot] = tick;

            var frames = _frames[slot];
            for (int i = 0; i < _characters.Count; i++)
            {
                var character = _characters[i];
                if (character == null) { continue; }
                var weapons = _weapons[i];
                var weapon = weapons != null ? weapons.Weapon : null;
                frames[i] = new CharacterFrame
                {
                    State = character.Current,
                    Item = weapons != null ? weapons.HeldItem : null,
                    Rarity = weapons != null ? weapons.HeldRarity : null,
                    Aiming = weapons != null && weapons.Aiming,
                    Vitals = character.Vitals,
                    // -1 when the character holds no weapon.
                    Magazine = weapon != null ? weapon.Magazine : -1,
                    Reloading = weapon != null && weapon.Reloading,
                    Reserve = weapons != null ? weapons.ReserveAmmo : 0,
                };

                // A copy is taken only when the inventory's version has changed.
                var inventory = _inventories[i] != null ? _inventories[i].Inventory : null;
                var copies = _inventoryCopies[i];
                // The inventory is copied only on its first tick or after its version changes, so
                // an unchanged inventory costs nothing per tick.
                if (inventory != null && (copies.Count == 0 || copies[copies.Count - 1].Inventory.Version != inventory.Version))
                {
                    copies.Add((tick, inventory.Copy()));
                }
            }

            var poses = _carPoses[slot];
            for (int i = 0; i < _cars.Count; i++)
            {
                if (_cars[i] != null) { poses[i] = _cars[i].Current; }
            }

            var flying = _flying[slot];
            // Each slot's list is reused from tick to tick, so the previous contents of that slot
            // are cleared first.
            flying.Clear();
            var active = _projectiles.Active;
            for (int i = 0; i < active.Count; i++)
            {
                flying.Add(active[i]);
            }

            // Drop what has fallen out of the window.
            Forget(OldestTick);
        }

        /// <summary>
        /// Works out which entities to record. Entities are created with new ids that are never reused, so
        /// whether anything was created since the last scan is one comparison rather than a scan.
        /// </summary>
        private void RefreshCast()
        {
            var entities = _match.Entities;
            // Nothing was created since the last scan, so the cast cannot have gained a character
            // or car.
            if (_frames != null && _match.NextEntityId == _castScannedId) { return; }

            // Only ids not already seen can be new characters or cars.
            int unseen = _castScannedId;
            _castScannedId = _match.NextEntityId;
            bool changed = _frames == null;
            // This walks entities from the end and stops at the first id below the last scan, so
            // it expects entities to be listed in ascending id order. It also stops at the first
            // character or car not yet recorded.
            for (int i = entities.Count - 1; i >= 0 && !changed && entities[i].EntityId >= unseen; i--)
            {
                if (entities[i] is SimCharacter character) { changed = !_characters.Contains(character); }
                else if (entities[i] is Car car) { changed = !_cars.Contains(car); }
            }
            if (!changed) { return; }

            // Per-character and per-car lists are rebuilt together, so the same index refers to
            // one entity across _characters, _weapons, _inventories and _inventoryCopies. Any
            // earlier inventory copies are dropped.
            _characters.Clear();
            _weapons.Clear();
            _inventories.Clear();
            _inventoryCopies.Clear();
            _cars.Clear();
            for (int i = 0; i < entities.Count; i++)
            {
                if (entities[i] is SimCharacter character)
                {
                    _characters.Add(character);
                    _weapons.Add(character.GetComponent<CharacterWeapons>());
                    _inventories.Add(character.GetComponent<CharacterInventory>());
                    _inventoryCopies.Add(new List<(long, Inventory)>());
                }
                else if (entities[i] is Car car)
                {
                    _cars.Add(car);
                }
            }
            _frames = new CharacterFrame[_capacity][];
            _carPoses = new Car.Pose[_capacity][];
            for (int i = 0; i < _capacity; i++)
            {
                _frames[i] = new CharacterFrame[_characters.Count];
                _carPoses[i] = new Car.Pose[_cars.Count];
            }
            // The frame arrays were reallocated with new indices, so no earlier tick can be read
            // back. Resetting the count makes Kept refuse them.
            _count = 0;
        }

        private void OnShot(ShotEvent shot) => _shots.Add((EventTick, shot));
        private void OnExploded(ExplosionEvent explosion) => _explosions.Add((EventTick, explosion));
        private void OnEliminated(EliminationEvent elimination) => _eliminations.Add((EventTick, elimination));
        private void OnDamage(DamageEvent damage) => _damage.Add((EventTick, damage));

        private void OnProjectileEnded(ProjectileSystem.Projectile projectile, Vector3 point)
        {
            _ends.Add(new ProjectileEnd { Tick = EventTick, Projectile = projectile, Point = point });
        }

        private void OnPiecePlaced(BuildPiece piece)
        {
            var record = new PieceRecord { PlacedTick = PieceTick, Piece = piece };
            _pieces.Add(record);
            _pieceRecords[piece] = record;
        }

        private void OnPieceDestroyed(BuildPiece piece, bool collapsed)
        {
            // A piece placed before recording began has no record. Its placement tick stays at
            // long.MinValue, so it counts as standing since before the window.
            if (!_pieceRecords.Remove(piece, out var record))
            {
                record = new PieceRecord { Piece = piece };
                _pieces.Add(record);
            }
            record.DestroyedTick = PieceTick;
            // Clearing the piece makes Forget treat the record as destroyed. It then goes only
            // once its destruction leaves the window, not its placement.
            record.Piece = null;
            record.Copy = CopyModel(piece.gameObject);
            // A new copy starts with one user: this recorder.
            record.Users = new CopyUsers();
        }

        private Transform _copies;

        private Transform CopiesRoot()
        {
            var copies = transform.Find(CopiesName);
            if (copies == null)
            {
                copies = new GameObject(CopiesName).transform;
                copies.SetParent(transform, false);
            }
            return copies;
        }

        /// <summary>
        /// Copies the piece's visual meshes rather than the whole hierarchy, so its colliders and scripts
        /// do not follow the copy into the replay. The copy starts inactive.
        /// </summary>
        private GameObject CopyModel(GameObject source)
        {
            // The copy is parented under the shared copies object, not the piece, so it outlives
            // the piece's object.
            var copy = new GameObject(source.name + "_Replay");
            copy.transform.SetParent(_copies, false);
            foreach (var renderer in source.GetComponentsInChildren<MeshRenderer>())
            {
                if (!renderer.TryGetComponent<MeshFilter>(out var filter) || filter.sharedMesh == null) { continue; }
                var part = new GameObject(renderer.name);
                part.transform.SetParent(copy.transform, false);
                // The world pose and lossy scale are copied because the part sits under a
                // different parent than the source renderer.
                part.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
                part.transform.localScale = renderer.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var meshRenderer = part.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = renderer.sharedMaterials;
                meshRenderer.shadowCastingMode = renderer.shadowCastingMode;
            }
            // It stays hidden until a replay chooses to show it.
            copy.SetActive(false);
            return copy;
        }

        /// <summary>
        /// Drops everything recorded before <paramref name="before"/>. A destroyed piece's record goes,
        /// releasing its copy, once its destruction falls out of the window; a standing piece's record goes
        /// once its placement does.
        /// </summary>
        private void Forget(long before)
        {
            TrimBefore(_shots, before, e => e.Tick);
            TrimBefore(_explosions, before, e => e.Tick);
            TrimBefore(_eliminations, before, e => e.Tick);
            TrimBefore(_damage, before, e => e.Tick);
            foreach (var copies in _inventoryCopies)
            {
                // Keeps the last copy taken before the window too, so the rewind's first tick has an
                // inventory to show rather than none at all.
                int cut = 0;
                // Copies are dropped only while the next one is also at or before the window
                // start. With copies at ticks 10, 40 and 90 and a window starting at 50, the copy
                // at 10 goes and the one at 40 stays.
                while (cut + 1 < copies.Count && copies[cut + 1].Tick <= before) { cut++; }
                if (cut > 0) { copies.RemoveRange(0, cut); }
            }
            TrimBefore(_ends, before, e => e.Tick);
            for (int i = _pieces.Count - 1; i >= 0; i--)
            {
                var record = _pieces[i];
                if (record.DestroyedTick < before)
                {
                    Release(record);
                    _pieces.RemoveAt(i);
                }
                else if (record.PlacedTick < before && record.Piece != null)
                {
                    _pieceRecords.Remove(record.Piece);
                    _pieces.RemoveAt(i);
                }
            }
        }

        /// <summary>Drops the leading entries that fall before <paramref name="before"/>. Events are kept
        /// in tick order, so everything dropped is a prefix.</summary>
        private static void TrimBefore<T>(List<T> list, long before, System.Func<T, long> tickOf)
        {
            int cut = 0;
            // This stops at the first entry still in the window, so it relies on entries being
            // appended in tick order.
            while (cut < list.Count && tickOf(list[cut]) < before) { cut++; }
            if (cut > 0)
            {
                list.RemoveRange(0, cut);
            }
        }

        /// <summary>
        /// Adding the capacity before the second modulo keeps the slot in range for negative ticks
        /// as well. With a capacity of 4, tick -1 maps to (-1 % 4 + 4) % 4 = 3, and tick 5 maps to
        /// 1.
        /// </summary>
        private int Slot(long tick) => (int)((tick % _capacity + _capacity) % _capacity);

        private bool Kept(long tick)
        {
            // A slot can still hold an older tick that was overwritten in the ring, or a tick from
            // before the cast was rebuilt. So the stored tick must match as well as the range.
            return _count > 0 && tick >= OldestTick && tick <= _newest && _ticks[Slot(tick)] == tick;
        }

        /// <summary>Where a character was shown on a tick; false at ticks outside what is still kept.</summary>
        public bool TryGetFrame(int character, long tick, out CharacterFrame frame)
        {
            frame = default;
            // The index is a position in the recorded cast, not an entity id.
            if (!Kept(tick) || character < 0 || character >= _characters.Count) { return false; }
            frame = _frames[Slot(tick)][character];
            return true;
        }

        /// <summary>Where a car was shown on a tick; false at ticks outside what is still kept.</summary>
        public bool TryGetCarPose(int car, long tick, out Car.Pose pose)
        {
            pose = default;
            if (!Kept(tick) || car < 0 || car >= _cars.Count) { return false; }
            pose = _carPoses[Slot(tick)][car];
            return true;
        }

        /// <summary>What was still in flight on a tick. Empty outside the kept window.</summary>
        public IReadOnlyList<ProjectileSystem.Projectile> Flying(long tick)
        {
            return Kept(tick) ? _flying[Slot(tick)] : System.Array.Empty<ProjectileSystem.Projectile>();
        }

        /// <summary>
        /// What a character carried on a tick - the most recent copy taken at or before it. Null when the
        /// window no longer reaches back that far or the simulation has nothing for that character.
        /// </summary>
        public Inventory InventoryAt(int character, long tick)
        {
            if (character < 0 || character >= _inventoryCopies.Count) { return null; }
            Inventory found = null;
            foreach (var (at, inventory) in _inventoryCopies[character])
            {
                // Copies are appended in tick order, so the first one after the tick ends the
                // search.
                if (at > tick) { break; }
                found = inventory;
            }
            return found;
        }

        /// <summary>The death voice variant of the latest kept elimination naming this entity, or -1.</summary>
        public int DeathVariantOf(int entityId)
        {
            // Searching from the end returns the latest elimination for the entity.
            for (int i = _eliminations.Count - 1; i >= 0; i--)
            {
                if (_eliminations[i].Event.TargetId == entityId)
                {
                    return _eliminations[i].Event.DeathVariant;
                }
            }
            return -1;
        }
    }
}
