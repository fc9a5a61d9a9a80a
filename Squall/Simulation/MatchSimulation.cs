/*
 * Runs the match at a fixed tick rate: Update converts frame time into whole ticks, and each tick
 * passes every registered entity through movement, then actions, then end-of-tick, in id order.
 * Awake settles the seed, conditions and random streams, then numbers the scene's entities by
 * hierarchy path so peers derive the same ids and fingerprint. Damage and revive change vitals
 * only on the authority, knock-downs remember who knocked whom, and outcomes are raised as events.
 * The Show methods present events from elsewhere, touching vitals only for the knocked flag or an
 * elimination's zero health.
 */
using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// The match's hub: clock, random streams, entity registry, the tick, the damage rules and the events.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class MatchSimulation : MonoBehaviour
    {
        /// <summary>
        /// InReach compares squared distances with 2.5 × 2.5 = 6.25, so no square root is taken;
        /// points 2 m and 1.5 m apart on two axes are exactly 2.5 m apart and count as in reach.
        /// </summary>
        private const float Reach = 2.5f;
        /// <summary>
        /// The death variant in ApplyDamage is a hash modulo this count, so 0, 1 or 2.
        /// </summary>
        private const int DeathVariants = 3;
        /// <summary>
        /// Stream numbers passed with the seed to DeterministicRandom: 1 for Random, 2 for
        /// HostRandom, 3 for ShotRandom.
        /// </summary>
        private const ulong MatchStream = 1, HostStream = 2, ShotStream = 3;

        /// <summary>
        /// Read once, by Awake, to build the clock.
        /// </summary>
        [SerializeField] private int _tickRate = 30;
        [SerializeField, Tooltip("Used instead of a fresh seed when KeepSceneSeed is set.")] private int _seed;
        [SerializeField] private KnockRules _knock = new();

        /// <summary>
        /// Kept in ascending EntityId order, by the ordered insert in Register and the sort in
        /// NumberScene, so a tick visits entities in id order.
        /// </summary>
        private readonly List<ISimEntity> _entities = new();
        private readonly List<IHittable> _hittables = new();
        /// <summary>
        /// The current entity for each id; StepTick and Unregister compare against it so a stale or
        /// replaced entity is ignored.
        /// </summary>
        private readonly Dictionary<int, ISimEntity> _byId = new();
        /// <summary>
        /// The interactables InteractablesNear may return; Refile and Unfile change membership
        /// without unregistering the entity.
        /// </summary>
        private readonly HashSet<IInteractable> _filed = new();
        private readonly Dictionary<Collider, IDamageableObject> _objects = new();
        /// <summary>
        /// Knocked target id to the id of whoever knocked it, credited when the body is finished;
        /// cleared on elimination, revive and respawn.
        /// </summary>
        private readonly Dictionary<int, int> _knockers = new();
        /// <summary>
        /// Reused each phase as a snapshot of _entities.
        /// </summary>
        private readonly List<ISimEntity> _ticking = new();

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        public static MatchSimulation Current { get; private set; }
        public static TimeOfDay? ChosenTime { get; set; }
        public static Weather? ChosenWeather { get; set; }
        /// <summary>
        /// Read only in Awake: a prescribed start fixes seed and conditions, and ChosenTime,
        /// ChosenWeather and KeepSceneSeed then have no effect.
        /// </summary>
        public static MatchStart? Prescribed { get; set; }
        public static bool KeepSceneSeed { get; set; }

        public static bool InReach(Vector3 a, Vector3 b) => (a - b).sqrMagnitude <= Reach * Reach;

        public SimulationClock Clock { get; private set; }
        public int Seed { get; private set; }
        public MatchConditions Conditions { get; private set; }
        public KnockRules Knock => _knock;
        public DeterministicRandom Random { get; private set; }
        public DeterministicRandom HostRandom { get; private set; }
        public bool HasAuthority { get; set; } = true;
        public bool Networked { get; set; }
        /// <summary>
        /// While set, Update runs nothing and ticks happen only through StepTick calls.
        /// </summary>
        public bool ManualStepping { get; set; }
        public bool Paused { get; set; }
        public bool DamageEnabled { get; set; } = true;
        public bool KnockDowns { get; set; } = true;
        public int WatchedId { get; set; }
        public IStorm Storm { get; set; }
        public IBuildWorld Building { get; set; }

        public IReadOnlyList<ISimEntity> Entities => _entities;
        public IReadOnlyList<IHittable> Hittables => _hittables;
        public int NextEntityId { get; private set; } = 1;
        public int SceneEntityCount { get; private set; }
        public uint SceneFingerprint { get; private set; }

        public event Action<long> TickCompleted;
        public event Action TickEnding;
        public event Action<DamageEvent> DamageApplied, DamageShown;
        public event Action<EliminationEvent> Eliminated;
        public event Action<KnockEvent> Knocked;
        public event Action<ReviveEvent> Revived;
        public event Action<int> Respawned;
        public event Action<HealEvent> Healed;
        public event Action<PickupEvent> PickedUp;
        public event Action<ShotEvent> ShotFired, ShotShown, RemoteShotShown;
        public event Action<ExplosionEvent> Exploded, ExplosionShown, RemoteExplosionShown;
        public event Action<int, IInteractable> Interacted;

        /// <summary>
        /// Casting through uint stops a negative seed from sign-extending: -1 becomes 4294967295
        /// rather than 2^64 - 1.
        /// </summary>
        public DeterministicRandom Stream(ulong stream) => new((ulong)(uint)Seed, stream);

        /// <summary>The same draws on every peer for the same shooter and tick.</summary>
        public DeterministicRandom ShotRandom(int shooterNetId, long tick) =>
            new(DeterministicRandom.Mix((ulong)(uint)Seed, ((ulong)(uint)shooterNetId << 32) ^ (ulong)tick), ShotStream);

        private void Awake()
        {
            Current = this;
            Clock = new SimulationClock(_tickRate);
            if (Prescribed.HasValue)
            {
                Seed = Prescribed.Value.Seed;
                Conditions = Prescribed.Value.Conditions;
            }
            else
            {
                // System.Random.Next yields a non-negative seed; the drawn conditions depend only
                // on the seed, and a chosen time or weather replaces just its own half.
                Seed = KeepSceneSeed ? _seed : new System.Random().Next();
                MatchConditions drawn = MatchConditions.Draw(Seed);
                Conditions = new MatchConditions(ChosenTime ?? drawn.Time, ChosenWeather ?? drawn.Weather);
            }
            Random = new DeterministicRandom((ulong)(uint)Seed, MatchStream);
            HostRandom = new DeterministicRandom((ulong)(uint)Seed, HostStream);
            NumberScene();
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>This scene's entities, inactive ones too, get 1..N by hierarchy path, the same on every peer.</summary>
        private void NumberScene()
        {
            // Order is the discovery index, used only to break ties between entities with the same
            // path and type name.
            var found = new List<(string Key, int Order, MonoBehaviour Behaviour)>();
            // Inactive objects are included so the numbering does not depend on what is enabled;
            // only objects in this component's scene, matched by name, are numbered.
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include))
                if (behaviour is ISimEntity && behaviour.gameObject.scene.name == gameObject.scene.name)
                    found.Add((PathOf(behaviour.transform) + ":" + behaviour.GetType().Name, found.Count, behaviour));
            // Ordinal comparison keeps the order independent of culture settings.
            found.Sort((a, b) => a.Key != b.Key ? string.CompareOrdinal(a.Key, b.Key) : a.Order.CompareTo(b.Order));

            // FNV-1a over 32 bits: 2166136261 is its offset basis and 16777619, in Fnv, its prime.
            uint hash = 2166136261;
            for (int i = 0; i < found.Count; i++)
            {
                ((ISimEntity)found[i].Behaviour).AssignId(i + 1);
                // Positions are hashed in whole centimetres: x = 1.234 contributes 123.
                Vector3 position = found[i].Behaviour.transform.position;
                hash = Fnv(hash, i + 1);
                foreach (char c in found[i].Behaviour.GetType().Name) hash = Fnv(hash, c);
                hash = Fnv(hash, Mathf.RoundToInt(position.x * 100f));
                hash = Fnv(hash, Mathf.RoundToInt(position.y * 100f));
                hash = Fnv(hash, Mathf.RoundToInt(position.z * 100f));
            }
            // Equal ids, type names and rounded positions, in the same order, give equal
            // fingerprints.
            SceneFingerprint = hash;
            SceneEntityCount = found.Count;
            // Runtime ids continue after the scene's: 40 scene entities leave 41 as the next.
            NextEntityId = found.Count + 1;

            // Anything registered before this Awake is filed again under its scene id.
            _byId.Clear();
            // AssignId has changed ids, so the map is rebuilt and both lists re-sorted to restore
            // id order.
            foreach (ISimEntity entity in _entities) _byId[entity.EntityId] = entity;
            _entities.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
            _hittables.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
        }

        /// <summary>
        /// Sibling indices are zero-padded to five digits so ordinal sorting follows hierarchy
        /// order: index 2 gives /00002Crate, which sorts before /00010Crate for index 10.
        /// </summary>
        private static string PathOf(Transform t) =>
            (t.parent != null ? PathOf(t.parent) : "") + "/" + t.GetSiblingIndex().ToString("D5") + t.name;

        private static uint Fnv(uint hash, int value)
        {
            // Feeds the int's four bytes, lowest first, each xored in and then multiplied by the
            // prime; uint arithmetic wraps.
            for (int i = 0; i < 32; i += 8) hash = (hash ^ (byte)(value >> i)) * 16777619;
            return hash;
        }

        // --- registry ---

        public void Register(ISimEntity entity)
        {
            // An entity keeps the id it already has, so ids are never reused.
            if (entity.EntityId == 0) entity.AssignId(NextEntityId++);
            int id = entity.EntityId;
            _byId[id] = entity;
            // Scanning back from the end finds the insert point: an entity with a higher id than
            // all others appends without shifting anything, and an equal id lands after the
            // existing one.
            int at = _entities.Count;
            while (at > 0 && _entities[at - 1].EntityId > id) at--;
            _entities.Insert(at, entity);
            if (entity is IHittable hittable)
            {
                at = _hittables.Count;
                while (at > 0 && _hittables[at - 1].EntityId > id) at--;
                _hittables.Insert(at, hittable);
            }
            if (entity is IInteractable interactable) _filed.Add(interactable);
        }

        public void Unregister(ISimEntity entity)
        {
            // The id entry is removed only if it still maps to this entity, so a replacement
            // registered under the same id stays reachable.
            if (_byId.TryGetValue(entity.EntityId, out ISimEntity known) && known == entity) _byId.Remove(entity.EntityId);
            _entities.Remove(entity);
            if (entity is IHittable hittable) _hittables.Remove(hittable);
            if (entity is IInteractable interactable) _filed.Remove(interactable);
        }

        public bool TryGet<T>(int id, out T value) where T : class
        {
            // Id 0 never resolves, and an entity of another type gives null and false.
            value = id != 0 && _byId.TryGetValue(id, out ISimEntity entity) ? entity as T : null;
            return value != null;
        }

        public void Refile(IInteractable interactable) => _filed.Add(interactable);

        public void Unfile(IInteractable interactable) => _filed.Remove(interactable);

        /// <summary>Clears the list, then adds the filed interactables within the radius, in id order.</summary>
        public void InteractablesNear(Vector3 center, float radius, List<IInteractable> results)
        {
            results.Clear();
            foreach (ISimEntity entity in _entities)
                if (entity is IInteractable interactable && _filed.Contains(interactable)
                    && (interactable.Position - center).sqrMagnitude <= radius * radius)
                    results.Add(interactable);
        }

        public void RegisterObject(Collider collider, IDamageableObject obj) => _objects[collider] = obj;

        /// <summary>
        /// Removes one entry and returns at once, which also avoids continuing to enumerate the
        /// dictionary after changing it; further colliders mapped to the same object remain.
        /// </summary>
        public void UnregisterObject(IDamageableObject obj)
        {
            foreach (KeyValuePair<Collider, IDamageableObject> entry in _objects)
                if (entry.Value == obj) { _objects.Remove(entry.Key); return; }
        }

        /// <summary>Two different characters on the same non-zero team.</summary>
        public bool AreTeamMates(int a, int b) =>
            TryGet(a, out SimCharacter first) && TryGet(b, out SimCharacter second) && first.IsTeamMateOf(second);

        // --- the tick ---

        private void Update()
        {
            // Frame time during a pause or manual stepping is never handed to the clock.
            if (ManualStepping || Paused) return;
            int ticks = Clock.Accumulate(Time.deltaTime);
            for (int i = 0; i < ticks; i++)
            {
                // Flushes transform changes to physics before each tick, so queries in the tick
                // see positions set since the last one, including those from the previous tick in
                // the same frame.
                Physics.SyncTransforms();
                StepTick();
            }
        }

        public void StepTick()
        {
            // Clock.Tick still holds the last completed tick until CompleteTick, so this tick's
            // number is one more.
            long tick = Clock.Tick + 1;
            var context = new TickContext(this, tick, Clock.TickDelta);
            // Phases run over all entities in turn: every entity moves before any acts, and all
            // act before any ends the tick.
            for (int phase = 0; phase < 3; phase++)
            {
                // A copy, as entities register and unregister during the tick; the ones gone are skipped.
                _ticking.Clear();
                _ticking.AddRange(_entities);
                foreach (ISimEntity entity in _ticking)
                {
                    // Entities unregistered, or replaced under their id, since the snapshot are
                    // skipped.
                    if (!_byId.TryGetValue(entity.EntityId, out ISimEntity live) || live != entity) continue;
                    if (phase == 0) entity.TickMovement(in context);
                    else if (phase == 1) entity.TickActions(in context);
                    else entity.EndTick(in context);
                }
            }
            // TickEnding comes before the clock advances; TickCompleted carries the tick number
            // afterwards.
            TickEnding?.Invoke();
            Clock.CompleteTick();
            TickCompleted?.Invoke(tick);
        }

        // --- damage, knock, revive, respawn, healing ---

        /// <summary>On the authority only: shield first; a lethal hit knocks a character down while a team-mate
        /// stands, otherwise eliminates; finishing a knocked body credits its knocker.</summary>
        public void ApplyDamage(in DamageRequest request)
        {
            // A target that is not alive takes nothing more, and a client changes no vitals here.
            if (!HasAuthority || !DamageEnabled || !TryGet(request.TargetId, out IDamageable target)
                || !target.Vitals.IsAlive) return;
            Vitals vitals = target.Vitals;
            // Captured before Apply, because both the knock branch and the kill credit depend on
            // the state before this hit.
            bool wasKnocked = vitals.Knocked;
            DamageResult result = vitals.Apply(request.Amount,
                wasKnocked || request.Type is DamageType.Storm or DamageType.Fall or DamageType.BleedOut);
            target.Vitals = vitals;
            if (result.Total > 0)
            {
                var damage = new DamageEvent(request, result);
                target.OnDamaged(damage);
                DamageApplied?.Invoke(damage);
                DamageShown?.Invoke(damage);
            }
            if (!result.Eliminated) return;

            bool headshot = request.Zone == HitZone.Head;
            // A lethal hit knocks down instead only when knock-downs are on, the target was not
            // already knocked and a team-mate still stands; a lethal hit on a knocked body always
            // eliminates.
            if (KnockDowns && !wasKnocked && HasStandingMate(target.EntityId))
            {
                vitals.Knocked = true;
                vitals.Health = Knock.KnockHealth;
                vitals.Shield = 0;
                target.Vitals = vitals;
                _knockers[target.EntityId] = request.InstigatorId;
                var knock = new KnockEvent(target.EntityId, request.InstigatorId, request.WeaponId, request.Type, headshot);
                target.OnKnocked(knock);
                Knocked?.Invoke(knock);
                return;
            }

            // A finish credits the knocker: A knocks B down, C finishes B, and the elimination
            // names A as instigator, with C passed as the last argument.
            int instigator = wasKnocked && _knockers.TryGetValue(target.EntityId, out int knocker)
                ? knocker : request.InstigatorId;
            _knockers.Remove(target.EntityId);
            // Seed plus the current clock tick, mixed with the target id, modulo 3: the same
            // variant on every peer that shares the seed, tick and target.
            int variant = (int)(DeterministicRandom.Mix((ulong)(uint)Seed + (ulong)Clock.Tick,
                (ulong)(uint)target.EntityId) % DeathVariants);
            vitals.Knocked = false;
            target.Vitals = vitals;
            var elimination = new EliminationEvent(target.EntityId, instigator, request.WeaponId, request.Type,
                headshot, variant, wasKnocked, request.InstigatorId);
            target.OnEliminated(elimination);
            Eliminated?.Invoke(elimination);
        }

        private bool HasStandingMate(int id)
        {
            // Only SimCharacters among the hittables can count.
            foreach (IHittable hittable in _hittables)
                if (hittable is SimCharacter mate && mate.IsStanding && AreTeamMates(id, mate.EntityId)) return true;
            return false;
        }

        public void ApplyHealing(int targetId, int health, int healthCap, int shield, int shieldCap)
        {
            if (!TryGet(targetId, out IDamageable target)) return;
            Vitals vitals = target.Vitals;
            int healed = vitals.Heal(health, healthCap);
            int shielded = vitals.AddShield(shield, shieldCap);
            target.Vitals = vitals;
            // Nothing is raised when neither health nor shield changed.
            if (healed > 0 || shielded > 0) Healed?.Invoke(new HealEvent(targetId, healed, shielded));
        }

        /// <summary>A standing team-mate in reach gets a knocked body up; a client only answers,
        /// the host's revive arrives later.</summary>
        public bool Revive(int reviverId, int targetId)
        {
            if (!TryGet(targetId, out SimCharacter target) || !target.Knocked
                || !TryGet(reviverId, out SimCharacter reviver) || !reviver.IsStanding || !reviver.IsTeamMateOf(target)
                || !InReach(reviver.Position, target.Position)) return false;
            // A client reports the revive as valid but leaves vitals and events to the host.
            if (!HasAuthority) return true;
            Vitals vitals = target.Vitals;
            vitals.Knocked = false;
            vitals.Health = Knock.RevivedHealth;
            vitals.Shield = 0;
            target.Vitals = vitals;
            _knockers.Remove(targetId);
            var revive = new ReviveEvent(targetId, reviverId);
            ((IDamageable)target).OnRevived(revive);
            Revived?.Invoke(revive);
            return true;
        }

        /// <summary>Fresh vitals on any machine, dead or alive; the caller places the body first.</summary>
        public void Respawn(int entityId, Vitals vitals)
        {
            if (!TryGet(entityId, out IDamageable target)) return;
            // Clearing the knocker means a later knock starts with fresh credit.
            vitals.Knocked = false;
            target.Vitals = vitals;
            _knockers.Remove(entityId);
            target.OnRespawned();
            Respawned?.Invoke(entityId);
        }

        /// <summary>The use of a target by a character, raising Interacted when it takes.</summary>
        public bool Interact(int characterId, IInteractable target)
        {
            // Interacted is raised only when the target accepts.
            if (!target.Interact(characterId, this)) return false;
            Interacted?.Invoke(characterId, target);
            return true;
        }

        /// <summary>A build piece or a registered object; false when the collider is neither.</summary>
        public bool DamageObject(Collider collider, in DamageRequest request)
        {
            // Build pieces are checked first and handled by the build world, with no authority
            // check here.
            if (Building != null && Building.IsPiece(collider)) return Building.DamagePiece(collider, in request);
            if (!_objects.TryGetValue(collider, out IDamageableObject obj)) return false;
            // On a client a known collider still returns true, without applying damage.
            if (HasAuthority) obj.TakeDamage(in request);
            return true;
        }

        public void DamageObjectsInRadius(Vector3 center, float radius, Func<float, int> damageAtDistance,
            int instigatorId, int weaponId)
        {
            // Build pieces are damaged on every machine; registered objects only on the authority.
            Building?.DamagePiecesInRadius(center, radius, damageAtDistance, instigatorId, weaponId);
            if (!HasAuthority) return;
            // Collected first: a wreck unregisters itself.
            foreach (KeyValuePair<Collider, IDamageableObject> entry in new List<KeyValuePair<Collider, IDamageableObject>>(_objects))
            {
                // Distance is to the collider's closest point, so with radius 5 an object whose
                // centre is 8 m away but whose surface is 4 m away is hit, with
                // damageAtDistance(4).
                Vector3 point = entry.Key.ClosestPoint(center);
                float distance = Vector3.Distance(point, center);
                if (distance > radius) continue;
                // The damage direction points from the blast centre to the hit point.
                entry.Value.TakeDamage(new DamageRequest
                {
                    InstigatorId = instigatorId, WeaponId = weaponId, Amount = damageAtDistance(distance),
                    Type = DamageType.Explosion, Zone = HitZone.Body, Point = point, Direction = (point - center).normalized,
                });
            }
        }

        // --- publishing and showing ---

        public void PublishShot(in ShotEvent shot)
        {
            // Local shots raise ShotFired and ShotShown; remote shots raise RemoteShotShown and
            // ShotShown, never ShotFired, so a ShotFired handler hears only shots published here.
            ShotFired?.Invoke(shot);
            ShotShown?.Invoke(shot);
        }

        public void PublishExplosion(in ExplosionEvent explosion)
        {
            // Explosions follow the same split as shots.
            Exploded?.Invoke(explosion);
            ExplosionShown?.Invoke(explosion);
        }

        public void PublishPickup(in PickupEvent pickup) => PickedUp?.Invoke(pickup);

        public void ShowRemoteShot(ShotEvent shot)
        {
            RemoteShotShown?.Invoke(shot);
            ShotShown?.Invoke(shot);
        }

        public void ShowRemoteExplosion(ExplosionEvent explosion)
        {
            RemoteExplosionShown?.Invoke(explosion);
            ExplosionShown?.Invoke(explosion);
        }

        // A client's vitals come from snapshots: these only present and raise.
        public void ShowRemoteDamage(DamageEvent damage)
        {
            // Vitals are left as they are; only handlers and events run.
            if (!TryGet(damage.TargetId, out IDamageable target)) return;
            target.OnDamaged(damage);
            DamageApplied?.Invoke(damage);
            DamageShown?.Invoke(damage);
        }

        public void ShowRemoteKnock(KnockEvent knock)
        {
            // Only the knocked flag is set; health and shield stay.
            if (!SetKnocked(knock.TargetId, true, out IDamageable target)) return;
            target.OnKnocked(knock);
            Knocked?.Invoke(knock);
        }

        public void ShowRemoteRevive(ReviveEvent revive)
        {
            if (!SetKnocked(revive.TargetId, false, out IDamageable target)) return;
            target.OnRevived(revive);
            Revived?.Invoke(revive);
        }

        public void ShowRemoteElimination(EliminationEvent elimination)
        {
            if (!TryGet(elimination.TargetId, out IDamageable target)) return;
            // An elimination forces health to 0 and clears the knock.
            Vitals vitals = target.Vitals;
            vitals.Health = 0;
            vitals.Knocked = false;
            target.Vitals = vitals;
            target.OnEliminated(elimination);
            Eliminated?.Invoke(elimination);
        }

        /// <summary>Down before this machine arrived: shown knocked, with no kill-feed line.</summary>
        public void ShowKnockedOnArrival(int entityId)
        {
            // OnKnocked gets a default event and Knocked is not raised.
            if (SetKnocked(entityId, true, out IDamageable target)) target.OnKnocked(default);
        }

        private bool SetKnocked(int id, bool knocked, out IDamageable target)
        {
            // False, with a null target, when the id is unknown.
            if (!TryGet(id, out target)) return false;
            Vitals vitals = target.Vitals;
            vitals.Knocked = knocked;
            target.Vitals = vitals;
            return true;
        }

        // A death replay's events raise only the *Shown ones, so nothing is counted twice.
        public void ShowReplayedShot(ShotEvent shot) => ShotShown?.Invoke(shot);

        public void ShowReplayedExplosion(ExplosionEvent explosion) => ExplosionShown?.Invoke(explosion);

        public void ShowReplayedDamage(DamageEvent damage) => DamageShown?.Invoke(damage);
    }
}
