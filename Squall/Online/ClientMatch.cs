using System;
using System.Collections.Generic;
using Squall.AI;
using Squall.Building;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Input;
using Squall.Items;
using Squall.Net;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Weapons;
using Squall.Weapons.Presentation;
using Squall.World;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Squall.Online
{
    /// <summary>Replays another machine's match on this one.</summary>
    /// <remarks>
    /// <para>
    /// The host's snapshots are the truth: rules, loot, other players and everything moving
    /// comes from them. Our clock runs ahead of the host's, so a command we send arrives
    /// before the host simulates the tick it was made for.
    /// </para>
    /// <para>
    /// Our own character then simulates with that command as soon as we have it, and checks
    /// each host snapshot against the tick it covers. When it lands within tolerance we say
    /// nothing. When it does not, we put the character back where the host says it is and
    /// run its commands after that tick, which replays every tick we were ahead.
    /// </para>
    /// <para>Other characters are not predicted at all: we show them where their snapshots
    /// put them, a little behind the newest one.</para>
    /// </remarks>
    [DefaultExecutionOrder(-60)]
    public sealed class ClientMatch : MonoBehaviour
    {
        private const int HistoryLength = 128;
        public const float Tolerance = 0.01f;
        private const float SnapBeyond = 2f;
        private const float EaseRate = 12f;
        private const int CatchUpTicks = 15;
        /// <summary>Our own inventory, corrected to the host's.</summary>
        private CharacterInventory _inventory;
        private CharacterWeapons _weapons;
        /// <summary>Where the host's building news is shown.</summary>
        private BuildSystem _building;
        /// <summary>
        /// How long we keep trying to run a piece slot down the host's snapshots. Longer
        /// than a full round trip at anything playable, so a grant that was simply late
        /// is still confirmed when it arrives.
        /// </summary>
        private const int UnconfirmedGrace = 15;

        /// <summary>How far the host may get ahead of our clock while watching before the clock jumps to it.</summary>
        private const int WatchSlack = 6;
        private NetClient _client;
        private OnlineMatchSetup _setup;
        private MatchSimulation _match;
        private PlayerInputSource _input;
        private SimCharacter _local;
        private CharacterPresenter _presenter;
        private readonly Dictionary<int, Remote> _remotes = new Dictionary<int, Remote>();
        private readonly NetWriter _writer = new NetWriter(1160);
        private readonly NetReader _reader = new NetReader(null);

        private readonly ClientTickSync _sync = new ClientTickSync();
        private readonly RenderClock _render = new RenderClock();
        private readonly long[] _ticks = new long[HistoryLength];
        private readonly CharacterCommand[] _commands = new CharacterCommand[HistoryLength];
        private readonly MovementLimits[] _limits = new MovementLimits[HistoryLength];
        private readonly CharacterMotor.State[] _predicted = new CharacterMotor.State[HistoryLength];
        private readonly double[] _renderTicks = new double[HistoryLength];
        private readonly double[] _sentAt = new double[HistoryLength];

        /// <summary>Our own inventory as predicted at each tick.</summary>
        private readonly InventoryState[] _inventories = new InventoryState[HistoryLength];

        /// <summary>The host's view of our inventory, from the newest snapshot.</summary>
        private readonly InventoryState _hostInventory = new InventoryState();
        private readonly InventoryState _then = new InventoryState();
        private readonly InventoryState _now = new InventoryState();

        /// <summary>The id the host gave each piece of local content, since our own id for it differs.</summary>
        private readonly Dictionary<int, int> _netIds = new Dictionary<int, int>();
        private readonly Dictionary<int, WorldPickup> _pickups = new Dictionary<int, WorldPickup>();
        private int _localNetId = -1;
        private readonly ReceivedSnapshots _snapshots = new ReceivedSnapshots();
        private readonly List<int> _downs = new List<int>();
        private readonly Dictionary<int, LootContainer> _containers = new Dictionary<int, LootContainer>();
        private readonly List<(int NetId, int Team)> _teams = new List<(int NetId, int Team)>();
        private readonly Dictionary<int, RemoteCar> _cars = new Dictionary<int, RemoteCar>();
        /// <summary>Only for the car being driven, since that is the one it is saved against.</summary>
        private readonly Car.SimState[] _carStates = new Car.SimState[HistoryLength];
        private readonly long[] _carTicks = new long[HistoryLength];
        private readonly CharacterCommand[] _carCommands = new CharacterCommand[HistoryLength];
        private long _leftVehicleAt = -1000;
        /// <summary>The newest snapshot's tick.</summary>
        private long _latestSnapshot;
        private long _latestOwner;
        /// <summary>The newest applied owner state, for stepping off the bus once the clock is running.</summary>
        private OwnerState _ownerState;
        private long _latestMate;
        private long _latestWatched;
        private double _nextReport;
        public int SnapshotPackets { get; private set; }
        public int WholeSnapshotPackets { get; private set; }
        public int ReadCharacters { get; private set; }
        public int ChangedCharacters { get; private set; }
        public bool Started { get; private set; }
        /// <summary>Set when this machine arrived after the match had started: it watches, rather than playing.</summary>
        public bool WatchingFromTheStart { get; private set; }
        private int _firstWatched;
        private int _sentWatched;
        /// <summary>How many ticks this machine is ahead of the host's newest snapshot while watching.</summary>
        private long _watchAhead;
        private MatchFlow _flow;
        private ArenaFlow _arena;
        private bool _downOnArrival;
        public static event Action<SimCharacter> ArrivedLate;
        private BotDirector _director;
        public int Corrections { get; private set; }
        public float LastCorrection { get; private set; }
        public int Confirmations { get; private set; }
        public ClientTickSync Sync => _sync;
        public SimCharacter Local => _local;
        public int RemoteCount => _remotes.Count;

        public double RoundTrip
        {
            get { return _client?.Host == null ? 0 : _client.Host.Pings.SmoothedRtt; }
        }

        public void Begin(NetSession session, OnlineMatchSetup setup)
        {
            Begin(session.Client, setup);
        }

        public void Begin(NetClient client, OnlineMatchSetup setup)
        {
            _client = client;
            _setup = setup;
            _match = setup.Match;
            // The moment the first snapshot lands, the clock is brought to where the host is
            // and this machine starts stepping commands forward. Until then the clock is not
            // allowed to run at all.
            _match.Networked = true;
            _match.HasAuthority = false;
            _match.ManualStepping = true;
            _match.Clock.MaxTicksPerFrame = CatchUpTicks;
            // The offline-only part too: the prompt that says Play, and the cursor it unlocks.
            setup.SwitchOffOfflineOnly();
            _input = setup.LocalInput;
            _local = _input.Character;
            // When this character boards or leaves a vehicle, by our own clock: the host's
            // snapshots about it arrive later.
            _local.BoardedVehicle += OnBoarded;
            _local.LeftVehicle += OnLeftVehicle;
            _match.TickEnding += SeatPassengers;
            _local.DisplayName = client.Name;
            _inventory = _local.GetComponent<CharacterInventory>();
            // Items dropped on elimination come from the host's messages, so no local drop is
            // made.
            _inventory.DropsOnElimination = false;
            _weapons = _local.GetComponent<CharacterWeapons>();
            _building = BuildSystem.For(_match);
            BeginFullMatch();

            BeginVehicles();

            // Each slot gets its own state so Record saves into it without allocating per tick.
            for (int i = 0; i < HistoryLength; i++) _inventories[i] = new InventoryState();

            if (_local.TryGetComponent(out RespawnOnElimination respawnOnElimination))
            {
                Object.Destroy(respawnOnElimination);
            }

            _presenter = _local.GetComponentInChildren<CharacterPresenter>();
            // -1 marks every slot empty, since tick 0 would otherwise look recorded.
            for (int i = 0; i < HistoryLength; i++) _ticks[i] = _carTicks[i] = -1;

            OnlineMessages.WriteReady(_writer);
            _client.Send(Channel.Reliable, _writer);
            Debug.Log($"[Net] Playing in {gameObject.scene.name} as {client.Name}");
        }

        public void OnMessage(byte[] message)
        {
            _reader.Reset(message, 1);
            var now = Time.realtimeSinceStartupAsDouble;
            switch ((GameMessage)message[0])
            {
                case GameMessage.Spawn:
                    var spawn = OnlineMessages.ReadSpawn(_reader);
                    if (!_reader.Failed) OnSpawn(spawn);
                    break;

                case GameMessage.Despawn:
                    var despawnedId = OnlineMessages.ReadDespawn(_reader);
                    if (!_reader.Failed && _remotes.Remove(despawnedId, out var removed))
                    {
                        _netIds.Remove(removed.Character.EntityId);
                        Destroy(removed.Character.gameObject);
                    }

                    break;

                case GameMessage.PickupSpawn:
                    var pickup = OnlineMessages.ReadPickupSpawn(_reader, _setup);
                    if (!_reader.Failed) OnPickupSpawn(pickup);
                    break;

                case GameMessage.PickupCount:
                    var (countId, count) = OnlineMessages.ReadPickupCount(_reader);
                    if (!_reader.Failed && _match.TryGet(LocalId(countId), out WorldPickup existing)) existing.ShowCount(count);
                    break;

                case GameMessage.Removed:
                    var removedId = OnlineMessages.ReadRemoved(_reader);
                    if (!_reader.Failed) OnRemoved(removedId);
                    break;

                case GameMessage.ContainerOpened:
                    var opened = OnlineMessages.ReadContainerOpened(_reader);
                    if (!_reader.Failed && _match.TryGet(LocalId(opened), out LootContainer container)) container.ShowOpened();
                    break;

                case GameMessage.PickedUp:
                    var gathered = OnlineMessages.ReadPickedUp(_reader, _setup);
                    if (!_reader.Failed && !gathered.Stack.IsEmpty)
                    {
                        _match.PublishPickup(new PickupEvent(LocalId(gathered.CharacterId), gathered.Stack, gathered.Position));
                    }

                    break;

                case GameMessage.PickupMoved:
                    var (movedId, position) = OnlineMessages.ReadPickupMoved(_reader);
                    if (!_reader.Failed && _match.TryGet(LocalId(movedId), out WorldPickup moving)) moving.transform.position = position;
                    break;

                case GameMessage.PiecePlaced:
                    var placed = OnlineMessages.ReadPiecePlaced(_reader);
                    if (!_reader.Failed && _building != null) _building.ShowPlaced(placed.Slot, placed.Health, LocalId(placed.BuilderId));
                    break;

                case GameMessage.PieceDamaged:
                    var (damagedSlot, damagedHealth, damagedHit, damagedPoint) = OnlineMessages.ReadPieceDamaged(_reader);
                    if (!_reader.Failed && _building != null) _building.ShowDamaged(damagedSlot, damagedHealth, damagedHit, damagedPoint);
                    break;

                case GameMessage.PieceRemoved:
                    var (removedSlot, demolished) = OnlineMessages.ReadPieceRemoved(_reader);
                    if (!_reader.Failed && _building != null) _building.ShowRemoved(removedSlot, demolished);
                    break;

                case GameMessage.MatchStarted:
                    var (startTick, busAngle, busSide) = OnlineMessages.ReadMatchStarted(_reader, _teams);
                    if (!_reader.Failed && _flow != null)
                    {
                        ApplyTeams();
                        _flow.Follow(startTick, busAngle, busSide);
                        // An owner state already more than a second past the start means the
                        // bus has been left on the host: step off it here too.
                        if (Started && _latestOwner > startTick + _match.Clock.TickRate && _ownerState.Alive && _local.IsAlive) StepOffBus(_ownerState.Motor);
                    }

                    break;

                case GameMessage.ArenaState:
                    var arenaState = OnlineMessages.ReadArenaState(_reader);
                    if (_arena is null) _arena = FindAnyObjectByType<ArenaFlow>();
                    if (!_reader.Failed && _arena != null)
                    {
                        _arena.Show(arenaState, netId => _match.TryGet(LocalId(netId), out SimCharacter found) ? found : null);
                        if (_downOnArrival)
                        {
                            _downOnArrival = false;
                            _arena.ShowDown(_local);
                        }
                    }

                    break;

                case GameMessage.Knock:
                    var knock = OnlineMessages.ReadKnock(_reader);
                    if (!_reader.Failed && LocalId(knock.TargetId) != 0)
                    {
                        _match.ShowRemoteKnock(new KnockEvent(LocalId(knock.TargetId), LocalId(knock.InstigatorId), knock.WeaponId, knock.Type, knock.Headshot));
                    }

                    break;

                case GameMessage.Revive:
                    var revive = OnlineMessages.ReadRevive(_reader);
                    if (!_reader.Failed && LocalId(revive.TargetId) != 0)
                    {
                        _match.ShowRemoteRevive(new ReviveEvent(LocalId(revive.TargetId), LocalId(revive.ReviverId)));
                    }

                    break;

                case GameMessage.TeamPing:
                    var (pingedBy, point) = OnlineMessages.ReadTeamPingOrCleared(_reader);
                    if (!_reader.Failed && _local.TeamId != 0) _director?.SetWaypoint(_local.TeamId, point, remote: true);
                    break;

                case GameMessage.TeamSpot:
                    var (spottedBy, targetNetId) = OnlineMessages.ReadTeamSpot(_reader);
                    if (!_reader.Failed && _local.TeamId != 0 && _match.TryGet(LocalId(targetNetId), out SimCharacter seen)) _director?.Spot(_local.TeamId, seen, remote: true);
                    break;

                case GameMessage.StormPhase:
                    var storm = OnlineMessages.ReadStormPhase(_reader);
                    if (!_reader.Failed && _flow != null && _flow.Storm != null) _flow.Storm.ShowPhase(storm);
                    break;

                case GameMessage.VehicleSeat:
                    var seat = OnlineMessages.ReadVehicleSeat(_reader);
                    if (!_reader.Failed)
                        OnVehicleSeat(seat);
                    break;

                case GameMessage.Riding:
                    var (riderId, carId, carSeat) = OnlineMessages.ReadRiding(_reader);
                    if (!_reader.Failed) OnRiding(riderId, carId, carSeat);
                    break;

                case GameMessage.DropSpawned:
                    var (dropId, dropPosition, dropYaw) = OnlineMessages.ReadDropSpawned(_reader);
                    if (!_reader.Failed) OnDropSpawned(dropId, dropPosition, dropYaw);
                    break;

                case GameMessage.Harvested:
                    var harvest = OnlineMessages.ReadHarvested(_reader);
                    if (!_reader.Failed && _building != null)
                    {
                        _building.ShowHarvest(new HarvestEvent(LocalId(harvest.CharacterId), harvest.Amount, harvest.Point, harvest.Kind));
                    }

                    break;

                case GameMessage.Spectate:
                    _firstWatched = OnlineMessages.ReadSpectate(_reader);
                    OnSpectate();
                    break;

                case GameMessage.Downs:
                    OnlineMessages.ReadDowns(_reader, _downs);
                    if (!_reader.Failed) OnDowns();
                    break;

                case GameMessage.Snapshot:
                    OnSnapshot(now);
                    break;

                case GameMessage.Shot:
                    var shot = OnlineMessages.ReadShot(_reader);
                    // Its own shots were already shown on this machine when they were fired.
                    if (!_reader.Failed && shot.ShooterId != _localNetId)
                    {
                        shot.ShooterId = LocalId(shot.ShooterId);
                        shot.TargetId = LocalId(shot.TargetId);
                        _match.ShowRemoteShot(shot);
                        if (shot.Launched && _setup.Item(shot.WeaponId) is WeaponDefinition launcher
                            && launcher.Ballistics == Ballistics.Projectile)
                        {
                            // A launched projectile is flown here too, for show only.
                            ProjectileSystem.For(_match).SpawnShown(shot.ShooterId, launcher, shot.Origin, -shot.Normal, _match.Clock.Tick * (double)_match.Clock.TickDelta);
                            ShownProjectiles++;
                        }
                    }
                    break;

                case GameMessage.Damage:
                    var damage = OnlineMessages.ReadDamage(_reader);
                    if (!_reader.Failed && LocalId(damage.TargetId) != 0) _match.ShowRemoteDamage(Translate(damage));
                    break;

                case GameMessage.Elimination:
                    var elimination = OnlineMessages.ReadElimination(_reader);
                    if (!_reader.Failed && LocalId(elimination.TargetId) != 0)
                    {
                        _match.ShowRemoteElimination(new EliminationEvent(
                            LocalId(elimination.TargetId), LocalId(elimination.InstigatorId), elimination.WeaponId, elimination.Type,
                            elimination.Headshot, elimination.DeathVariant, elimination.WasKnocked,
                            LocalId(elimination.FinisherId)));
                    }

                    break;

                case GameMessage.Respawn:
                    var respawn = OnlineMessages.ReadRespawn(_reader);
                    if (!_reader.Failed) OnRespawn(respawn);
                    break;

                case GameMessage.Explosion:
                    var explosion = OnlineMessages.ReadExplosion(_reader);
                    // Shown only: the blast radius is what the host said it was.
                    if (!_reader.Failed) _match.ShowRemoteExplosion(new ExplosionEvent(
                        LocalId(explosion.InstigatorId), explosion.WeaponId, explosion.Position, explosion.Radius));
                    break;
            }
        }

        /// <summary>The id to use for a character in the host's numbering: our own, or whichever remote one it names.</summary>
        /// <remarks>
        /// Scene content is laid out in the same order on both machines, so its ids are
        /// shared; everything spawned later is looked up in the maps kept here.
        /// </remarks>
        public int LocalId(int netId)
        {
            // Ids of zero or less name nothing; 0 is the "none" answer everywhere below.
            if (netId <= 0) return 0;
            if (netId == _localNetId) return _local.EntityId;
            if (_remotes.TryGetValue(netId, out var remote)) return remote.Character.EntityId;
            // A pickup destroyed locally still has a map entry; a Unity-destroyed object compares
            // equal to null, so it maps to 0.
            if (_pickups.TryGetValue(netId, out var pickup)) return pickup == null ? 0 : pickup.EntityId;
            if (_containers.TryGetValue(netId, out var container)) return container == null ? 0 : container.EntityId;
            // A fixture this machine placed the same way: its id here is its own.
            if (netId <= _match.SceneEntityCount && _match.TryGet<ISimEntity>(netId, out _)) return netId;
            return 0;
        }

        /// <summary>The inverse of <see cref="LocalId"/>.</summary>
        public int NetIdOf(int localId)
        {
            if (localId <= 0) return 0;
            // Before our own spawn has arrived, _localNetId is -1, so our character has no host id
            // yet.
            if (localId == _local.EntityId) return _localNetId > 0 ? _localNetId : 0;
            if (_netIds.TryGetValue(localId, out var netId)) return netId;
            // Entities spawned only on this machine and beyond the scene range have no host id.
            return localId <= _match.SceneEntityCount ? localId : 0;
        }

        public int InventoryCorrections { get; private set; }
        public int ShownProjectiles { get; private set; }

        private void BeginFullMatch()
        {
            // The bots are the host's: here they are only shown, from its snapshots.
            _flow = FindAnyObjectByType<MatchFlow>();
            // Bots already in the scene keep their ids, which both machines share, so their host
            // id equals their local id.
            foreach (var bot in FindObjectsByType<BotBrain>())
            {
                var body = bot.Character;
                if (body == null || body.EntityId == 0) continue;
                // Bot logic stops here; the body is moved only by ShowState.
                bot.enabled = false;
                body.Puppet = true;
                _remotes[body.EntityId] = new Remote
                {
                    Character = body,
                    View = body.GetComponentInChildren<CharacterWeaponsView>(),
                };
                _netIds[body.EntityId] = body.EntityId;
            }

            // The scene's own director is disabled, so pings and spots on this machine come only
            // from the player and the host.
            if (_match.TryGetComponent(out BotDirector director)) director.enabled = false;
            _director = BotDirector.For(_match);
            _director.WaypointChanged += OnWaypointChanged;
            _director.EnemySpotted += OnEnemySpotted;
        }

        /// <summary>Gives every character the team the host put it in.</summary>
        private void ApplyTeams()
        {
            foreach (var (netId, team) in _teams)
            {
                if (_match.TryGet(LocalId(netId), out SimCharacter character)) character.TeamId = team;
            }
        }

        /// <summary>A teammate's host-side figures, shown like a remote player's.</summary>
        private void ShowMate(in MateState mate)
        {
            var shown = ShowVitals(mate);
            if (shown == null) return;
            // The revive prompt shows the host's progress too.
            if (shown.TryGetComponent(out CharacterInteraction interaction))
            {
                interaction.ShowRemote(_local, mate.ReviveProgress);
            }
        }

        /// <summary>The specific parts of a remote body's vitals a snapshot reports; everything else stays on this machine's own loadout numbers.</summary>
        private SimCharacter ShowVitals(in MateState state)
        {
            // Our own character, and any body already down here, is never overwritten from a mate
            // or watched state.
            if (!state.Alive || !_match.TryGet(LocalId(state.NetId), out SimCharacter shown) || !shown.IsAlive || shown == _local) return null;
            var vitals = shown.Vitals;
            // Held at 1 so a vitals update never eliminates a body by itself.
            vitals.Health = Mathf.Max(1, state.Health);
            vitals.Shield = state.Shield;
            shown.Vitals = vitals;
            // Down or up is already carried by Alive (an eliminated body never ticks).
            return shown;
        }

        private void OnWaypointChanged(int team, Vector3? point, bool remote)
        {
            // Remote pings came from the host already; sending them back would echo them.
            if (remote || _local == null || team == 0 || team != _local.TeamId) return;
            if (point.HasValue) OnlineMessages.WriteTeamPing(_writer, _localNetId, point.Value);
            else OnlineMessages.WriteTeamPingCleared(_writer, _localNetId);
            _client.Send(Channel.Reliable, _writer);
        }

        private void OnEnemySpotted(int team, SimCharacter enemy, bool remote)
        {
            if (remote || _local == null || team == 0 || team != _local.TeamId) return;
            var netId = NetIdOf(enemy.EntityId);
            // An enemy with no host id cannot be named to the host.
            if (netId <= 0) return;
            OnlineMessages.WriteTeamSpot(_writer, _localNetId, netId);
            _client.Send(Channel.Reliable, _writer);
        }

        private void OnDestroy()
        {
            if (_local != null)
            {
                _local.BoardedVehicle -= OnBoarded;
                _local.LeftVehicle -= OnLeftVehicle;
            }

            if (_match != null) _match.TickEnding -= SeatPassengers;
            if (_director != null)
            {
                _director.WaypointChanged -= OnWaypointChanged;
                _director.EnemySpotted -= OnEnemySpotted;
            }
        }

        /// <summary>How far our predicted car may be from the host's before it is corrected, in metres.</summary>
        public const float CarTolerance = 0.15f;

        /// <summary>Our own character's view of the car it drives, rebuilt from this sim's every tick and corrected to the host's every snapshot.</summary>
        private Car _driven;
        public int CarCorrections { get; private set; }
        public int CarConfirmations { get; private set; }
        public Car Driven => _driven;
        private long _latestCar;

        /// <summary>How long after taking the wheel the host's own snapshots may still overrule our authored car.</summary>
        private const int FreshCarTicks = 10;
        private long _boardedAt;
        /// <summary>How long after boarding or leaving a vehicle a disagreeing snapshot is let pass.</summary>
        private const int BoardSlack = 15;

        private void UpdateDriven()
        {
            // Only the car this character drives, and not a wrecked one, is predicted; a passenger
            // seat or a wreck leaves everything shown from snapshots.
            Car next = _local.Vehicle is Car car && car.Driver == _local && !car.Wrecked ? car : null;
            if (next == _driven) return;
            if (_driven != null) _driven.Puppet = true;
            _driven = next;
            // Car history belongs to one car only, so it is cleared whenever the driven car
            // changes; otherwise a slot could be checked against another car's state.
            for (int i = 0; i < HistoryLength; i++) _carTicks[i] = -1;
            if (next != null) next.Puppet = false;
        }

        private void ReconcileCar(long tick, in CarState host)
        {
            int slot = Slot(tick);
            // Same guard as Reconcile: only a tick we recorded while driving this car, and not
            // ahead of our clock, can be checked.
            if (_carTicks[slot] != tick || tick > _match.Clock.Tick) return;
            var kept = _carStates[slot];
            float gap = Vector3.Distance(kept.Position, host.Position);
            float yaw = Mathf.Abs(Mathf.DeltaAngle(kept.Yaw, host.Rotation.eulerAngles.y));
            // Confirmed only when position is within CarTolerance, yaw within 2 degrees, and
            // grounded agrees; any one of them differing forces a full correction.
            if (gap <= CarTolerance && yaw <= 2f && kept.Grounded == host.Grounded)
            {
                CarConfirmations++;
                return;
            }

            // Put back where the host says it is, then redo every tick since this one.
            var pose = new Car.Pose { Position = host.Position, Rotation = host.Rotation, Speed = host.Speed, Steer = host.Steer };
            var corrected = Car.StateFrom(pose, host.VerticalSpeed, host.Grounded, host.FlatVelocity);
            _driven.Restore(corrected);
            _carStates[slot] = corrected;
            float delta = _match.Clock.TickDelta;
            for (long laterTick = tick + 1; laterTick <= _match.Clock.Tick; laterTick++)
            {
                int later = Slot(laterTick);
                // Both the character history and the car history must hold this tick; a tick
                // recorded before taking the wheel has no car command to replay.
                if (_ticks[later] != laterTick || _carTicks[later] != laterTick) continue;
                _driven.Replay(new TickContext(_match, laterTick, delta), _carCommands[later]);
                _carStates[later] = _driven.Capture();
            }

            // Settled after the replay so the shown pose matches the final replayed state, not the
            // corrected past one.
            _driven.SettlePose();
            _local.RefreshCurrentState();
            CarCorrections++;
        }

        private void BeginVehicles()
        {
            // Every car is the host's: shown from its snapshots.
            foreach (var car in FindObjectsByType<Car>())
            {
                if (car.EntityId == 0) continue;
                car.Puppet = true;
                _cars[car.EntityId] = new RemoteCar { Car = car };
            }
        }

        private void OnCars(long tick)
        {
            // Capped at 256 so a malformed count cannot spin the loop; a read failure also stops
            // it.
            int count = (int)Math.Min(_reader.ReadVarUInt(), 256u);
            for (int i = 0; i < count && !_reader.Failed; i++)
            {
                var car = OnlineMessages.ReadCar(_reader);
                if (_reader.Failed || !_cars.TryGetValue(car.NetId, out var view)) continue;
                view.Buffer.Add(tick, car);
                // Our own character's car is predicted here, to the tick, and checked
                // against the host's each snapshot.
                if (_driven != null && ReferenceEquals(view.Car, _driven) && tick > _latestCar)
                {
                    _latestCar = tick;
                    ReconcileCar(tick, car);
                }
            }
        }

        private void ShowCars(double hostTick)
        {
            foreach (var remote in _cars.Values)
            {
                var car = remote.Car;
                if (car == null || remote.Buffer.Count == 0) continue;
                // The car its own character is sitting in is shown at the newest snapshot;
                // everyone else's car keeps the interpolation delay its character does.
                bool driving = ReferenceEquals(_local.Vehicle, car);
                // TrySample fails when the buffer cannot cover the tick; the car then keeps its
                // last shown state.
                if (!remote.Buffer.TrySample(driving ? remote.Buffer.NewestTick : hostTick, out var state)) continue;
                float fuel = car.Settings != null ? state.FuelShare * car.Settings.Fuel : 0f;
                // The driven car's pose is predicted here, so only its condition comes from the
                // snapshot.
                if (ReferenceEquals(car, _driven))
                    car.ShowCondition(state.Health, fuel, state.Drowned);
                else
                {
                    var pose = new Car.Pose { Position = state.Position, Rotation = state.Rotation, Speed = state.Speed, Steer = state.Steer };
                    car.ShowState(pose, state.Throttle, state.Health, fuel, state.Grounded, state.Drowned);
                }
            }
        }

        private void OnVehicleSeat(in VehicleSeatInfo seat)
        {
            var current = _local.Vehicle;
            if (seat.VehicleId == 0)
            {
                ShowLeave(current);
                return;
            }

            // Already in the vehicle the host names: nothing to change.
            if (!_match.TryGet(LocalId(seat.VehicleId), out ISimEntity entity) || ReferenceEquals(current, entity)) return;
            // Out of whatever it was in before, then into what the host says.
            ShowLeave(current);
            if (entity is Car car) car.ShowBoard(_local, seat.Seat);
            else if (entity is ChairliftChair chair) chair.ShowBoard(_local, seat.Seat);
            else if (entity is Zipline zipline) zipline.ShowBoard(_local, seat.Along, seat.Seat, seat.Tick, _match.Clock.Tick);
        }

        /// <summary>Another machine's rider, shown in the car and seat the host says.</summary>
        private void OnRiding(int riderId, int carId, int seat)
        {
            // Only puppet riders from other machines; our own seat comes from OnVehicleSeat.
            if (!_match.TryGet(LocalId(riderId), out SimCharacter rider) || ReferenceEquals(rider, _local) || !rider.Puppet) return;
            Car car = null;
            if (carId != 0 && seat >= 0) _match.TryGet(LocalId(carId), out car);
            // Moved out of a different car first, so a rider is never shown in two cars.
            if (rider.Vehicle is Car previous && !ReferenceEquals(previous, car)) previous.ShowLeave(rider);
            car?.ShowBoard(rider, seat);
        }

        /// <summary>Every passenger that still shows the body the host last reported, set where the vehicle now is.</summary>
        private void SeatPassengers()
        {
            foreach (var remote in _cars.Values)
            {
                if (remote.Car == null) continue;
                // The car our own character is in is always current; any other only while
                // its snapshots are.
                bool driver = ReferenceEquals(_local.Vehicle, remote.Car);
                // A car with no snapshot in the last 10 ticks has stale riders; they are left
                // where they are rather than placed on an old pose.
                if (!driver && remote.Buffer.NewestTick < _latestSnapshot - 10) continue;
                for (int seat = 0; seat < remote.Car.SeatCount; seat++)
                {
                    var rider = remote.Car.RiderAt(seat);
                    if (rider == null || ReferenceEquals(rider, _local) || !rider.Puppet) continue;
                    // Run at the end of each tick so riders follow the car's pose after it has
                    // moved this tick.
                    rider.ShowSeated(remote.Car.SeatPosition(rider, 0), remote.Car.Velocity);
                }
            }
        }

        private void ShowLeave(IRideable vehicle)
        {
            if (vehicle is Car car) car.ShowLeave(_local);
            else if (vehicle is ChairliftChair chair) chair.ShowLeave(_local);
            else if (vehicle is Zipline zipline) zipline.ShowLeave(_local);
        }

        private void OnDropSpawned(int netId, Vector3 position, float yaw)
        {
            // A drop already placed here is not placed twice when the message repeats.
            if (_containers.ContainsKey(netId)) return;
            var drops = FindAnyObjectByType<SupplyDropSystem>();
            var drop = drops != null ? drops.Place(position, yaw, $"SupplyDrop_{netId}") : null;
            var container = drop != null ? drop.GetComponent<LootContainer>() : null;
            if (container == null) return;
            _containers[netId] = container;
            _netIds[container.EntityId] = netId;
        }

        private void OnPickupSpawn(in PickupInfo info)
        {
            // Scene ids are shared and never spawned again; empty stacks and repeats are ignored.
            if (info.Stack.IsEmpty || info.NetId <= _match.SceneEntityCount || _pickups.ContainsKey(info.NetId)) return;
            var pickup = LootSystem.For(_match).Place(info.Stack, info.Position);
            if (pickup == null) return;
            _pickups[info.NetId] = pickup;
            _netIds[pickup.EntityId] = info.NetId;
        }

        private void OnRemoved(int netId)
        {
            int localId = LocalId(netId);
            // Map entries are dropped before the objects, so LocalId stops resolving this id.
            if (_pickups.Remove(netId) || _containers.Remove(netId)) _netIds.Remove(localId);
            if (_match.TryGet(localId, out WorldPickup pickup)) pickup.ShowCount(0);
            else if (_match.TryGet(localId, out LootContainer container)) Destroy(container.gameObject);
        }

        private void OnOwnerInventory(long tick)
        {
            int slot = Slot(tick);
            // Same ring guard as Reconcile; a guess already overwritten cannot be compared.
            if (_ticks[slot] != tick || tick > _match.Clock.Tick) return;
            var guessed = _inventories[slot];
            if (guessed.SameAs(_hostInventory)) return;
            // The wrong guess is kept in _then, because each later guess is rebased as later =
            // host + (later - then).
            _then.CopyFrom(guessed);
            // Every guess after this one assumed the same thing, and was wrong in the
            // same way: each is rebased onto the host's.
            for (long laterTick = tick + 1; laterTick <= _match.Clock.Tick; laterTick++)
            {
                int later = Slot(laterTick);
                if (_ticks[later] != laterTick) continue;
                // Each later guess is rebased in place onto the host's, carrying forward only what
                // changed locally after this tick.
                _inventories[later].Rebase(_hostInventory, _then, _inventories[later]);
            }

            // Overwritten after the loop, since the loop reads the old guess through _then and the
            // slot itself.
            guessed.CopyFrom(_hostInventory);
            _inventory.Inventory.Save(_now);
            // The live inventory is rebased the same way, so items picked up or used since the
            // snapshot's tick survive the correction.
            _now.Rebase(_hostInventory, _then, _now);
            _inventory.Inventory.Load(_now);
            if (_weapons != null) _weapons.FollowInventory();
            InventoryCorrections++;
        }

        /// <summary>A snapshot's damage record, in this machine's own numbering.</summary>
        /// <remarks>
        /// Every named entity is: the target, and whoever inflicted it.
        /// </remarks>
        private DamageEvent Translate(in DamageEvent damage)
        {
            return new DamageEvent(new DamageRequest
            {
                TargetId = LocalId(damage.TargetId),
                InstigatorId = LocalId(damage.InstigatorId),
                WeaponId = damage.WeaponId, Amount = damage.Total, Type = damage.Type,
                Zone = damage.Zone, Point = damage.Point, Direction = damage.Direction,
            }, new DamageResult(damage.ShieldDamage, damage.HealthDamage, damage.Eliminated));
        }

        private void OnSpawn(in SpawnInfo spawn)
        {
            // Our own spawn sets the host id that every LocalId and NetIdOf for our character
            // depends on.
            if (spawn.Owner == _client.PlayerId)
            {
                _localNetId = spawn.NetId;
                _local.NetId = spawn.NetId;
                _local.DisplayName = spawn.Name;
                _local.Teleport(spawn.Position, spawn.Yaw);
                _input.SetLook(spawn.Yaw, 0);
                if (!spawn.Alive) { Down(_local); _downOnArrival = true; }
                else if (spawn.Knocked) _match.ShowKnockedOnArrival(_local.EntityId);
                return;
            }

            // A repeated spawn for a known remote is ignored so no second body is made.
            if (_remotes.ContainsKey(spawn.NetId)) return;
            var prefab = _setup.Body(spawn.HasLook ? spawn.Look.Body : null, spawn.Body);
            if (prefab == null) return;
            var pawn = Instantiate(prefab, spawn.Position, Quaternion.Euler(0, spawn.Yaw, 0));
            if (spawn.HasLook) OnlineMatchSetup.Dress(pawn, spawn.Look);
            pawn.name = "Online " + spawn.Name;
            var remote = pawn.GetComponent<SimCharacter>();
            remote.Puppet = true;
            remote.NetId = spawn.NetId;
            // The reverse map lets NetIdOf name this body to the host.
            _netIds[remote.EntityId] = spawn.NetId;
            remote.DisplayName = spawn.Name;
            remote.Teleport(spawn.Position, spawn.Yaw);
            pawn.GetComponent<CharacterInventory>().DropsOnElimination = false;
            _remotes[spawn.NetId] = new Remote
            {
                Character = remote,
                View = pawn.GetComponentInChildren<CharacterWeaponsView>(),
            };
            if (!spawn.Alive) Down(remote);
            // Knocked before this machine arrived: shown down now, as the host holds it.
            else if (spawn.Knocked) _match.ShowKnockedOnArrival(remote.EntityId);
        }

        private static void Down(SimCharacter character)
        {
            if (character == null || !character.IsAlive) return;
            // Dead, without Eliminated ever being published: a published one says where
            // the death came from and goes into the damage record.
            var vitals = character.Vitals;
            // Health and shield zeroed and knocked cleared so the body reads as fully out, not
            // downed.
            vitals.Health = vitals.Shield = 0;
            vitals.Knocked = false;
            character.Vitals = vitals;
            ((IDamageable)character).OnEliminated(new EliminationEvent(character.EntityId, 0, 0, default, false, 0));
        }

        /// <summary>The story has moved on without this machine: its own character stays put for the rest of the match.</summary>
        private void OnSpectate()
        {
            // Entered once; later Spectate messages change nothing.
            if (WatchingFromTheStart) return;
            WatchingFromTheStart = true;
            // Moved far below the map so it takes part in nothing while the match is watched.
            _local.Teleport(new Vector3(0, -2000f, 0), 0);
            Debug.Log("[Net] The bus has left: watching");
        }

        /// <summary>Bodies taken out of play, whoever did it: their owners included.</summary>
        private void OnDowns()
        {
            foreach (var netId in _downs)
            {
                if (_match.TryGet(LocalId(netId), out SimCharacter character)) Down(character);
            }

            // A mid-match joiner too: nothing ever plays again on this machine, so its
            // own character is parked out of every fight now it has seen who was still in.
            if (WatchingFromTheStart)
            {
                ArrivedLate?.Invoke(_match.TryGet(LocalId(_firstWatched), out SimCharacter found) ? found : null);
                Down(_local);
            }
        }

        /// <summary>Tells the host who to watch, whenever it changes here.</summary>
        private void SendWatched()
        {
            int netId = NetIdOf(_match.WatchedId);
            // Sent only when the watched id changes; the same id is not sent every frame.
            if (netId == _sentWatched) return;
            _sentWatched = netId;
            OnlineMessages.WriteWatch(_writer, netId);
            _client.Send(Channel.Reliable, _writer);
        }

        private void OnRespawn(in RespawnInfo respawn)
        {
            if (respawn.NetId == _localNetId)
            {
                _local.Teleport(respawn.Position, respawn.Yaw);
                _input.SetLook(respawn.Yaw, 0);
                _match.Respawn(_local.EntityId, respawn.Vitals);
                // A new body: everything predicted before the drop is thrown away, since
                // resolving it against the next snapshot would report a correction that is
                // really one big movement.
                for (int i = 0; i < HistoryLength; i++) _ticks[i] = -1;
                if (_presenter != null) _presenter.VisualOffset = Vector3.zero;
                return;
            }

            if (!_remotes.TryGetValue(respawn.NetId, out var remote)) return;
            remote.Character.Teleport(respawn.Position, respawn.Yaw);
            // A cut to another body is not movement to blend through.
            remote.Buffer.Clear(respawn.Tick);
            _match.Respawn(remote.Character.EntityId, respawn.Vitals);
        }

        private void OnSnapshot(double now)
        {
            var header = OnlineMessages.ReadSnapshotHeader(_reader);
            if (_reader.Failed) return;
            int rate = _match.Clock.TickRate;
            // Only a snapshot newer than any before says anything about the clock.
            if (header.Tick > _latestSnapshot)
            {
                _latestSnapshot = header.Tick;
                _render.OnSnapshot(header.Tick, now, rate);
                MeasureRoundTrip(header, now);
                _sync.SetJitter(_client.Host.Pings.Jitter, rate);
                int jumps = _sync.Jumps;
                // A non-zero gap means the clock must jump by that many ticks to keep commands
                // arriving in time.
                int gap = _sync.OnMargin(header.CommandMargin, now);
                // Watching, there are no commands to keep ahead: the clock follows the
                // host's newest tick, jumping to it when it falls too far behind.
                if (Started && WatchingFromTheStart)
                {
                    // Watching lets the host run up to WatchSlack (6) ticks ahead before jumping,
                    // so small delays do not cause jumps.
                    if (header.Tick > _match.Clock.Tick + WatchSlack) _match.Clock.JumpTo(header.Tick);
                    // Read by Update to slow the clock when it is more than 3 ticks ahead.
                    _watchAhead = _match.Clock.Tick - header.Tick;
                }
                else if (Started && gap != 0)
                {
                    Debug.Log($"[Net] Clock ahead {gap} ticks (command margin {header.CommandMargin:0.0})");
                    _match.Clock.JumpTo(_match.Clock.Tick + gap);
                }
                else if (Started && _sync.Jumps != jumps)
                {
                    Debug.Log($"[Net] Clock {_sync.Holding:0} ticks too far ahead: slowing down to give them back "
                        + $"(command margin {header.CommandMargin:0.0})");
                }
            }

            // A late joiner is brought to where the host is and watches from there.
            if (!Started && WatchingFromTheStart)
            {
                _match.Clock.JumpTo(header.Tick);
                Started = true;
            }

            if (header.HasOwner)
            {
                var owner = OnlineMessages.ReadOwner(_reader);
                OnlineMessages.ReadInventory(_reader, _setup, _hostInventory);
                var mate = OnlineMessages.ReadMate(_reader);
                if (_reader.Failed) return;
                // An older snapshot arriving late would roll the character backwards.
                if (owner.NetId == _localNetId && header.Tick > _latestOwner)
                {
                    _latestOwner = header.Tick;
                    _ownerState = owner;
                    OnOwnerState(header.Tick, owner, now);
                    OnOwnerInventory(header.Tick);
                }
                // Teammate state has its own newest tick, so a late snapshot cannot undo a newer
                // one.
                if (mate.HasValue && header.Tick > _latestMate)
                {
                    _latestMate = header.Tick;
                    ShowMate(mate.Value);
                }
            }

            if (header.HasWatched)
            {
                var watched = OnlineMessages.ReadMate(_reader);
                if (_reader.Failed) return;
                if (watched.HasValue && header.Tick > _latestWatched)
                {
                    _latestWatched = header.Tick;
                    ShowVitals(watched.Value);
                }
            }

            int sequence = header.Sequence;
            bool whole = _snapshots.Begin(sequence);
            bool addedEverything = whole;
            SnapshotPackets++;

            int count = (int)Math.Min(_reader.ReadVarUInt(), 256u);
            for (int i = 0; i < count && !_reader.Failed; i++)
            {
                var (netId, baselineAge) = OnlineMessages.ReadCharacterHead(_reader);
                // A change is read against the baseline the host wrote it against.
                CharacterWire baseline = default;
                // baselineAge == 0 means a whole character with no baseline needed; a change needs a
                // whole packet and the baseline it was written against, else it cannot be decoded.
                bool hasBaseline = baselineAge == 0 || whole && _snapshots.TryBaseline(sequence, baselineAge, netId, out baseline);
                var wire = OnlineMessages.ReadCharacterBody(_reader, netId, baselineAge, baseline);
                if (_reader.Failed) break;
                // An undecodable character still had its bytes read, so the reader stays aligned;
                // the packet is just not complete enough to become a baseline.
                if (!hasBaseline) { addedEverything = false; continue; }
                // Only whole packets are stored as baselines for later changes.
                if (whole) _snapshots.Add(sequence, wire);

                ReadCharacters++;
                if (baselineAge > 0) ChangedCharacters++;
                var state = OnlineMessages.StateOf(wire, header.Tick);
                if (_remotes.TryGetValue(state.NetId, out var remote))
                {
                    remote.Buffer.Add(state.Snapshot);
                    // The held item has no snapshot of its own, so it is shown whenever it
                    // is heard newest.
                    if (state.Snapshot.Tick >= remote.Buffer.Newest.Tick)
                    {
                        remote.HeldItem = state.HeldItem;
                        remote.HeldRarity = state.HeldRarity;
                    }
                }
            }

            // Cars follow the characters in the packet.
            if (!_reader.AtEnd && !_reader.Failed) OnCars(header.Tick);
            // A packet becomes an acknowledged baseline only when every character in it decoded;
            // otherwise the host would diff against something we do not have.
            if (addedEverything && !_reader.Failed)
            {
                _snapshots.Complete(sequence);
                WholeSnapshotPackets++;
            }
        }

        /// <summary>
        /// Each snapshot names the newest command it reflects: the time since that command
        /// was sent, less how long the host held it, is a round trip.
        /// </summary>
        private void MeasureRoundTrip(in SnapshotHeader header, double now)
        {
            if (header.NewestCommand <= 0 || _client.Host == null) return;
            // Same slot rule as Slot; a command no longer in the history gives no round trip.
            int slot = (int)(header.NewestCommand % HistoryLength);
            if (_ticks[slot] != header.NewestCommand) return;
            // Host hold time is subtracted, so only network time is averaged into the round trip.
            _client.Host.Pings.AddRoundTrip(now - _sentAt[slot] - header.CommandAge);
        }

        /// <summary>
        /// Getting off the bus is a step to walking rather than a movement state, so it
        /// has no replay to catch up from: once the clock is running, the step is simply
        /// taken and the character is walking again from the next tick.
        /// </summary>
        private void StepOffBus(in CharacterMotor.State host)
        {
            if (_local.Vehicle is FlyingBus && host.Mode != MoveMode.Riding)
            {
                _local.LeaveVehicle();
                _local.Motor.LeaveSeat(host.Position, _local.Current.Yaw, Vector3.zero, true);
            }
        }

        private void OnOwnerState(long tick, in OwnerState owner, double now)
        {
            if (!Started)
            {
                // The clock is brought to where the host is, from the round trip measured
                // so far (a tenth of a second until there is one).
                double rtt = _client.Host.Pings.Pongs > 0 ? _client.Host.Pings.SmoothedRtt : 0.1;
                _match.Clock.JumpTo(_sync.StartTick(tick, rtt, _match.Clock.TickRate));
                if (owner.Alive && _local.IsAlive)
                {
                    // Only now that the clock is moving.
                    StepOffBus(owner.Motor);
                    _local.Motor.Restore(owner.Motor);
                }

                Started = true;
                Debug.Log($"[Net] Started at tick {_match.Clock.Tick} (host at {tick}, round trip {rtt * 1000:0} ms)");
                return;
            }

            // A dead or down character on either side is not corrected; its vitals stay as they
            // are.
            if (!owner.Alive || !_local.IsAlive) return;
            var vitals = _local.Vitals;
            // Health is held at 1 or more here, so a snapshot alone never eliminates the local
            // character; elimination comes through its own messages.
            vitals.Health = Mathf.Max(1, owner.Health);
            vitals.Shield = owner.Shield;
            _local.Vitals = vitals;
            Reconcile(tick, owner.Motor);
        }


        /// <summary>
        /// When this character got into or out of a vehicle, by our own clock: the host's
        /// snapshots lag behind such a change, so for a while they are let pass.
        /// </summary>
        private void OnBoarded(SimCharacter character, IRideable vehicle) { _boardedAt = _match.Clock.Tick; }
        private void OnLeftVehicle(SimCharacter character) { _leftVehicleAt = _match.Clock.Tick; }

        private void Reconcile(long tick, in CharacterMotor.State host)
        {
            int slot = Slot(tick);
            // A snapshot for a tick that has already left the ring, or one ahead of our clock, has
            // nothing to compare against and is ignored.
            if (_ticks[slot] != tick || tick > _match.Clock.Tick) return;
            var kept = _predicted[slot];
            float error = Vector3.Distance(kept.Position, host.Position);
            // In these modes the replay cannot match by position at all: they move the
            // motor by distances that have nothing to do with walking, so a snapshot is
            // nowhere near the replayed position even when this machine was deciding the
            // same thing. Those are confirmed by mode alone.
            bool riding
                = host.Mode == MoveMode.Riding
                || host.Mode is MoveMode.Hanging or MoveMode.Seated;
            // The && binds tighter than ||: either a riding mode that matches, or a position
            // within Tolerance with the same mode and crouch, counts as confirmed.
            if (riding && kept.Mode == host.Mode || error <= Tolerance && kept.Mode == host.Mode && kept.Crouched == host.Crouched)
            {
                Confirmations++;
                return;
            }

            // Deciding a move is this machine's own work while it is in a vehicle, so there
            // is nothing to judge. One each way is tolerated for a snapshot's life: the tick
            // it is applied on is not decided by this machine's clock.
            if (riding && _local.Vehicle != null) { Confirmations++; return; }
            // Only for this long: past it there is nothing left of the replay this guarded.
            if (riding && tick < _leftVehicleAt + BoardSlack) { Confirmations++; return; }
            // Aboard a vehicle in a walking mode, a disagreement within BoardSlack ticks of
            // boarding is let pass; past that, the host's view wins and the vehicle is left
            // locally.
            if (_local.Vehicle != null && !riding)
            {
                if (tick < _boardedAt + BoardSlack) { Confirmations++; return; }
                ShowLeave(_local.Vehicle);
            }

            // Taken before the restore so the visual jump can be handed to the presenter and eased
            // out instead of snapping.
            var from = _local.transform.position;
            // Restore first, then replay in tick order: each replayed tick starts from the motor
            // state the previous one left, so skipping the restore or reordering the loop would
            // replay from the wrong place.
            _local.Motor.Restore(host);
            _predicted[slot] = host;
            float step = _match.Clock.TickDelta;
            for (long laterTick = tick + 1; laterTick <= _match.Clock.Tick; laterTick++)
            {
                int later = Slot(laterTick);
                // A tick missing from the history, for instance after a respawn cleared it, is
                // skipped rather than replayed with a stale command.
                if (_ticks[later] != laterTick) continue;
                _local.ReplayMovement(_commands[later], _limits[later], step);
                _predicted[later] = _local.Motor.Capture();
            }

            _local.RefreshCurrentState();
            Corrections++;
            LastCorrection = error;
            // Only large corrections are logged; small ones are counted in Corrections and
            // LastCorrection.
            if (error > 0.5f)
            {
                Debug.Log($"[Net] Corrected {error:0.00} m at tick {tick} (now {_match.Clock.Tick}): {kept.Mode} here, {host.Mode} on the host"
                    + (_local.Vehicle != null ? $", aboard since {_boardedAt}" : ""));
            }

            if (_presenter != null)
            {
                var contact = from - _local.transform.position;
                var remaining = _presenter.VisualOffset + contact;
                // Offsets add up across corrections; once the total is beyond SnapBeyond (2 m)
                // easing it would only drag the body through the world, so it snaps instead.
                _presenter.VisualOffset = remaining.magnitude > SnapBeyond ? Vector3.zero : remaining;
            }
        }

        private void Update()
        {
            if (_client == null || _client.State != NetClient.Phase.Joined || !Started) return;
            double now = Time.realtimeSinceStartupAsDouble;
            var clock = _match.Clock;
            float delta = Time.unscaledDeltaTime;

            // Watching, the clock runs a little slower once it is more than a few ticks
            // ahead of the host's newest snapshot, instead of holding the command margin.
            double scale = WatchingFromTheStart
                ? _watchAhead > 3 ? 0.9 : 1.0
                : _sync.FrameScale(delta * clock.TickRate, now);
            // Watching runs at 0.9x while more than 3 ticks ahead of the host, else at full speed;
            // playing takes its rate from the sync, which holds the command margin.
            int ticks = clock.Accumulate(delta * (float)scale);
            // Ticks the catch-up limit stopped short of are jumped over, so the clock
            // stays where the host expects it.
            if (clock.DroppedTicks > 0 && !WatchingFromTheStart)
            {
                // When a frame is too long for CatchUpTicks (15) ticks, the rest are jumped over
                // instead of carried, so the command margin is not lost.
                clock.JumpTo(clock.Tick + clock.DroppedTicks);
            }

            double render = _render.RenderTick(now, clock.TickRate);
            for (int replayed = 0; replayed < ticks; replayed++)
            {
                long tick = clock.Tick + 1;

                // Shown at the host tick being predicted at this point in the batch: this
                // clock can have advanced several ticks since the snapshot was taken, and
                // sampling at the newest tick would put every body several ticks ahead of
                // its own character.
                double hostTick = render - (ticks - 1 - replayed);
                ShowRemotes(tick, hostTick);
                ShowCars(hostTick);
                UpdateDriven();

                // Recorded before the step, which is what the host samples this tick with.
                Physics.SyncTransforms();
                var limits = _local.TickLimits;

                _match.StepTick();
                Record(tick, limits, hostTick, now);
                // Sent right after recording, so the newest command goes out the same frame it was
                // simulated.
                if (!WatchingFromTheStart) SendCommands(tick);
            }

            // Spectating has no commands to piggyback on: the acknowledgement needs its
            // own packet.
            if (WatchingFromTheStart) SendAcknowledgement(clock.Tick);

            if (_building != null && _building.UnconfirmedCount > 0)
            {
                // Age measured in our own ticks against our own predictions: the same
                // clock the grant was issued against.
                _building.DropUnconfirmed(clock.Tick - (long)(RoundTrip * clock.TickRate + _sync.TargetMargin) - UnconfirmedGrace);
            }

            if (_presenter != null && _presenter.VisualOffset != Vector3.zero)
            {
                // Exponential ease: at EaseRate 12 the offset falls to about 82% over a 60 Hz
                // frame and is cleared below 1 mm.
                var eased = _presenter.VisualOffset * Mathf.Exp(-EaseRate * Time.unscaledDeltaTime);
                _presenter.VisualOffset = eased.sqrMagnitude < 1e-6f ? Vector3.zero : eased;
            }

            SendWatched();

            if (now >= _nextReport)
            {
                _nextReport = now + 10;
                if (WatchingFromTheStart)
                    Debug.Log($"[Net] Round trip {RoundTrip * 1000:0} ms, watching {_watchAhead} ticks from the host's latest");
                else
                    Debug.Log($"[Net] Round trip {RoundTrip * 1000:0} ms, command margin {_sync.ReportedMargin:0.0} ticks "
                        + $"(aim {_sync.TargetMargin:0.0}), clock x{_sync.Scale:0.000}, corrections {Corrections} "
                        + $"(last {LastCorrection * 100:0.0} cm), confirmed {Confirmations}");

                Debug.Log($"[Net] World: {WorldSummary.Of()}, inventory corrections {InventoryCorrections}, others' projectiles shown {ShownProjectiles}");
                Debug.Log($"[Net] Snapshot packets {SnapshotPackets}, read whole {WholeSnapshotPackets}, "
                    + $"characters as changes {ChangedCharacters} of {ReadCharacters}");
            }
        }

        private void ShowRemotes(long tick, double hostTick)
        {
            float delta = _match.Clock.TickDelta;
            foreach (var remote in _remotes.Values)
            {
                if (!remote.Buffer.TrySample(hostTick, delta, out var state)) continue;
                // Stamped for this tick, so anything keyed on the animator's tick count
                // sees them change at the rate the match runs at, not whenever a snapshot
                // happened to arrive.
                state.Tick = tick;
                state.Alive = remote.Character.IsAlive;
                remote.Character.ShowState(state);
                if (remote.View != null)
                {
                    // The view is updated only when the held item or rarity changes, not every
                    // tick.
                    if (remote.HeldItem != remote.ShownItem || remote.HeldRarity != remote.ShownRarity)
                    {
                        remote.ShownItem = remote.HeldItem;
                        remote.ShownRarity = remote.HeldRarity;
                        var definition = _setup.Item(remote.HeldItem);
                        remote.View.ShowReplayItem(definition, definition != null ? _setup.Rarity(remote.HeldRarity) : null);
                    }
                }
            }
        }

        /// <summary>
        /// Ring index into every per-tick history array: tick 130 and tick 2 share slot 2 when
        /// HistoryLength is 128, so every reader checks _ticks[slot] == tick before trusting a
        /// slot, and anything older than 128 ticks reads as missing.
        /// </summary>
        private static int Slot(long tick) => (int)(tick % HistoryLength);

        /// <summary>What was just simulated is recorded against the render tick it was sampled at.</summary>
        private void Record(long tick, MovementLimits limits, double shown, double now)
        {
            int slot = Slot(tick);
            _ticks[slot] = tick;
            _commands[slot] = _local.IssuedCommand;
            _limits[slot] = limits;
            _predicted[slot] = _local.Motor.Capture();
            // -1 marks a tick recorded while not driving, so ReconcileCar and its replay skip it.
            _carTicks[slot] = _driven != null ? tick : -1;
            if (_driven != null)
            {
                _carStates[slot] = _driven.Capture();
                _carCommands[slot] = _driven.UsedCommand;
            }
            // Saved after the step, so a snapshot for this tick compares against the inventory as
            // it stood after the tick.
            _inventory.Inventory.Save(_inventories[slot]);
            _renderTicks[slot] = shown;
            // Send time per tick, for the round trip measured when a snapshot names this command.
            _sentAt[slot] = now;
        }

        // Sent only when the acknowledgement has changed since the last one.
        private void SendAcknowledgement(long tick)
        {
            var news = (_snapshots.Newest, _snapshots.Mask);
            // Nothing is sent before any snapshot has arrived, or when the same acknowledgement
            // was sent already.
            if (news == _acknowledged || _snapshots.Newest == 0) return;
            _acknowledged = news;
            OnlineMessages.WriteCommandHeader(_writer, new CommandHeader { AckedSequence = _snapshots.Newest, AckMask = _snapshots.Mask, NewestTick = tick, Count = 0 });
            _client.Send(Channel.Unreliable, _writer);
        }

        /// <summary>What the acknowledgement was last sent for: there is no point repeating what the host already has.</summary>
        private (int Newest, uint Mask) _acknowledged;

        private void SendCommands(long tick)
        {
            // The newest commands, up to three, so a dropped datagram is covered by the next.
            int count = 0;
            while (count < OnlineMessages.CommandsPerMessage && _ticks[Slot(tick - count)] == tick - count) count++;
            if (count == 0) return;
            OnlineMessages.WriteCommandHeader(_writer, new CommandHeader
            {
                AckedSequence = _snapshots.Newest, AckMask = _snapshots.Mask, NewestTick = tick, Count = count
            });
            for (int i = 0; i < count; i++)
            {
                var sent = _commands[Slot(tick - i)];
                // The view tick is converted to the host's timeline here, at send time; a value
                // the history no longer covers goes out as 0.
                sent.ViewTick = HostViewTick(sent.ViewTick);
                // Named in the host's own numbering.
                sent.InteractTarget = NetIdOf(sent.InteractTarget);
                OnlineMessages.WriteCommand(_writer, tick - i, sent);
            }

            _client.Send(Channel.Unreliable, _writer);
        }

        /// <summary>
        /// The fractional version of what SendCommands does with the whole ticks: the
        /// host's own timeline value that the render frame's timeline value corresponds
        /// to, from this client's record of when ticks here were rendered. A value that
        /// has dropped off this client's history is simply not expressible, and zero
        /// means "no preference".
        /// </summary>
        private double HostViewTick(double viewTick)
        {
            if (viewTick <= 0) return 0;
            long at = (long)Math.Floor(viewTick);
            double share = viewTick - at;
            // 0 means "no preference", so a tick we cannot map is sent that way rather than
            // guessed.
            if (!TryRenderTick(at, out double from)) return 0;
            // The next tick not yet rendered is taken as the same one.
            if (!TryRenderTick(at + 1, out double to)) to = from;
            // Example: view 50.25 with tick 50 shown at 47.0 and tick 51 at 48.0 gives host tick
            // 47.25.
            return from + (to - from) * share;
        }

        private bool TryRenderTick(long tick, out double hostTick)
        {
            int slot = Slot(tick);
            hostTick = _renderTicks[slot];
            // A negative tick would give a negative slot, so it is rejected.
            return tick >= 0 && _ticks[slot] == tick;
        }

        private sealed class Remote
        {
            public SimCharacter Character;
            public CharacterWeaponsView View;
            public readonly RemoteCharacterBuffer Buffer = new RemoteCharacterBuffer();
            public int HeldItem;
            public Rarity HeldRarity;
            public int ShownItem = -1;
            public Rarity ShownRarity;
        }

        private sealed class RemoteCar
        {
            public Car Car;
            public readonly RemoteCarBuffer Buffer = new RemoteCarBuffer();
        }
    }
}
