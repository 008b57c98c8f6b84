// Stand-in for UnityEngine's ParticleSystem (its modules, MinMaxCurve, MinMaxGradient) and the particle enums, written from the mod's calls.
// Modules are views onto the system's settings, so a module copy writes through as in Unity; no particle is simulated.
namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal sealed class Settings
        {
            public Settings Copy() => (Settings)MemberwiseClone();
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public MinMaxCurve gravityModifier, startLifetime = new MinMaxCurve(5f), startSpeed = new MinMaxCurve(5f), startSize = new MinMaxCurve(1f);
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public MinMaxCurve rateOverTime = new MinMaxCurve(10f);
            public bool emissionEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public bool colorEnabled;
            public MinMaxGradient color = new MinMaxGradient(Color.white);
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve x, y, z, orbitalZ;
        }

        internal Settings settings = new Settings();

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(settings);

        internal override Component CloneForInstantiate()
        {
            var c = (ParticleSystem)base.CloneForInstantiate();
            c.settings = settings.Copy();
            return c;
        }

        public void Play() => Play(true);
        /// <summary>
        /// Does nothing in this stub; Unity starts the system playing here, and its children too
        /// when withChildren is true.
        /// </summary>
        public void Play(bool withChildren) { }
        /// <summary>
        /// Does nothing in this stub; Unity stops emitting here and, with StopEmittingAndClear,
        /// also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        /// <summary>
        /// Does nothing in this stub; Unity emits count particles at once here.
        /// </summary>
        public void Emit(int count) { }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.x; set => s.x = value; }
            public MinMaxCurve y { get => s.y; set => s.y = value; }
            public MinMaxCurve z { get => s.z; set => s.z = value; }
            public MinMaxCurve orbitalZ { get => s.orbitalZ; set => s.orbitalZ = value; }
        }

        public struct MinMaxCurve
        {
            internal float constantMin, constantMax;

            /// <summary>
            /// Only a constant or a min/max pair of constants is kept, with no mode or curves,
            /// unlike Unity's MinMaxCurve, which also holds curves and exposes its mode; both
            /// constructors and the float conversion store plain numbers.
            /// </summary>
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; color = default; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
