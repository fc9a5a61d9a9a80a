/*
 * Moves a character body with a Unity CharacterController, one Simulate call per tick. Simulate
 * turns a command into the tick's timers, water state, stance, sprint and a flat wish velocity for
 * the current MoveMode, then Move applies the displacement and decides whether the body landed or
 * went airborne. Free fall goes through SimulateDrop, and dead bodies go through SimulateCorpse.
 * Seated and hanging bodies are frozen by Board and placed by Ride. Capture and Restore copy the
 * whole mutable state for rewinding, and Show only writes a pose for bodies simulated elsewhere.
 */
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters
{
    public sealed class CharacterMotor
    {
        /// <summary>
        /// The vertical velocity used while grounded or sliding. Each Move presses the body 2*dt
        /// into the floor, so the controller keeps reporting CollisionFlags.Below on level ground.
        /// </summary>
        const float GroundStickSpeed = 2;
        /// <summary>
        /// Seconds after a water jump during which UpdateWater will not pull a rising body back
        /// into swimming. Once Velocity.y turns negative, the body can re-enter the water early.
        /// </summary>
        const float WaterExitGrace = .35f;

        // A body that just left the water still counts as afloat for this long.
        const float AfloatGrace = .75f;

        /// <summary>
        /// Forward speed added in SimulateDrop when the controller reports contact below but
        /// LevelBelow finds no ground, so the body slides off edges instead of hanging on them.
        /// </summary>
        const float HeadSlideSpeed = 4;

        // Layer masks: solid ground, the bed under water, and water volumes.
        const int SolidLayers = GameLayers.EnvironmentMask;
        /// <summary>
        /// Used only by the WaterDepth ray, which looks for the bed under a water surface.
        /// </summary>
        const int BedLayers = GameLayers.StaticMask;
        const int WaterLayers = GameLayers.WaterMask;

        public MovementSettings Settings { get; set; }
        public Vector3 Velocity { get; private set; }
        /// <summary>
        /// Selects the branch Simulate runs each tick. Riding, Seated and Hanging skip simulation
        /// entirely.
        /// </summary>
        public MoveMode Mode { get; private set; } = MoveMode.Grounded;
        public bool Crouched { get; private set; }
        public bool Sprinting { get; private set; }
        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        /// <summary>
        /// Refreshed by ProbeGround after every grounded Move. It falls back to straight up when
        /// nothing is found, which makes Downhill zero.
        /// </summary>
        public Vector3 GroundNormal { get; private set; } = Vector3.up;

        /// <summary>
        /// Cleared at the start of every Simulate, so it reports only a touchdown that happened
        /// during the latest tick.
        /// </summary>
        public Landing LastLanding { get; private set; }
        /// <summary>
        /// Also keeps Move from snapping the body back to the ground on the tick it jumps.
        /// </summary>
        public bool JumpedThisTick { get; private set; }

        /// <summary>Carried by the water — surface or just left it.</summary>
        public bool Afloat => Mode == MoveMode.Swimming ||
            (Mode == MoveMode.Airborne && _afloatTimer > 0);

        public Vector3 Position => _transform.position;
        public float Height => _controller.height;

        readonly CharacterController _controller;
        readonly Transform _transform;

        /// <summary>
        /// The requested stance. Crouched is the actual one and stays true while HasHeadroom blocks
        /// standing.
        /// </summary>
        bool _wantsCrouch;
        /// <summary>
        /// Seconds left during which a jump press still fires. A press sets it to JumpBufferTime,
        /// it counts down by dt each tick, and a jump clears it.
        /// </summary>
        float _jumpBuffer;
        /// <summary>
        /// Seconds since the body left the ground. It is compared with CoyoteTime for late jumps.
        /// </summary>
        float _airTime;
        /// <summary>
        /// Feet height a landing's fall is measured from. It is reset on take-off and raised to
        /// each new peak while airborne.
        /// </summary>
        float _fallStartY;
        /// <summary>
        /// Allows only one jump per air phase, so a coyote jump cannot follow a jump.
        /// </summary>
        bool _jumpedThisAirPhase;
        float _waterExitTimer;
        float _afloatTimer;

        /// <summary>
        /// ApplyBody sizes the controller to the standing height straight away, so settings must be
        /// given.
        /// </summary>
        public CharacterMotor(CharacterController controller, MovementSettings settings)
        {
            _controller = controller;
            _transform = controller.transform;
            Settings = settings;
            ApplyBody(settings.StandingHeight);
        }

        /// <summary>
        /// The controller is switched off around the transform write so the position can be set
        /// directly, as Restore does too. The rest of the method clears motion, stance and timers,
        /// and it sets _fallStartY to the new height so the first landing is measured from the
        /// teleport point.
        /// </summary>
        public void Teleport(Vector3 position, float yaw)
        {
            _controller.enabled = false;
            _transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
            _controller.enabled = true;

            Velocity = Vector3.zero;
            Mode = MoveMode.Grounded;
            Yaw = yaw;
            Pitch = 0;
            _wantsCrouch = false;
            Crouched = false;
            Sprinting = false;
            _airTime = 0;
            _jumpBuffer = 0;
            _afloatTimer = 0;
            _fallStartY = position.y;
            ApplyBody(Settings.StandingHeight);
        }

        /// <summary>Detaches the controller from the world while it's a passenger.</summary>
        public void SetCollisionsEnabled(bool enabled)
        {
            _controller.detectCollisions = enabled;
            _controller.enabled = enabled;
        }

        /// <summary>
        /// Distance down to the ground, measured while falling; written back by
        /// Restore along with the rest of the body.
        /// </summary>
        public float HeightAboveGround { get; private set; }

        /// <summary>Freezes the body for a passenger seat (boats, vehicles).</summary>
        public void Board(MoveMode mode = MoveMode.Riding)
        {
            // With the controller off, nothing collides with the body. Simulate returns early for
            // Riding, Seated and Hanging, so only Ride moves it afterwards. A crouched occupant is
            // resized to standing at once.
            _controller.enabled = false;
            Mode = mode;
            Velocity = Vector3.zero;
            Sprinting = false;
            _wantsCrouch = false;
            if (Crouched)
            {
                Crouched = false;
                ApplyBody(Settings.StandingHeight);
            }
        }

        /// <summary>Presents a seat pose: a ridden body rides its seat, not physics.</summary>
        public void Ride(Vector3 position, float yaw, Vector3 velocity)
        {
            _transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
            Velocity = velocity;
            Yaw = yaw;
        }

        /// <summary>Puts a seat occupant back on their feet — or back in the air.</summary>
        public void LeaveSeat(Vector3 position, float yaw, Vector3 velocity, bool alive)
        {
            // Airborne mode lets the next Move decide whether the body lands, measured from the
            // exit height. A dead occupant gets no velocity and no controller, because
            // SimulateCorpse moves the transform by raycast alone.
            _transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
            _controller.enabled = alive;  // a corpse keeps its controller off
            Mode = MoveMode.Airborne;
            Velocity = alive ? velocity : Vector3.zero;
            Yaw = yaw;
            _airTime = 0;
            _jumpBuffer = 0;
            _fallStartY = position.y;
        }

        /// <summary>Blast momentum: takes the body over from wherever it stood.</summary>
        public void Knock(Vector3 velocity)
        {
            // Seated, hanging and free-fall bodies ignore the blast. A swimmer keeps swimming, and
            // any other mode turns Airborne so Move applies gravity. The fall is measured from the
            // height where the blast hit.
            if (Mode is MoveMode.Riding or MoveMode.Seated or MoveMode.Hanging or MoveMode.Skydiving or MoveMode.Gliding)
                return;
            if (Mode != MoveMode.Swimming)
                Mode = MoveMode.Airborne;
            Velocity = velocity;
            Sprinting = false;
            _airTime = 0;
            _fallStartY = _transform.position.y;
        }

        /// <summary>Starts a skydive from the given position with the given horizontal speed.</summary>
        public void Skydive(Vector3 position, Vector3 velocity)
        {
            _transform.position = position;
            _controller.enabled = true;
            Mode = MoveMode.Skydiving;
            // Only the horizontal part of the given velocity is kept, so the drop starts with zero
            // vertical speed.
            Velocity = velocity.Flat();
            _airTime = 0;
            _jumpBuffer = 0;
            _fallStartY = position.y;
            // Measured at once so HeightAboveGround is valid before the first SimulateDrop tick.
            HeightAboveGround = MeasureHeight();
        }

        /// <summary>Let go of crouch now: the body rises when the space above it frees, not after a fixed wait.</summary>
        public void StandUp() => _wantsCrouch = false;

        /// <summary>
        /// The whole body, for rewinding. Collision is switched off across the
        /// move itself, so the controller does not push the restored body back
        /// out of geometry.
        /// </summary>
        public struct State
        {
            /// <summary>
            /// Holds every private timer and flag of the motor, so a new piece of motion state
            /// needs a field here, in Capture and in Restore. Yaw and Pitch are left out because
            /// Simulate takes them from each command, and LastLanding and JumpedThisTick are
            /// cleared by every Simulate.
            /// </summary>
            public Vector3 Position, Velocity;
            public MoveMode Mode;
            public bool Crouched, Sprinting, WantsCrouch, JumpedThisAirPhase;
            public float JumpBuffer, AirTime, FallStartY, WaterExitTimer, AfloatTimer;
            public float HeightAboveGround;
            public Vector3 GroundNormal;
        }

        public State Capture() => new()
        {
            Position = _transform.position, Velocity = Velocity, Mode = Mode,
            Crouched = Crouched, Sprinting = Sprinting, WantsCrouch = _wantsCrouch,
            JumpedThisAirPhase = _jumpedThisAirPhase, JumpBuffer = _jumpBuffer,
            AirTime = _airTime, FallStartY = _fallStartY, WaterExitTimer = _waterExitTimer,
            AfloatTimer = _afloatTimer, HeightAboveGround = HeightAboveGround,
            GroundNormal = GroundNormal,
        };

        /// <summary>
        /// The controller's previous enabled state is kept, so a seated or dead body stays detached
        /// after a rewind. Crouched is compared before it is assigned, which is what limits
        /// ApplyBody to a real stance change.
        /// </summary>
        public void Restore(in State state)
        {
            bool wasEnabled = _controller.enabled;
            _controller.enabled = false;
            _transform.position = state.Position;
            _controller.enabled = wasEnabled;
            Velocity = state.Velocity;
            Mode = state.Mode;
            Sprinting = state.Sprinting;
            _wantsCrouch = state.WantsCrouch;
            _jumpedThisAirPhase = state.JumpedThisAirPhase;
            _jumpBuffer = state.JumpBuffer;
            _airTime = state.AirTime;
            _fallStartY = state.FallStartY;
            _waterExitTimer = state.WaterExitTimer;
            _afloatTimer = state.AfloatTimer;
            HeightAboveGround = state.HeightAboveGround;
            GroundNormal = state.GroundNormal;

            // The body is resized only when the stance differs.
            if (Crouched != state.Crouched)
            {
                Crouched = state.Crouched;
                ApplyBody(Crouched ? Settings.CrouchHeight : Settings.StandingHeight);
            }
        }

        /// <summary>Remote/bot presentation: the simulation is the server's, only the pose lands here.</summary>
        public void Show(Vector3 position, float yaw, float pitch, Vector3 velocity,
            MoveMode mode, bool crouched, bool sprinting)
        {
            // No collision or grounding runs here. Mode and Sprinting are written as given, and
            // the body is resized only when the stance changes, as in Restore.
            _transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
            Velocity = velocity;
            Yaw = yaw;
            Pitch = pitch;
            Mode = mode;
            Sprinting = sprinting;
            if (Crouched != crouched)
            {
                Crouched = crouched;
                ApplyBody(Crouched ? Settings.CrouchHeight : Settings.StandingHeight);
            }
        }

        /// <summary>
        /// The order of steps matters. Per-tick outputs are cleared, then death, seats and free
        /// fall branch off. After that come the jump buffer, water, crouch and sprint decisions,
        /// then the mode's velocity, and finally one Move call.
        /// </summary>
        public void Simulate(in CharacterCommand command, MovementLimits limits, float dt, bool alive)
        {
            LastLanding = default;
            JumpedThisTick = false;
            Yaw = command.LookYaw;
            // Clamping here bounds the dive blend in SimulateDrop as well.
            Pitch = Mathf.Clamp(command.LookPitch, -85f, 85f);
            // Refilled to AfloatGrace every swimming tick and drained otherwise. At dt 0.05,
            // Afloat stays true for 15 airborne ticks after the body leaves the water.
            _afloatTimer = Mode == MoveMode.Swimming ? AfloatGrace : Mathf.Max(0, _afloatTimer - dt);

            // This check comes before the seat check, so a dead body is handled by SimulateCorpse
            // whatever its mode.
            if (!alive)
            {
                SimulateCorpse(dt);
                return;
            }

            // Look angles and the afloat timer are still updated, but the position comes only from
            // Ride.
            if (Mode is MoveMode.Riding or MoveMode.Seated or MoveMode.Hanging)
                return;

            bool knocked = limits.Knocked;
            // Free fall ignores the jump buffer, crouch and sprint. SimulateDrop reads the jump
            // press itself.
            if (Mode is MoveMode.Skydiving or MoveMode.Gliding)
            {
                SimulateDrop(command, dt, knocked);
                return;
            }

            // A press sets the buffer, so a jump pressed just before touching down still fires.
            // With JumpBufferTime 0.1 and dt 0.05, a press one tick before landing jumps on the
            // landing tick.
            _jumpBuffer = command.WasPressed(CommandButtons.Jump) && !knocked
                ? Settings.JumpBufferTime
                : Mathf.Max(0, _jumpBuffer - dt);
            // A knocked body can't keep sliding. It drops to the ground mode and its crawl speed.
            if (knocked && Mode == MoveMode.Sliding)
                Mode = MoveMode.Grounded;
            _waterExitTimer = Mathf.Max(0, _waterExitTimer - dt);

            // Clamping keeps diagonal input from exceeding full speed.
            var move = Vector2.ClampMagnitude(command.Move, 1);
            var flat = Velocity.Flat();
            // This may switch Mode into or out of Swimming before the stance and speed decisions.
            // It also yields the surface height used for buoyancy.
            UpdateWater(out float surfaceY);

            // Crouching on the ground is a toggle; swimming never crouches.
            bool crouchPressed = command.WasPressed(CommandButtons.Crouch) && !knocked;
            if (Mode == MoveMode.Swimming)
            {
                _wantsCrouch = false;
            }
            else if (knocked)
            {
                _wantsCrouch = true; // nobody is getting up off the dirt
            }
            else if (crouchPressed)
            {
                // A slide needs Sprinting from the previous tick, which is not yet updated here,
                // and enough flat speed. Pressing crouch again during a slide cancels it, and in
                // any other case the press toggles crouch.
                if (Mode == MoveMode.Grounded && Sprinting && flat.magnitude >= Settings.SlideStartSpeed)
                {
                    Mode = MoveMode.Sliding;
                    Sprinting = false;
                    _wantsCrouch = true;
                }
                else if (Mode == MoveMode.Sliding)
                {
                    Mode = MoveMode.Grounded;
                    _wantsCrouch = false;
                }
                else
                {
                    _wantsCrouch = !_wantsCrouch;
                }
            }

            // Sprint is a forward running pace: no strafing, no limits, not while knocked.
            bool sprint = command.IsHeld(CommandButtons.Sprint)
                && move.sqrMagnitude > .01f
                && Vector2.Angle(Vector2.up, move) <= Settings.SprintMaxAngle
                && !limits.NoSprint && !limits.ForceWalk && !knocked;
            // Only on the ground. A crouch toggled in the air survives sprint input until
            // touchdown.
            if (sprint && _wantsCrouch && Mode == MoveMode.Grounded)
                _wantsCrouch = false; // sprinting and a toggled crouch are contradictory

            // A slide forces the crouched body. Standing may be refused for lack of headroom, and
            // the next tick retries.
            UpdateStance(_wantsCrouch || Mode == MoveMode.Sliding);
            // Airborne bodies keep their take-off Sprinting, so TargetSpeed still gives sprint
            // speed in the air.
            if (Mode == MoveMode.Grounded)
                Sprinting = sprint && !Crouched;
            else if (Mode == MoveMode.Swimming)
                Sprinting = false; // the breast stroke sets the pace

            var heading = Quaternion.Euler(0, Yaw, 0);
            float speed = TargetSpeed(limits, move);
            Vector3 wish = heading * new Vector3(move.x, 0, move.y) * speed;
            // Each branch below may replace this start-of-tick vertical speed.
            float verticalStart = Velocity.y;

            switch (Mode)
            {
                case MoveMode.Grounded:
                    // Braking uses its own rate whenever input is near zero.
                    float accel = wish.sqrMagnitude > .01f ? Settings.GroundAcceleration : Settings.GroundDeceleration;
                    flat = Vector3.MoveTowards(flat, wish, accel * dt);
                    // On ground steeper than SlopeLimit, the slope-tangent part of gravity is
                    // added every tick, so the body slides off.
                    if (Vector3.Angle(GroundNormal, Vector3.up) > Settings.SlopeLimit)
                        flat += Downhill().Flat() * dt;
                    verticalStart = -GroundStickSpeed;
                    // Jump switches Mode to Airborne, so gravity is applied this same tick.
                    if (_jumpBuffer > 0) verticalStart = Jump();
                    break;

                case MoveMode.Sliding:
                    // Slope gravity speeds the slide up, while friction takes a fixed amount off
                    // each tick. For example, 8 m/s with SlideFriction 2 and dt 0.1 decays to 7.8.
                    // Input turns the direction at SlideSteering degrees per second, and the speed
                    // is capped at SlideMaxSpeed.
                    flat += Downhill().Flat() * (Settings.SlideGravityScale * dt);
                    float decayed = Mathf.Max(0, flat.magnitude - Settings.SlideFriction * dt);
                    var dir = flat.sqrMagnitude > .0001f ? flat.normalized : heading * Vector3.forward;
                    if (wish.sqrMagnitude > .01f)
                        dir = Vector3.RotateTowards(dir, wish.normalized, Settings.SlideSteering * Mathf.Deg2Rad * dt, 0);
                    flat = dir * Mathf.Min(decayed, Settings.SlideMaxSpeed);
                    verticalStart = -GroundStickSpeed;
                    if (_jumpBuffer > 0) verticalStart = Jump();
                    else if (decayed < Settings.SlideEndSpeed) Mode = MoveMode.Grounded;
                    break;

                case MoveMode.Airborne:
                    // Air control only redirects: speed gained on the ground is kept.
                    float keep = Mathf.Max(flat.magnitude, speed);
                    flat = Vector3.ClampMagnitude(
                        Vector3.MoveTowards(flat, wish.sqrMagnitude > .01f ? wish.normalized * keep : flat,
                            Settings.AirAcceleration * dt), keep);
                    // A coyote jump is allowed for CoyoteTime after walking off an edge, once per
                    // air phase.
                    if (_jumpBuffer > 0 && _airTime <= Settings.CoyoteTime && !_jumpedThisAirPhase)
                        verticalStart = Jump();
                    break;

                case MoveMode.Swimming:
                    flat = Vector3.MoveTowards(flat, wish, Settings.GroundAcceleration * .5f * dt);
                    // A spring pulls the feet toward FloatDepth below the surface with gain 6,
                    // clamped to −4..3. Feet one metre too deep give 6, clamped to 3. UpdateWater
                    // has already left swimming when no water overlaps, so surfaceY is finite
                    // here.
                    verticalStart = Mathf.Clamp((surfaceY - Settings.FloatDepth - _transform.position.y) * 6f, -4f, 3f);
                    if (_jumpBuffer > 0)
                    {
                        verticalStart = Settings.WaterJumpSpeed;
                        Mode = MoveMode.Airborne;
                        _jumpBuffer = 0;
                        // Keeps UpdateWater from re-entering swimming while the body is still
                        // rising through the surface.
                        _waterExitTimer = WaterExitGrace;
                        _jumpedThisAirPhase = true;
                        _fallStartY = _transform.position.y;
                        JumpedThisTick = true;
                    }
                    break;
            }

            // Gravity applies only to airborne bodies, capped at MaxFallSpeed. Starting at 5 with
            // Gravity 20 and dt 0.05 gives 4, and Move moves by the average of the two speeds.
            float verticalVelocity = verticalStart;
            if (Mode == MoveMode.Airborne)
                verticalVelocity = Mathf.Max(verticalStart - Settings.Gravity * dt, -Settings.MaxFallSpeed);
            Move(flat, verticalStart, verticalVelocity, dt);
        }

        /// <summary>
        /// The first matching case wins, in this order: knocked, swimming, crouched, forced walk,
        /// sprinting, running.
        /// </summary>
        float TargetSpeed(MovementLimits limits, Vector2 move)
        {
            float speed;
            if (limits.Knocked)
                speed = Mode == MoveMode.Swimming ? Mathf.Min(limits.CrawlSpeed, Settings.SwimSpeed) : limits.CrawlSpeed;
            else if (Mode == MoveMode.Swimming)
                speed = Settings.SwimSpeed;
            else if (Crouched)
                speed = Settings.CrouchSpeed;
            else if (limits.ForceWalk)
                speed = Settings.WalkSpeed;
            else if (Sprinting)
                speed = Settings.SprintSpeed;
            else
                speed = Settings.RunSpeed;

            // Backward input blends toward BackwardSpeedMultiplier. With a multiplier of 0.6,
            // move.y of −0.5 scales the speed by 0.8.
            if (move.y < 0)
                speed *= Mathf.Lerp(1, Settings.BackwardSpeedMultiplier, -move.y);
            return speed;
        }

        float Jump()
        {
            // Crouch is released first, so the body stands if it fits. Without headroom it jumps
            // crouched.
            if (Crouched)
            {
                _wantsCrouch = false;
                UpdateStance(false);
            }

            Mode = MoveMode.Airborne;
            _jumpBuffer = 0;
            _jumpedThisAirPhase = true;
            _fallStartY = _transform.position.y;
            JumpedThisTick = true;
            return Settings.JumpVelocity;
        }

        Vector3 Downhill()
        {
            var gravity = Vector3.down * Settings.Gravity;
            // Removes the part of gravity along the normal, leaving the slope-tangent pull. On a
            // 30° slope its size is half of Gravity, and on level ground it is zero.
            return gravity - Vector3.Dot(gravity, GroundNormal) * GroundNormal;
        }

        void Move(Vector3 flatVelocity, float verticalStart, float verticalVelocity, float dt)
        {
            var before = _transform.position;
            bool ground = Mode is MoveMode.Grounded or MoveMode.Sliding;
            // Averaging the start and end vertical speeds gives the exact displacement for
            // constant gravity across the tick.
            float verticalMove = (verticalStart + verticalVelocity) * .5f * dt;
            var flags = _controller.Move(flatVelocity * dt + Vector3.up * verticalMove);
            bool grounded = (flags & CollisionFlags.Below) != 0;

            // Keeps a walking or sliding body on the ground down steps and slopes. A jump or
            // swimming is never snapped.
            if (!grounded && ground && !JumpedThisTick && Mode != MoveMode.Swimming)
                grounded = SnapToGround();

            // Hitting a ceiling cancels upward speed so the body starts falling.
            if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0)
                verticalVelocity = 0;

            // Velocity is derived from the displacement that actually happened,
            // capped at the requested speed.
            var accepted = (_transform.position - before).Flat() / dt;
            // Capping stops snapping or depenetration pushes from adding horizontal speed.
            if (accepted.sqrMagnitude > flatVelocity.sqrMagnitude)
                accepted = flatVelocity;

            // Refreshes GroundNormal for the next tick's slope checks.
            ProbeGround();

            if (Mode == MoveMode.Swimming)
            {
                Velocity = accepted + Vector3.up * verticalVelocity;
                return;
            }

            if (grounded)
            {
                // LandedInDeepWater switches to swimming itself, and returning here skips the
                // landing record.
                if (Mode == MoveMode.Airborne && LandedInDeepWater())
                {
                    Velocity = accepted;  // fell into the deep — swimming takes over, no fall damage
                    return;
                }
                if (Mode == MoveMode.Airborne)
                {
                    // Measured from the highest point of the air phase, since the in-air branch below
                    // lifts _fallStartY as the body rises.
                    float height = Mathf.Max(0, _fallStartY - _transform.position.y);
                    LastLanding = new Landing { Landed = true, FallHeight = height };
                    Mode = MoveMode.Grounded;
                }
                _airTime = 0;
                _jumpedThisAirPhase = false;
                // A grounded body never keeps upward velocity.
                Velocity = accepted + Vector3.up * Mathf.Min(verticalVelocity, 0);
            }
            else
            {
                // Walking off an edge starts the fall from the current height, with no jump and
                // _airTime counting from zero.
                if (Mode != MoveMode.Airborne)
                {
                    Mode = MoveMode.Airborne;
                    _fallStartY = _transform.position.y;
                }
                _airTime += dt;
                _fallStartY = Mathf.Max(_fallStartY, _transform.position.y);
                Velocity = accepted + Vector3.up * verticalVelocity;
            }
        }

        /// <summary>
        /// Free fall: jump toggles between skydiving and gliding. Pitching down past 20°
        /// blends the skydive track into a dive.
        /// </summary>
        void SimulateDrop(in CharacterCommand command, float dt, bool knocked)
        {
            // Water is checked first, so a dive into water ends free fall before any steering.
            UpdateWater(out float surfaceY);
            if (Mode == MoveMode.Swimming)
            {
                // Only horizontal speed carries into the swim, capped at SwimSpeed.
                Velocity = Vector3.ClampMagnitude(Velocity.Flat(), Settings.SwimSpeed);
                return; // fell into water: swimming takes over
            }

            // Blast momentum shoves, it doesn't pilot: the wing stays shut whatever stick is held.
            var move = knocked ? Vector2.zero : Vector2.ClampMagnitude(command.Move, 1);
            var heading = Quaternion.Euler(0, Yaw, 0);
            // Updated before the move each tick from a downward ray.
            HeightAboveGround = MeasureHeight();
            var flat = Velocity.Flat();
            float vertical = Velocity.y;

            // While knocked, the wing is forced shut. Otherwise a jump press toggles between
            // skydiving and gliding.
            if (knocked)
                Mode = MoveMode.Skydiving;
            else if (command.WasPressed(CommandButtons.Jump))
                Mode = Mode == MoveMode.Skydiving ? MoveMode.Gliding : MoveMode.Skydiving;

            if (Mode == MoveMode.Skydiving)
            {
                // Forward input tracks and sinks faster; back input slows the body.
                float forward = Mathf.Clamp01(move.y);
                // Zero at Pitch −20 and one at Pitch −60. Pitch −40 gives 0.5, halfway between
                // tracking and diving.
                float dive = knocked ? 0 : Mathf.Clamp01((-Pitch - 20f) / 40f);
                float trackSpeed = Mathf.Lerp(Settings.SkydiveTrackSpeed, Settings.DiveMoveSpeed, dive);
                float diveSink = Mathf.Lerp(Settings.TrackFallSpeed, Settings.DiveFallSpeed, dive);
                // Forward input blends the sink from the plain skydive rate toward the track or
                // dive rate.
                float sink = Mathf.Lerp(Settings.SkydiveFallSpeed, diveSink, forward);
                float backward = Mathf.Min(0, move.y);
                var wish = heading * new Vector3(
                    move.x * Settings.SkydiveMoveSpeed,
                    0,
                    forward * trackSpeed + backward * Settings.SkydiveMoveSpeed);
                flat = Vector3.MoveTowards(flat, wish, Settings.SkydiveAcceleration * dt);
                // The vertical speed eases toward −sink. When it is falling faster than the sink,
                // it slows at SkydiveAcceleration, and otherwise gravity speeds it up.
                vertical = Mathf.MoveTowards(vertical, -sink,
                    (vertical < -sink ? Settings.SkydiveAcceleration : Settings.Gravity) * dt);
            }
            else
            {
                // Forward input sets the glide speed between its minimum and maximum; the sink eases to the glider's.
                float speed = Mathf.Lerp(Settings.GliderMinSpeed, Settings.GliderSpeed, Mathf.Clamp01(move.y));
                // Sideways input is limited to 60% of GliderSpeed.
                var wish = heading * new Vector3(move.x * Settings.GliderSpeed * .6f, 0, speed);
                flat = Vector3.MoveTowards(flat, wish, Settings.GliderAcceleration * dt);
                vertical = Mathf.MoveTowards(vertical, -Settings.GliderSinkSpeed, Settings.GliderBraking * dt);
            }

            var before = _transform.position;
            var flags = _controller.Move((flat + Vector3.up * vertical) * dt);
            var made = (_transform.position - before) / dt;
            // Pinned to the current height every tick, so a fall measured later from _fallStartY
            // covers only what follows the drop. A drop landing computes its own height from the
            // impact speed instead.
            _fallStartY = _transform.position.y;
            _airTime = 0;

            // The Below flag alone is not enough for a landing. LevelBelow must also find ground
            // under the feet.
            if ((flags & CollisionFlags.Below) != 0 && LevelBelow())
            {
                if (LandedInDeepWater())
                {
                    Velocity = Vector3.ClampMagnitude(made.Flat(), Settings.SwimSpeed);
                    return;  // rides into the sea instead of going splat
                }
                // The recorded height is the free fall from rest that reaches the impact speed,
                // v²/2g. Impact 10 with Gravity 20 records 2.5.
                float impact = Mathf.Max(0, -vertical);
                Mode = MoveMode.Grounded;
                LastLanding = new Landing { Landed = true, FallHeight = impact * impact / (2f * Settings.Gravity) };
                // The horizontal motion carries over into the landing.
                Velocity = made.Flat();
                ProbeGround();
            }
            else
            {
                // Touching ground without landing on it: slide forward off it.
                if ((flags & CollisionFlags.Below) != 0)
                    made += heading * Vector3.forward * HeadSlideSpeed;
                // Vertical speed is the intended one, not the achieved one, so a blocked tick does
                // not reset the sink.
                Velocity = new Vector3(made.x, vertical, made.z);
            }
        }

        /// <summary>
        /// The ray starts 0.1 above the feet so a surface right at them is still hit, and the
        /// offset is subtracted back out. Water triggers count, and 2000 is returned when nothing
        /// is found within that range.
        /// </summary>
        float MeasureHeight()
        {
            var feet = _transform.position + Vector3.up * .1f;
            return Physics.Raycast(feet, Vector3.down, out var hit, 2000f, SolidLayers | WaterLayers,
                QueryTriggerInteraction.Collide)
                ? Mathf.Max(0, hit.distance - .1f)
                : 2000f;
        }

        /// <summary>
        /// A dead body falls under gravity without the controller and settles on the ground below it.
        /// </summary>
        void SimulateCorpse(float dt)
        {
            Sprinting = false;
            // The drop is the average of the old and new vertical speeds times dt, positive
            // downward.
            float vertical = Mathf.Max(Velocity.y - Settings.Gravity * dt, -Settings.MaxFallSpeed);
            float drop = -(Velocity.y + vertical) * .5f * dt;
            var feet = _transform.position;
            // The ray starts 0.3 above the feet and reaches the whole drop, so ground met during
            // this tick is found and the feet are put on it.
            if (Physics.Raycast(feet + Vector3.up * .3f, Vector3.down, out var hit,
                .3f + drop, SolidLayers, QueryTriggerInteraction.Ignore))
            {
                _transform.position = hit.point;
                Velocity = Vector3.zero;
                Mode = MoveMode.Grounded;
            }
            else
            {
                _transform.position = feet + Vector3.down * drop;
                // Any horizontal motion is discarded, and free-fall modes become plain Airborne.
                if (Mode is MoveMode.Skydiving or MoveMode.Gliding)
                    Mode = MoveMode.Airborne;
                Velocity = new Vector3(0, vertical, 0);
            }
        }

        bool SnapToGround()
        {
            float radius = _controller.radius * .95f;
            // The cast starts from a sphere 5% narrower than the controller, just above the feet,
            // and reaches GroundSnapDistance.
            var from = _transform.position + Vector3.up * (_controller.skinWidth + radius + .02f);
            if (!Physics.SphereCast(from, radius, Vector3.down, out var hit,
                Settings.GroundSnapDistance + .02f, SolidLayers, QueryTriggerInteraction.Ignore))
                return false;
            // Ground too steep to stand on is not snapped to, so the body falls instead.
            if (Vector3.Angle(hit.normal, Vector3.up) > Settings.SlopeLimit)
                return false;
            // Moves down by the sweep distance plus 0.01 so the body ends in contact with the
            // ground.
            _controller.Move(Vector3.down * (hit.distance + .01f));
            return true;
        }

        /// <summary>True when there is ground just below the feet.</summary>
        bool LevelBelow()
        {
            // Sweeps a sphere 10% narrower than the controller from 0.1 above the feet down 0.3,
            // with no slope test. SimulateDrop uses it to tell real footing from a side or edge
            // contact.
            float r = _controller.radius * .9f;
            var origin = _transform.position + Vector3.up * (r + .1f);
            return Physics.SphereCast(origin, r, Vector3.down, out _, .3f, SolidLayers, QueryTriggerInteraction.Ignore);
        }

        void ProbeGround()
        {
            // Uses the same cast as LevelBelow but keeps the hit normal, falling back to straight
            // up.
            float r = _controller.radius * .9f;
            var origin = _transform.position + Vector3.up * (r + .1f);
            GroundNormal = Physics.SphereCast(origin, r, Vector3.down, out var hit, .3f, SolidLayers,
                QueryTriggerInteraction.Ignore) ? hit.normal : Vector3.up;
        }

        // The top of the water volume's collider is the surface.
        readonly Collider[] _overlaps = new Collider[8];

        /// <summary>
        /// The body counts as in water when the surface is more than SwimDepth above the feet. With
        /// no water, surfaceY is negative infinity and the test fails. Entry waits for the exit
        /// grace to run out unless the body is already sinking.
        /// </summary>
        void UpdateWater(out float surfaceY)
        {
            surfaceY = WaterSurface();
            var feet = _transform.position;
            bool inWater = surfaceY - feet.y > Settings.SwimDepth;
            if (Mode == MoveMode.Swimming && !inWater)
                Mode = MoveMode.Grounded;
            else if (Mode != MoveMode.Swimming && inWater &&
                     (_waterExitTimer <= 0 || Velocity.y < 0))
            {
                // A hurtful drop into water too shallow to break it ends on the bottom instead.
                if (Mode is MoveMode.Airborne or MoveMode.Skydiving or MoveMode.Gliding)
                {
                    // The depth is capped at FallBreakDepth, so with no bed within that range the
                    // water counts as deep. Free-fall modes land on a shallow bed, and an airborne
                    // body does so only if FallDamage for the drop to the bed is positive.
                    float bedY = surfaceY - WaterDepth(surfaceY, feet);
                    if ((Mode != MoveMode.Airborne || Settings.FallDamage(_fallStartY - bedY) > 0) &&
                        surfaceY - bedY < Settings.FallBreakDepth)
                        return; // shallow water: land, don't slap the surface
                }
                EnterWater(feet.y);
            }
        }

        /// <summary>
        /// The fall restarts at the entry height, so later landings don't count the drop into the
        /// water.
        /// </summary>
        void EnterWater(float feetY)
        {
            Mode = MoveMode.Swimming;
            Sprinting = false;
            _airTime = 0;
            _jumpedThisAirPhase = false;
            _fallStartY = feetY;
        }

        float WaterSurface()
        {
            float surface = float.NegativeInfinity;
            var bottom = _transform.position;
            // The capsule spans the body from feet to head. Only the first 8 overlapping volumes
            // are read, and the highest collider top among them is the surface.
            int count = Physics.OverlapCapsuleNonAlloc(
                bottom, bottom + Vector3.up * _controller.height, _controller.radius,
                _overlaps, WaterLayers, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
                surface = Mathf.Max(surface, _overlaps[i].bounds.max.y);
            return surface;
        }

        /// <summary>Distance from the surface to the bed below it, capped at the fall-break depth.</summary>
        float WaterDepth(float surfaceY, Vector3 feet)
        {
            float limit = Settings.FallBreakDepth;
            // The ray starts at the surface straight above the feet and stops at the bed layers.
            return Physics.Raycast(new Vector3(feet.x, surfaceY, feet.z), Vector3.down, out var seabed,
                limit, BedLayers, QueryTriggerInteraction.Ignore)
                ? seabed.distance
                : limit;
        }

        /// <summary>
        /// A fall ends in water only when the water above the feet is deep enough to break it.
        /// </summary>
        bool LandedInDeepWater()
        {
            var feet = _transform.position;
            if (WaterSurface() - feet.y < Settings.FallBreakDepth)
                return false;
            EnterWater(feet.y);
            return true;
        }

        /// <summary>
        /// Crouching always succeeds, but standing needs headroom. Simulate calls this every tick,
        /// so a blocked stand is retried until it fits.
        /// </summary>
        void UpdateStance(bool wantCrouch)
        {
            if (wantCrouch == Crouched) return;
            if (!wantCrouch && !HasHeadroom(Settings.StandingHeight)) return;
            Crouched = wantCrouch;
            ApplyBody(Crouched ? Settings.CrouchHeight : Settings.StandingHeight);
        }

        /// <summary>Whether the body fits at the given height.</summary>
        bool HasHeadroom(float height)
        {
            // A slightly narrower capsule from just above the feet to the target height, so walls
            // merely touched at the side don't block standing.
            float r = _controller.radius * .95f;
            var bottom = _transform.position + Vector3.up * (r + _controller.skinWidth + .05f);
            var top = _transform.position + Vector3.up * (height - r);
            return !Physics.CheckCapsule(bottom, top, r, SolidLayers, QueryTriggerInteraction.Ignore);
        }

        void ApplyBody(float height)
        {
            // Height changes keep the feet fixed. The center sits at half the height plus the skin
            // width, so the capsule bottom stays a skin width above the transform.
            _controller.height = height;
            _controller.radius = Settings.Radius;
            // Capped at half the height. A crouch height of 1 with StepOffset 0.6 gives 0.5.
            _controller.stepOffset = Mathf.Min(Settings.StepOffset, height * .5f);
            _controller.slopeLimit = Settings.SlopeLimit;
            _controller.center = new Vector3(0, height * .5f + _controller.skinWidth, 0);
        }

        /// <summary>
        /// FallHeight is measured from the peak height after an airborne fall, and derived from
        /// impact speed after a skydive or glide.
        /// </summary>
        public struct Landing
        {
            public bool Landed;
            public float FallHeight;
        }
    }
}
