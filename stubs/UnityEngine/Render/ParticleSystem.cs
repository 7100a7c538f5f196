// Stand-in for UnityEngine's ParticleSystem: play state and module settings kept; the modules are structs that write through to their system.
using System;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        private int maxParticles = 1000;
        private bool playOnAwake = true;
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);
        private bool emissionEnabled = true;
        private float rateOverTimeMultiplier = 10f;
        private Burst[] bursts = new Burst[0];
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient lifetimeColor = new MinMaxGradient(new Gradient());
        private Vector3 shapeScale = new Vector3(1f, 1f, 1f);
        private LayerMask collidesWith = -1;

        /// <summary>
        /// Both flags start false and only Play sets them; playOnAwake is kept but never acted on
        /// in this class, whereas Unity starts such a system when it awakes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public bool isEmitting { get; private set; }

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public CollisionModule collision => new CollisionModule(this);

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.isPlaying = true;
                ps.isEmitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.isEmitting = false;
                // With StopEmitting, isPlaying stays true here indefinitely since no particles are
                // simulated; in Unity it turns false once the remaining particles have died.
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.isPlaying = false;
                }
            }
        }

        private ParticleSystem[] Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public int maxParticles
            {
                get => ps.maxParticles;
                set => ps.maxParticles = value;
            }

            public bool playOnAwake
            {
                get => ps.playOnAwake;
                set => ps.playOnAwake = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => ps.scalingMode;
                set => ps.scalingMode = value;
            }

            public MinMaxGradient startColor
            {
                get => ps.startColor;
                set => ps.startColor = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.emissionEnabled;
                set => ps.emissionEnabled = value;
            }

            public float rateOverTimeMultiplier
            {
                get => ps.rateOverTimeMultiplier;
                set => ps.rateOverTimeMultiplier = value;
            }

            public int burstCount => ps.bursts.Length;

            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, ps.bursts.Length);
                Array.Copy(ps.bursts, bursts, n);
                return n;
            }

            public void SetBursts(Burst[] bursts)
            {
                ps.bursts = (Burst[])bursts.Clone();
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.colorOverLifetimeEnabled;
                set => ps.colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => ps.lifetimeColor;
                set => ps.lifetimeColor = value;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public Vector3 scale
            {
                get => ps.shapeScale;
                set => ps.shapeScale = value;
            }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem ps;

            internal CollisionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public LayerMask collidesWith
            {
                get => ps.collidesWith;
                set => ps.collidesWith = value;
            }
        }

        public struct Burst
        {
            public Burst(float _time, MinMaxCurve _count)
            {
                time = _time;
                count = _count;
            }

            public float time { get; set; }

            public MinMaxCurve count { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; set; }

            public float constantMax { get; set; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = new Color(0f, 0f, 0f, 0f);
                colorMax = color;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = new Color(0f, 0f, 0f, 0f);
                colorMax = new Color(0f, 0f, 0f, 0f);
                gradientMin = null;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                colorMin = new Color(0f, 0f, 0f, 0f);
                colorMax = new Color(0f, 0f, 0f, 0f);
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }

            public Color colorMin { get; set; }

            public Color colorMax { get; set; }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            public Gradient gradientMin { get; set; }

            public Gradient gradientMax { get; set; }

            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }
    }
}
