// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer (not the real engine): no particles are simulated.
// The module structs read and write one [Serializable] settings object per system, so that
// `var m = ps.main; m.startSize = 2f;` takes effect and Instantiate copies the settings.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public float startSizeMultiplier = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float shapeAngle = 25f, shapeRadius = 1f;
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f, noiseScrollSpeed = 0f;
            public float noiseFrequency = 0.5f;
            public bool colorEnabled;
            public MinMaxGradient color = Color.white;
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityZ = 0f;
        }

        private Settings m_Settings = new Settings();
        /// <summary>
        /// Starts false whatever playOnAwake says. Unity starts a system that has playOnAwake when
        /// it wakes; here only Play sets the flag.
        /// </summary>
        private bool m_Playing;

        public MainModule main => new MainModule(m_Settings);
        public EmissionModule emission => new EmissionModule(m_Settings);
        public ShapeModule shape => new ShapeModule(m_Settings);
        public NoiseModule noise => new NoiseModule(m_Settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_Settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_Settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_Settings);

        public bool isPlaying => m_Playing;

        public void Play(bool withChildren = true) => ForEach(withChildren, ps => ps.m_Playing = true);

        /// <summary>
        /// stopBehavior is ignored: with no particles, both behaviours only clear the playing flag,
        /// whereas Unity's StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => ForEach(withChildren, ps => ps.m_Playing = false);

        /// <summary>Removes the live particles: there are none to remove.</summary>
        public void Clear(bool withChildren = true) { }

        private void ForEach(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) act(this);
            else foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) act(ps);
        }

        [Serializable]
        public struct MinMaxCurve
        {
            /// <summary>
            /// Unlike Unity's curve, this one keeps no mode and exposes no public constants or
            /// multiplier. A curve's multiplier is stored in both constants, so ToString shows it
            /// before "x curve".
            /// </summary>
            internal float m_ConstantMin, m_ConstantMax;
            internal AnimationCurve m_Curve; // scaled by the constant (the multiplier) when set

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { m_ConstantMin = min; m_ConstantMax = max; m_Curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier, multiplier) { m_Curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public override string ToString() => m_Curve != null ? $"{m_ConstantMin} x curve"
                : m_ConstantMin == m_ConstantMax ? m_ConstantMin.ToString() : $"{m_ConstantMin}..{m_ConstantMax}";
        }

        [Serializable]
        public struct MinMaxGradient
        {
            internal Color m_Color;
            internal Gradient m_Gradient;

            public MinMaxGradient(Color color) { m_Color = color; m_Gradient = null; }
            public MinMaxGradient(Gradient gradient) { m_Color = Color.white; m_Gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public override string ToString() => m_Gradient != null ? "gradient" : m_Color.ToString();
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            /// <summary>
            /// Kept apart from startSize here. In Unity it is the start size curve's own
            /// multiplier, so setting one changes the other.
            /// </summary>
            public float startSizeMultiplier { get => s.startSizeMultiplier; set => s.startSizeMultiplier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
        }

        public struct NoiseModule
        {
            private readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
