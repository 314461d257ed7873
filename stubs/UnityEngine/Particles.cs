// Stand-in for Unity's ParticleSystem: the module structs write through to their system, and Play, Stop,
// isPlaying, Emit and the particle count keep state. No particle moves or draws.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient g) { colorMin = colorMax = Color.white; gradient = g; }
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }

        [Serializable]
        internal class Settings
        {
            public bool playOnAwake = true, loop = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startRotation, startSize = 1f, gravityModifier, rateOverTime = 10f;
            public MinMaxGradient startColor = Color.white, overLifetime = Color.white;
            public int maxParticles = 1000;
            public bool shapeEnabled = true, overLifetimeEnabled;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
        }

        internal Settings settings = new Settings();
        /// <summary>
        /// The system starts out playing whatever main.playOnAwake holds, while Unity starts a
        /// system on awake only when playOnAwake is set.
        /// </summary>
        bool playing = true;
        /// <summary>
        /// Nothing simulates here, so particles never expire: the count rises with Emit, up to
        /// maxParticles, and falls only when Stop clears it, while in Unity each particle dies
        /// after its start lifetime.
        /// </summary>
        int count;

        public bool isPlaying => playing;
        public int particleCount => count;

        /// <summary>
        /// withChildren is ignored by Play and Stop here, so child systems are not started or
        /// stopped as Unity would.
        /// </summary>
        public void Play(bool withChildren = true) => playing = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) count = 0;
        }
        public void Emit(int n) => count = Math.Min(settings.maxParticles, count + n);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(ParticleSystem ps) { s = ps.settings; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(ParticleSystem ps) { s = ps.settings; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(ParticleSystem ps) { s = ps.settings; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem ps) { s = ps.settings; }
            public bool enabled { get => s.overLifetimeEnabled; set => s.overLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.overLifetime; set => s.overLifetime = value; }
        }
    }
}
