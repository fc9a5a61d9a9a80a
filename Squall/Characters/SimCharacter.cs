using System;
using System.Collections.Generic;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters
{
    /// <summary>
    /// A character in the world: the ground player and the bots (DESIGN.md 3).
    /// Its state that matters, its position and its snapshot history, is simulated data;
    /// this component moves its GameObject along that data and carries the abilities.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class SimCharacter : MonoBehaviour, ISimEntity, IDamageable, IHittable, IInteractable
    {
        [SerializeField, Tooltip("Name shown in the HUD and the kill feed; the GameObject's name when empty.")]
        private string _displayName;
        [SerializeField]       private MovementSettings _movement;
        [SerializeField, Tooltip("Shield when the character spawns.")] private int _startShield;

        private CharacterCommand _command;      // the current tick's command, owned by the simulation
        private MatchSimulation _match;
        /// <summary>
        /// Zero doubles as "not assigned", so NetId falls back to EntityId, and a network id of 0
        /// can never be told apart from that fallback.
        /// </summary>
        private int _netId;                     // 0 until a network gives this character one
        private CharacterCommand _issued;       // the newest command given to this body
        private CharacterCommand _issuedBefore; // the command before it, for resending a tick

        /// <summary>The movement limits in force while not knocked down; cleared on boarding,
        /// knock-down and elimination.</summary>
        [NonSerialized] public MovementLimits Limits;

        /// <summary>What the body is doing above the waist (DESIGN.md 9).</summary>
        [NonSerialized] public UpperBodyAction UpperBody;

        /// <summary>Whether this character is placing a piece (DESIGN.md 6).</summary>
        [NonSerialized] public bool Building;

        /// <summary>Whether there is somebody to revive within <see cref="KnockSettings.ReviveRange"/>
        /// (DESIGN.md 8). The player sets it; the revive itself is its own action, not a stance.</summary>
        [NonSerialized] public bool ReviveInReach;

        public const float GetUpSeconds = 1.2f;

        public int EntityId { get; private set; }
        /// <summary>The id on the network (DESIGN.md 7): what the wire calls this character.
        /// Equal to <see cref="EntityId"/> until a network assigns one.</summary>
        public int NetId { get => _netId == 0 ? EntityId : _netId; set => _netId = value; }
        public string DisplayName { get => string.IsNullOrEmpty(_displayName) ? name : _displayName; set => _displayName = value; }
        public MovementSettings Movement => _movement;
        public CharacterMotor Motor { get; private set; }
        public ICommandSource CommandSource { get; set; }
        /// <summary>This tick's command, as the abilities read it.</summary>
        public CharacterCommand Command => _command;
        /// <summary>The command the body used this tick.</summary>
        public CharacterCommand IssuedCommand => _issued;

        /// <summary>Health, shield and the elimination flag.</summary>
        public Vitals Vitals { get; set; }

        public bool IsAlive => Vitals.IsAlive;
        /// <summary>
        /// Vitals can still say knocked after an elimination, so the IsAlive check keeps a dead
        /// body from counting as knocked.
        /// </summary>
        public bool Knocked => Vitals.Knocked && Vitals.IsAlive;
        // Whether the body may act; a knocked character is down, so it may not.
        public bool IsStanding => Vitals.IsStanding;
        public int TeamId { get; set; }
        public Vector3 Position => transform.position;
        public MatchSimulation Match => _match;

        /// <summary>Whether the other character is on this one's team; never itself.</summary>
        public bool IsTeamMateOf(SimCharacter other)
            => other != null && other != this && TeamId != 0 && other.TeamId == TeamId;

        /// <summary>The first team mate in the match (DESIGN.md 8); null when there is none.</summary>
        public SimCharacter FindTeamMate()
        {
            // This returns the first match in the order of the match's hittables, not the nearest
            // one.
            if (TeamId == 0 || _match == null) return null;
            var hittables = _match.Hittables;
            for (int i = 0; i < hittables.Count; i++)
                if (hittables[i] is SimCharacter body && IsTeamMateOf(body)) return body;
            return null;
        }
        /// <summary>The limits the abilities read this tick: the crawl while knocked down,
        /// otherwise <see cref="Limits"/>.</summary>
        public MovementLimits TickLimits
            => Knocked && _match != null
                ? new MovementLimits { Knocked = true, CrawlSpeed = _match.Knock.CrawlSpeed }
                : Limits;

        /// <summary>Whether the character is holding or pressing revive this tick (DESIGN.md 8).</summary>
        public bool Reviving => ReviveInReach
            && (_command.IsHeld(CommandButtons.Interact) || _command.WasPressed(CommandButtons.Interact));

        /// <summary>The state last tick and the one this tick.</summary>
        public CharacterSnapshot Previous { get; private set; }
        public CharacterSnapshot Current { get; private set; }

        public event Action<SimCharacter, float> Landed;
        public event Action<SimCharacter, DamageEvent> Damaged;
        public event Action<SimCharacter, EliminationEvent> Eliminated;
        public event Action<SimCharacter> Respawned;
        public event Action<SimCharacter, KnockEvent> KnockedDown;
        public event Action<SimCharacter, ReviveEvent> Revived;
        public event Action<SimCharacter> LeftVehicle;
        public event Action<SimCharacter, IRideable> BoardedVehicle;

        /// <summary>The vehicle the character rides; null on foot (DESIGN.md 6).</summary>
        public IRideable Vehicle { get; private set; }

        /// <summary>The centre of the head in the current state.</summary>
        public Vector3 EyePosition => CharacterHitboxes.HeadCenter(Current);

        /// <summary>Where a shot starts: at shoulder height, a little to the right of the body,
        /// in the current state (DESIGN.md 6).</summary>
        public Vector3 WeaponOrigin
        {
            get
            {
                CharacterSnapshot s = Current;
                // Shoulder heights are in metres above the feet. The 0.22 m sideways offset is
                // turned by yaw only, so pitch never moves the origin.
                float shoulder = s.Crouched ? 0.95f : 1.4f;
                return s.Position + Vector3.up * shoulder
                     + Quaternion.Euler(0, s.Yaw, 0) * Vector3.right * 0.22f;
            }
        }
        /// <summary>Where an explosion reaches this body: its chest, or its flank when down.</summary>
        public Vector3 BlastPoint =>
            Position + Vector3.up * (CharacterHitboxes.Crawling(Knocked, Motor.Mode) ? CharacterHitboxes.CrawlBodyHeight : 1f);

        /// <summary>Seeds the runtime vitals; called once before the character is added to a match.</summary>
        public void Configure(MovementSettings movement, int maxHealth = 100, int maxShield = 100, int startShield = 0)
        {
            // This recreates Vitals, so calling it on a character already in play also resets its
            // health and shield.
            _movement = movement;
            _maxHealth = maxHealth;
            _maxShield = maxShield;
            _startShield = startShield;
            if (Motor != null) Motor.Settings = movement;
            Vitals = Vitals.Create(_maxHealth, _maxShield, _startShield);
        }

        private void Awake()
        {
            // All bodies share one layer so each one's own capsule can be left out of its
            // movement query while the other layers, notably the vehicles, still collide.
            gameObject.layer = GameLayers.Character;
            // Without an assigned asset the character runs on the field defaults from
            // MovementSettings.
            if (_movement == null) _movement = ScriptableObject.CreateInstance<MovementSettings>();
            Motor = new CharacterMotor(GetComponent<CharacterController>(), _movement);
            Vitals = Vitals.Create(_maxHealth, _maxShield, _startShield);
            GetComponents(_abilities);
            // Seeding the look yaw from the transform keeps the first command from snapping the
            // view to yaw 0.
            _command.LookYaw = transform.eulerAngles.y;
        }

        private void OnEnable()
        {
            // Found here; the simulation may not be current yet when this wakes.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (_match == null)
            {
                Debug.LogError($"{name}: no MatchSimulation in the scene.", this);
                return;
            }
            _match.Register(this);
            // Not knocked: there is nothing to revive, so no interaction is offered.
            if (!Knocked) Unfile();
            // After the reset Previous and Current are the same snapshot, so interpolation has no
            // earlier state to blend from.
            ResetHistory();
        }

        /// <summary>Takes this character out of the match's interactables (DESIGN.md 11.1).</summary>
        private void Unfile()
        {
            if (_match != null) _match.Unfile(this);
        }

        private void OnDisable()
        {
            if (_match != null) _match.Unregister(this);
        }

        public void AssignId(int id) => EntityId = id;

        /// <summary>Places the character at a spawn point (DESIGN.md 7).</summary>
        public void Teleport(Vector3 position, float yaw)
        {
            Motor.Teleport(position, yaw);
            // Clearing the whole command drops any held buttons and stick input from before the
            // teleport. Only the look direction is kept.
            _command = default;
            _command.LookYaw = yaw;
            ResetHistory();
        }

        private void ResetHistory()
        {
            // Clearing the history keeps lag compensation from sampling positions from before the
            // teleport or boarding.
            History.Clear();
            CharacterSnapshot snapshot = TakeSnapshot(_match != null && _match.Clock != null ? _match.Clock.Tick : 0);
            History.Push(snapshot);
            Previous = snapshot;
            Current = snapshot;
        }

        /// <summary>Show the character from received states only (DESIGN.md 7): its own
        /// movement is not simulated.</summary>
        public bool Puppet { get; set; }

        /// <summary>Shows a received state without simulating it; also used to restore a
        /// character to where its own simulation reached, after other bodies were set back.</summary>
        public void ShowState(in CharacterSnapshot state)
        {
            // A state that no longer says Riding is the character getting off or dying:
            // its capsule collides again and it leaves the vehicle.
            if (Vehicle != null && Vehicle.RideMode == MoveMode.Riding && state.Mode != MoveMode.Riding)
            {
                if (IsAlive) Motor.SetCollisionsEnabled(true);
                LeaveVehicle();
            }

            Motor.Show(state.Position, state.Yaw, state.Pitch, state.Velocity, state.Mode, state.Crouched, state.Sprinting);
            UpperBody = state.UpperBody;
            History.Push(state);
            Previous = Current;
            Current = state;
        }

        /// <summary>Shows the body at a seat's pose (DESIGN.md 6), replacing the latest
        /// state in the history instead of pushing a new one.</summary>
        public void ShowSeated(Vector3 position, Vector3 velocity)
        {
            // The history keeps one entry per tick. Replacing the latest entry keeps a seat pose
            // from adding an extra tick.
            CharacterSnapshot s = Current;
            s.Position = position;
            s.Velocity = velocity;
            s.Mode = MoveMode.Seated;
            Motor.Show(position, s.Yaw, s.Pitch, velocity, s.Mode, s.Crouched, s.Sprinting);
            Current = s;
            History.ReplaceLatest(s);
        }

        /// <summary>Plays one tick back of the character's own movement with the motor's
        /// arithmetic, the same as simulating it (DESIGN.md 7). Riding, seated and hanging
        /// characters are moved by something else, so nothing runs for them.</summary>
        public void ReplayMovement(in CharacterCommand command, MovementLimits limits, float deltaTime)
        {
            MoveMode mode = Motor.Mode;
            if (mode == MoveMode.Riding || mode == MoveMode.Seated || mode == MoveMode.Hanging) return;
            Motor.Simulate(command, limits, deltaTime, IsAlive);
        }

        /// <summary>Follows a newer state for the current tick; the history is edited in place
        /// (DESIGN.md 7). The previous state is shifted by the same offset as the current one.</summary>
        public void RefreshCurrentState()
        {
            CharacterSnapshot s = TakeSnapshot(Current.Tick);
            CharacterSnapshot prev = Previous;
            // Shifting Previous by the same offset keeps the step between the two states. For
            // example, a 0.3 m correction to Current also moves Previous by 0.3 m, so no jump
            // shows in between.
            prev.Position += s.Position - Current.Position;
            Previous = prev;
            Current = s;
            History.ReplaceLatest(s);
        }

        /// <summary>
        /// Runs the character's own movement for the tick. A character on a vehicle is
        /// carried by it instead (DESIGN.md 6).
        /// </summary>
        public void TickMovement(in TickContext context)
        {
            if (Puppet) return;

            // These fields are one-shot for each tick. They are cleared before the source fills
            // the command so a press is never seen twice. Held and Move stay as they were unless
            // the source overwrites them.
            _command.Pressed = 0;
            _command.SelectPiece = 0;
            _command.SwapSlotA = _command.SwapSlotB = 0;

            _command.DropSlot = 0;
            if (IsAlive && CommandSource != null) CommandSource.FillCommand(context.Tick, ref _command);
            else { _command.Move = Vector2.zero; _command.Held = 0; }

            // The previous command is kept so a tick can be sent again.
            _issuedBefore = _issued;
            _issued = _command;
            _issuedTick = context.Tick;

            if (Motor.Mode is MoveMode.Riding or MoveMode.Seated or MoveMode.Hanging)
            {
                if (Vehicle != null)
                    Ride(context.Tick * (double)context.DeltaTime);
                // A hanging character's position is its partner's hands' (DESIGN.md 8).
                return;
            }

            Motor.Simulate(_command, TickLimits, context.DeltaTime, IsAlive);
            CharacterMotor.Landing landing = Motor.LastLanding;
            if (landing.Landed && IsAlive)
            {
                // The fall damage lists the character as its own instigator, and it is applied
                // before the Landed listeners run.
                int damage = _movement.FallDamage(landing.FallHeight);
                if (damage > 0)
                {
                    var request = new DamageRequest
                    {
                        TargetId = EntityId, InstigatorId = EntityId, Amount = damage,
                        Type = DamageType.Fall, Zone = HitZone.Body,
                        Point = Position, Direction = Vector3.down,
                    };
                    context.Match.ApplyDamage(ref request);
                }
                Landed?.Invoke(this, landing.FallHeight);
            }
            // Bleed-out runs after movement and only on ticks where this body simulates itself,
            // never for a puppet.
            if (Knocked) BleedOut(context);
        }

        /// <summary>
        /// The slow bleed-out while knocked down (DESIGN.md 8), applied in whole points;
        /// the fraction carries over to the next tick.
        /// </summary>
        private void BleedOut(in TickContext context)
        {
            // For example, 1.5 points per second at 1/30 s adds 0.05 per tick, so one whole point
            // is applied every 20 ticks.
            _bleed += context.Match.Knock.BleedPerSecond * context.DeltaTime;
            int whole = Mathf.FloorToInt(_bleed);
            if (whole <= 0) return;
            _bleed -= whole;
            var request = new DamageRequest
            {
                TargetId = EntityId, Amount = whole, Type = DamageType.BleedOut, Zone = HitZone.Body,
                Point = Position, Direction = Vector3.down,
            };
            context.Match.ApplyDamage(ref request);
        }

        /// <summary>Lets the vehicle carry the character this tick (DESIGN.md 6); when it does
        /// not, the interact press is spent and the character leaves the vehicle.</summary>
        private void Ride(double time)
        {
            if (!Vehicle.Carry(this, in _command, time))
            {
                // The interact press is removed from this tick's command so the abilities that run
                // later in the tick do not act on it again.
                _command.Pressed &= ~CommandButtons.Interact;
                LeaveVehicle();
            }
        }

        public void LeaveVehicle()
        {
            if (Vehicle == null) return;
            Vehicle = null;
            LeftVehicle?.Invoke(this);
        }

        /// <summary>
        /// Puts the character on a vehicle (DESIGN.md 6). The limits and any action in
        /// progress drop, since a ride runs no movement.
        /// </summary>
        public void Board(IRideable vehicle)
        {
            // Order matters here. The motor switches mode first, then the actions end, then the
            // body is put at the seat. The history is reset last so it starts at the seat pose.
            Vehicle = vehicle;
            Motor.Board(vehicle.RideMode);
            Limits = default;
            UpperBody = UpperBodyAction.None;
            Building = false;
            for (int i = 0; i < _abilities.Count; i++) _abilities[i].OnBoarded(this);
            // The seat's own pose, whether riding or seated.
            Motor.Ride(vehicle.SeatPosition(this, _match != null && _match.Clock != null
                ? _match.Clock.Tick * (double)_match.Clock.TickDelta : 0), vehicle.Yaw, vehicle.Velocity);
            ResetHistory();
            BoardedVehicle?.Invoke(this, vehicle);
        }

        // What the abilities gate on.

        /// <summary>Falling, or on the bus as the skydive ride (DESIGN.md 5).</summary>
        public bool InTheAir => Motor.Mode is MoveMode.Skydiving or MoveMode.Gliding or MoveMode.Riding;
        // A seat's pose is the vehicle's carry, a hanging one the partner's (DESIGN.md 8).
        public bool Seated => Motor.Mode == MoveMode.Seated;
        public bool Hanging => Motor.Mode == MoveMode.Hanging;

        /// <summary>One tick of this character's abilities; a puppet runs no action, it has
        /// no command to act on (DESIGN.md 7).</summary>
        public void TickActions(in TickContext context)
        {
            // Actions run only for a body that is standing, on the ground and on its own feet.
            // Every ability's BeforeActions runs before any ability's TickActions.
            if (Puppet || !IsStanding || InTheAir || Seated || Hanging) return;
            for (int i = 0; i < _abilities.Count; i++) _abilities[i].BeforeActions(this, context);
            for (int i = 0; i < _abilities.Count; i++) _abilities[i].TickActions(this, context);
        }

        /// <summary>
        /// Records the tick's final state for lag compensation (DESIGN.md 3).
        /// </summary>
        public void EndTick(in TickContext context)
        {
            // While down, the character stays among the match's interactables so a team mate can revive it.
            if (Knocked && context.Match != null) context.Match.Refile(this);
            // A puppet's history is filled by ShowState instead.
            if (Puppet) return;
            CharacterSnapshot s = TakeSnapshot(context.Tick);
            History.Push(s);
            Previous = Current;
            Current = s;
        }

        private CharacterSnapshot TakeSnapshot(long tick) => new()
        {
            Tick = tick,
            Position = transform.position,
            Velocity = Motor.Velocity,
            Yaw = Motor.Yaw,
            Pitch = Motor.Pitch,
            Mode = Motor.Mode,
            Crouched = Motor.Crouched,
            Sprinting = Motor.Sprinting,
            Alive = IsAlive,
            Knocked = Knocked,
            UpperBody = UpperBody,
        };

        // IHittable / IDamageable.

        public bool IsHittable => IsAlive && isActiveAndEnabled && Motor.Mode != MoveMode.Riding;

        /// <summary>The capsules at an earlier tick, for lag compensation (DESIGN.md 3).</summary>
        public HitboxSet GetHitboxes(double tick)
        {
            // The tick is a double, so the history can be sampled between two stored ticks.
            CharacterSnapshot state = History.Sample(tick);
            return CharacterHitboxes.Build(state);
        }

        void IDamageable.OnDamaged(in DamageEvent damage) => Damaged?.Invoke(this, damage);

        void IDamageable.OnEliminated(in EliminationEvent elimination)
        {
            Limits = default;
            UpperBody = UpperBodyAction.None;
            Building = false;
            // Collisions stay off until OnRespawned turns them back on.
            Motor.SetCollisionsEnabled(false); // a body on its back should not block the living
            for (int i = 0; i < _abilities.Count; i++) _abilities[i].OnEliminated(this);
            Unfile();
            Eliminated?.Invoke(this, elimination);
        }

        void IDamageable.OnRespawned()
        {
            Motor.SetCollisionsEnabled(true);
            Motor.StandUp();
            // Clearing the leftover fraction keeps an old bleed-out from carrying into the next
            // knock-down.
            _bleed = 0f;
            for (int i = 0; i < _abilities.Count; i++) _abilities[i].OnRespawned(this);
            Unfile();
            Respawned?.Invoke(this);
        }

        void IDamageable.OnKnocked(in KnockEvent knock)
        {
            Limits = default;
            UpperBody = UpperBodyAction.None;
            Building = false;
            _bleed = 0f;
            // A knock ends what the body was doing as an elimination ends it (DESIGN.md 8).
            for (int i = 0; i < _abilities.Count; i++) _abilities[i].OnKnocked(this);
            KnockedDown?.Invoke(this, knock);
        }

        void IDamageable.OnRevived(in ReviveEvent revive)
        {
            Motor.StandUp();
            // Back on its feet: no longer offered as a revive (DESIGN.md 11.2).
            Unfile();
            Revived?.Invoke(this, revive);
        }

        // IInteractable (DESIGN.md 8): a knocked character can be revived by a team mate.
        bool IInteractable.IsAvailable => Knocked && isActiveAndEnabled;
        bool IInteractable.IsAvailableTo(int characterId, MatchSimulation match)
            => Knocked && isActiveAndEnabled && match.AreTeamMates(characterId, EntityId);
        /// <summary>
        /// This falls back to 5 seconds when no match is known.
        /// </summary>
        float IInteractable.HoldTime => _match != null ? _match.Knock.ReviveSeconds : 5f;
        string IInteractable.Prompt => $"Revive {DisplayName}";
        bool IInteractable.Interact(int characterId, MatchSimulation match)
            => match.Revive(characterId, EntityId);

        /// <summary>
        /// The history holds 32 snapshots, so lag compensation can reach back at most 32 ticks.
        /// </summary>
        public SnapshotHistory History { get; } = new(32);
        [SerializeField] private int _maxHealth = 100;
        [SerializeField] private int _maxShield = 100;
        private readonly List<ICharacterAbility> _abilities = new();

        public Vitals SpawnVitals => Vitals.Create(_maxHealth, _maxShield, _startShield);

        /// <summary>
        /// -1 means no command has been issued yet.
        /// </summary>
        private long _issuedTick = -1;
        /// <summary>The command issued for the tick before <paramref name="tick"/>; empty when not kept.</summary>
        public CharacterCommand CommandBefore(long tick)
            => _issuedTick == tick ? _issuedBefore : _issuedTick == tick - 1 ? _issued : default;
        private float _bleed; // a knock-down's bleed-out, carried a fraction to the next whole point

        void ISimEntity.TickMovement(in TickContext context) => TickMovement(context);
        void ISimEntity.TickActions(in TickContext context) => TickActions(context);
        void ISimEntity.EndTick(in TickContext context) => EndTick(context);
    }
}
