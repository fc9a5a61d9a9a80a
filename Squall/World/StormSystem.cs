using System;
using UnityEngine;
using Squall.Characters;
using Squall.Simulation;

namespace Squall.World
{
    /// <summary>
    /// Server actions (DESIGN.md 5.5, 10): the elimination circle. It stands while its Wait runs out,
    /// then closes to the next circle over its Shrink time.
    /// </summary>
    public sealed class StormSystem : MonoBehaviour, ISimEntity, IStorm
    {
        [SerializeField] StormConfig _config;
        MatchSimulation _match;
        int _phaseIndex = -1;

        public Vector3 Center { get; private set; }
        public float Radius { get; private set; }
        public bool Active { get; private set; }
        public bool Halted { get; private set; }
        /// <summary>1-based phase number, 0 before it starts.</summary>
        public int Phase => _phaseIndex + 1;
        public bool Shrinking => _shrinking;
        public Vector3 NextCenter => _toCenter;
        public float NextRadius => _toRadius;
        /// <summary>Time the current stage ends at (the wait's end, then the close's).</summary>
        public double StageEndTime { get; private set; }
        /// <summary>Time the circle reaches its next diameter.</summary>
        public double ShrinkEndTime { get; private set; }
        /// <summary>True when the current shrink reaches the following phase's circle (DESIGN.md 10).</summary>
        public bool SkippedPhase { get; private set; }
        public int DamagePerSecond
        {
            get
            {
                // Before Begin, or with no phases, there is no storm damage.
                if (_phaseIndex < 0 || _config.Phases.Length == 0) return 0;
                // This is clamped so a finished storm keeps the last phase's damage.
                int i = Mathf.Min(_phaseIndex, _config.Phases.Length - 1);
                return _config.Phases[i].DamagePerSecond;
            }
        }

        public int EntityId { get; private set; }
        public StormConfig Config => _config;
        /// <summary>Fired with the 1-based phase number when a circle starts to show, and when its close does.</summary>
        public event Action<int> PhaseStarted, ShrinkStarted;

        public void Configure(StormConfig config) => _config = config;
        public void AssignId(int id) => EntityId = id;

        void OnEnable()
        {
            // If there is no current match, this falls back to a scene search. It assumes one
            // exists, because Register dereferences it.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
            _match.Storm = this;
            // Without an asset, the storm runs on the default phases in StormConfig.
            if (_config == null) _config = ScriptableObject.CreateInstance<StormConfig>();
            Center = _toCenter = _config.InitialCenter;
            Radius = _toRadius = _config.InitialDiameter * 0.5f;
        }

        void OnDisable()
        {
            if (_match == null) return;
            _match.Unregister(this);
            if (_match.Storm == this) _match.Storm = null;
        }

        /// <summary>Starts the first phase; only the authority runs the phases.</summary>
        public void Begin(double now)
        {
            // Repeated calls do not restart the phases.
            if (Active) return;
            Active = true;
            Center = _config.InitialCenter;
            Radius = _config.InitialDiameter * 0.5f;
            if (_match.HasAuthority) StartPhase(0, now);
            else _done = true; // the server drives the close (DESIGN.md 10)
        }

        /// <summary>
        /// Only the authority calls this. Clients get the same data through CurrentPhase and
        /// ShowPhase.
        /// </summary>
        void StartPhase(int index, double now)
        {
            var phases = _config.Phases;
            float shrink = phases[index].Shrink;
            // Too much room left at the smaller circle: the storm finishes straight onto the next one
            SkippedPhase = index > 0 && index + 1 < phases.Length && _config.SkipAboveRoom > 0f
                && RoomPerSurvivor(phases[index].Diameter) > _config.SkipAboveRoom;
            if (SkippedPhase)
            {
                // A skipped close runs at the faster of the two phases' edge speeds. It still
                // never takes less than the next phase's own Shrink. For example, closing from
                // 1200 m to 450 m radius at 5 m/s takes 150 s rather than 75 s.
                float edge = Mathf.Max(EdgeSpeed(index), EdgeSpeed(index + 1));
                index++;
                shrink = edge > 0f ? Mathf.Max(phases[index].Shrink, (Radius - phases[index].Diameter * 0.5f) / edge)
                                   : phases[index].Shrink;
            }
            _phaseIndex = index;
            _shrinking = false;
            _stageStart = now;
            _fromCenter = Center;
            _fromRadius = Radius;

            var phase = phases[index];
            _toRadius = phase.Diameter * 0.5f;
            _shrinkTime = shrink;

            // New centre somewhere inside the current circle, so it keeps shrinking onto it
            Vector2 offset = _match.Random.InsideUnitCircle() * Mathf.Max(0f, _fromRadius - _toRadius);
            _toCenter = _fromCenter + new Vector3(offset.x, 0f, offset.y);

            StageEndTime = now + phase.Wait;
            ShrinkEndTime = StageEndTime + shrink;
            CurrentPhase = new StormPhaseInfo
            {
                Index = index, Skipped = SkippedPhase, Start = now,
                FromCenter = _fromCenter, FromRadius = _fromRadius,
                ToCenter = _toCenter, ToRadius = _toRadius,
                ShrinkTime = shrink, WaitEnd = StageEndTime,
            };
            PhaseStarted?.Invoke(Phase);
        }

        /// <summary>
        /// This is the metres per second the edge moves in this phase's planned close. It returns 0
        /// when Shrink is 0, to avoid dividing by zero.
        /// </summary>
        float EdgeSpeed(int index)
        {
            var p = _config.Phases;
            float from = index > 0 ? p[index - 1].Diameter : _config.InitialDiameter;
            return p[index].Shrink > 0f ? (from - p[index].Diameter) * 0.5f / p[index].Shrink : 0f;
        }

        /// <summary>Metres² of playable ground left per surviving character in this circle.</summary>
        float RoomPerSurvivor(float diameter)
        {
            int alive = 0;
            var hittables = _match.Hittables;
            for (int i = 0; i < hittables.Count; i++)
                if (hittables[i] is SimCharacter c && c.IsAlive) alive++;
            // Max(1, alive) keeps the divisor at least 1 when no one is alive. Area is π·d²/4.
            return Mathf.PI * diameter * diameter * 0.25f / Mathf.Max(1, alive);
        }

        /// <summary>The current phase's data, so clients follow the same close (DESIGN.md 10, 11).</summary>
        public StormPhaseInfo CurrentPhase { get; private set; }

        /// <summary>Drives a client's circle from the server's.</summary>
        public void ShowPhase(in StormPhaseInfo phase)
        {
            // The uint cast also rejects negative indices.
            if ((uint)phase.Index >= (uint)_config.Phases.Length) return;
            Active = true;
            CurrentPhase = phase;
            _phaseIndex = phase.Index;
            SkippedPhase = phase.Skipped;
            // This restarts Advance on a client, where Begin set _done.
            _done = false;
            _shrinking = false;
            _stageStart = phase.Start;
            _fromCenter = phase.FromCenter;
            _fromRadius = phase.FromRadius;
            _toCenter = phase.ToCenter;
            _toRadius = phase.ToRadius;
            _shrinkTime = phase.ShrinkTime;
            Center = _fromCenter;
            Radius = _fromRadius;
            StageEndTime = phase.WaitEnd;
            ShrinkEndTime = phase.WaitEnd + phase.ShrinkTime;
            PhaseStarted?.Invoke(Phase);
        }

        public void Halt() => Halted = true;

        /// <summary>Pins the circle, now and as its target, to the given centre (on the ground plane) and radius.</summary>
        public void ForceCircle(Vector3 center, float radius)
        {
            center.y = 0f;
            Center = _fromCenter = _toCenter = center;
            Radius = _fromRadius = _toRadius = radius;
        }

        public void TickActions(in TickContext context)
        {
            if (!Active || Halted) return;
            // Time is taken from the tick count so that server and clients agree. It must use the
            // same timeline as the times in StormPhaseInfo.
            double now = context.Tick * (double)context.DeltaTime;
            Advance(now);
            // Once a second: outside the circle the character takes damage
            if (context.Tick % Mathf.Max(1, _match.Clock.TickRate) == 0) DamageOutside(context.Match);
        }

        bool _shrinking, _done;
        double _stageStart;
        Vector3 _fromCenter;
        float _fromRadius;
        Vector3 _toCenter;
        float _toRadius;
        float _shrinkTime;

        void Advance(double now)
        {
            if (_done) return;
            if (!_shrinking && now >= StageEndTime)
            {
                _shrinking = true;
                // The close starts at the scheduled end of the wait, not at this tick. This keeps
                // the circle's position independent of tick jitter.
                _stageStart = StageEndTime;
                StageEndTime = ShrinkEndTime;
                ShrinkStarted?.Invoke(Phase);
            }
            if (_shrinking)
            {
                float t = _shrinkTime > 0f ? Mathf.Clamp01((float)((now - _stageStart) / _shrinkTime)) : 1f;
                Center = Vector3.Lerp(_fromCenter, _toCenter, t);
                Radius = Mathf.Lerp(_fromRadius, _toRadius, t);
                if (t >= 1f)
                {
                    // Only the authority chains into the next phase. Clients hold the final circle
                    // until the next ShowPhase.
                    if (_phaseIndex + 1 < _config.Phases.Length)
                    {
                        // The next stage is timed from ShrinkEndTime so that phases do not drift.
                        if (_match.HasAuthority) StartPhase(_phaseIndex + 1, ShrinkEndTime);
                    }
                    else
                    {
                        _done = true;
                        _shrinking = false;
                    }
                }
            }
        }

        void DamageOutside(MatchSimulation match)
        {
            int dps = DamagePerSecond;
            if (dps <= 0) return;
            var hittables = match.Hittables;
            for (int i = 0; i < hittables.Count; i++)
            {
                if (!(hittables[i] is SimCharacter c) || !c.IsAlive) continue;
                // Swimmers and bus riders are checked before position, so water and the bus are
                // safe at any distance outside the circle.
                if (c.Motor.Mode is MoveMode.Swimming or MoveMode.Riding) continue; // a swimmer (DESIGN.md 4.11) or a rider: safe
                if (!this.IsOutside(c.Position)) continue;
                // Instigator 0 marks damage that comes from no character.
                match.ApplyDamage(new DamageRequest
                {
                    TargetId = c.EntityId, InstigatorId = 0, Amount = dps,
                    Type = DamageType.Storm, Zone = HitZone.Body,
                    Point = c.Position + Vector3.up, Direction = Vector3.zero,
                });
            }
        }
    }
}
