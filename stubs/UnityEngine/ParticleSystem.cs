// Stand-in for Unity's ParticleSystem: plain data plus a small simulation, written from what the plugin calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType
    {
        Sphere, Hemisphere, Cone, ConeVolume, Box, BoxShell, BoxEdge, Circle, SingleSidedEdge, Donut, Rectangle,
        Mesh, MeshRenderer, SkinnedMeshRenderer
    }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }
    public enum ParticleSystemTrailMode { PerParticle, Ribbon }
    public enum ParticleSystemTrailTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    // Modules are classes held by the system, so `var main = ps.main; main.loop = true;` changes the system.
    public class ParticleSystem : Component
    {
        /// <summary>
        /// Every restart and every copy start from this one seed, so runs repeat exactly. Unity has
        /// its automatic random seed on by default and draws a new sequence each time.
        /// </summary>
        private const int Seed = 12345;
        /// <summary>
        /// This is a fixed value here, while Unity scales gravityModifier by Physics.gravity, which
        /// a project can change.
        /// </summary>
        private static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        private List<Particle> parts = new List<Particle>();
        private System.Random rng;
        private float simTime, emitAcc;
        private uint born;

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; private set; } = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; private set; } = new ForceOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; private set; } = new TextureSheetAnimationModule();
        public TrailModule trails { get; private set; } = new TrailModule();
        public CustomDataModule customData { get; private set; } = new CustomDataModule();

        public int particleCount => parts.Count;

        // A copy gets its own modules and particles; curves and gradients inside them stay shared.
        protected internal override void OnCopied()
        {
            main = (MainModule)main.Copy();
            emission = (EmissionModule)emission.Copy();
            emission.bursts = (Burst[])emission.bursts.Clone();
            shape = (ShapeModule)shape.Copy();
            velocityOverLifetime = (VelocityOverLifetimeModule)velocityOverLifetime.Copy();
            limitVelocityOverLifetime = (LimitVelocityOverLifetimeModule)limitVelocityOverLifetime.Copy();
            forceOverLifetime = (ForceOverLifetimeModule)forceOverLifetime.Copy();
            noise = (NoiseModule)noise.Copy();
            colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.Copy();
            sizeOverLifetime = (SizeOverLifetimeModule)sizeOverLifetime.Copy();
            rotationOverLifetime = (RotationOverLifetimeModule)rotationOverLifetime.Copy();
            textureSheetAnimation = (TextureSheetAnimationModule)textureSheetAnimation.Copy();
            trails = (TrailModule)trails.Copy();
            customData = (CustomDataModule)customData.Copy();
            parts = new List<Particle>(parts);
            rng = null;
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, parts.Count);
            parts.CopyTo(0, particles, 0, n);
            return n;
        }

        // Advances t seconds in steps of at most 1/60 s; restart first clears the particles and the clock.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart)
            {
                parts.Clear();
                simTime = emitAcc = 0f;
                born = 0;
                rng = null;
            }
            if (rng == null) rng = new System.Random(Seed);
            // This stub ignores fixedTimeStep and always uses steps of at most 1/60 s. Unity, with
            // fixedTimeStep true, steps by Time.fixedDeltaTime instead.
            int n = Math.Max(1, (int)Math.Ceiling(t * 60f - 1e-3f));
            for (int i = 0; i < n; i++) Step(t / n);
            if (!withChildren) return;
            foreach (var c in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (c != this) c.Simulate(t, false, restart, fixedTimeStep);
            }
        }

        private float R() => (float)rng.NextDouble();

        private void Step(float dt)
        {
            var m = main;
            float dur = Mathf.Max(m.duration, 1e-3f), t0 = simTime, t1 = simTime + dt;
            float frac = (m.loop ? t0 % dur : Mathf.Min(t0, dur)) / dur;
            Vector3 g = m.simulationSpace == ParticleSystemSimulationSpace.World
                ? Gravity : Quaternion.Inverse(transform.rotation) * Gravity;

            // age, fall and move the living; drop the dead
            int w = 0;
            // Only gravity and rotation over lifetime act on living particles here. The velocity,
            // limit-velocity, force and noise modules are held but change nothing, while Unity
            // applies each of them when it is enabled.
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 1e-5f) continue; // rounding of the steps
                p.velocity += g * (m.gravityModifier.Evaluate(frac, Hash(p.randomSeed, 1)) * dt);
                p.position += p.velocity * dt;
                if (rotationOverLifetime.enabled)
                {
                    p.rotation += rotationOverLifetime.z.Evaluate(p.Age, Hash(p.randomSeed, 2)) * Mathf.Rad2Deg * dt;
                }
                parts[w++] = p;
            }
            parts.RemoveRange(w, parts.Count - w);
            simTime = t1;

            if (!emission.enabled || (!m.loop && t0 >= dur)) return;
            emitAcc += Mathf.Max(0f, emission.rateOverTime.Evaluate(frac, R())) * dt;
            int count = (int)emitAcc;
            emitAcc -= count;
            if (!m.loop)
            {
                count += Bursts(t0, Mathf.Min(t1, dur), dur);
            }
            else
            {
                // a step that crosses the end of a cycle takes the end of one and the start of the next
                float k0 = Mathf.Floor(t0 / dur), k1 = Mathf.Floor(t1 / dur);
                count += k0 == k1 ? Bursts(t0 - k0 * dur, t1 - k0 * dur, dur)
                    : Bursts(t0 - k0 * dur, dur, dur) + Bursts(0f, t1 - k1 * dur, dur);
            }
            for (int i = 0; i < count && parts.Count < m.maxParticles; i++) Emit(frac);
        }

        // Particles of the bursts falling in [a, b) of the cycle; cycleCount 0 repeats through the cycle.
        private int Bursts(float a, float b, float dur)
        {
            int n = 0;
            foreach (var bu in emission.bursts)
            {
                int cycles = bu.cycleCount > 0 ? bu.cycleCount : int.MaxValue;
                for (int c = 0; c < cycles; c++)
                {
                    float at = bu.time + c * bu.repeatInterval;
                    if (at >= b || at >= dur) break;
                    if (at >= a && R() < bu.probability)
                    {
                        n += Math.Max(0, Mathf.RoundToInt(bu.count.Evaluate(at / dur, R())));
                    }
                    if (bu.repeatInterval <= 0f) break;
                }
            }
            return n;
        }

        private void Emit(float frac)
        {
            var m = main;
            Vector3 pos = Vector3.zero, dir = Vector3.forward;
            if (shape.enabled) Shape(shape, out pos, out dir);
            Vector3 v = dir * m.startSpeed.Evaluate(frac, R());
            if (m.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                pos = transform.TransformPoint(pos);
                v = transform.TransformDirection(v);
            }
            float life = m.startLifetime.Evaluate(frac, R());
            parts.Add(new Particle
            {
                position = pos,
                velocity = v,
                startLifetime = life,
                remainingLifetime = life,
                startSize = m.startSize.Evaluate(frac, R()),
                rotation = m.startRotation.Evaluate(frac, R()) * Mathf.Rad2Deg,
                startColor = m.startColor.Evaluate(frac, R()),
                // Hash is one-to-one, so a running count gives every particle its own seed
                randomSeed = Hash(++born)
            });
        }

        // Emission point and direction in the emitter's space; the cone opens along +Z.
        private void Shape(ShapeModule sh, out Vector3 pos, out Vector3 dir)
        {
            float th = sh.arc * Mathf.Deg2Rad * R();
            var ring = new Vector3(Mathf.Cos(th), Mathf.Sin(th), 0f);
            // radiusThickness 1 fills the disc, 0 keeps to its edge
            float rr = sh.radius * (1f - sh.radiusThickness * (1f - Mathf.Sqrt(R())));
            switch (sh.shapeType)
            {
            case ParticleSystemShapeType.Cone:
            // This stub treats ConeVolume as Cone: it emits only from the base and never uses
            // length. Unity spreads ConeVolume particles along the cone's length.
            case ParticleSystemShapeType.ConeVolume:
                float a = sh.angle * Mathf.Deg2Rad * (sh.radius > 0f ? rr / sh.radius : R());
                pos = ring * rr;
                dir = ring * Mathf.Sin(a) + Vector3.forward * Mathf.Cos(a);
                break;
            case ParticleSystemShapeType.Sphere:
            case ParticleSystemShapeType.Hemisphere:
                dir = RandomDir();
                if (sh.shapeType == ParticleSystemShapeType.Hemisphere) dir.z = Mathf.Abs(dir.z);
                pos = dir * rr;
                break;
            case ParticleSystemShapeType.Circle:
                pos = ring * rr;
                dir = ring;
                break;
            case ParticleSystemShapeType.Box:
                pos = new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f);
                dir = Vector3.forward;
                break;
            // In this stub, Mesh, MeshRenderer, SkinnedMeshRenderer, Donut, Rectangle,
            // SingleSidedEdge, BoxShell and BoxEdge all emit from the origin along +Z, while Unity
            // emits from each of these shapes.
            default:
                pos = Vector3.zero;
                dir = Vector3.forward;
                break;
            }
            if (sh.randomDirectionAmount > 0f) dir = Vector3.Lerp(dir, RandomDir(), sh.randomDirectionAmount).normalized;
            if (sh.sphericalDirectionAmount > 0f && pos.sqrMagnitude > 0f)
            {
                dir = Vector3.Lerp(dir, pos.normalized, sh.sphericalDirectionAmount).normalized;
            }
            var rot = Quaternion.Euler(sh.rotation);
            pos = sh.position + rot * Vector3.Scale(pos, sh.scale);
            dir = rot * dir;
        }

        private Vector3 RandomDir()
        {
            float z = 2f * R() - 1f, a = 2f * Mathf.PI * R(), r = Mathf.Sqrt(1f - z * z);
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }

        private static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352du;
            x ^= x >> 15; x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }

        // A steady 0..1 value per particle and purpose, for picking between its min and max.
        private static float Hash(uint seed, uint salt) => (Hash(seed ^ (salt * 0x9e3779b9u)) >> 8) / 16777216f;

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            /// <summary>
            /// This is the same as velocity here. In Unity, totalVelocity also includes what
            /// velocity over lifetime and similar modules add.
            /// </summary>
            public Vector3 totalVelocity => velocity;
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; } // degrees
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }

            internal float Age => startLifetime > 0f ? Mathf.Clamp01(1f - remainingLifetime / startLifetime) : 0f;

            public Color32 GetCurrentColor(ParticleSystem system)
            {
                Color c = startColor;
                var col = system.colorOverLifetime;
                return col.enabled ? c * col.color.Evaluate(Age, Hash(randomSeed, 3)) : c;
            }

            public float GetCurrentSize(ParticleSystem system)
            {
                var sol = system.sizeOverLifetime;
                return sol.enabled ? startSize * sol.size.Evaluate(Age, Hash(randomSeed, 4)) : startSize;
            }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this()
            {
                this.constant = constant;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max) : this(max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this(multiplier, max)
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMin = min;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public float curveMultiplier { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // time 0..1 along the curves; lerpFactor picks between min and max
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                case ParticleSystemCurveMode.Constant: return constantMax;
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                case ParticleSystemCurveMode.Curve: return At(curveMax, time) * curveMultiplier;
                default: return Mathf.Lerp(At(curveMin, time), At(curveMax, time), lerpFactor) * curveMultiplier;
                }
            }

            private static float At(AnimationCurve c, float t) => c != null ? c.Evaluate(t) : 0f;
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max) : this(max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this(max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                case ParticleSystemGradientMode.Color: return colorMax;
                case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                case ParticleSystemGradientMode.Gradient: return At(gradientMax, time);
                case ParticleSystemGradientMode.TwoGradients:
                    return Color.Lerp(At(gradientMin, time), At(gradientMax, time), lerpFactor);
                default: return At(gradientMax, lerpFactor); // a random colour from the gradient
                }
            }

            private static Color At(Gradient g, float t) => g != null ? g.Evaluate(t) : Color.white;
        }

        public struct Burst
        {
            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f)
            {
            }

            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) : this()
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; } // 0 repeats for as long as the cycle lasts
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        public class Module
        {
            internal Module Copy() => (Module)MemberwiseClone();
        }

        public class MainModule : Module
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f; // radians
            /// <summary>
            /// This stub's simulation stores flipRotation but never reads it. In Unity it flips the
            /// rotation direction of that share of particles.
            /// </summary>
            public float flipRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public int maxParticles { get; set; } = 1000;

            public float startLifetimeMultiplier =>
                startLifetime.mode == ParticleSystemCurveMode.Constant ? startLifetime.constant : startLifetime.curveMultiplier;
        }

        public class EmissionModule : Module
        {
            internal Burst[] bursts = new Burst[0];

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public int burstCount => bursts.Length;
            public Burst GetBurst(int index) => bursts[index];
            public void SetBursts(Burst[] bursts) => this.bursts = (Burst[])bursts.Clone();
        }

        public class ShapeModule : Module
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float length { get; set; } = 5f;
            public float donutRadius { get; set; } = 0.2f;
            public float randomDirectionAmount { get; set; }
            public float sphericalDirectionAmount { get; set; }
            public bool alignToDirection { get; set; }
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Vector3 boxThickness { get; set; }
            public Mesh mesh { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
        }

        public class VelocityOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public MinMaxCurve orbitalX { get; set; } = 0f;
            public MinMaxCurve orbitalY { get; set; } = 0f;
            public MinMaxCurve orbitalZ { get; set; } = 0f;
            public MinMaxCurve orbitalOffsetX { get; set; } = 0f;
            public MinMaxCurve orbitalOffsetY { get; set; } = 0f;
            public MinMaxCurve orbitalOffsetZ { get; set; } = 0f;
            public MinMaxCurve radial { get; set; } = 0f;
            public MinMaxCurve speedModifier { get; set; } = 1f;
        }

        public class LimitVelocityOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; } = 0f;
        }

        public class ForceOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }

        public class NoiseModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public float octaveMultiplier { get; set; } = 0.5f;
            public float octaveScale { get; set; } = 2f;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
            public MinMaxCurve positionAmount { get; set; } = 1f;
        }

        public class ColorOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = new Gradient();
        }

        public class SizeOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        }

        public class RotationOverLifetimeModule : Module
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; } = 45f * Mathf.Deg2Rad; // radians per second
        }

        public class TextureSheetAnimationModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemAnimationMode mode { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public int cycleCount { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; }
            public ParticleSystemAnimationRowMode rowMode { get; set; }
            public int rowIndex { get; set; }
            public MinMaxCurve frameOverTime { get; set; } = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            public MinMaxCurve startFrame { get; set; } = 0f;
        }

        public class TrailModule : Module
        {
            public bool enabled { get; set; }
            public ParticleSystemTrailMode mode { get; set; }
            public int ribbonCount { get; set; } = 1;
            public float ratio { get; set; } = 1f;
            public MinMaxCurve lifetime { get; set; } = 1f;
            public float minVertexDistance { get; set; } = 0.2f;
            public ParticleSystemTrailTextureMode textureMode { get; set; }
            public bool sizeAffectsWidth { get; set; } = true;
            public bool sizeAffectsLifetime { get; set; }
            public bool inheritParticleColor { get; set; } = true;
            public bool dieWithParticles { get; set; } = true;
            public MinMaxCurve widthOverTrail { get; set; } = 1f;
            public MinMaxGradient colorOverTrail { get; set; } = Color.white;
            public MinMaxGradient colorOverLifetime { get; set; } = Color.white;
        }

        public class CustomDataModule : Module
        {
            private ParticleSystemCustomDataMode mode1, mode2;
            private MinMaxGradient color1 = Color.white, color2 = Color.white;

            public bool enabled { get; set; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) =>
                stream == ParticleSystemCustomData.Custom1 ? mode1 : mode2;
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode)
            {
                if (stream == ParticleSystemCustomData.Custom1) mode1 = mode; else mode2 = mode;
            }
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) =>
                stream == ParticleSystemCustomData.Custom1 ? color1 : color2;
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient)
            {
                if (stream == ParticleSystemCustomData.Custom1) color1 = gradient; else color2 = gradient;
            }
        }
    }
}
