// Stand-in for Unity: the particle system (plain state; modules are views onto their system's state, nothing is emitted).
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Stretch, Mesh }
    public enum ParticleSystemRenderSpace { World }
    public enum ParticleSystemShapeType { Box, Cone, Circle, Sphere }
    public enum ParticleSystemSimulationSpace { World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private MainState _main = new MainState { loop = true, playOnAwake = true, duration = 5f, maxParticles = 1000, startSizeMultiplier = 1f };
        private EmissionState _emission = new EmissionState { enabled = true };
        private ShapeState _shape = new ShapeState { shapeType = ParticleSystemShapeType.Cone, scale = Vector3.one, angle = 25f, radius = 1f };
        private ColorOverLifetimeState _colorOverLifetime;
        private LimitVelocityOverLifetimeState _limitVelocityOverLifetime;
        private RotationOverLifetimeState _rotationOverLifetime;
        private SizeOverLifetimeState _sizeOverLifetime;
        private VelocityOverLifetimeState _velocityOverLifetime;

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public MainModule main => new MainModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>
        /// Clear, Emit, Play and Stop do nothing in this stub, unlike Unity, where they remove,
        /// spawn, start and halt particles.
        /// </summary>
        public void Clear() { }
        public void Emit(EmitParams emitParams, int count) { }
        public void Emit(int count) { }
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public struct MinMaxCurve
        {
            /// <summary>
            /// Both constructors drop their arguments in this stub, so every MinMaxCurve equals
            /// default and a value read back through a module holds neither the constants nor the
            /// curve. Unity keeps them.
            /// </summary>
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// The colours are dropped in this stub, so every MinMaxGradient equals default. Unity
            /// stores the min and max colours.
            /// </summary>
            public MinMaxGradient(Color min, Color max) { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);
            /// <summary>
            /// The gradient is discarded in this stub and default comes back, unlike Unity, which
            /// wraps the gradient.
            /// </summary>
            public static implicit operator MinMaxGradient(Gradient gradient) => default;
        }

        public struct Burst
        {
            /// <summary>
            /// Time and count are dropped in this stub, unlike Unity's Burst, which stores them.
            /// </summary>
            public Burst(float time, short count) { }
        }

        public struct EmitParams
        {
            public Color32 startColor { get; set; }
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }

        private struct MainState
        {
            public MinMaxCurve gravityModifier, startLifetime, startRotation, startRotationX, startRotationY, startRotationZ;
            public MinMaxCurve startSize, startSizeX, startSizeY, startSizeZ, startSpeed;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public Transform customSimulationSpace;
            public bool loop, playOnAwake, startRotation3D, startSize3D;
            public float duration, startSizeMultiplier;
            public int maxParticles;
        }

        private struct EmissionState { public MinMaxCurve rateOverTime; public bool enabled; }
        private struct ShapeState { public ParticleSystemShapeType shapeType; public Vector3 position, rotation, scale; public float angle, radius; }
        private struct ColorOverLifetimeState { public MinMaxGradient color; public bool enabled; }
        private struct LimitVelocityOverLifetimeState { public MinMaxCurve limit; public bool enabled; public float dampen; }
        private struct RotationOverLifetimeState { public MinMaxCurve x, z; public bool enabled, separateAxes; }
        private struct SizeOverLifetimeState { public MinMaxCurve size; public bool enabled; }
        private struct VelocityOverLifetimeState { public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; public bool enabled; }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve gravityModifier { get => _ps._main.gravityModifier; set => _ps._main.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => _ps._main.startLifetime; set => _ps._main.startLifetime = value; }
            public MinMaxCurve startRotation { get => _ps._main.startRotation; set => _ps._main.startRotation = value; }
            public MinMaxCurve startRotationX { get => _ps._main.startRotationX; set => _ps._main.startRotationX = value; }
            public MinMaxCurve startRotationY { get => _ps._main.startRotationY; set => _ps._main.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => _ps._main.startRotationZ; set => _ps._main.startRotationZ = value; }
            public MinMaxCurve startSize { get => _ps._main.startSize; set => _ps._main.startSize = value; }
            public MinMaxCurve startSizeX { get => _ps._main.startSizeX; set => _ps._main.startSizeX = value; }
            public MinMaxCurve startSizeY { get => _ps._main.startSizeY; set => _ps._main.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => _ps._main.startSizeZ; set => _ps._main.startSizeZ = value; }
            public MinMaxCurve startSpeed { get => _ps._main.startSpeed; set => _ps._main.startSpeed = value; }
            public MinMaxGradient startColor { get => _ps._main.startColor; set => _ps._main.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._main.simulationSpace; set => _ps._main.simulationSpace = value; }
            public Transform customSimulationSpace { get => _ps._main.customSimulationSpace; set => _ps._main.customSimulationSpace = value; }
            public bool loop { get => _ps._main.loop; set => _ps._main.loop = value; }
            public bool playOnAwake { get => _ps._main.playOnAwake; set => _ps._main.playOnAwake = value; }
            public bool startRotation3D { get => _ps._main.startRotation3D; set => _ps._main.startRotation3D = value; }
            public bool startSize3D { get => _ps._main.startSize3D; set => _ps._main.startSize3D = value; }
            public float duration { get => _ps._main.duration; set => _ps._main.duration = value; }
            public float startSizeMultiplier { get => _ps._main.startSizeMultiplier; set => _ps._main.startSizeMultiplier = value; }
            public int maxParticles { get => _ps._main.maxParticles; set => _ps._main.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve rateOverTime { get => _ps._emission.rateOverTime; set => _ps._emission.rateOverTime = value; }
            public bool enabled { get => _ps._emission.enabled; set => _ps._emission.enabled = value; }
            /// <summary>
            /// Bursts are ignored in this stub, unlike Unity, which stores them on the emission
            /// module.
            /// </summary>
            public void SetBursts(Burst[] bursts) { }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public ParticleSystemShapeType shapeType { get => _ps._shape.shapeType; set => _ps._shape.shapeType = value; }
            public Vector3 position { get => _ps._shape.position; set => _ps._shape.position = value; }
            public Vector3 rotation { get => _ps._shape.rotation; set => _ps._shape.rotation = value; }
            public Vector3 scale { get => _ps._shape.scale; set => _ps._shape.scale = value; }
            public float angle { get => _ps._shape.angle; set => _ps._shape.angle = value; }
            public float radius { get => _ps._shape.radius; set => _ps._shape.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient color { get => _ps._colorOverLifetime.color; set => _ps._colorOverLifetime.color = value; }
            public bool enabled { get => _ps._colorOverLifetime.enabled; set => _ps._colorOverLifetime.enabled = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve limit { get => _ps._limitVelocityOverLifetime.limit; set => _ps._limitVelocityOverLifetime.limit = value; }
            public bool enabled { get => _ps._limitVelocityOverLifetime.enabled; set => _ps._limitVelocityOverLifetime.enabled = value; }
            public float dampen { get => _ps._limitVelocityOverLifetime.dampen; set => _ps._limitVelocityOverLifetime.dampen = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve x { get => _ps._rotationOverLifetime.x; set => _ps._rotationOverLifetime.x = value; }
            public MinMaxCurve z { get => _ps._rotationOverLifetime.z; set => _ps._rotationOverLifetime.z = value; }
            public bool enabled { get => _ps._rotationOverLifetime.enabled; set => _ps._rotationOverLifetime.enabled = value; }
            public bool separateAxes { get => _ps._rotationOverLifetime.separateAxes; set => _ps._rotationOverLifetime.separateAxes = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime.size; set => _ps._sizeOverLifetime.size = value; }
            public bool enabled { get => _ps._sizeOverLifetime.enabled; set => _ps._sizeOverLifetime.enabled = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve x { get => _ps._velocityOverLifetime.x; set => _ps._velocityOverLifetime.x = value; }
            public MinMaxCurve y { get => _ps._velocityOverLifetime.y; set => _ps._velocityOverLifetime.y = value; }
            public MinMaxCurve z { get => _ps._velocityOverLifetime.z; set => _ps._velocityOverLifetime.z = value; }
            public ParticleSystemSimulationSpace space { get => _ps._velocityOverLifetime.space; set => _ps._velocityOverLifetime.space = value; }
            public bool enabled { get => _ps._velocityOverLifetime.enabled; set => _ps._velocityOverLifetime.enabled = value; }
        }
    }
}
