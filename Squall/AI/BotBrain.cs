/*
 * Drives one simulated character by filling the same CharacterCommand a player's input would.
 * FillCommand runs every tick and handles the special states first: in the air, hanging on a
 * zipline, just landed, knocked, and getting up. Otherwise it calls Think when the tick reaches
 * _nextThink, and Act on every tick. Think refreshes senses and memory, scores the candidate
 * goals, lets a claimed car or zipline override the winner, and plans paths. Act turns the chosen
 * goal, and the private fields Think left behind, into movement, look angles and button presses.
 * Match and character events, subscribed in OnEnable, feed the senses or reset this state, and any
 * code that sets _nextThink to 0 makes the next tick think at once.
 */
using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using Squall.Items;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Weapons;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AI;

namespace Squall.AI
{
    /// <summary>
    /// A bot's mind: senses the world, keeps memory of what it saw, thinks about what to do,
    /// and produces a <see cref="CharacterCommand"/> exactly the way a human's input does.
    /// Think runs on the tick clock, paced by <see cref="BotDirector"/>; acting runs every tick.
    /// </summary>
    [RequireComponent(typeof(SimCharacter))]
    public sealed class BotBrain : MonoBehaviour, ICommandSource
    {
        /// <summary>
        /// Shortest flat trip to the explore, rotate or follow target for which TakeACar looks for
        /// a car at all.
        /// </summary>
        private const float DriveTrip = 150f;
        /// <summary>
        /// Farthest walk to a car; TakeACar also caps it at CarDetour times the trip, so a 180 trip
        /// allows min(60, 45) = 45 and a 400 trip allows 60.
        /// </summary>
        private const float CarReach = 60f;
        private const float CarDetour = 0.25f;
        /// <summary>
        /// Seconds a bot may spend walking to its claimed car before ThinkDrive gives the car up
        /// and ignores it for PutDownPatience.
        /// </summary>
        private const double BoardPatience = 30d;
        /// <summary>
        /// Flat distance from _driveTo at which ActDrive counts the drive as done, and how far
        /// short of _driveTo a planned path may end before DriveTarget replans.
        /// </summary>
        private const float DriveArrive = 25f;
        private const float DriveFightRange = 70f;
        /// <summary>
        /// Target speeds that ActDrive picks by how far the car must turn: above 60 degrees
        /// TurnAboutSpeed, above 20 BendSpeed, otherwise DriveSpeed.
        /// </summary>
        private const float DriveSpeed = 20f;
        private const float BendSpeed = 9f;
        private const float TurnAboutSpeed = 5f;
        /// <summary>
        /// Seconds Stuck makes the car reverse after a one-second check in which it moved less than
        /// 1.
        /// </summary>
        private const double ReverseTime = 1.5;
        /// <summary>
        /// Reversals without progress after which ActDrive ends the drive; DriveNoProgress seconds
        /// without getting DriveProgress closer also end it.
        /// </summary>
        private const int DriveGiveUp = 4;
        private const double DriveNoProgress = 30d;
        private const float DriveProgress = 5f;
        /// <summary>
        /// Largest outward push PlanDrive gives a path corner; it tries 3, then 2, then 1, and
        /// keeps the first one the nav mesh allows.
        /// </summary>
        private const float CornerClearance = 3f;
        /// <summary>
        /// Leash bands used by FollowScore, KeepDriving and ExploreNearLeader; LeaderLeash is how
        /// far a leading bot lets its follower fall behind before it turns back.
        /// </summary>
        private const float LeashNear = 25f;
        private const float LeashFar = 45f;
        private const float LeashLost = 90f;
        private const float LeaderLeash = 110f;
        /// <summary>
        /// Largest distance to a mate at which his seen contacts and his fights are copied into our
        /// senses.
        /// </summary>
        private const float ShareRange = 200f;
        /// <summary>
        /// RideScore offers a seat within RideReach of the mate's car, and a leading driver waits
        /// up to RideWait seconds after boarding for a follower within RideReach.
        /// </summary>
        private const float RideReach = 40f;
        private const double RideWait = 8d;
        /// <summary>
        /// Revive tuning: kneel within ReviveReach, score nothing for ReviveRetry seconds after
        /// RevivePatience seconds without progress, and score lower with health under
        /// ReviveStormHealth while the mate lies in the storm.
        /// </summary>
        private const float ReviveReach = 1.8f;
        private const double RevivePatience = 12d;
        private const double ReviveRetry = 8d;
        private const float ReviveStormHealth = 50f;
        /// <summary>
        /// CutOffFrom keeps its answer for CutOffRecheck seconds when cut off and ConnectedRecheck
        /// seconds when connected, unless the target moves more than CutOffMove.
        /// </summary>
        private const double CutOffRecheck = 1.5;
        private const double ConnectedRecheck = 6;
        private const float CutOffMove = 6f;
        /// <summary>
        /// Used as a general 1.5 threshold: the rise that counts as above us, the speed under which
        /// a car counts as stopped, the path distance that counts as arrived, the padding on a
        /// blast radius, and the probe length of LedgeAhead.
        /// </summary>
        private const float RoofRise = 1.5f;
        /// <summary>
        /// Zipline use: trips of at least ZiplineTrip, stations within ZiplineReach, a saved walk
        /// above ZiplineSaving, and ZiplinePatience seconds to get on before the claim is dropped.
        /// </summary>
        private const float ZiplineTrip = 200f;
        private const float ZiplineReach = 60f;
        private const float ZiplineSaving = 120f;
        private const double ZiplinePatience = 30d;
        private const float LootRange = 55f;
        /// <summary>
        /// Bonus Think adds to the goal already held, so a rival must beat it by more than this to
        /// take over; also the low heal score with danger in sight and the weight of closeness in
        /// the fight score.
        /// </summary>
        private const float Hysteresis = 0.1f;
        /// <summary>
        /// Seconds after which fight and follow paths are recomputed.
        /// </summary>
        private const double RepathInterval = 1.5;
        /// <summary>
        /// Seconds ActLoot may hover within 4 of its loot before ignoring it.
        /// </summary>
        private const double LootPatience = 5d;
        /// <summary>
        /// Within this distance ActFight treats the fight as close: no aiming down sights, more
        /// frequent strafes, and a chance to jump.
        /// </summary>
        private const float CloseFight = 20f;
        /// <summary>
        /// Score of a quiet heal top-up, and of an unarmed fight against a seen enemy closer than
        /// 5.
        /// </summary>
        private const float CalmTopUp = 0.7f;
        /// <summary>
        /// Probe length for the navigator's step checks while travelling and strafing.
        /// </summary>
        private const float StepProbe = 1.2f;
        /// <summary>
        /// Score multiplier for the loot already pursued in FindLoot, and the loot weight Think
        /// uses when unarmed.
        /// </summary>
        private const float LootCommitment = 1.3f;
        /// <summary>
        /// Used as a general long wait: how long a put-down item is watched, how long a given-up
        /// car, zipline or loot is ignored, and how long an explore target is kept.
        /// </summary>
        private const double PutDownPatience = 60d;
        /// <summary>
        /// Raw want of taking back our own put-down item, before FindLoot's distance falloff.
        /// </summary>
        private const float PutDownWant = 1f;
        /// <summary>
        /// Range from which the skydive's opening height is rolled for each drop.
        /// </summary>
        private const float MinOpenHeight = 70f;
        private const float MaxOpenHeight = 120f;
        /// <summary>
        /// Share of a second an abstract volley holds the trigger; public so callers outside this
        /// class can use it.
        /// </summary>
        public const float AbstractDutyCycle = 0.35f;
        /// <summary>
        /// Scale of the target drift that tracking lag adds to the abstract aim error.
        /// </summary>
        public const float AbstractTrackingDrift = 1f;
        /// <summary>
        /// Stuck checks after which Travel gives up the current way and backs off.
        /// </summary>
        private const int GiveUpChecks = 3;
        /// <summary>
        /// Seconds of backing off after GiveUpWay.
        /// </summary>
        private const float BackOffTime = 1.2f;
        /// <summary>
        /// How far above head height RoofOverhead looks for a ceiling.
        /// </summary>
        private const float RoofHeight = 4f;
        /// <summary>
        /// Layers that count as solid ground and walls for every raycast here.
        /// </summary>
        private const int GroundMask = GameLayers.EnvironmentMask;

        /// <summary>
        /// Set in the inspector or by Configure; Awake creates a default instance when none is set.
        /// </summary>
        [SerializeField] private BotProfile _profile;

        private SimCharacter _self;
        private CharacterInventory _inventory;
        private CharacterWeapons _weapons;
        private ConsumableUser _consumables;
        private MatchSimulation _match;
        private BotDirector _director;
        /// <summary>
        /// Created on the first FillCommand from the match's stream, seeded with the entity id, so
        /// each bot's rolls repeat run to run.
        /// </summary>
        private DeterministicRandom _random;

        private readonly BotSenses _senses = new BotSenses();
        private readonly BotNavigator _navigator = new BotNavigator();
        private readonly BotAim _aim = new BotAim();
        /// <summary>
        /// Entity id of a car, zipline or loot mapped to the time until which it is skipped;
        /// entries are overwritten and never removed.
        /// </summary>
        private readonly Dictionary<int, double> _ignoredUntil = new Dictionary<int, double>();
        /// <summary>
        /// Shared query buffer refilled by every InteractablesNear call, so TakeACar, PutDownPickup
        /// and FindLoot each overwrite what the previous call found.
        /// </summary>
        private readonly List<IInteractable> _nearby = new List<IInteractable>(64);

        /// <summary>
        /// Drive plan: _driveCorners is the adjusted path from PlanDrive and _driveCorner the next
        /// corner to steer at; the fields after it track boarding time, the once-a-second stuck
        /// check and the current reversal.
        /// </summary>
        private readonly List<Vector3> _driveCorners = new List<Vector3>();
        private Car _car;
        private Vector3 _driveTo;
        private bool _driveDone;
        private int _driveCorner;
        private double _boardSince;
        private double _driveCheck;
        private Vector3 _driveFrom;
        private int _driveStuck;
        private float _driveLeft;
        private double _driveProgressAt;
        private double _reverseUntil;
        private float _reverseSteer;

        /// <summary>
        /// Tick of the next think; -1 until FillCommand schedules the first one, and set to 0 by
        /// code that wants a think on the next tick.
        /// </summary>
        private long _nextThink = -1;
        private double _lastThink;
        /// <summary>
        /// Goal chosen by Think and read by Act on every tick until the next think.
        /// </summary>
        private BotGoal _goal;
        private BotSenses.Contact _target;
        private bool _aimAtHead;
        private Vector3 _trackingPoint;
        private Vector3 _trackingVelocity;
        private double _nextTrackingLook;
        private bool _tracking;
        private IInteractable _loot;
        private bool _lootUseAndReturn;
        /// <summary>
        /// Inventory slot to hold, or -1 for none; _healSlot is the slot Think found for healing,
        /// or -1.
        /// </summary>
        private int _wantSlot = -1;
        private int _healSlot = -1;
        /// <summary>
        /// Time we first came within 4 of the current loot, or -1 while further away.
        /// </summary>
        private double _lootNear = -1;
        private int _lootReplaceSlot = -1;
        /// <summary>
        /// An item dropped to use a pickup, where it was left, the count carried as a baseline, and
        /// since when; _putDownSince of -1 means nothing is watched.
        /// </summary>
        private ItemStack _putDown;
        private Vector3 _putDownAt;
        private int _putDownCarried;
        private double _putDownSince = -1;
        /// <summary>
        /// Explore target; _exploreStraight means no path reached it and Travel walks the straight
        /// line, and _forcedExplore means it came from GoTo.
        /// </summary>
        private Vector3 _explore;
        private bool _hasExplore;
        private bool _exploreStraight;
        private bool _forcedExplore;
        /// <summary>
        /// Height at which the skydive opens, rolled per drop.
        /// </summary>
        private float _openHeight = MaxOpenHeight;
        private bool _dropping;
        private bool _hasLandingSpot;
        private Vector3 _landingSpot;
        /// <summary>
        /// Time to jump from the ride, or -1 until it has been worked out.
        /// </summary>
        private double _jumpAt = -1;
        private Vector3 _rotateTarget;
        private Vector3 _straightFrom;
        private double _straightCheck;
        private int _straightStuck;
        /// <summary>
        /// Spare seconds of storm time this bot wants, rolled once in RotateScore; -1 until then.
        /// </summary>
        private float _stormMargin = -1;
        private bool _stuckJumped;
        private Vector3 _backOffDirection;
        /// <summary>
        /// GiveUpWay sets a direction and a deadline, and Travel backs off until then.
        /// </summary>
        private double _backOffUntil = -1;
        private int _rotateGiveUps;
        private BuildPieceKind _buildPiece;
        private float _buildYaw;
        /// <summary>
        /// End of the build window, -1 when idle; _nextBuild is the cooldown and _buildMaterial the
        /// material held when the build started.
        /// </summary>
        private double _buildUntil = -1;
        private double _nextBuild;
        private int _buildMaterial;
        private double _nextAbstractVolley;
        private double _exploreSince;
        /// <summary>
        /// Starts far in the past, so the 'hit in the last 2 seconds' checks stay false until we
        /// are hit.
        /// </summary>
        private double _hitAt = -99;
        private Vector3 _fleeFrom;
        private Vector3 _cover;
        private bool _hasCover;
        private double _coverFound;
        /// <summary>
        /// Strafe side (-1, 0 or 1) kept until _strafeUntil; _strafeAway keeps a sidestep away from
        /// the mate from being re-rolled every tick.
        /// </summary>
        private int _strafe;
        private double _strafeUntil;
        private bool _strafeAway;
        /// <summary>
        /// Burst and pause deadlines for automatic fire, and the time of the next tap for other
        /// weapons.
        /// </summary>
        private double _burstUntil;
        private double _pauseUntil;
        private double _nextTap;
        private bool _crouch;
        private float _scanOffset;
        private double _nextScan;
        /// <summary>
        /// Closest we have been to the knocked mate since progress was last noted.
        /// </summary>
        private float _reviveClosest = float.PositiveInfinity;
        private double _reviveProgressAt;
        private double _reviveGiveUpUntil = -1;
        private double _reviveStraightUntil = -1;
        private double _cutOffCheck = -1;
        private double _gettingUpUntil = -1;

        /// <summary>
        /// Cached mate; _mateGoneTeam and _mateGoneHittables remember a failed search so FindMate
        /// doesn't repeat it until the match grows.
        /// </summary>
        private SimCharacter _mate;
        private int _mateGoneTeam;
        private int _mateGoneHittables;
        private bool _followJump;
        private double _seatedAt;

        /// <summary>
        /// Time of the next knocked-state think, and whether the crawl is away from a threat.
        /// </summary>
        private double _knockedThink;
        private bool _knockedFleeing;

        /// <summary>
        /// Revive and follow state: the threat to wall off, whether the wall was tried this knock,
        /// the cached CutOffFrom answer, and flags that stop repeated failed path requests.
        /// </summary>
        private Vector3 _reviveThreat;
        private bool _reviveThreatened;
        private bool _reviveWallTried;
        private bool _cutOff;
        private Vector3 _cutOffTarget;
        private bool _followNoWay;
        private bool _reviveNoWay;

        /// <summary>
        /// Claimed zipline station, the trip's destination past it, the claim time, and whether we
        /// have ridden it.
        /// </summary>
        private ZiplineStation _zipline;
        private Vector3 _ziplineTo;
        private double _ziplineSince;
        private bool _ziplineRidden;

        private static readonly ProfilerMarker TakeACarMarker = new ProfilerMarker("Squall.Bot.TakeACar");
        private static readonly ProfilerMarker PutDownPickupMarker = new ProfilerMarker("Squall.Bot.PutDownPickup");
        private static readonly ProfilerMarker FindLootMarker = new ProfilerMarker("Squall.Bot.FindLoot");
        /// <summary>
        /// Buffer for the active terrains, shared by every bot through GroundHeight.
        /// </summary>
        private static readonly List<Terrain> s_terrains = new List<Terrain>();
        /// <summary>
        /// Radii FindCover searches, with eight spots on each.
        /// </summary>
        private static readonly float[] CoverRings = { 5f, 10f, 15f };

        public Car Car => _car;
        /// <summary>
        /// True only while seated in the claimed car as its driver.
        /// </summary>
        private bool Driving => _car != null && _self.Seated && ReferenceEquals(_self.Vehicle, _car) && _car.Driver == _self;

        /// <summary>Whether this bot has claimed the given car.</summary>
        internal bool WantsCar(int carId) => _car != null && _car.EntityId == carId;

        /// <summary>
        /// Called from Think after scoring; returns whether the Drive goal overrides the winner.
        /// After a finished drive and out of the seat, it releases the car and explores toward
        /// where the car went. Seated, the car is kept for explore, loot, flee, follow and rotate,
        /// and for a fight we aren't attacked in; on foot only explore, follow and rotate keep the
        /// claim. A follower near its anchor leaves: on foot it drops the claim, seated it ends the
        /// drive at the anchor.
        /// </summary>
        private bool KeepDriving(BotGoal best, bool attacked, double now)
        {
            if (_car == null) return false;
            bool seated = _self.Seated;
            if (_driveDone && !seated)
            {
                // The destination is read before ReleaseCar so exploring continues toward it on
                // foot.
                Vector3 park = _driveTo;
                ReleaseCar();
                _explore = park;
                _hasExplore = true;
                _exploreStraight = false;
                _exploreSince = now;
                return false;
            }
            // Seated, we must be the one driving it; on foot, the car must have no driver.
            bool usable = !_car.Wrecked && !_car.Drowned && _car.Fuel > 0f
                                      && (seated ? Driving : _car.Driver == null);
            bool wants = seated
                ? best is BotGoal.Explore or BotGoal.Loot or BotGoal.Flee or BotGoal.Follow or BotGoal.Rotate
                  || best == BotGoal.Fight && !attacked
                : best is BotGoal.Explore or BotGoal.Follow or BotGoal.Rotate;
            // Only followers can arrive; rotating ignores the mate and keeps driving.
            bool arrived = best != BotGoal.Rotate && Follows && AnchorDistance() < LeashNear;
            if (!usable || !wants || arrived && !seated)
            {
                ReleaseCar();
                return false;
            }
            // Seated and arrived: the drive ends at the anchor, and _driveDone makes ActDrive
            // brake and step out. Otherwise rotating and following refresh _driveTo as the circle
            // or the mate moves, and other goals keep the old destination.
            if (arrived)
            {
                _driveTo = Anchor();
                _driveDone = true;
            }
            else if (best == BotGoal.Rotate)
                _driveTo = RotateTarget();
            else if (best == BotGoal.Follow && _mate != null)
                _driveTo = Anchor();
            return true;
        }

        /// <summary>
        /// Claims a car when the trip is long enough to be worth it and a free one is close
        /// and on the way.
        /// </summary>
        private void TakeACar(double now)
        {
            using var _ = TakeACarMarker.Auto();
            // No second claim while one is held or while seated, and no car for exploring without
            // a planned explore target.
            if (_car != null || _self.Seated || _goal == BotGoal.Explore && (!_hasExplore || _exploreStraight)) return;
            Vector3 from = _self.Position;
            // The trip is to the circle, the follow anchor or the explore point, chosen the same
            // way as in TakeAZipline.
            Vector3 to = _goal == BotGoal.Rotate ? _rotateTarget
                       : _goal == BotGoal.Follow && _mate != null ? Anchor() : _explore;
            float trip = Flat(to - from).magnitude;
            if (trip < DriveTrip) return;
            Car best = null;
            // The search radius starts at the smaller of CarReach and a quarter of the trip: a 400
            // trip gives 60, a 180 trip gives 45.
            float reach = Mathf.Min(CarReach, trip * CarDetour);
            _match.InteractablesNear(from, reach, _nearby);
            for (int i = 0; i < _nearby.Count; i++)
            {
                if (_nearby[i] is not Vehicles.Car car) continue;
                // Skips cars that have a driver, are wrecked or sunk, or hold less than a tenth of
                // a full tank.
                if (car.Driver != null || car.Wrecked || car.Drowned || car.Fuel < car.Settings.Fuel * 0.1f) continue;
                Vector3 parked = car.transform.position;
                float walk = Flat(parked - from).magnitude;
                // Only cars nearer than the best so far pass, because reach shrinks to each new
                // best; an exact tie goes to the lower entity id. Cars more than 6 above or below
                // us are skipped.
                if ((walk >= reach && !(walk == reach && best != null && car.EntityId < best.EntityId)) || Mathf.Abs(parked.y - from.y) > 6f) continue;
                // A car standing further from the destination than we do isn't on the way.
                if (Flat(to - parked).magnitude > trip) continue;
                if (_ignoredUntil.TryGetValue(car.EntityId, out double ignored) && now < ignored) continue;
                // A car the director reports as claimed by another bot is left alone.
                if (_director.CarTaken(car.EntityId, this)) continue;
                reach = walk;
                best = car;
            }
            if (best == null) return;
            // The claim switches the goal to Drive at once and paths to the car, before Think
            // scores again.
            _car = best;
            _driveTo = to;
            _driveDone = false;
            _boardSince = now;
            _director.ClaimCar(best.EntityId, this);
            _goal = BotGoal.Drive;
            _navigator.SetDestination(from, best.transform.position, now);
        }

        /// <summary>Nothing of this driver's depends on the car now.</summary>
        private void ReleaseCar()
        {
            // The director is told first so the car becomes free; resetting _driveDone and the
            // stuck state keeps nothing of this drive for the next car.
            if (_car != null) _director.ReleaseCar(_car.EntityId, this);
            _car = null;
            _driveDone = false;
            _reverseUntil = -1;
            _driveStuck = 0;
        }

        /// <summary>Seated, plans the drive; on foot, walks to the car or gives it up after a while.</summary>
        private void ThinkDrive(double now)
        {
            if (_self.Seated)
            {
                // Seated: replan only when there is no path or its end has drifted more than 5
                // from _driveTo; a finished drive needs no plan.
                if (!_driveDone && (!_navigator.HasPath ||
                    Flat(_navigator.Destination - _driveTo).sqrMagnitude > 5f * 5f))
                    PlanDrive(now);
                return;
            }
            // Still on foot after BoardPatience: ignore this car for PutDownPatience and explore
            // instead, planning it in the same think.
            if (now - _boardSince > BoardPatience)
            {
                Ignore(_car, now, PutDownPatience);
                ReleaseCar();
                _goal = BotGoal.Explore;
                ThinkExplore(now);
                return;
            }
            Vector3 car = _car.transform.position;
            // Repath to the car when it has moved more than 3 from the path's end.
            if (!_navigator.HasPath || Flat(_navigator.Destination - car).sqrMagnitude > 3f * 3f)
                _navigator.SetDestination(_self.Position, car, now);
        }

        /// <summary>
        /// The route from the car, corner by corner. A corner hugging a wall is pushed away
        /// from it as far as the mesh allows, so the car doesn't cut into the wall.
        /// </summary>
        private void PlanDrive(double now)
        {
            // Plans from the car's position, not ours, and copies the corners so the interior ones
            // can be moved.
            _navigator.SetDestination(_car.transform.position, _driveTo, now);
            _driveCorner = 0;
            _driveCorners.Clear();
            IReadOnlyList<Vector3> corners = _navigator.Corners;
            for (int i = 0; i < corners.Count; i++)
            {
                Vector3 corner = corners[i];
                // The first and last corners stay where they are.
                if (i > 0 && i < corners.Count - 1)
                {
                    // turn is the outgoing direction minus the incoming one and points into the
                    // bend, so away points out of it. Heading north then east gives turn (1,0,-1),
                    // so the corner moves north-west, to the outside of the bend.
                    Vector3 inward = Flat(corner - corners[i - 1]).normalized;
                    Vector3 turn = Flat(corners[i + 1] - corner).normalized - inward;
                    // A straight or nearly straight corner has no bend to push away from.
                    if (turn.sqrMagnitude > 1e-3f)
                    {
                        Vector3 away = -turn.normalized;
                        // Tries 3, 2 and then 1; NavMesh.Raycast returns true when the mesh blocks
                        // the line, so the first clear step is kept, and the corner stays put if
                        // all are blocked.
                        for (float step = CornerClearance; step > 0.4f; step--)
                            if (!NavMesh.Raycast(corner, corner + away * step, out _, NavMesh.AllAreas))
                            {
                                corner += away * step;
                                break;
                            }
                    }
                }
                _driveCorners.Add(corner);
            }
        }

        /// <summary>
        /// Every tick while the goal is Drive: walk to the car and press Interact within 2.2 of it,
        /// wait briefly for a follower, brake and get out at the destination, and otherwise steer
        /// at DriveTarget with a throttle set by the turn ahead.
        /// </summary>
        private void ActDrive(double now, float dt, ref CharacterCommand command)
        {
            if (!_self.Seated)
            {
                Vector3 toDoor = Flat(_car.Position - _self.Position);
                if (toDoor.magnitude <= 2.2f)
                {
                    // a seat that filled up between planning and arriving isn't an order
                    if (_car.Driver != null || _car.Wrecked) { _nextThink = 0; return; }
                    FaceTowards(toDoor, dt);
                    command.InteractTarget = _car.EntityId;
                    command.Pressed |= CommandButtons.Interact;
                    // Boarding resets the stuck tracking: the first Stuck check comes a second
                    // later, and _driveLeft at MaxValue makes the first measurement count as
                    // progress.
                    _driveFrom = _car.transform.position;
                    _driveCheck = now + 1d;
                    _driveStuck = 0;
                    _driveLeft = float.MaxValue;
                    _seatedAt = now;
                    _driveProgressAt = now;
                    _nextThink = 0;
                }
                else Travel(now, dt, ref command, true);
                return;
            }
            // Seated but not yet this car's driver: nothing to do this tick.
            if (!Driving) return;
            // Holding Jump while waiting keeps the car still, and the progress timers keep moving
            // so the wait isn't read as being stuck.
            if (!_driveDone && WaitForFollower(now))
            {
                command.Move = Vector2.zero;
                command.Held |= CommandButtons.Jump;
                _driveFrom = _car.transform.position;
                _driveCheck = now + 1d;
                _driveProgressAt = now;
                return;
            }
            Vehicles.Car car = _car;
            Vector3 position = car.transform.position;
            float speed = car.Speed;
            // Once done, the drive stays done: each later tick brakes until the speed is at most
            // 1.5, then presses Interact to get out, and Think runs at once to move on.
            if (_driveDone || Flat(_driveTo - position).magnitude < DriveArrive)
            {
                _driveDone = true;
                // brake before stepping out
                if (Mathf.Abs(speed) > RoofRise) command.Held |= CommandButtons.Jump;
                else command.Pressed |= CommandButtons.Interact;
                _nextThink = 0;
                return;
            }
            // delta is the signed turn from the car's yaw to the target bearing; steering reaches
            // full lock at 25 degrees, so a 10-degree turn steers 0.4.
            Vector3 toTarget = Flat(DriveTarget(position, speed) - position);
            float delta = toTarget.sqrMagnitude > 0.0001f ? Mathf.DeltaAngle(car.Yaw, Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg) : 0f;
            float steer = Mathf.Clamp(delta / 25f, -1f, 1f);
            Scan(now);
            // The view turns half way toward the road ahead plus half the scan offset, at 40
            // percent of the profile's turn speed.
            _aim.TurnTowards(car.Yaw + delta * 0.5f + _scanOffset * 0.5f,
                             0f, _profile.TurnSpeed * 0.4f * dt, dt);
            // When Stuck starts a new reversal or progress has stalled too long, the drive ends if
            // DriveGiveUp reversals have piled up, progress stalled over DriveNoProgress, or the
            // car has sunk or run out of fuel.
            if (Stuck(now, position, delta) || now - _driveProgressAt > DriveNoProgress)
            {
                if (_driveStuck >= DriveGiveUp || now - _driveProgressAt > DriveNoProgress
                    || car.Drowned || car.Fuel <= 0f)
                {
                    // Marking done makes the next ticks brake and get out; KeepDriving then
                    // releases the car, which stays ignored for PutDownPatience.
                    _driveDone = true;
                    Ignore(car, now, PutDownPatience);
                    return;
                }
            }
            // During a reversal: full reverse, steering the way Stuck chose.
            if (now < _reverseUntil)
            {
                command.Move = new Vector2(_reverseSteer, -1f);
                return;
            }
            float turn = Mathf.Abs(delta);
            float cruise = turn > 60f ? TurnAboutSpeed
                         : turn > 20f ? BendSpeed : DriveSpeed;
            // The throttle holds speed near the cruise value: full below cruise - 1, -0.6 above
            // cruise + 2, and a light 0.15 in between, so at cruise 20 a speed of 19.5 gets 0.15.
            float throttle = speed < cruise - 1f ? 1f
                           : speed > cruise + 2f ? -0.6f : 0.15f;
            command.Move = new Vector2(steer, throttle);
        }

        /// <summary>
        /// Checked once a second: progress is measured toward where we're driving. A car that
        /// barely moved backs off for a moment, steering away from the turn it wanted.
        /// </summary>
        private bool Stuck(double now, Vector3 position, float angle)
        {
            // Measures at most once a second; _driveFrom is where the car stood at the previous
            // measure.
            if (now < _driveCheck) return false;
            float moved = Flat(position - _driveFrom).magnitude;
            _driveFrom = position;
            _driveCheck = now + 1d;
            float left = Flat(_driveTo - position).magnitude;
            // Progress means more than DriveProgress closer than the best distance so far; it
            // clears the stuck count.
            if (left < _driveLeft - DriveProgress)
            {
                _driveLeft = left;
                _driveProgressAt = now;
                _driveStuck = 0;
            }
            else if (left > _driveLeft + 50f)
            {
                // A rise of more than 50 in the remaining distance means a new destination: the
                // baseline moves, but the stuck count is kept.
                _driveLeft = left;
                _driveProgressAt = now;
            }
            // Moving at least 1 since the last check, or already reversing, isn't stuck.
            if (now < _reverseUntil || moved >= 1f) return false;
            _driveStuck++;
            _reverseUntil = now + ReverseTime;
            // Reverse steering opposes the wanted turn, so a wanted turn of 30 degrees steers -1
            // while backing; a nearly straight heading picks a side at random.
            _reverseSteer = Mathf.Abs(angle) > 5f ? -Mathf.Sign(angle)
                          : _random.Chance(0.5f) ? 1f : -1f;
            // Clearing the path makes the forced think replan from where the car now stands.
            _navigator.Clear();
            _nextThink = 0;
            return true;
        }

        /// <summary>
        /// Whether a point, relative to the car, falls inside the circles the car
        /// would cut turning at the given radius.
        /// </summary>
        public static bool InsideTurn(Vector3 offset, float yaw, float radius)
        {
            // ahead is the offset along the car's heading, and the second product is its sideways
            // part; the two turning circles sit radius to each side. With radius 5, a point 3
            // ahead and 5 to the side gives nearest 0 and 0 + 9 < 25, so it is inside.
            float sin = Mathf.Sin(yaw * Mathf.Deg2Rad);
            float cos = Mathf.Cos(yaw * Mathf.Deg2Rad);
            float ahead = offset.x * sin + offset.z * cos;
            float nearest = Mathf.Abs(offset.x * cos - offset.z * sin) - radius;
            return nearest * nearest + ahead * ahead < radius * radius;
        }

        /// <summary>
        /// Where to point the car right now: a point down the path, further ahead the faster
        /// we go. Corners we're past or can't turn into are skipped; a path that ends short
        /// of the target is replanned.
        /// </summary>
        private Vector3 DriveTarget(Vector3 position, float speed)
        {
            List<Vector3> corners = _driveCorners;
            // Without a plan, steer straight at the destination.
            if (!_navigator.HasPath || corners.Count == 0) return _driveTo;
            // Corners nearer than leeway count as passed; at speed 20 leeway is 7.
            float leeway = 3f + Mathf.Abs(speed) * 0.2f;
            // The turning radius at a speed of at most 5 decides which corners the car can't turn
            // into.
            float minimum = _car.Settings.TurningRadius(Mathf.Min(Mathf.Abs(speed), 5f));
            // Skips passed or unturnable corners, but never the last one.
            while (_driveCorner < corners.Count - 1)
            {
                Vector3 offset = Flat(corners[_driveCorner] - position);
                if (offset.magnitude >= leeway && !InsideTurn(offset, _car.Yaw, minimum)) break;
                _driveCorner++;
            }
            Vector3 ahead = Flat(corners[corners.Count - 1] - position);
            // The last corner is near or inside the turn while the plan ended more than
            // DriveArrive short of _driveTo: the plan is dropped so the forced think plans again,
            // and the car steers straight at the destination meanwhile.
            if (_driveCorner == corners.Count - 1 && (ahead.magnitude < leeway * 2f
                || InsideTurn(ahead, _car.Yaw, minimum)))
                if (Flat(corners[corners.Count - 1] - _driveTo).magnitude > DriveArrive)
                {
                    _navigator.Clear();                     // the plan ran out short: replan
                    _nextThink = 0;
                    return _driveTo;
                }
            // Looks ahead 4 plus half the speed along the remaining corners: at speed 20 that is
            // 14 along the path, possibly across several short legs.
            float reach = 4f + Mathf.Abs(speed) * 0.5f;
            Vector3 at = position;
            for (int i = _driveCorner; i < corners.Count; i++)
            {
                float leg = Flat(corners[i] - at).magnitude;
                if (leg >= reach) return at + (corners[i] - at) * (reach / leg);
                reach -= leg;
                at = corners[i];
            }
            return corners[corners.Count - 1];
        }

        /// <summary>The party member this bot is tethered to, if any.</summary>
        public SimCharacter Mate => FindMate();

        /// <summary>
        /// Whether this bot follows its mate: always behind a human, and between two bots only
        /// the one with the higher entity id follows.
        /// </summary>
        public bool Follows
        {
            get
            {
                SimCharacter mate = FindMate();
                // Between two bots the lower entity id leads, so only the one with the higher id
                // follows.
                return mate != null && (mate.CommandSource is not BotBrain || mate.EntityId < _self.EntityId);
            }
        }

        private bool HasLandingSpot => _hasLandingSpot;
        private Vector3 LandingSpot => _landingSpot;

        /// <summary>
        /// Our mate, or null when we have none. A failed search is only repeated once the
        /// match has more hittables than when it failed.
        /// </summary>
        private SimCharacter FindMate()
        {
            // Team 0 has no mates.
            if (_self == null || _self.TeamId == 0)
            {
                _mate = null;
                return null;
            }
            // The cached mate is kept while he is alive and still on our team.
            if (_mate != null && _mate.IsAlive && _mate.TeamId == _self.TeamId) return _mate;
            _mate = null;
            if (_match == null) return null;
            IReadOnlyList<IHittable> hittables = _match.Hittables;
            // A search that failed for this team isn't repeated until the match holds more
            // hittables than it did then.
            if (_mateGoneTeam == _self.TeamId && hittables.Count <= _mateGoneHittables) return null;
            SimCharacter mate = _self.FindTeamMate();
            _mate = mate != null && mate.IsAlive ? mate : null;
            if (_mate == null)
            {
                _mateGoneTeam = _self.TeamId;
                _mateGoneHittables = hittables.Count;
            }
            return _mate;
        }

        /// <summary>
        /// A human mate's team waypoint from the director, when there is one, replaces his position
        /// as the follow anchor; a bot mate's position is used as it is. Callers must have a mate,
        /// since _mate is read without a null check.
        /// </summary>
        private Vector3 Anchor()
        {
            if (_mate.CommandSource is not BotBrain && _director.TryGetWaypoint(_self.TeamId, out Vector3 waypoint))
                return waypoint;
            return _mate.Position;
        }

        private float AnchorDistance()
        {
            // No mate reads as distance 0, which the leash checks treat as already close.
            if (_mate == null) return 0f;
            return Flat(Anchor() - _self.Position).magnitude;
        }

        /// <summary>
        /// How much we want to close the distance to our mate, capped while fighting or in the storm.
        /// </summary>
        private float FollowScore(bool fightOn, bool inStorm)
        {
            if (_mate == null || _mate.Knocked) return 0f;
            float far = AnchorDistance();
            // A follower's pull grows by leash band: under 25 nothing, under 45 0.35, under 90
            // 0.7, beyond that 0.92. A leader only turns back, at 0.6, once beyond LeaderLeash.
            float score = Follows ? far < LeashNear ? 0f
                                  : far < LeashFar ? 0.35f
                                  : far < LeashLost ? 0.7f : 0.92f
                : far > LeaderLeash ? 0.6f : 0f;
            // During a fight or in the storm the pull is capped at 0.5, so a lost follower's 0.92
            // becomes 0.5.
            return fightOn || inStorm ? Mathf.Min(score, 0.5f) : score;
        }

        /// <summary>
        /// How much we want to revive a knocked mate. Gives up for a while when no progress
        /// is made, and notes a nearby threat so a wall can go up first.
        /// </summary>
        private float ReviveScore(BotSenses.Contact threat, bool dangerVisible, float threatDistance, double now)
        {
            if (_mate == null || !_mate.Knocked)
            {
                // No knocked mate: reset the per-knock wall attempt and any give-up.
                _reviveWallTried = false;
                _reviveGiveUpUntil = -1;
                return 0f;
            }
            if (now < _reviveGiveUpUntil) return 0f;
            float distance = Flat(_mate.Position - _self.Position).magnitude;
            // Progress restarts whenever Revive isn't the held goal, the revive is under way, or
            // we got more than 1 closer than our best.
            if (_goal != BotGoal.Revive || _self.Reviving || distance < _reviveClosest - 1f)
            {
                _reviveClosest = distance;
                _reviveProgressAt = now;
            }
            else if (now - _reviveProgressAt > RevivePatience)
            {
                // After RevivePatience seconds without progress, revive scores 0 for ReviveRetry
                // seconds.
                _reviveGiveUpUntil = now + ReviveRetry;
                return 0f;
            }
            IStorm storm = _match.Storm;
            // Low on health with the mate in the storm, the revive drops to 0.5 so stronger goals
            // can outscore it.
            if (storm != null && storm.Active && storm.IsOutside(_mate.Position) && _self.Vitals.Health < ReviveStormHealth)
                return 0.5f;
            // A standing threat sensed in the last 5 seconds is remembered so ActRevive can wall
            // it off before kneeling.
            _reviveThreatened = threat != null && !threat.Character.Knocked && now - threat.LastSensed < 5d;
            if (_reviveThreatened) _reviveThreat = threat.LastKnownPosition;
            // A visible danger within 30 gives 0.45; a danger further off, or being pressed by a
            // recent hit or a high threat, gives 0.8; otherwise 0.97.
            if (dangerVisible && threatDistance < 30f) return 0.45f;
            bool pressed = now - _hitAt < 2d || threat != null && threat.Threat > 1f;
            return dangerVisible || pressed ? 0.8f : 0.97f;
        }

        /// <summary>
        /// Whether the straight line to a target below us leads nowhere: no path of ours comes
        /// near it and the mesh doesn't connect the two. The answer is cached for a while.
        /// </summary>
        private bool CutOffFrom(Vector3 target, double now)
        {
            // Only a target below us can be cut off: unless we stand at least 1.5 above it, the
            // answer is false.
            if (_self.Position.y < target.y + RoofRise) return false;
            // The cached answer holds until its recheck time, as long as the target moved less
            // than CutOffMove.
            if (now < _cutOffCheck && Flat(target - _cutOffTarget).magnitude < CutOffMove) return _cutOff;
            // Cut off means our current path ends nowhere within 12 of the target and the
            // navigator finds no connection to it.
            _cutOff = !_navigator.LeadsNear(target, 12f) && !BotNavigator.Connected(_self.Position, target);
            _cutOffCheck = now + (_cutOff ? CutOffRecheck : ConnectedRecheck);
            _cutOffTarget = target;
            return _cutOff;
        }

        private void ThinkFollow(double now)
        {
            Vector3 anchor = Anchor();
            // Cut off from the anchor: the path is dropped, and ActFollow then walks the straight
            // line.
            if (CutOffFrom(anchor, now)) { _navigator.Clear(); return; }
            Vector3 toMate = Flat(anchor - _self.Position);
            // Once more than 6 away, aim 4 short of the anchor on the line from us, so we don't
            // stand on the mate.
            Vector3 standOff = toMate.magnitude > 6f ? anchor - toMate.normalized * 4f : anchor;
            // Repath when the path is missing (unless the last try found no way), older than
            // RepathInterval, ending over 6 from the stand-off point, or stuck 4 times; a failed
            // try sets _followNoWay.
            if ((!_navigator.HasPath && !_followNoWay) || now - _navigator.PathTime > RepathInterval
                || Flat(_navigator.Destination - standOff).magnitude > 6f || _navigator.StuckChecks >= 4)
                _followNoWay = !_navigator.SetDestination(_self.Position, standOff, now);
        }

        private void ActFollow(double now, float dt, ref CharacterCommand command)
        {
            // Sprint when over 15 from the anchor; walk straight at it only without a path and
            // when it isn't well above us.
            float far = AnchorDistance();
            Vector3 anchor = Anchor();
            Travel(now, dt, ref command, far > 15f,
                   !_navigator.HasPath && !UpAbove(anchor) ? anchor : default(Vector3?));
        }

        /// <summary>
        /// Used by ThinkExplore: a follower explores around its anchor instead of the map, and true
        /// means it handled the explore target. A GoTo order, or being the leader, skips it.
        /// </summary>
        private bool ExploreNearLeader(double now)
        {
            if (!Follows || _forcedExplore) return false;
            Vector3 anchor = Anchor();
            // Cut off above the anchor: explore straight to it.
            if (CutOffFrom(anchor, now))
            {
                _navigator.Clear();
                _explore = anchor;
                _hasExplore = true;
                _exploreStraight = true;    // nothing to plan: walk the last gap straight
                _exploreSince = now;
                return true;
            }
            // reached: within 3 of the point; moved: the anchor has drifted more than 15, which is
            // 0.6 of LeashNear, from it.
            bool reached = _hasExplore && Flat(_explore - _self.Position).magnitude < 3f;
            bool moved = !_hasExplore || Flat(_explore - anchor).magnitude > LeashNear * 0.6f;
            // A straight-walk target still valid for up to 15 seconds gets another path attempt
            // each think.
            if (_exploreStraight && !reached && !moved && !UpAbove(_explore)
                && now - _exploreSince <= 15d)
            {
                if (_navigator.SetDestination(_self.Position, _explore, now)) _exploreStraight = false;
                return true;
            }
            // Without a path a new point is picked, unless the last attempt found no way less than
            // 1.5 seconds ago.
            bool noWay = !_navigator.HasPath && (!_followNoWay || now - _exploreSince > 1.5);
            if (reached || moved || noWay || _navigator.StuckChecks >= 4 || now - _exploreSince > 15d)
            {
                // somewhere around the leader, not on his feet
                _explore = BotNavigator.RandomPoint(anchor, 10f, _random, out Vector3 point) ? point : anchor;
                _hasExplore = true;
                _exploreSince = now;
                // An unreachable point with the anchor above us marks no way; otherwise the
                // straight walk targets the anchor itself.
                bool found = _navigator.SetDestination(_self.Position, _explore, now);
                _followNoWay = !found && UpAbove(anchor);
                _exploreStraight = !found && !_followNoWay;
                if (_exploreStraight) _explore = anchor;
            }
            return true;
        }

        private void ThinkRevive(double now)
        {
            Vector3 mate = _mate.Position;
            // Cut off: the path is dropped so ActRevive walks straight.
            if (CutOffFrom(mate, now)) { _navigator.Clear(); return; }
            // During a straight walk set by ActRevive, no replanning.
            if (now < _reviveStraightUntil) return;
            // Repath each second, when the mate drifts over 2 from the path's end, or when the
            // path is gone unless the last attempt failed.
            if ((!_navigator.HasPath && !_reviveNoWay) || now - _navigator.PathTime > 1d
                || Flat(_navigator.Destination - mate).sqrMagnitude > 2f * 2f)
                _reviveNoWay = !_navigator.SetDestination(_self.Position, mate, now);
        }

        private void ActRevive(double now, float dt, ref CharacterCommand command)
        {
            SimCharacter mate = _mate;
            // The mate got up or is gone: think again right away.
            if (mate == null || !mate.Knocked) { _nextThink = 0; LookAround(now, dt); return; }
            Vector3 toMate = Flat(mate.Position - _self.Position);
            float distance = toMate.magnitude;
            // The path ends within 1.5 but we are still beyond ReviveReach and the mate isn't
            // above us: the path stops short, so walk straight for 2 seconds.
            bool arrived = _navigator.HasPath && _navigator.RemainingDistance(_self.Position) < RoofRise;
            if (arrived && distance > ReviveReach && !UpAbove(mate.Position))
            {
                _navigator.Clear();
                _reviveStraightUntil = now + 2;
            }
            // Not yet in place (within ReviveReach, at the path's end, or after a stalled straight
            // walk) or not within the match's interaction reach: keep travelling.
            if (!(distance <= ReviveReach || arrived || _straightStuck > 0)
                || !MatchSimulation.InReach(_self.Position, mate.Position))
            {
                bool walkStraight = !_navigator.HasPath && !UpAbove(mate.Position);
                Travel(now, dt, ref command, distance > 6f, walkStraight ? mate.Position : default(Vector3?));
                return;
            }
            // a wall toward the threat before kneeling, once per knock
            if (_reviveThreatened && !_reviveWallTried && !_self.Reviving)
            {
                _reviveWallTried = true;
                Vector3 toThreat = Flat(_reviveThreat - _self.Position);
                if (toThreat.sqrMagnitude > 3f * 3f
                    && TryStartBuild(BuildPieceKind.Wall, Mathf.Atan2(toThreat.x, toThreat.z) * Mathf.Rad2Deg, now))
                    return;
            }
            // Act clears Held each tick, so Interact is held again on every tick the revive goes
            // on.
            FaceTowards(toMate, dt);
            command.InteractTarget = mate.EntityId;
            command.Held |= CommandButtons.Interact;
        }

        /// <summary>
        /// Raised when we are knocked: drops the path, target, tracking, any build and both vehicle
        /// claims, and makes the first knocked think immediate.
        /// </summary>
        private void OnKnockedDown(SimCharacter character, KnockEvent knock)
        {
            _navigator.Clear();
            _target = null;
            _tracking = false;
            _buildUntil = -1;
            _knockedThink = 0;
            _knockedFleeing = false;
            ReleaseCar();
            ReleaseZipline();
        }

        /// <summary>
        /// After a revive, stand still for the get-up time, then think afresh from Explore.
        /// </summary>
        private void OnRevivedByMate(SimCharacter character, ReviveEvent revive)
        {
            _navigator.Clear();
            _goal = BotGoal.Explore;
            _nextThink = 0;
            _gettingUpUntil = Now + SimCharacter.GetUpSeconds;
        }

        /// <summary>
        /// While getting up: no moves or actions, only looking around; returns whether it filled
        /// the command.
        /// </summary>
        private bool GettingUpNow(double now, float dt, ref CharacterCommand command)
        {
            if (now >= _gettingUpUntil) return false;
            command.Move = Vector2.zero;
            command.Held = CommandButtons.None;
            command.SelectSlot = 0;
            command.CycleSlot = 0;
            command.InteractTarget = 0;
            LookAround(now, dt);
            command.LookYaw = _aim.Yaw;
            command.LookPitch = _aim.Pitch;
            return true;
        }

        /// <summary>
        /// Knocked: every tick clears actions, and every half second, on its own clock, it
        /// refreshes senses and chooses between staying by a mate in reach, crawling away from a
        /// threat, crawling to a standing mate, or staying put.
        /// </summary>
        private void ActKnocked(double now, float dt, ref CharacterCommand command)
        {
            command.Move = Vector2.zero;
            command.Held = CommandButtons.None;
            command.SelectSlot = 0;
            command.CycleSlot = 0;
            command.InteractTarget = 0;
            command.HasAimOrigin = false;
            command.ViewTick = 0;

            if (now >= _knockedThink)
            {
                // Think doesn't run while knocked, so memory and sight are updated here.
                _knockedThink = now + 0.5;
                _senses.Forget(now, _profile.MemoryTime, 0.5f);
                _senses.Look(_self, _profile, _match, _aim.Yaw, now);
                SimCharacter mate = FindMate();
                BotSenses.Contact threat = PickThreat();
                // A knocked mate can't revive us.
                bool mateStanding = mate != null && mate.IsStanding;
                float mateDistance = mateStanding ? Flat(mate.Position - _self.Position).magnitude : float.MaxValue;
                float threatDistance = threat != null ? Flat(threat.LastKnownPosition - _self.Position).magnitude : float.MaxValue;
                bool danger = threat != null && threat.Visible && !threat.Character.Knocked
                           && threatDistance < 25f;

                // A standing mate is close enough to revive us: stop and wait.
                if (mateStanding && MatchSimulation.InReach(mate.Position, _self.Position))
                {
                    _knockedFleeing = false;
                    _navigator.Clear();
                }
                else if (danger && (threatDistance < mateDistance || mateDistance > LeashFar))
                {
                    // crawl away from the threat rather than toward a mate further off
                    if (!_knockedFleeing) _navigator.Clear();
                    // Chosen when a danger within 25 is nearer than the mate or the mate is beyond
                    // LeashFar; a fresh flee path is planned only when none exists or the crawl
                    // keeps sticking.
                    _knockedFleeing = true;
                    _fleeFrom = threat.LastKnownPosition;
                    if (!_navigator.HasPath || _navigator.StuckChecks >= 3) ThinkFlee(threat, now);
                }
                else if (mateStanding)
                {
                    // Switching from fleeing to the mate drops the flee path.
                    if (_knockedFleeing) _navigator.Clear();
                    _knockedFleeing = false;
                    if (!_navigator.HasPath || Flat(_navigator.Destination - mate.Position).sqrMagnitude > 2f * 2f)
                        _navigator.SetDestination(_self.Position, mate.Position, now);
                }
                else
                {
                    _knockedFleeing = false;
                    _navigator.Clear();
                }
            }

            if (_navigator.HasPath) Travel(now, dt, ref command, false);
            else LookAround(now, dt);
            command.LookYaw = _aim.Yaw;
            command.LookPitch = _aim.Pitch;
        }

        /// <summary>
        /// A follower lands beside its mate: on the mate's own landing spot when he is a bot,
        /// otherwise ahead of where he is heading, offset to one side.
        /// </summary>
        private bool FollowDrop(double now, ref CharacterCommand command, out Vector3 spot)
        {
            spot = default;
            if (!Follows) return false;
            SimCharacter mate = _mate;
            // Side offset of 6: to the right of the mate's heading for even ids and to the left
            // for odd ones; a mate with no flat velocity gives no offset.
            Vector3 wide = Quaternion.Euler(0f, _self.EntityId % 2 == 0 ? 90f : -90f, 0f)
                         * Flat(mate.Current.Velocity).normalized * 6f;
            if (mate.CommandSource is BotBrain theirs && theirs.HasLandingSpot)
                spot = theirs.LandingSpot + wide;
            else
            {
                // A human mate: two seconds ahead along his flat velocity, at our own height while
                // he is still in the air and at his otherwise.
                spot = mate.Position + Flat(mate.Current.Velocity) * 2f + wide;
                bool dropping = mate.Motor.Mode is MoveMode.Riding or MoveMode.Skydiving or MoveMode.Gliding;
                spot.y = dropping ? _self.Position.y : mate.Position.y;
            }
            // Both aboard: stay. Once the mate has jumped, one jump is scheduled 0.2 to 0.9
            // seconds later.
            if (_self.Motor.Mode == MoveMode.Riding)
            {
                if (mate.Motor.Mode == MoveMode.Riding) return true;
                if (!_followJump)
                {
                    _followJump = true;
                    _jumpAt = now + _random.Range(0.2f, 0.9f);
                }
            }
            return true;
        }

        private void ThinkRide(double now)
        {
            SimCharacter mate = _mate;
            // Only on foot, and only while the mate sits in a car.
            if (_self.Seated || mate.Vehicle is not Vehicles.Car car) return;
            Vector3 door = car.Position;
            // Repath to the car each second, or when it has moved more than 3.
            if (!_navigator.HasPath || Flat(_navigator.Destination - door).sqrMagnitude > 3f * 3f || now - _navigator.PathTime > 1d)
                _navigator.SetDestination(_self.Position, door, now);
        }

        private void ActRide(double now, float dt, ref CharacterCommand command)
        {
            // The mate left the car: rethink.
            if (_mate == null || _mate.Vehicle is not Vehicles.Car car) { _nextThink = 0; return; }
            // Seated as passenger: just look around.
            if (_self.Seated) { LookAround(now, dt); return; }

            Vector3 toDoor = Flat(car.Position - _self.Position);
            // Within 2.2 of the car, press Interact on it, as ActDrive does.
            if (toDoor.magnitude <= 2.2f)
            {
                FaceTowards(toDoor, dt);
                command.InteractTarget = car.EntityId;
                command.Pressed |= CommandButtons.Interact;
                _nextThink = 0;
                return;
            }
            // Walk straight at the car when there is no path.
            Travel(now, dt, ref command, true, _navigator.HasPath ? default(Vector3?) : car.Position);
        }

        /// <summary>
        /// Riding along in the car our mate drives, when we follow him and aren't under fire.
        /// </summary>
        private float RideScore(bool attacked)
        {
            Vehicles.Car car;
            // Only a follower not under attack whose mate drives an unwrecked car.
            if (!attacked && Follows && _mate.Seated && _mate.Vehicle is Vehicles.Car theirs && theirs.Driver == _mate && !theirs.Wrecked)
                car = theirs;
            else
                return 0f;
            // Already aboard holds at 0.95; being in another vehicle, or a car that isn't
            // available, gives 0; otherwise 0.9 within RideReach.
            if (ReferenceEquals(_self.Vehicle, car)) return 0.95f;
            if (_self.Vehicle != null || !car.IsAvailable) return 0f;
            return Flat(car.Position - _self.Position).magnitude < RideReach ? 0.9f : 0f;
        }

        /// <summary>
        /// A driver waits a little for a following bot that is close by to get in.
        /// </summary>
        private bool WaitForFollower(double now)
        {
            SimCharacter mate = FindMate();
            // Only a leading driver waits, for a standing bot follower not yet aboard, within
            // RideWait seconds of boarding and RideReach of us.
            if (mate == null || Follows || mate.CommandSource is not BotBrain || !mate.IsStanding || now - _seatedAt > RideWait)
                return false;
            if (ReferenceEquals(mate.Vehicle, _car)) return false;
            return Flat(mate.Position - _self.Position).magnitude < RideReach;
        }

        /// <summary>
        /// Clears the cached mate, the failed-search memory, and the knocked, revive and follow
        /// flags, so team logic after a respawn starts fresh.
        /// </summary>
        private void ForgetTeam()
        {
            _mate = null;
            _mateGoneTeam = 0;
            _mateGoneHittables = 0;
            _followJump = false;
            _knockedThink = 0;
            _knockedFleeing = false;
            _reviveThreatened = false;
            _reviveWallTried = false;
            _cutOffCheck = -1;
            _cutOff = false;
            _followNoWay = false;
            _reviveNoWay = false;
            _reviveClosest = float.PositiveInfinity;
            _reviveGiveUpUntil = -1;
            _reviveStraightUntil = -1;
            _gettingUpUntil = -1;
        }

        /// <summary>
        /// Loot the follower leaves alone because it would take it too far from its mate.
        /// </summary>
        private bool LeftForMate(IInteractable loot)
        {
            if (_mate == null || !Follows) return false;
            // A human mate gets first pick of loot within 6 of him.
            if (_mate.CommandSource is not BotBrain
                && Flat(loot.Position - _mate.Position).sqrMagnitude < 6f * 6f)
                return true;
            // Loot more than LeashFar from the anchor would take us too far.
            return Flat(loot.Position - Anchor()).magnitude > LeashFar;
        }

        /// <summary>
        /// Enemies our bot mate currently sees become known to us as well, while we are near him.
        /// </summary>
        private void ShareContacts(double now)
        {
            // Only a bot mate has senses to read.
            if (_mate == null || _mate.CommandSource is not BotBrain theirs) return;
            if (Flat(_mate.Position - _self.Position).magnitude > ShareRange) return;
            IReadOnlyList<BotSenses.Contact> contacts = theirs.Senses.Contacts;
            for (int i = 0; i < contacts.Count; i++)
            {
                BotSenses.Contact contact = contacts[i];
                // Only contacts he sees now, alive, not us and not on our team, are passed on as
                // heard at their last known position.
                if (!contact.Visible || contact.Character == _self || !contact.Character.IsAlive)
                    continue;
                if (_self.IsTeamMateOf(contact.Character)) continue;
                _senses.Hear(contact.Character, contact.LastKnownPosition, now);
            }
        }

        /// <summary>
        /// Whoever hits our mate, or is hit by him, becomes known to us while we are near him.
        /// </summary>
        private void OnMateDamage(in DamageEvent damage)
        {
            SimCharacter mate = _mate;
            if (mate == null || !_self.IsStanding || Flat(mate.Position - _self.Position).magnitude > ShareRange) return;
            // The other party: the attacker when the mate was hit, the target when the mate hit; 0
            // when the mate took no part.
            int other = damage.TargetId == mate.EntityId ? damage.InstigatorId
                      : damage.InstigatorId == mate.EntityId ? damage.TargetId : 0;
            if (other == 0 || other == _self.EntityId || !_match.TryGet(other, out SimCharacter attacker)) return;
            if (attacker == mate || _self.IsTeamMateOf(attacker) || !attacker.IsAlive) return;
            // An enemy we didn't know forces a think on the next tick.
            bool known = _senses.Find(other) != null;
            _senses.Hear(attacker, attacker.Current.Position, Now);
            if (!known) _nextThink = 0;
        }

        /// <summary>
        /// An enemy reported to us from outside; acted on at the next tick.
        /// </summary>
        public void Spotted(SimCharacter enemy)
        {
            // Ignored for teammates and while we aren't standing; otherwise heard at his current
            // position and a think is forced.
            if (enemy == null || _self.IsTeamMateOf(enemy) || !_self.IsStanding) return;
            _senses.Hear(enemy, enemy.Current.Position, Now);
            _nextThink = 0;
        }

        /// <summary>
        /// A knocked enemy is worth finishing, unless a standing teammate of his is in sight.
        /// </summary>
        private float KnockedTargetBonus(BotSenses.Contact contact)
        {
            if (!contact.Character.Knocked) return 0f;
            IReadOnlyList<BotSenses.Contact> others = _senses.Contacts;
            for (int i = 0; i < others.Count; i++)
            {
                BotSenses.Contact seeing = others[i];
                // A visible, standing contact on the knocked enemy's own team, with team 0
                // counting as no team, means finishing him is covered: -80.
                if (ReferenceEquals(seeing, contact) || !seeing.Visible || !seeing.Character.IsStanding
                    || seeing.Character.TeamId == 0 || seeing.Character.TeamId != contact.Character.TeamId)
                    continue;
                return -80f;
            }
            // Otherwise up to 10 at full aggression.
            return 10f * _profile.Aggression;
        }

        /// <summary>
        /// Whether our mate stands in the line of fire, or inside the blast of an explosive.
        /// </summary>
        private bool MateInTheWay(Vector3 eye, Vector3 body, Vector3 aimPoint, WeaponDefinition weapon)
        {
            if (_mate == null || !_mate.IsAlive) return false;
            CharacterSnapshot snapshot = _mate.Current;
            Vector3 mate = BodyPoint(in snapshot);
            if (weapon != null && weapon.ExplosionRadius > 0f)
            {
                // Explosives: the mate within the blast radius plus 1.5 of the target's body, or
                // of the ground point under the aim, is in the way.
                float blast = weapon.ExplosionRadius + RoofRise;
                Vector3 ground = new Vector3(aimPoint.x, body.y, aimPoint.z);
                if ((mate - body).magnitude < blast || (mate - ground).magnitude < blast) return true;
            }
            // Otherwise the line from our eye to the target's body: the mate's projection must
            // fall between us and 1 past the target.
            Vector3 toAim = body - eye;
            float range = toAim.magnitude;
            if (range < 0.01f) return false;
            Vector3 direction = toAim / range;
            float along = Vector3.Dot(mate - eye, direction);
            if (along < 0f || along > range + 1f) return false;
            // Pellet weapons widen the line by their hip spread: 5 degrees at 10 along adds about
            // 0.87.
            float widening = weapon != null && weapon.Pellets > 1 ? along * Mathf.Tan(weapon.HipSpread * Mathf.Deg2Rad) : 0f;
            // In the way when the mate's body point lies within 0.9 plus that widening of the
            // line.
            return (mate - (eye + direction * along)).magnitude < 0.9f + widening;
        }

        /// <summary>The middle of a character's body for its stance.</summary>
        private static Vector3 BodyPoint(in CharacterSnapshot s)
            => s.Position + Vector3.up * (CharacterHitboxes.Crawling(in s) ? CharacterHitboxes.CrawlBodyHeight : s.Crouched ? 0.8f : 1.15f);

        /// <summary>Whether a target is well above us: higher than a step and steeper than a slope.</summary>
        private bool UpAbove(Vector3 target)
        {
            // Needs both a rise over 1.5 and a slope steeper than 1 in 2: 2 up at 3 away is above
            // us, 2 up at 6 away isn't.
            float rise = target.y - _self.Position.y;
            return rise > RoofRise && rise > Flat(target - _self.Position).magnitude * 0.5f;
        }

        public ZiplineStation Zipline => _zipline;

        /// <summary>
        /// Claims a zipline when the trip is long and riding it saves enough of the walk.
        /// </summary>
        private void TakeAZipline(double now)
        {
            // Not with a car claimed or while in a vehicle, and not while exploring without a
            // planned target.
            if (_zipline != null || _car != null || _self.Vehicle != null
                || _goal == BotGoal.Explore && (!_hasExplore || _exploreStraight)) return;
            Vector3 from = _self.Position;
            Vector3 to = _goal == BotGoal.Rotate ? _rotateTarget
                       : _goal == BotGoal.Follow && _mate != null ? Anchor() : _explore;
            float trip = Flat(to - from).magnitude;
            if (trip < ZiplineTrip) return;
            ZiplineStation best = null;
            float bestSaving = ZiplineSaving;
            IReadOnlyList<ZiplineStation> stations = ZiplineStation.Active;
            for (int i = 0; i < stations.Count; i++)
            {
                ZiplineStation station = stations[i];
                if (station.Match != _match || !station.IsAvailable || station.Other == null) continue;
                Vector3 at = station.Position;
                float walk = Flat(at - from).magnitude;
                // Stations within ZiplineReach that are no more than 8 above or below us.
                if (walk > ZiplineReach || Mathf.Abs(at.y - from.y) > 8f) continue;
                if (_ignoredUntil.TryGetValue(station.EntityId, out double ignored) && now < ignored) continue;
                // Saving is the trip minus the walk to the station and the walk left from the far
                // end: a 300 trip with a 30 walk and 100 left saves 170, which beats 120.
                float saving = trip - walk - Flat(to - station.Other.Position).magnitude;
                if (saving <= bestSaving) continue;
                bestSaving = saving;
                best = station;
            }
            if (best == null) return;
            _zipline = best;
            _ziplineTo = to;
            _ziplineSince = now;
            _ziplineRidden = false;
            _goal = BotGoal.Zipline;
            // Claims at once, as TakeACar does; the goal stays Zipline while KeepZiplining allows
            // it.
            _navigator.SetDestination(from, best.Position, now);
        }

        private bool KeepZiplining(BotGoal best, double now)
        {
            if (_zipline == null) return false;
            // After the ride, continue on foot toward the trip's original end.
            if (_ziplineRidden)
            {
                Vector3 to = _ziplineTo;
                ReleaseZipline();
                _explore = to;
                _hasExplore = true;
                _exploreStraight = false;
                _exploreSince = now;
                return false;
            }
            bool wants = best is BotGoal.Explore or BotGoal.Rotate or BotGoal.Follow;
            // A winning goal that isn't travel, a taken station, or ZiplinePatience seconds
            // without boarding drop the claim; only the timeout also ignores the station.
            if (!wants || !_zipline.IsAvailable || now - _ziplineSince > ZiplinePatience)
            {
                if (now - _ziplineSince > ZiplinePatience) Ignore(_zipline, now, PutDownPatience);
                ReleaseZipline();
                return false;
            }
            return true;
        }

        private void ReleaseZipline()
        {
            _zipline = null;
            _ziplineRidden = false;
        }

        private void ThinkZipline(double now)
        {
            // Repath when there is no path or it ends more than 2 from the station.
            if (!_navigator.HasPath || Flat(_navigator.Destination - _zipline.Position).sqrMagnitude > 2f * 2f)
                _navigator.SetDestination(_self.Position, _zipline.Position, now);
        }

        private void ActZipline(double now, float dt, ref CharacterCommand command)
        {
            Vector3 toStation = Flat(_zipline.Position - _self.Position);
            if (toStation.magnitude <= 2f)
            {
                // Within 2 on the flat, face the far end of the line.
                FaceTowards(Flat(_zipline.Other.Position - _self.Position), dt);
                // Still more than 2.5 away counting height: keep stepping toward it.
                if ((_zipline.Position - _self.Position).sqrMagnitude > 2.5f * 2.5f)
                {
                    Move(toStation, ref command, false);
                    return;
                }
                // Pressing Interact on the station gets on; the forced think follows the change.
                command.InteractTarget = _zipline.EntityId;
                command.Pressed |= CommandButtons.Interact;
                _nextThink = 0;
                return;
            }
            Travel(now, dt, ref command, true);
        }

        /// <summary>On the line: hands off, the ride carries us.</summary>
        private void HangOn(ref CharacterCommand command)
        {
            // Marks the ride as taken so KeepZiplining sends us on afterwards; all input is
            // cleared and a think is forced for when we get off.
            _ziplineRidden = true;
            command.Move = Vector2.zero;
            command.Held = CommandButtons.None;
            command.Pressed = CommandButtons.None;
            command.InteractTarget = 0;
            command.LookYaw = _aim.Yaw;
            command.LookPitch = _aim.Pitch;
            _navigator.Clear();
            _nextThink = 0;
        }

        private void ThinkFlee(BotSenses.Contact threat, double now)
        {
            if (threat == null) return;
            _fleeFrom = threat.LastKnownPosition;
            bool arrived = _navigator.HasPath && _navigator.RemainingDistance(_self.Position) < 2f;
            // An unfinished flee path that isn't stuck is kept.
            if (_navigator.HasPath && !arrived && _navigator.StuckChecks < 3) return;
            Vector3 away = Flat(_self.Position - _fleeFrom);
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // A point about 30 away, within 40 degrees either side of straight away from the
            // threat, snapped within 8 onto the mesh; no new path if none is found.
            if (BotNavigator.RandomPoint(_self.Position + Quaternion.Euler(0f, _random.Range(-40f, 40f), 0f) * away * 30f, 8f, _random, out Vector3 point))
                _navigator.SetDestination(_self.Position, point, now);
        }

        private void ActDrop(double now, float dt, ref CharacterCommand command)
        {
            command.Move = Vector2.zero;
            command.Held = CommandButtons.None;
            command.SelectSlot = 0;
            command.CycleSlot = 0;
            command.InteractTarget = 0;
            command.HasAimOrigin = false;
            command.ViewTick = 0;
            // The flag makes FillCommand call Landed on the first tick we are neither in the air
            // nor hanging.
            _dropping = true;
            bool follow = FollowDrop(now, ref command, out Vector3 followed);
            if (follow)
            {
                // A follower rolls its opening height once per drop but takes a fresh spot beside
                // its mate every tick.
                if (!_hasLandingSpot) _openHeight = _random.Range(MinOpenHeight, MaxOpenHeight);
                _hasLandingSpot = true;
                _landingSpot = followed;
            }
            if (!_hasLandingSpot) ChooseLandingSpot();
            CharacterMotor motor = _self.Motor;
            Vector3 toTarget = Flat(_landingSpot - _self.Position);
            float distance = toTarget.magnitude;

            // Aboard: choose when to jump.
            if (motor.Mode == MoveMode.Riding)
            {
                IRideable vessel = _self.Vehicle;
                if (vessel != null && follow)
                {
                    // A follower jumps at the time FollowDrop set, once the doors are open.
                    if (_followJump && now >= _jumpAt && vessel.DoorsOpen(now))
                        command.Pressed |= CommandButtons.Jump;
                    _aim.TurnTowards(vessel.Yaw, 0f, 360f, dt);
                }
                else if (vessel != null)
                {
                    // jump when the landing spot is about abreast of us
                    if (_jumpAt < 0)
                    {
                        // Time until the spot is abreast: its distance ahead along the flight line
                        // over the speed, plus -2.5 to 1.5 seconds of jitter; 400 ahead at 50 is 8
                        // seconds before jitter.
                        Vector3 velocity = Flat(vessel.Velocity);
                        float speed = Mathf.Max(1f, velocity.magnitude);
                        float ahead = Vector3.Dot(Flat(_landingSpot - vessel.SeatPosition(_self, now)), velocity / speed);
                        _jumpAt = now + Mathf.Max(0f, ahead / speed) + _random.Range(-2.5f, 1.5f);
                    }
                    if (now >= _jumpAt && vessel.DoorsOpen(now))
                        command.Pressed |= CommandButtons.Jump;
                    _aim.TurnTowards(vessel.Yaw, 0f, 360f, dt);
                }
            }
            else
            {
                // Falling: face and move toward the spot, with the view tilted -10 by default.
                float height = motor.HeightAboveGround;
                float tilt = -10f;

                // Skydiving opens at the rolled height or once the spot lies beyond what the fall
                // can still reach; closer than 0.45 of the height it tilts down to -70. Gliding
                // more than 60 above the opening height with the spot within 0.35 of the height,
                // Jump is pressed again.
                if (motor.Mode == MoveMode.Skydiving)
                {
                    // open at our height, or once the spot is out of reach of the fall
                    if (height <= _openHeight || distance > FallReach(height))
                        command.Pressed |= CommandButtons.Jump;
                    else if (distance < height * 0.45f) tilt = -70f;
                }
                else if (motor.Mode == MoveMode.Gliding && height > _openHeight + 60f
                         && distance < height * 0.35f)
                    command.Pressed |= CommandButtons.Jump;

                float lookYaw = distance > 1f ? Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg : _aim.Yaw;
                _aim.TurnTowards(lookYaw, tilt, _profile.TurnSpeed * dt, dt);
                // Moves toward the spot until within 4.
                if (distance > 4f) Move(toTarget / distance, ref command, false);
            }
            command.LookYaw = _aim.Yaw;
            command.LookPitch = _aim.Pitch;
        }

        /// <summary>The part of the fall's reach a landing spot may use, with some to spare.</summary>
        private float DropReach(float height)
            => 0.8f * FallReach(height);

        /// <summary>
        /// How far a fall from this height carries: skydiving down to the opening height,
        /// then gliding the rest.
        /// </summary>
        private float FallReach(float height)
        {
            // No movement settings: unlimited reach.
            MovementSettings movement = _self.Movement;
            if (movement == null) return float.MaxValue;
            float open = _openHeight;
            // Each part carries height times horizontal speed over sink speed: height 200 and
            // opening 100 with track speed 20 over fall speed 40 gives 50, and glider speed 12
            // over sink 4 gives 300, for 350.
            float dive = Mathf.Max(0f, height - open) * movement.SkydiveTrackSpeed / Mathf.Max(1f, movement.TrackFallSpeed);
            float glide = Mathf.Min(height, open) * movement.GliderSpeed / Mathf.Max(1f, movement.GliderSinkSpeed);
            return dive + glide;
        }

        /// <summary>
        /// A weighted pick among the points of interest; aboard, only among those within
        /// reach of the flight line, unless none is.
        /// </summary>
        private void ChooseLandingSpot()
        {
            _hasLandingSpot = true;
            // The opening height is rolled with the spot, so DropReach below uses this drop's
            // value.
            _openHeight = _random.Range(MinOpenHeight, MaxOpenHeight);
            IReadOnlyList<Vector3> points = _director.PointsOfInterest;
            // No points of interest: land where we are.
            if (points.Count == 0) { _landingSpot = _self.Position; return; }
            bool aboard = _self.Motor.Mode == MoveMode.Riding && _self.Vehicle != null;
            Vector3 lineStart = Vector3.zero, lineDirection = Vector3.zero;
            float reach = float.MaxValue;
            if (aboard)
            {
                IRideable vessel = _self.Vehicle;
                lineStart = vessel.SeatPosition(_self, Now);
                lineDirection = Flat(vessel.Velocity).normalized;
                // Reach is worked out from the seat's height.
                reach = DropReach(lineStart.y);
            }
            float Weight(int i)
            {
                // A point keeps its weight only when its sideways distance from the flight line is
                // within reach; a flight without flat velocity uses plain weights.
                if (!aboard || lineDirection == Vector3.zero) return _director.Weight(i);
                Vector3 offset = Flat(points[i] - lineStart);
                return Mathf.Abs(offset.x * lineDirection.z - offset.z * lineDirection.x) <= reach
                    ? _director.Weight(i) : 0f;
            }
            float total = 0f;
            for (int i = 0; i < points.Count; i++) total += Weight(i);
            // Setting aboard to false makes Weight return plain weights for the recount.
            if (total <= 0f) // nowhere along the line in reach
            {
                aboard = false;
                for (int i = 0; i < points.Count; i++) total += Weight(i);
            }
            // Weighted pick: weights are subtracted until the roll is spent; zero-weight points
            // can't be chosen, and the last point stands in if rounding leaves the roll unspent.
            float pick = _random.Range(0f, total);
            Vector3 chosen = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                pick -= Weight(i);
                if (pick <= 0f && Weight(i) > 0f) { chosen = points[i]; break; }
            }
            // Scatter of up to 25, so bots picking the same point spread out.
            Vector2 scatter = _random.InsideUnitCircle() * 25f;
            _landingSpot = chosen + new Vector3(scatter.x, 0f, scatter.y);
        }

        private void Landed(double now)
        {
            // First grounded tick after a drop: explore toward the landing spot, forget the cached
            // cut-off answer, level the view, and think now.
            _dropping = false;
            _cutOffCheck = -1;
            _explore = _landingSpot;
            _hasExplore = true;
            _exploreSince = now;
            _navigator.Clear();
            _exploreStraight = !_navigator.SetDestination(_self.Position, _explore, now);
            _aim.Reset(_aim.Yaw, 0f);
            _nextThink = 0;
        }

        /// <summary>
        /// How urgently to move into the next circle: how much time would be left if we ran
        /// there now, against a margin of our own.
        /// </summary>
        private float RotateScore(double now)
        {
            IStorm storm = _match.Storm;
            if (storm == null || !storm.Active) return 0f;
            // The margin is rolled between 15 and 45 seconds on first use.
            if (_stormMargin < 0f) _stormMargin = _random.Range(15f, 45f);
            Vector3 position = _self.Position;
            // Already outside the storm: 0.95.
            if (storm.IsOutside(position)) return 0.95f;
            // needed is how far we stand outside the next circle; inside it there is no need to
            // move.
            float needed = StormExtensions.DistanceOutside(position, storm.NextCenter, storm.NextRadius);
            if (needed <= 0f) return 0f;
            double arrival = StormArrival(storm, needed, now);
            // spareTime is the seconds to spare if we ran in now. For example, arrival in 60 s and
            // 40 m to run at 8 m/s leaves 55 s.
            double spareTime = arrival - now - needed / _self.Movement.RunSpeed;
            // With margin 30: spare 70 gives 0, spare 55 gives 0.45, spare 20 gives 0.85.
            if (spareTime >= _stormMargin) return spareTime < _stormMargin * 2f ? 0.45f : 0f;
            return 0.85f;
        }

        /// <summary>
        /// The moment the shrinking circle reaches a point this far outside the next one.
        /// </summary>
        private static double StormArrival(IStorm storm, float needed, double now)
        {
            // The shrink runs from now if under way, else from the stage end, until ShrinkEndTime,
            // and is treated as linear. Radius 300 to 100 covers 200, so a point 50 outside the
            // next circle is reached after (200 - 50) / 200 = 0.75 of the span.
            double begin = storm.Shrinking ? now : storm.StageEndTime;
            double span = storm.ShrinkEndTime - begin;
            float traveled = storm.Radius - storm.NextRadius;
            // No shrink left to cover, or no time left: the shrink's end time.
            return traveled <= 0.01f || span <= 0 ? storm.ShrinkEndTime
                : begin + span * Mathf.Clamp01((traveled - needed) / traveled);
        }

        /// <summary>
        /// A point six-tenths of the way from the next circle's centre toward us.
        /// </summary>
        private Vector3 RotateTarget()
        {
            IStorm storm = _match.Storm;
            Vector3 center = storm.NextCenter;
            Vector3 fromCenter = Flat(_self.Position - center);
            // Placed at 0.6 of the next radius from the centre on our side; standing on the
            // centre, the +z direction is used.
            Vector3 target = center + (fromCenter.sqrMagnitude > 1f ? fromCenter.normalized : Vector3.forward) * (storm.NextRadius * 0.6f);
            // Height from the terrain or a ground ray, falling back to ours.
            target.y = GroundHeight(target, _self.Position.y);
            return target;
        }

        private void ThinkRotate(double now)
        {
            IStorm storm = _match.Storm;
            _rotateTarget = RotateTarget();
            Vector3 target = _rotateTarget;
            // The wander radius grows 10, 30, 50 with each give-up, capped at 30 percent of the
            // next radius but never under 1.
            float wander = Mathf.Min(10f * (1 + 2 * _rotateGiveUps), Mathf.Max(storm.NextRadius * 0.3f, 1f));
            // Getting close to the target clears the give-ups.
            if (Flat(_self.Position - target).magnitude < wander + 5f) _rotateGiveUps = 0;
            // A path ending near the target that isn't stuck is kept.
            if (_navigator.HasPath && Flat(_navigator.Destination - target).magnitude < wander + 5f
                && _navigator.StuckChecks < 4) return;
            // A random mesh point around the target, or the target itself when none is found.
            if (!BotNavigator.RandomPoint(target, wander, _random, out Vector3 point)) point = target;
            _navigator.SetDestination(_self.Position, point, now);
        }

        /// <summary>
        /// A fight between two low-detail bots, settled by rolls instead of simulated shots:
        /// shots fired over a second of partial trigger time, each hitting by chance.
        /// </summary>
        private void AbstractVolley(WeaponState weapon, BotSenses.Contact target, float distance)
        {
            WeaponDefinition definition = weapon.Definition;
            // An empty magazine, or a target beyond the weapon kind's effective range, fires
            // nothing.
            if (definition.UsesAmmo && weapon.Magazine <= 0) return;
            if (distance > BotInventory.EffectiveRange(definition.Kind)) return;
            // Shots in the one-second volley: FireRate times the duty cycle, with the fraction
            // rolled; fire rate 10 gives 3.5, so 3 or 4 with even odds.
            float shots = definition.FireRate * AbstractDutyCycle;
            int fired = Mathf.FloorToInt(shots) + (_random.Chance(shots - Mathf.Floor(shots)) ? 1 : 0);
            if (definition.UsesAmmo) fired = Mathf.Min(fired, weapon.Magazine);
            if (fired <= 0) return;

            CharacterSnapshot snapshot = target.Character.Current;
            // Only the target's speed across our line of sight counts toward the aim error.
            Vector3 crossing = Flat(snapshot.Position - _self.Position);
            float speed = crossing.sqrMagnitude > 0.0001f
                ? Vector3.ProjectOnPlane(Flat(snapshot.Velocity), crossing.normalized).magnitude : 0f;
            float chance = AbstractHitChance(AbstractAimError(_profile, distance, speed), definition, distance);
            int hits = 0;
            for (int i = 0; i < fired; i++) hits += _random.Chance(chance) ? 1 : 0;
            // Ammo is spent on the weapon and written back to the selected slot's charge.
            if (definition.UsesAmmo)
            {
                weapon.Magazine -= fired;
                Inventory.SetCharge(Inventory.Selected, weapon.Magazine);
            }
            if (hits == 0) return;
            // Damage per hit is body damage at this range times the pellets expected to land; the
            // total is rounded, but is at least 1.
            float damagePerHit = AbstractPellets(definition, distance) * WeaponRules.Damage(definition, weapon.DamageMultiplier, HitZone.Body, distance);
            SimCharacter victim = target.Character;
            _match.ApplyDamage(new DamageRequest
            {
                TargetId = victim.EntityId,
                InstigatorId = _self.EntityId,
                WeaponId = definition.Id,
                Amount = Mathf.Max(1, Mathf.RoundToInt(hits * damagePerHit)),
                Type = DamageType.Bullet,
                Zone = HitZone.Body,
                Point = victim.Position + Vector3.up,
                Direction = Flat(victim.Position - _self.Position).normalized,
            });
        }

        /// <summary>
        /// The angular aim error of an abstract shot: the profile's error, growing toward the
        /// unfocused error with how fast the target crosses, combined with the tracking lag.
        /// </summary>
        public static float AbstractAimError(BotProfile profile, float distance, float crossingSpeed)
        {
            // angular is the crossing rate in degrees per second; between 50 and 100 it blends the
            // profile's aim error toward the unfocused error.
            float range = Mathf.Max(1f, distance);
            float angular = crossingSpeed / range * Mathf.Rad2Deg;
            float unsteadiness = Mathf.InverseLerp(50f, 100f, angular);
            float calm = Mathf.Lerp(profile.AimError, Mathf.Max(profile.AimError, profile.UnfocusedError), unsteadiness);
            // Tracking lag is the angle of the drift the target makes over one tracking interval:
            // crossing at 5 with interval 0.2 at range 20 gives atan(1/20), about 2.9 degrees.
            float track = Mathf.Atan2(AbstractTrackingDrift * crossingSpeed * profile.TrackingInterval, range) * Mathf.Rad2Deg;
            // The two errors combine as the root of their summed squares.
            return Mathf.Sqrt(calm * calm + track * track);
        }

        /// <summary>
        /// The chance an abstract shot lands: the body's angular width against the aim error
        /// combined with the weapon's spread and bloom.
        /// </summary>
        public static float AbstractHitChance(float aimError, WeaponDefinition weapon, float distance)
        {
            // The body counts as 0.3 half-width; explosives add half their radius.
            float halfWidth = weapon.ExplosionRadius > 0f ? 0.3f + weapon.ExplosionRadius * 0.5f : 0.3f;
            // An accurate first shot needs the fire interval to reach the first-shot delay; then,
            // as with pellet weapons, the weapon's own spread is left out.
            bool firstShot = weapon.FirstShotAccurate && weapon.FireInterval >= weapon.FirstShotDelay;
            bool far = distance > 20f;
            // Beyond 20, the aimed spread plus a quarter of max bloom; closer, the hip spread plus
            // half.
            float firingSpread = firstShot || weapon.Pellets > 1 ? 0f
                : far ? weapon.AimSpread * weapon.MovingSpreadMultiplier + weapon.MaxBloom * 0.25f
                : weapon.HipSpread * weapon.MovingSpreadMultiplier + weapon.MaxBloom * 0.5f;
            float spread = Mathf.Sqrt(aimError * aimError + firingSpread * firingSpread);
            // Clamped between 2 and 95 percent.
            return Mathf.Clamp(DiscInsideStrip(AngularHalfWidth(halfWidth, distance), spread), 0.02f, 0.95f);
        }

        /// <summary>The share of a shotgun's pellets that land on the body at this range.</summary>
        public static float AbstractPellets(WeaponDefinition weapon, float distance)
            => weapon.Pellets <= 1 ? 1f : weapon.Pellets * DiscInsideStrip(AngularHalfWidth(0.3f, distance), weapon.HipSpread * weapon.MovingSpreadMultiplier);

        /// <summary>The angle a half-width spans at this range.</summary>
        private static float AngularHalfWidth(float halfWidth, float distance)
            => Mathf.Atan2(halfWidth, Mathf.Max(1f, distance)) * Mathf.Rad2Deg;

        /// <summary>
        /// The share of a disc's area inside a strip of the given half-width through its centre.
        /// </summary>
        private static float DiscInsideStrip(float halfWidth, float radius)
        {
            // Spread narrower than the strip lands every time.
            if (radius <= halfWidth) return 1f;
            float ratio = halfWidth / radius;
            // Area of the disc between two chords at ratio r of the radius, over the disc's area:
            // r = 0.5 gives about 0.61.
            return 2f / Mathf.PI * (Mathf.Asin(ratio) + ratio * Mathf.Sqrt(1f - ratio * ratio));
        }

        /// <summary>
        /// An order from outside: this destination is kept until it is reached.
        /// </summary>
        public void GoTo(Vector3 destination)
        {
            // Kept until reached: ThinkExplore paths to it and skips leader following; GiveUpWay
            // drops it when the way keeps sticking.
            _explore = destination;
            _hasExplore = true;
            _exploreStraight = false;
            _forcedExplore = true;
            _exploreSince = Now;
            _navigator.Clear();
        }

        private void ThinkExplore(double now)
        {
            if (ExploreNearLeader(now)) return;
            bool reached = _hasExplore && Flat(_explore - _self.Position).magnitude < 3f;
            if (_forcedExplore && !reached)
            {
                // Forced target: repath only when there is no path or it has stuck 4 times.
                if (!_navigator.HasPath || _navigator.StuckChecks >= 4) _navigator.SetDestination(_self.Position, _explore, now);
                return;
            }
            _forcedExplore = false;
            // An unreachable target is retried each think, with a straight walk meanwhile, for up
            // to PutDownPatience seconds.
            if (_exploreStraight && !reached && now - _exploreSince <= PutDownPatience)
            {
                if (_navigator.SetDestination(_self.Position, _explore, now)) _exploreStraight = false;
                return;
            }
            // A new target on first use, on arrival, on a lost or stuck path, or after
            // PutDownPatience seconds.
            if (!_hasExplore || reached || !_navigator.HasPath
                || _navigator.StuckChecks >= 4 || now - _exploreSince > PutDownPatience)
            {
                _explore = PickExploreTarget();
                _hasExplore = true;
                _exploreSince = now;
                _exploreStraight = !_navigator.SetDestination(_self.Position, _explore, now);
            }
        }

        /// <summary>
        /// Mostly a point of interest, weighted by distance; otherwise a wander nearby.
        /// </summary>
        private Vector3 PickExploreTarget()
        {
            IReadOnlyList<Vector3> points = _director.PointsOfInterest;
            // 70 percent of the time a point of interest weighted by ExploreWeight; a pick with no
            // mesh point within 12 falls through to the next points, then to a wander.
            if (points.Count > 0 && _random.Chance(0.7f))
            {
                float total = 0f;
                for (int i = 0; i < points.Count; i++) total += ExploreWeight(points[i]);
                float pick = _random.Range(0f, total);
                for (int i = 0; i < points.Count; i++)
                {
                    pick -= ExploreWeight(points[i]);
                    if (pick <= 0f && BotNavigator.RandomPoint(points[i], 12f, _random, out Vector3 point)) return point;
                }
            }
            return WanderPoint();
        }

        private Vector3 WanderPoint()
        {
            // Anywhere within 90 of us.
            Vector2 ring = _random.InsideUnitCircle() * 90f;
            Vector3 point = _self.Position + new Vector3(ring.x, 0f, ring.y);
            IStorm storm = _match.Storm;
            if (storm != null && storm.Active)
            {
                // Pulled back within 80 percent of the next circle's radius from its centre.
                Vector3 toward = Flat(point - storm.NextCenter);
                float limit = storm.NextRadius * 0.8f;
                if (toward.magnitude > limit) point = storm.NextCenter + toward.normalized * limit;
            }
            point.y = GroundHeight(point, _self.Position.y);
            // Snapped within 8 onto the mesh, or our own position when that fails.
            return BotNavigator.RandomPoint(point, 8f, _random, out Vector3 on) ? on : _self.Position;
        }

        /// <summary>The ground's height at a point: the terrain under it, else a ray down.</summary>
        private static float GroundHeight(Vector3 point, float fallback)
        {
            // The first active terrain whose bounds hold the point gives its sampled height plus
            // its origin's height.
            Terrain.GetActiveTerrains(s_terrains);
            foreach (Terrain terrain in s_terrains)
            {
                Vector3 origin = terrain.GetPosition();
                Vector3 size = terrain.terrainData.size;
                if (point.x >= origin.x && point.x <= origin.x + size.x && point.z >= origin.z && point.z <= origin.z + size.z)
                    return terrain.SampleHeight(point) + origin.y;
            }
            // Otherwise a ray from a height of 2000 down over 4000; no hit returns the fallback.
            if (!Physics.Raycast(new Vector3(point.x, 2000f, point.z), Vector3.down, out RaycastHit hit, 4000f, GroundMask, QueryTriggerInteraction.Ignore))
                return fallback;
            return hit.point.y;
        }

        /// <summary>
        /// Nearer places weigh more, very near ones hardly at all, and places inside the next
        /// circle weigh less.
        /// </summary>
        private float ExploreWeight(Vector3 point)
        {
            float distance = Flat(point - _self.Position).magnitude;
            // Under 20 away: 0.05; otherwise 1 / (1 + d / 120), so 60 away gives 0.67 and 240
            // gives 0.33.
            float near = distance < 20f ? 0.05f : 1f / (1f + distance / 120f);
            IStorm storm = _match.Storm;
            // Points outside the next circle weigh a tenth as much.
            if (storm != null && storm.Active && StormExtensions.DistanceOutside(point, storm.NextCenter, storm.NextRadius) > 0f)
                near *= 0.1f;
            return near;
        }

        /// <summary>
        /// Forgets an item put down to pick something else up once it's been too long, it's
        /// been taken back, or it's gone.
        /// </summary>
        private void CheckPutDown(double now)
        {
            if (_putDownSince < 0) return;
            int carrying = Carried(_putDown);
            // Carrying more than the baseline means we picked it back up.
            if (now - _putDownSince > PutDownPatience || carrying > _putDownCarried
                || PutDownPickup() == null)
            {
                _putDownSince = -1;
                return;
            }
            // The baseline follows the current count, so only a rise since the last think counts.
            _putDownCarried = carrying;
        }

        /// <summary>How many of this item we carry across the weapon slots.</summary>
        private int Carried(ItemStack stack)
        {
            Inventory inventory = Inventory;
            int count = 0;
            // Counts stacks of the same item and rarity across all slots.
            for (int i = 0; i < Inventory.SlotCount; i++)
                if (inventory[i].Item == stack.Item && inventory[i].Rarity == stack.Rarity)
                    count += inventory[i].Count;
            return count;
        }

        private WorldPickup PutDownPickup()
        {
            using var _ = PutDownPickupMarker.Auto();
            if (_putDownSince < 0) return null;
            // Looks within 3 of where the item was dropped.
            _match.InteractablesNear(_putDownAt, 3f, _nearby);
            WorldPickup landed = null;
            for (int i = 0; i < _nearby.Count; i++)
            {
                if (_nearby[i] is not WorldPickup pickup || !IsPutDown(pickup)) continue;
                // More than one stack can land within reach: the lowest id is the one we want.
                if (landed == null || pickup.EntityId < landed.EntityId) landed = pickup;
            }
            return landed;
        }

        /// <summary>
        /// Same item and rarity, still available, and within 3 of the drop point.
        /// </summary>
        private bool IsPutDown(WorldPickup pickup) => _putDownSince >= 0
            && pickup.IsAvailable && pickup.Stack.Item == _putDown.Item && pickup.Stack.Rarity == _putDown.Rarity
            && Flat(pickup.Position - _putDownAt).sqrMagnitude < 3f * 3f;

        /// <summary>
        /// The most worthwhile loot in range: its value against its distance, with a bonus
        /// for what we're already heading to.
        /// </summary>
        private IInteractable FindLoot(bool hurt, out float value, out int replaceSlot, out bool useAndReturn)
        {
            using var _ = FindLootMarker.Auto();
            value = 0f;
            replaceSlot = -1;
            useAndReturn = false;
            // heal: hurt with a healing item at hand; then our own put-down items aren't worth
            // fetching.
            bool heal = hurt && _healSlot >= 0;
            IInteractable best = null;
            Inventory inventory = Inventory;
            Vitals vitals = _self.Vitals;
            _match.InteractablesNear(_self.Position, LootRange, _nearby);
            List<IInteractable> nearby = _nearby;
            double now = Now;
            for (int i = 0; i < nearby.Count; i++)
            {
                IInteractable loot = nearby[i];
                if (!loot.IsAvailableTo(_self.EntityId, _match)) continue;
                Vector3 toLoot = Flat(loot.Position - _self.Position);
                float distance = toLoot.magnitude;
                // Beyond LootRange on the flat, or more than 6 above or below us, is skipped.
                if (distance > LootRange || Mathf.Abs(loot.Position.y - _self.Position.y) > 6f) continue;
                if (_ignoredUntil.TryGetValue(loot.EntityId, out double ignored) && now < ignored) continue;
                // Loot left for the mate is skipped, except our own put-down item.
                if (LeftForMate(loot) && (loot is not WorldPickup given || !IsPutDown(given))) continue;

                int slot = -1;
                bool back = false;
                float raw;
                if (loot is WorldPickup pickup)
                {
                    // our own item, put down earlier: take it back
                    if (IsPutDown(pickup))
                    {
                        if (heal) continue;
                        raw = PutDownWant;
                        // ReturnSlot names the slot the item goes back into.
                        slot = BotInventory.ReturnSlot(inventory, pickup.Stack.Item);
                    }
                    else
                    {
                        // Want also reports the slot it would replace and whether the pickup is
                        // used and the old item taken back.
                        raw = BotInventory.Want(inventory, vitals, pickup.Stack, hurt, out slot, out back);
                        // Only one put-down is tracked, so no second use-and-return while one is
                        // pending.
                        if (back && _putDownSince >= 0) continue;
                    }
                }
                else if (loot is LootContainer container)
                {
                    // A fixed want per container kind: supply drop 1.2, chest 0.75, others 0.4.
                    raw = container.Kind == ContainerKind.Chest ? 0.75f
                        : container.Kind == ContainerKind.SupplyDrop ? 1.2f
                        : 0.4f;
                }
                else continue;
                if (raw <= 0f) continue;
                // Falls off with distance, halving at 15: a chest 15 away scores 0.375.
                float score = raw / (1f + distance / 15f);
                // The loot already pursued gets LootCommitment extra.
                if (ReferenceEquals(loot, _loot)) score *= LootCommitment;
                // Ties go to the lower entity id.
                if (score > value || score == value && best != null && loot.EntityId < best.EntityId)
                {
                    value = score;
                    best = loot;
                    replaceSlot = slot;
                    useAndReturn = back;
                }
            }
            return best;
        }

        /// <summary>
        /// A reachable spot hidden from the threat's head, searched on rings around us; spots
        /// close to the threat cost extra. A found spot is kept while it stays hidden.
        /// </summary>
        private bool FindCover(BotSenses.Contact threat, double now)
        {
            CharacterSnapshot snapshot = threat.Character.Current;
            Vector3 eye = CharacterHitboxes.HeadCenter(in snapshot);
            // Cover found in the last 2 seconds is kept while it is still hidden.
            if (_hasCover && now - _coverFound < 2d && Hidden(_cover, eye)) return true;
            _hasCover = false;
            _coverFound = now;
            Vector3 from = _self.Position;
            float bestCost = float.MaxValue;
            foreach (float ring in CoverRings)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Eight directions per ring, each ring turned by 7 degrees per unit of radius
                    // (35, 70, 105) so the rings don't line up.
                    Vector3 direction = Quaternion.Euler(0f, i * 45f + ring * 7f, 0f) * Vector3.forward;
                    // The spot is snapped within 2 onto the mesh.
                    if (!NavMesh.SamplePosition(from + direction * ring, out NavMeshHit hit, 2f, NavMesh.AllAreas)) continue;
                    Vector3 spot = hit.position;
                    if (!Hidden(spot, eye)) continue;
                    // Cost is the walk plus 25 for spots within 8 of the threat's head.
                    float cost = Flat(spot - from).magnitude + (Flat(spot - eye).magnitude < 8f ? 25f : 0f);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        _cover = spot;
                        _hasCover = true;
                    }
                }
            }
            return _hasCover;
        }

        /// <summary>
        /// Hidden when the line from the threat's eye to 1 above the spot hits the environment.
        /// </summary>
        private static bool Hidden(Vector3 spot, Vector3 eye)
            => Physics.Linecast(eye, spot + Vector3.up * 1f, GroundMask, QueryTriggerInteraction.Ignore);

        private void ActCover(double now, float dt, ref CharacterCommand command)
        {
            // Travel to the cover, sprinting when more than 4 away.
            float remaining = _navigator.RemainingDistance(_self.Position);
            if (remaining > 0.8f)
            {
                _crouch = false;
                Travel(now, dt, ref command, remaining > 4f);
            }
            else
            {
                _crouch = true;
                // In place: crouch and face the threat at half turn speed.
                FaceTowards(Flat(_fleeFrom - _self.Position), dt, 0.5f);
            }
            // Reload an empty magazine while in cover.
            WeaponState weapon = _weapons.Weapon;
            if (weapon != null && weapon.Definition.UsesAmmo && !weapon.Reloading && weapon.Magazine == 0 && _weapons.ReserveAmmo > 0)
                command.Pressed |= CommandButtons.Reload;
        }

        /// <summary>
        /// Default 20 seconds; a null target is ignored.
        /// </summary>
        private void Ignore(IInteractable target, double now, double seconds = 20d) { if (target != null) _ignoredUntil[target.EntityId] = now + seconds; }

        /// <summary>
        /// Locomotion, aiming and actions for the current goal, every tick.
        /// </summary>
        private void Act(double now, float dt, ref CharacterCommand command)
        {
            // Clears what the goals fill, so this tick's command carries only this tick's
            // decisions.
            command.Move = Vector2.zero;
            command.Held = CommandButtons.None;
            command.SelectSlot = 0;
            command.CycleSlot = 0;
            command.InteractTarget = 0;
            command.HasAimOrigin = false;
            command.ViewTick = 0;
            // A build in progress overrides the goal for its whole window.
            if (now < _buildUntil)
            {
                ActBuild(now, dt, ref command);
                return;
            }
            // Outside a build window, build mode is left.
            if (_self.Building) command.Pressed |= CommandButtons.BuildMode;  // leave build mode
            if (_self.Seated && _goal is not (BotGoal.Drive or BotGoal.Ride))
            {
                // seated without a reason to be: get out
                command.Pressed |= CommandButtons.Interact;
                command.LookYaw = _aim.Yaw;
                command.LookPitch = _aim.Pitch;
                return;
            }
            // Slot choice is made before the goal's own actions, which may override it.
            HoldWantedSlot(ref command);

            switch (_goal)
            {
                case BotGoal.Drive: ActDrive(now, dt, ref command); break;
                case BotGoal.Zipline: ActZipline(now, dt, ref command); break;
                case BotGoal.Follow: ActFollow(now, dt, ref command); break;
                case BotGoal.Revive: ActRevive(now, dt, ref command); break;
                case BotGoal.Ride: ActRide(now, dt, ref command); break;
                case BotGoal.Fight: ActFight(now, dt, ref command); break;
                case BotGoal.Loot: ActLoot(now, dt, ref command); break;
                case BotGoal.Heal: ActHeal(now, dt, ref command); break;
                case BotGoal.Flee: Travel(now, dt, ref command, true); break;
                case BotGoal.Cover: ActCover(now, dt, ref command); break;
                case BotGoal.Rotate: Travel(now, dt, ref command, true, _rotateTarget); break;
                default:
                    Travel(now, dt, ref command, _navigator.RemainingDistance(_self.Position) > 20f, _exploreStraight ? _explore : default(Vector3?));
                    break;
            }

            // Crouch is only wanted in Fight or Cover; the button toggles, so it is pressed only
            // when the state differs and we are on the ground.
            bool crouch = _crouch && (_goal is BotGoal.Fight or BotGoal.Cover);
            if (crouch != _self.Motor.Crouched && _self.Motor.Mode == MoveMode.Grounded)
                command.Pressed |= CommandButtons.Crouch;

            command.LookYaw = _aim.Yaw;
            command.LookPitch = _aim.Pitch;
        }

        /// <summary>
        /// Selects the slot we want; in a fight without a usable weapon, the melee slot.
        /// </summary>
        private void HoldWantedSlot(ref CharacterCommand command)
        {
            Inventory inventory = Inventory;
            if (_wantSlot >= 0)
            {
                // The code writes slot + 1 and uses 0 as its cleared value; an empty wanted slot
                // isn't selected.
                if (inventory.Selected != _wantSlot && !inventory[_wantSlot].IsEmpty)
                    command.SelectSlot = _wantSlot + 1;
            }
            else if (_goal == BotGoal.Fight && inventory.Selected != Inventory.PickaxeSlot
                     && !BotInventory.HasUsableWeapon(inventory))
                command.SelectSlot = CharacterCommand.SelectPickaxe;
        }

        /// <summary>
        /// Shared locomotion: follow the navigator's path, or without one walk straight at
        /// straightTo. Getting stuck leads to one jump, a ramp at a ledge, and after GiveUpChecks
        /// checks to giving up the way and backing off.
        /// </summary>
        private void Travel(double now, float dt, ref CharacterCommand command, bool sprint, Vector3? straightTo = null)
        {
            if (now < _backOffUntil) { BackOff(dt, ref command); return; }
            Vector3 direction = _navigator.Steer(_self.Position, now, StepProbe, out _);
            // The first stuck check is the moment for a jump.
            bool stuckNow = _navigator.StuckChecks == 1;
            if (!_navigator.HasPath && straightTo.HasValue)
            {
                direction = Flat(straightTo.Value - _self.Position).normalized;
                // A straight walk checks progress every 0.8 seconds; moving under 0.35 counts as
                // stuck.
                if (now >= _straightCheck)
                {
                    _straightStuck = Flat(_self.Position - _straightFrom).magnitude < 0.35f ? _straightStuck + 1 : 0;
                    stuckNow = _straightStuck == 1;
                    _straightFrom = _self.Position;
                    _straightCheck = now + 0.8;
                }
            }
            else _straightStuck = 0;
            if (_navigator.StuckChecks >= GiveUpChecks || _straightStuck >= GiveUpChecks)
            {
                GiveUpWay(direction, now);
                BackOff(dt, ref command);
                return;
            }
            // one jump per stop, and none under a roof
            if (stuckNow && !_stuckJumped && !RoofOverhead())
            {
                command.Pressed |= CommandButtons.Jump;
                _stuckJumped = true;
            }
            else if (!stuckNow && _navigator.StuckChecks == 0 && _straightStuck == 0) _stuckJumped = false;
            // The navigator flags a climb ahead, which gets a jump regardless.
            if (_navigator.ClimbAhead(_self.Position)) command.Pressed |= CommandButtons.Jump;
            // a ledge too high to jump gets a ramp
            if (_navigator.StuckChecks >= 2 && direction.sqrMagnitude > 1e-4f && LedgeAhead(direction))
                TryStartBuild(BuildPieceKind.Ramp, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, now);
            // No direction: stand and look around.
            if (direction.sqrMagnitude < 0.0001f) { LookAround(now, dt); return; }

            float bearing = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            Scan(now);
            // Sprinting looks straight down the way; walking adds the scan offset.
            float offset = sprint ? 0f : _scanOffset;
            _aim.TurnTowards(bearing + offset, 0f, _profile.TurnSpeed * 0.6f * dt, dt);
            Move(direction, ref command, sprint);
        }

        /// <summary>
        /// Stuck too often: back off the way we came, and the goal that led here starts over.
        /// </summary>
        private void GiveUpWay(Vector3 direction, double now)
        {
            // Back is the reverse of the way we were going, or of our view when there was none,
            // turned by up to 45 degrees either way.
            Vector3 back = direction.sqrMagnitude > 1e-4f ? -direction
                           : Quaternion.Euler(0f, _aim.Yaw, 0f) * Vector3.back;
            _backOffDirection = Quaternion.Euler(0f, _random.Range(-45f, 45f), 0f) * back;
            _backOffUntil = now + BackOffTime;
            _straightStuck = 0;
            _navigator.Clear();
            // Each goal drops what led it here: loot is ignored, rotation widens its target, the
            // explore target is dropped, the zipline is ignored, cover is searched again, and
            // follow caches are reset.
            switch (_goal)
            {
                case BotGoal.Loot: Ignore(_loot, now); break;
                case BotGoal.Rotate: _rotateGiveUps++; break;
                case BotGoal.Explore: _hasExplore = false; _forcedExplore = false; _exploreStraight = false; break;
                case BotGoal.Zipline:
                    Ignore(_zipline, now, PutDownPatience);
                    ReleaseZipline();
                    break;
                case BotGoal.Cover: _hasCover = false; break;
                case BotGoal.Follow or BotGoal.Revive or BotGoal.Ride: _cutOffCheck = -1; _followNoWay = false; _reviveNoWay = false; break;
            }
            _nextThink = 0L;
        }

        private void BackOff(float dt, ref CharacterCommand command)
        {
            // Turns to face the back-off direction and walks it, never sprinting.
            float bearing = Mathf.Atan2(_backOffDirection.x, _backOffDirection.z) * Mathf.Rad2Deg;
            _aim.TurnTowards(bearing, 0f, _profile.TurnSpeed * dt, dt);
            Move(_backOffDirection, ref command, false);
        }

        /// <summary>Whether something solid is above our head.</summary>
        private bool RoofOverhead()
            => Physics.Raycast(_self.Position + Vector3.up * 1.6f, Vector3.up,
                               RoofHeight, GroundMask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Whether a wall ahead stands both at knee and above head height: too high to step or jump.
        /// </summary>
        private bool LedgeAhead(Vector3 direction)
        {
            // Blocked within 1.5 ahead both at 0.5 and at 2.2 above the feet.
            Vector3 foot = _self.Position;
            return Physics.Raycast(foot + Vector3.up * 0.5f, direction,
                             RoofRise, GroundMask, QueryTriggerInteraction.Ignore)
                && Physics.Raycast(foot + Vector3.up * 2.2f, direction,
                             RoofRise, GroundMask, QueryTriggerInteraction.Ignore);
        }

        private void LookAround(double now, float dt)
        {
            Scan(now);
            // Drifts toward the scan offset slowly, at 30 percent of turn speed.
            _aim.TurnTowards(_aim.Yaw + _scanOffset * 0.05f, 0f, _profile.TurnSpeed * 0.3f * dt, dt);
        }

        private void Scan(double now)
        {
            if (now < _nextScan) return;
            // Every 1.5 to 4 seconds; half the time straight ahead, otherwise up to 60 degrees to
            // either side.
            _nextScan = now + _random.Range(1.5f, 4f);
            _scanOffset = _random.Chance(0.5f) ? 0f : _random.Range(-60f, 60f);
        }

        /// <summary>
        /// A world-space direction turned into the move input relative to where we look;
        /// sprinting when asked and heading mostly forward.
        /// </summary>
        private void Move(Vector3 direction, ref CharacterCommand command, bool sprint)
        {
            // Turned into view space by our yaw; the input is clamped to length 1.
            Vector3 local = Quaternion.Euler(0f, -_aim.Yaw, 0f) * direction;
            command.Move = Vector2.ClampMagnitude(new Vector2(local.x, local.z), 1f);
            if (sprint && command.Move.y > 0.75f) command.Held |= CommandButtons.Sprint;
        }

        private void ActFight(double now, float dt, ref CharacterCommand command)
        {
            BotSenses.Contact threat = _target;
            // No target, or it died: look around until Think picks anew.
            if (threat == null || !threat.Character.IsAlive) { LookAround(now, dt); return; }
            CharacterSnapshot snapshot = threat.Character.Current;
            bool visible = threat.Visible;
            Vector3 position = _self.Position;
            // Unseen, the last known position stands in.
            Vector3 targetPosition = visible ? snapshot.Position : threat.LastKnownPosition;
            Vector3 toTarget = Flat(targetPosition - position);
            float distance = toTarget.magnitude;
            WeaponState weapon = _weapons.Weapon;
            WeaponDefinition definition = weapon?.Definition;
            bool sword = definition != null && definition.Ballistics == Ballistics.Melee;
            Vector3 eye = _self.EyePosition;
            // Default aim height, lower for a knocked target.
            Vector3 aimPoint = targetPosition + Vector3.up * (threat.Character.Knocked ? 0.35f : 1.3f);
            if (visible)
            {
                Vector3 aim = AimPoint(in snapshot, definition, distance);
                Vector3 velocity = snapshot.Grounded ? Flat(snapshot.Velocity) : snapshot.Velocity;
                // The aim follows a point moving at a remembered velocity, corrected only every
                // TrackingInterval, jittered by 20 percent: the target's velocity plus the error
                // over the interval. Being 1 off with a 0.25 interval adds 4 per second, so the
                // aim lags between corrections.
                if (!_tracking || _profile.TrackingInterval <= 0f)
                {
                    _trackingPoint = aim;
                    _trackingVelocity = velocity;
                    _nextTrackingLook = now + _profile.TrackingInterval;
                    _tracking = true;
                }
                else if (now >= _nextTrackingLook)
                {
                    float drift = _profile.TrackingInterval * _random.Range(0.8f, 1.2f);
                    _trackingVelocity = velocity + (aim - _trackingPoint) / drift;
                    _nextTrackingLook = now + drift;
                }
                _trackingPoint += _trackingVelocity * dt;
                aimPoint = _trackingPoint;
            }
            else _tracking = false;
            BotAim.Angles(eye, aimPoint, out float yaw, out float pitch);
            // Recoil is countered in proportion to the profile's control.
            if (weapon != null) { pitch -= _weapons.RecoilCurrent.x * _profile.RecoilControl; yaw -= _weapons.RecoilCurrent.y * _profile.RecoilControl; }
            _aim.TurnTowards(yaw, pitch, _profile.TurnSpeed * dt, dt, visible);

            // Fires only after the reaction time since first sighting, with the aim within 1.5
            // degrees of the target plus the current aim error.
            bool reacted = now - threat.SightingStart >= _profile.ReactionTime;
            bool onThem = _aim.AngleTo(yaw + _aim.Error.x, pitch + _aim.Error.y) < 1.5f;
            // Reach is melee range plus 0.3, else the lesser of max and effective range; unarmed,
            // 0.
            float reach = sword ? definition.MeleeRange + 0.3f
                : definition != null ? Mathf.Min(definition.MaxRange, BotInventory.EffectiveRange(definition.Kind)) : 0f;

            // two low-detail bots fight by rolls, not simulated shots
            bool abstractFight = Detail == BotDetail.Minimal && threat.Character.CommandSource is BotBrain theirs
                                 && theirs.Detail == BotDetail.Minimal;
            // Volleys come at most once a second and don't need onThem or reach here;
            // AbstractVolley checks its own range.
            if (abstractFight)
            {
                if (visible && reacted && weapon != null && !sword && !weapon.Reloading && now >= _nextAbstractVolley)
                {
                    _nextAbstractVolley = now + 1d;
                    AbstractVolley(weapon, threat, distance);
                }
            }
            else if (visible && reacted && onThem && weapon != null && distance <= reach)
            {
                if (MateInTheWay(eye, BodyPoint(in snapshot), aimPoint, definition))
                {
                    // hold fire and step sideways, away from the mate
                    if (!_strafeAway || now >= _strafeUntil)
                    {
                        // side points to the right of the line to the target; the strafe goes to
                        // the side the mate isn't on.
                        Vector3 side = Vector3.Cross(Vector3.up, distance > 0.01f ? toTarget / distance : Vector3.forward);
                        _strafe = Vector3.Dot(Flat(_mate.Position - position), side) > 0f ? -1 : 1;
                        _strafeUntil = now + _random.Range(0.8f, 1.5f);
                        _strafeAway = true;
                        _crouch = false;
                    }
                }
                else Shoot(now, weapon, distance, ref command);
            }

            // Reload when empty, or when out of sight with under half a magazine.
            if (weapon != null && definition.UsesAmmo && !weapon.Reloading && _weapons.ReserveAmmo > 0
                && (weapon.Magazine == 0 || !visible && weapon.Magazine < definition.MagazineSize / 2))
                command.Pressed |= CommandButtons.Reload;

            // out of sight: go after him, and forget him sooner when the path is blocked
            if (!visible)
            {
                _crouch = false;
                // Unseen: walk the path toward the last known position.
                Vector3 stepping = _navigator.Steer(position, now, 2f, out bool arrived);
                // Once we reach the path's end without seeing him, the contact is made to
                // expire within 1.5 s.
                if (arrived) threat.LastSensed = Math.Min(threat.LastSensed, now - _profile.MemoryTime + 1.5);
                Move(stepping, ref command, false);
                return;
            }

            // The preferred distance band comes from the weapon kind; melee wants 1.2 with
            // tolerance 0.6, and aggression scales the inner distance from 1.2 times down to 0.75
            // times.
            float inner, outer;
            if (!sword && definition != null) (inner, outer) = BotInventory.Range(definition.Kind);
            else { inner = 1.2f; outer = 0.6f; }
            inner *= Mathf.Lerp(1.2f, 0.75f, _profile.Aggression);
            Vector3 forward = distance > 0.01f ? toTarget / distance : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 movement = Vector3.zero;
            // Approach beyond inner plus half outer, and back off below inner minus half outer
            // when there's room: inner 10 and outer 4 give 12 and 8.
            if (distance > inner + outer * 0.5f)
            {
                Vector3 steer = _navigator.Steer(position, now, RoofRise, out _);
                movement = steer.sqrMagnitude > 0.01f ? steer : forward;
            }
            else if (distance < inner - outer * 0.5f && !sword
                     && BotNavigator.RoomToStep(position, -forward, StepProbe)) movement = -forward;
            bool close = sword || distance <= CloseFight;
            bool inRange = visible && weapon != null && distance <= reach;
            // Aims down sights only at range, in reach and not reloading.
            if (!close && inRange && !weapon.Reloading) command.Held |= CommandButtons.Aim;
            // A new strafe roll when due: close, 40/40/20 left, right or still for 0.5 to 1.5
            // seconds; further, 35/35/30 for 1.5 to 3 seconds. Standing still beyond 15 may crouch
            // by the profile's chance.
            if (now >= _strafeUntil)
            {
                _strafeAway = false;
                float pick = _random.NextFloat();
                if (close)
                {
                    _strafe = pick < 0.4f ? -1 : pick < 0.8f ? 1 : 0;
                    _strafeUntil = now + _random.Range(0.5f, 1.5f);
                }
                else
                {
                    _strafe = pick < 0.35f ? -1 : pick < 0.7f ? 1 : 0;
                    _strafeUntil = now + _random.Range(1.5f, 3f);
                }
                _crouch = _strafe == 0 && !sword && distance > 15f
                         && _random.Chance(_profile.CrouchChance);
            }
            bool hit = now - _hitAt < 1.5;
            // Strafe only when close, in reach or recently hit; a blocked side flips to the other,
            // and both blocked stops.
            if ((close || inRange || hit) && _strafe != 0)
            {
                if (!BotNavigator.RoomToStep(position, right * _strafe, StepProbe))
                    _strafe = BotNavigator.RoomToStep(position, right * -_strafe, StepProbe) ? -_strafe : 0;
                movement += right * (_strafe * 0.8f);
            }
            // JumpRate is per second, so each tick rolls it times dt.
            if (close && _strafe != 0 && _random.Chance(_profile.JumpRate * dt)) command.Pressed |= CommandButtons.Jump;
            if (movement.sqrMagnitude > 0.0001f) Move(Vector3.ClampMagnitude(movement, 1f), ref command, false);
        }

        /// <summary>
        /// Head or body, led for a projectile's travel time and drop at this distance.
        /// </summary>
        private Vector3 AimPoint(in CharacterSnapshot snapshot, WeaponDefinition weapon, float distance)
        {
            // _aimAtHead is rolled once per target in ThinkFight.
            Vector3 point = _aimAtHead ? CharacterHitboxes.HeadCenter(in snapshot) : BodyPoint(in snapshot);
            if (weapon != null && weapon.Ballistics == Ballistics.Projectile && weapon.ProjectileSpeed > 1f)
            {
                // Lead by flat velocity times travel time, and add half the projectile gravity
                // times time squared to the height, both scaled by LeadSkill: 60 away at speed 120
                // is 0.5 seconds of travel.
                float travel = distance / weapon.ProjectileSpeed;
                point += MathUtil.Flat(snapshot.Velocity) * (travel * _profile.LeadSkill);
                point.y += 0.5f * weapon.ProjectileGravity * travel * travel * _profile.LeadSkill;
            }
            return point;
        }

        /// <summary>
        /// Trigger discipline: automatic weapons fire in bursts with pauses that grow with
        /// distance; everything else is tapped at its fire interval plus the profile's delay.
        /// </summary>
        private void Shoot(double now, WeaponState weapon, float distance, ref CharacterCommand command)
        {
            WeaponDefinition definition = weapon.Definition;
            if (definition.FireMode == FireMode.Automatic && definition.Ballistics != Ballistics.Melee)
            {
                // Between bursts, no fire.
                if (now < _pauseUntil) return;
                if (now >= _burstUntil)
                {
                    // The pause grows with distance: 0.15 to 0.45 beyond 25, up to 0.15 beyond 12,
                    // none closer.
                    float pause = distance > 25f ? _random.Range(0.15f, 0.45f)
                                : distance > 12f ? _random.Range(0f, 0.15f) : 0f;
                    _pauseUntil = now + pause;
                    // spin-up comes before the burst
                    _burstUntil = _pauseUntil + definition.SpinUpTime + _random.Range(0.35f, 1.1f) * (definition.SpinUpTime > 0f ? 2f : 1f);
                    // A zero pause fires on this very tick.
                    if (pause > 0f) return;
                }
                command.Held |= CommandButtons.Fire;
                return;
            }
            if (now < _nextTap) return;
            command.Held |= CommandButtons.Fire;
            // Taps at the fire interval plus 70 to 130 percent of the profile's tap interval.
            _nextTap = now + definition.FireInterval + _profile.TapInterval * _random.Range(0.7f, 1.3f);
        }

        private void ActLoot(double now, float dt, ref CharacterCommand command)
        {
            IInteractable loot = _loot;
            // Gone or taken: rethink.
            if (loot == null || !loot.IsAvailable) { _nextThink = 0L; LookAround(now, dt); return; }
            Vector3 toLoot = Flat(loot.Position - _self.Position);
            float distance = toLoot.magnitude;
            bool container = loot is LootContainer;
            // ammo and consumables are picked up by walking over them
            bool walk = loot is WorldPickup ground && ground.Stack.Item != null
                                                   && ground.Stack.Item.Category is ItemCategory.Ammo or ItemCategory.Consumable;
            // Walk-over items need to be within 0.5, others within 1.7.
            float reach = walk ? 0.5f : 1.7f;
            // Hovering within 4 for over LootPatience ignores the loot for PutDownPatience.
            if (distance <= 4f)
            {
                if (_lootNear < 0) _lootNear = now;
                else if (now - _lootNear > LootPatience) { Ignore(loot, now, PutDownPatience); _loot = null; _lootNear = -1; _nextThink = 0; return; }
            }
            else _lootNear = -1;
            if (distance > reach)
            {
                // Far: travel the path, sprinting with more than 15 of it left.
                if (distance > 4f)
                    Travel(now, dt, ref command, _navigator.RemainingDistance(_self.Position) > 15f);
                else
                {
                    // Close: a finer path probe, with the view kept on the loot.
                    Vector3 stepping = _navigator.Steer(_self.Position, now, 0.4f, out bool arrived);
                    // Near the loot, we walk straight once the path's end is reached or the
                    // path is spent.
                    if (arrived || stepping.sqrMagnitude < 0.0001f) stepping = toLoot / distance;
                    FaceTowards(toLoot, dt, 0.8f);
                    Move(stepping, ref command, false);
                }
                return;
            }
            FaceTowards(toLoot, dt);
            // No slot change unless a replacement below asks for one.
            command.SelectSlot = 0;
            if (walk)
            {
                Move(toLoot / Mathf.Max(distance, 0.01f), ref command, false);
                return;
            }
            command.InteractTarget = loot.EntityId;
            if (container) { command.Held |= CommandButtons.Interact; return; }
            // The slot to be replaced must be selected first, so the pickup waits for a later
            // tick.
            if (_lootReplaceSlot >= 0 && Inventory.Selected != _lootReplaceSlot) { command.SelectSlot = _lootReplaceSlot + 1; return; }
            command.Pressed |= CommandButtons.Interact;
            // The replaced weapon is dropped only for a plain swap, and only when the inventory
            // has room for it.
            WeaponDefinition dropping = _lootReplaceSlot >= 0 ? Inventory[_lootReplaceSlot].Item as WeaponDefinition : null;
            if (dropping != null && !_lootUseAndReturn && Inventory.HasRoomFor(dropping))
                command.DropSlot = _lootReplaceSlot + 1;
            if (_lootUseAndReturn && _lootReplaceSlot >= 0)
            {
                // Use-and-return: remember the replaced stack and where it went, with a baseline
                // of the current count minus that stack, so CheckPutDown sees a rise once it is
                // back.
                _putDown = Inventory[_lootReplaceSlot];
                _putDownAt = loot.Position;
                _putDownSince = now;
                _putDownCarried = Carried(_putDown) - _putDown.Count;
            }
            _nextThink = 0;  // the pickup just happened; reconsider immediately
        }

        private void ActHeal(double now, float dt, ref CharacterCommand command)
        {
            Inventory inventory = Inventory;
            // The slot no longer holds a consumable: rethink.
            if (_healSlot < 0 || _healSlot >= Inventory.SlotCount || inventory[_healSlot].Item is not ConsumableDefinition)
            { _nextThink = 0L; return; }
            // Select the slot first, then hold Fire to use it unless already using something.
            if (inventory.Selected != _healSlot) command.SelectSlot = _healSlot + 1;
            else if (_consumables.Using == null) command.Held |= CommandButtons.Fire;
            LookAround(now, dt);
        }

        /// <summary>
        /// Turn toward a direction without moving, looking slightly down.
        /// </summary>
        private void FaceTowards(Vector3 direction, float dt, float speedShare = 1f)
        {
            // A zero direction leaves the view as it is.
            if (direction.sqrMagnitude < 0.0001f) return;
            float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            _aim.TurnTowards(yaw, -20f, _profile.TurnSpeed * speedShare * dt, dt);
        }

        /// <summary>
        /// Shots within hearing range reveal the shooter, unless he is a teammate.
        /// </summary>
        private void OnShot(ShotEvent shot)
        {
            // Only the first pellet of a fired shot counts; impacts, our own shots, and shots
            // heard while dead are ignored.
            if (shot.Impact || !shot.FirstPellet || shot.ShooterId == _self.EntityId || !_self.IsAlive) return;
            // Hearing range scales with the match conditions.
            float hearing = _profile.HearingRange * _match.Conditions.HearingFactor;
            if ((shot.Origin - _self.Position).sqrMagnitude > hearing * hearing) return;
            if (_match.TryGet(shot.ShooterId, out SimCharacter shooter) && !_self.IsTeamMateOf(shooter))
                _senses.Hear(shooter, shooter.Current.Position, Now);
        }

        /// <summary>
        /// Damage to the mate is shared; damage to us reveals the attacker, forces a think,
        /// and may put up a wall toward him.
        /// </summary>
        private void OnDamage(DamageEvent damage)
        {
            // Damage to someone else goes to OnMateDamage while we have a mate.
            if (_mate != null && damage.TargetId != _self.EntityId) OnMateDamage(in damage);
            if (damage.TargetId != _self.EntityId || damage.InstigatorId == _self.EntityId || !_self.IsAlive) return;
            if (_match.TryGet(damage.InstigatorId, out SimCharacter attacker) && !_self.IsTeamMateOf(attacker))
            {
                // The attacker becomes a contact weighted by the damage dealt.
                _senses.HitBy(attacker, damage.Total, Now);
                _nextThink = 0;
                _hitAt = Now;
                _strafeUntil = 0; // pick a new strafe right away
                if (damage.Type is DamageType.Bullet or DamageType.Explosion)
                {
                    Vector3 toAttacker = Flat(attacker.Position - _self.Position);
                    // A wall is tried against bullets and explosions from more than 2 away;
                    // _random is null until the first FillCommand.
                    if (toAttacker.sqrMagnitude > 4f && _random != null)
                        TryStartBuild(BuildPieceKind.Wall, Mathf.Atan2(toAttacker.x, toAttacker.z) * Mathf.Rad2Deg, Now);
                }
            }
        }

        /// <summary>
        /// Starts building a piece when we can afford it, aren't on cooldown and the profile's
        /// chance allows.
        /// </summary>
        private bool TryStartBuild(BuildPieceKind piece, float yaw, double now)
        {
            IBuildWorld building = _match.Building;
            // Needs a build world, standing, not reviving, off cooldown, no build under way, on
            // the ground, enough material for a piece, and no roof overhead.
            if (building == null || !_self.IsStanding || _self.Reviving || now < _nextBuild || now < _buildUntil
                || _self.Motor.Mode != MoveMode.Grounded || Inventory.Material < building.PieceCost
                || RoofOverhead()) return false;
            // The 4-second cooldown starts even when the chance roll fails.
            _nextBuild = now + 4d;
            if (!_random.Chance(_profile.BuildChance)) return false;
            _buildPiece = piece;
            _buildYaw = yaw;
            // A 0.8-second window; the material held now shows when the piece has been paid for.
            _buildUntil = now + 0.8;
            _buildMaterial = Inventory.Material;
            return true;
        }

        private void ActBuild(double now, float dt, ref CharacterCommand command)
        {
            // Material dropped: the piece went up, so the window ends.
            if (Inventory.Material < _buildMaterial)
            {
                _buildUntil = now;
                return;
            }
            // Selecting the piece until build mode is entered.
            if (!_self.Building) command.SelectPiece = (int)_buildPiece;
            _aim.TurnTowards(_buildYaw, 0f, _profile.TurnSpeed * dt, dt);
            // Fires once in build mode and within 25 degrees of the build yaw.
            if (_self.Building && Mathf.Abs(Mathf.DeltaAngle(_aim.Yaw, _buildYaw)) < 25f)
                command.Held |= CommandButtons.Fire;
            // walk onto the ramp as it goes up
            if (_buildPiece == BuildPieceKind.Ramp) command.Move = Vector2.up;
            command.LookYaw = _aim.Yaw;
            command.LookPitch = _aim.Pitch;
        }

        /// <summary>
        /// Respawn: everything remembered is from a life ago.
        /// </summary>
        public void Forget()
        {
            // Runs the respawn reset, then aims along the character's current yaw and thinks on
            // the next tick.
            OnRespawned(_self);
            _aim.Reset(_self.Current.Yaw, 0f);
            _nextThink = 0L;
        }

        private void OnRespawned(SimCharacter character)
        {
            // Clears senses, path, goal, target, loot, put-down, explore, build, slot, strafe and
            // drop state, releases the car and zipline, and forgets the team.
            _senses.Clear();
            _navigator.Clear();
            _goal = BotGoal.Explore;
            _target = null;
            _tracking = false;
            _loot = null;
            _putDownSince = -1;
            _hasExplore = false;
            _exploreStraight = false;
            _buildUntil = -1;
            _wantSlot = -1;
            _strafeAway = false;
            _hasLandingSpot = false;
            _jumpAt = -1;
            ReleaseCar();
            ReleaseZipline();
            ForgetTeam();
            _aim.Reset(transform.eulerAngles.y, 0f);
        }

        /// <summary>
        /// Drops the height so distances and directions are measured on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public BotProfile Profile => _profile;

        public BotGoal Goal => _goal;

        public SimCharacter Character => _self;

        public BotSenses Senses => _senses;

        /// <summary>
        /// Set from the director after each think; a Minimal bot against another Minimal bot fights
        /// by abstract volleys.
        /// </summary>
        public BotDetail Detail { get; private set; }

        public BotSenses.Contact Target => _target;

        public BotNavigator Navigator => _navigator;

        public void Configure(BotProfile profile)
        {
            _profile = profile;
        }

        private void Awake()
        {
            // Sibling components on the same object; SimCharacter is required by the class
            // attribute.
            _self = GetComponent<SimCharacter>();
            _inventory = GetComponent<CharacterInventory>();
            _weapons = GetComponent<CharacterWeapons>();
            _consumables = GetComponent<ConsumableUser>();
            if (_profile == null) _profile = ScriptableObject.CreateInstance<BotProfile>();
        }

        private void OnEnable()
        {
            // Uses the current match, else the first one in the scene; registers as the
            // character's command source and with the match's director, and subscribes to the
            // events OnDisable removes.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _self.CommandSource = this;
            _director = BotDirector.For(_match);
            _director.Register(this);
            _match.ShotFired += OnShot;
            _match.DamageApplied += OnDamage;
            _self.Respawned += OnRespawned;
            _self.KnockedDown += OnKnockedDown;
            _self.Revived += OnRevivedByMate;
            _aim.Reset(transform.eulerAngles.y, 0f);
        }

        private void OnDisable()
        {
            // Clears the command source only if it still points at this brain.
            if (ReferenceEquals(_self.CommandSource, this)) _self.CommandSource = null;
            if (_director != null) _director.Unregister(this);
            if (_match != null)
            {
                _match.ShotFired -= OnShot;
                _match.DamageApplied -= OnDamage;
            }
            _self.Respawned -= OnRespawned;
            _self.KnockedDown -= OnKnockedDown;
            _self.Revived -= OnRevivedByMate;
        }

        /// <summary>
        /// The inventory behind the character's inventory component.
        /// </summary>
        private Inventory Inventory => _inventory.Inventory;

        /// <summary>
        /// One tick ahead of the clock, used by event handlers; FillCommand computes now from the
        /// tick it is handed instead.
        /// </summary>
        private double Now => (_match.Clock.Tick + 1L) * (double)_match.Clock.TickDelta;

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            // Entry point each tick: special states first, then a think when due, then acting.
            float delta = _match.Clock.TickDelta;
            double now = tick * (double)delta;
            // A stream per bot, seeded by the entity id, created on first use.
            _random ??= _match.Stream(24435689297ul + (ulong)_self.EntityId);
            // -1 means no think has been scheduled; the first is offset by a random Range(0, 6) of
            // ticks.
            if (_nextThink < 0L) _nextThink = tick + _random.Range(0, 6);  // spread the first thinks out

            // Airborne first, so a knock mid-air doesn't also think on the ground.
            if (_self.InTheAir) { ActDrop(now, delta, ref command); return; }
            if (_self.Hanging)
            {
                HangOn(ref command);
                return;
            }
            // The first tick neither in the air nor hanging after a drop finishes the landing.
            if (_dropping) Landed(now);

            // Knocked or getting up skip Think and Act entirely.
            if (_self.Knocked) { ActKnocked(now, delta, ref command); return; }
            if (GettingUpNow(now, delta, ref command)) return;

            // Thinks when due; elapsed feeds the memory decay and is capped at one second.
            if (tick >= _nextThink)
            {
                float elapsed = Mathf.Min((float)(now - _lastThink), 1f);
                _lastThink = now;
                Think(now, elapsed);
                // The director sets how many ticks until the next think and the detail level.
                _nextThink = tick + _director.ThinkTicks(this, out BotDetail detail);
                Detail = detail;
            }
            Act(now, delta, ref command);
        }

        private void Think(double now, float elapsed)
        {
            // Memory decays before sight refreshes, so contacts seen now stay fresh.
            _senses.Forget(now, _profile.MemoryTime, elapsed);
            _senses.Look(_self, _profile, _match, _aim.Yaw, now);
            FindMate();
            ShareContacts(now);
            // The aim error drifts once per think, between the profile's focused and unfocused
            // errors.
            _aim.Wander(_random, _profile.AimError, _profile.UnfocusedError, _profile.FocusTime);
            Inventory inventory = Inventory;
            Vitals vitals = _self.Vitals;
            BotSenses.Contact threat = PickThreat();
            bool armed = BotInventory.HasUsableWeapon(inventory);
            bool sees = threat != null && threat.Visible;
            float distance = threat != null ? Flat(threat.LastKnownPosition - _self.Position).magnitude : float.MaxValue;
            // A knocked threat is dormant: it can still be fought, but isn't a danger.
            bool dormant = threat != null && threat.Character.Knocked;
            bool danger = sees && !dormant;
            // attacked: a seen danger within DriveFightRange, or a hit in the last 2 seconds.
            bool attacked = danger && distance < DriveFightRange || now - _hitAt < 2d;

            _healSlot = BotInventory.HealingSlot(inventory, vitals);
            // Hurt when health plus shield is under the profile's threshold, or health alone is
            // under 60.
            bool hurt = vitals.Health + vitals.Shield < _profile.HealBelow || vitals.Health < 60;
            CheckPutDown(now);
            IInteractable loot = FindLoot(hurt, out float bestValue, out int replaceSlot, out bool useAndReturn);

            float fight = 0f, heal = 0f, pick = 0f, flee = 0f;
            if (threat != null)
            {
                // closeness is 1 at zero range and 0 at sight range.
                float closeness = 1f - Mathf.Clamp01(distance / BotSenses.SightRange(_profile, _match));
                // Armed: 0.5 + 0.3 × aggression, + 0.15 if seen, + 0.1 × closeness; aggression
                // 0.5, seen at half range, gives 0.85.
                if (armed) fight = 0.5f + 0.3f * _profile.Aggression + (sees ? 0.15f : 0f) + Hysteresis * closeness;
                else if (sees && distance < 5f) fight = CalmTopUp; // swing before he reacts

                // Flee when low, unshielded and without healing, or unarmed with the danger 5 or
                // more away; aggression lowers it from 0.9.
                bool fleeing = vitals.Health <= _profile.FleeBelow && vitals.Shield == 0 && _healSlot < 0;
                if (danger && (fleeing || !armed && distance >= 5f)) flee = 0.9f - 0.3f * _profile.Aggression;
            }
            IStorm storm = _match.Storm;
            bool inStorm = storm != null && storm.Active && storm.IsOutside(_self.Position);
            // Never heal in the storm, in the air, swimming or seated.
            if (_healSlot >= 0 && !inStorm && _self.Motor.Mode is not (MoveMode.Airborne or MoveMode.Swimming or MoveMode.Seated))
            {
                // seen: a standing threat sensed in the last 3 seconds.
                bool seen = threat != null && !dormant && Now - threat.LastSensed < 3d;
                // Hurt heals at 0.85 when nothing was sensed, 0.75 after a recent sensing, and
                // only 0.1 with danger in sight; unhurt tops up at 0.7 only when quiet.
                if (hurt) heal = danger ? Hysteresis : seen ? 0.75f : 0.85f;
                else if (!danger && !seen) heal = CalmTopUp;  // top up while it's quiet
            }
            float coverScore = 0f;
            if (danger)
            {
                WeaponState gun = _weapons.Weapon;
                // dry: reloading or empty while reserve ammo remains.
                bool dry = gun != null && gun.Definition.UsesAmmo && _weapons.ReserveAmmo > 0
                           && (gun.Reloading || gun.Magazine == 0);
                bool wounded = _healSlot >= 0 && hurt && !inStorm;
                // Cover scores only when a hidden spot was found.
                if ((dry || wounded) && FindCover(threat, now))
                    coverScore = dry ? 0.95f - 0.2f * _profile.Aggression
                        : vitals.Health < 50 ? 0.9f : 0.75f;
                // Dry, fighting is worth less.
                if (dry) fight *= 0.75f;
            }
            // Loot value weighted by 0.9 armed or 1.3 unarmed, and cut to 30 percent while a
            // threat is seen.
            if (loot != null) pick = bestValue * (armed ? 0.9f : LootCommitment) * (sees ? 0.3f : 1f);
            float rotate = RotateScore(now);
            float follow = FollowScore(danger || now - _hitAt < 2d, inStorm);
            float revive = ReviveScore(threat, danger, distance, now);
            float ride = RideScore(attacked);

            // Explore is the fallback at 0.2.
            BotGoal best = BotGoal.Explore;
            float bestScore = Score(BotGoal.Explore, 0.2f);
            // The held goal gets Hysteresis; Consider takes a goal only on a strictly higher
            // score, so ties keep the goal considered earlier.
            float Score(BotGoal goal, float score) => goal == _goal ? score + Hysteresis : score;
            void Consider(BotGoal goal, float score)
            {
                score = Score(goal, score);
                if (score <= bestScore) return;
                bestScore = score;
                best = goal;
            }

            Consider(BotGoal.Fight, fight);
            Consider(BotGoal.Heal, heal);
            Consider(BotGoal.Loot, pick);
            Consider(BotGoal.Flee, flee);
            Consider(BotGoal.Cover, coverScore);
            Consider(BotGoal.Rotate, rotate);
            Consider(BotGoal.Follow, follow);
            Consider(BotGoal.Revive, revive);
            Consider(BotGoal.Ride, ride);
            // A held car or zipline overrides the winner while its Keep method allows.
            if (KeepDriving(best, attacked, now)) best = BotGoal.Drive;
            else if (KeepZiplining(best, now)) best = BotGoal.Zipline;

            // A changed goal drops the old goal's path.
            if (best != _goal) _navigator.Clear();
            _goal = best;
            switch (_goal)
            {
                case BotGoal.Fight:
                    ThinkFight(threat, distance, now);
                    break;
                case BotGoal.Loot:
                    ThinkLoot(loot, replaceSlot, useAndReturn, now);
                    break;
                case BotGoal.Flee:
                    ThinkFlee(threat, now);
                    break;
                case BotGoal.Heal:
                    _wantSlot = _healSlot;
                    break;
                case BotGoal.Cover:
                    if (!_navigator.HasPath || Flat(_navigator.Destination - _cover).sqrMagnitude > 1f)
                        _navigator.SetDestination(_self.Position, _cover, now);
                    _fleeFrom = threat != null ? threat.LastKnownPosition : _self.Position;
                    break;
                case BotGoal.Rotate:
                    ThinkRotate(now);
                    break;
                case BotGoal.Drive:
                    ThinkDrive(now);
                    break;
                case BotGoal.Zipline:
                    ThinkZipline(now);
                    break;
                case BotGoal.Follow:
                    ThinkFollow(now);
                    break;
                case BotGoal.Revive:
                    ThinkRevive(now);
                    break;
                case BotGoal.Ride:
                    ThinkRide(now);
                    break;
                default:
                    ThinkExplore(now);
                    break;
            }
            // Vehicles are sought only on travel goals with no threat in sight; a claim changes
            // the goal for Act at once.
            if ((_goal is BotGoal.Explore or BotGoal.Rotate or BotGoal.Follow) && !sees) TakeACar(now);
            if ((_goal is BotGoal.Explore or BotGoal.Rotate or BotGoal.Follow) && !sees) TakeAZipline(now);
            // Only Fight keeps a target.
            if (_goal != BotGoal.Fight) _target = null;
            // Outside fight and heal, hold the best weapon for distance 30, or nothing when
            // unarmed.
            if (_goal != BotGoal.Heal && _goal != BotGoal.Fight)
                _wantSlot = armed ? BotInventory.BestWeaponFor(inventory, 30f, -1) : -1;
        }

        /// <summary>
        /// The threat to deal with now: seen ones first, then by threat, nearness and whether
        /// it's already our target; knocked ones by <see cref="KnockedTargetBonus"/>.
        /// </summary>
        private BotSenses.Contact PickThreat()
        {
            IReadOnlyList<BotSenses.Contact> contacts = _senses.Contacts;
            BotSenses.Contact best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < contacts.Count; i++)
            {
                BotSenses.Contact contact = contacts[i];
                float distance = Flat(contact.LastKnownPosition - _self.Position).magnitude;
                // Visible +100, half the threat value, -0.3 per unit of distance, +15 for the
                // current target, plus the knocked bonus: visible, threat 20, 50 away and current
                // gives 100 + 10 - 15 + 15 = 110.
                float score = (contact.Visible ? 100f : 0f) + contact.Threat * 0.5f
                              - distance * 0.3f + (contact == _target ? 15f : 0f)
                              + KnockedTargetBonus(contact);
                // Ties keep the earlier contact.
                if (score <= bestScore) continue;
                bestScore = score;
                best = contact;
            }
            return best;
        }

        private void ThinkFight(BotSenses.Contact threat, float distance, double now)
        {
            // New target: reroll head aiming, restart tracking, reacquire the aim error and strafe
            // at once.
            if (threat != _target)
            {
                _target = threat;
                _aimAtHead = _random.Chance(_profile.HeadshotChance);
                _tracking = false;
                _aim.Acquire(_random, _profile.UnfocusedError);
                _strafeUntil = 0;
            }

            int before = _weapons.Weapon != null ? Inventory.Selected : -1;
            int best = BotInventory.BestWeaponFor(Inventory, distance, before);
            if (best >= 0)
            {
                // No weapon switch while reloading.
                if (_wantSlot != best && _weapons.Weapon is not { Reloading: true }) _wantSlot = best;
            }
            else _wantSlot = -1;

            // Unseen: path to the last known position, repathing every RepathInterval.
            if (!threat.Visible)
            {
                if (!_navigator.HasPath || now - _navigator.PathTime > RepathInterval)
                {
                    _navigator.SetDestination(_self.Position, threat.LastKnownPosition, now);
                    return;
                }
            }
            // Seen: repath to his actual position on the same interval.
            if (threat.Visible && now - _navigator.PathTime > RepathInterval)
                _navigator.SetDestination(_self.Position, threat.Character.Current.Position, now);
        }

        private void ThinkLoot(IInteractable loot, int replaceSlot, bool useAndReturn, double now)
        {
            _lootUseAndReturn = useAndReturn;
            // New loot resets the hover timer; a failed path ignores it for 20 seconds.
            if (!ReferenceEquals(loot, _loot) || !_navigator.HasPath)
            {
                if (!ReferenceEquals(loot, _loot)) _lootNear = -1;
                _loot = loot;
                if (!_navigator.SetDestination(_self.Position, loot.Position, now)) Ignore(loot, now);
            }
            _lootReplaceSlot = replaceSlot;
            // Stuck 4 times on the way: ignore this loot and drop the path.
            if (_navigator.StuckChecks >= 4) { Ignore(loot, now); _navigator.Clear(); }
        }
    }
}
