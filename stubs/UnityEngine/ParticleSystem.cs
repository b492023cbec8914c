// Stand-in for Unity: ParticleSystem and ParticleSystemRenderer. The system holds its settings and the
// particles set on it; Simulate ages them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        private List<Particle> m_particles = new List<Particle>();
        internal bool[] m_moduleEnabled = NewModuleFlags();
        internal bool m_playOnAwake = true;
        internal float m_duration = 5f;
        internal bool m_loop = true;
        internal int m_maxParticles = 1000;
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal Transform m_customSimulationSpace;
        internal bool m_startSize3D;
        internal bool m_startRotation3D;

        private static bool[] NewModuleFlags()
        {
            bool[] flags = new bool[19];
            flags[0] = true;
            flags[1] = true;
            return flags;
        }

        // Copies made by Instantiate get their own particle list and module flags.
        internal override void OnCloned()
        {
            m_particles = new List<Particle>(m_particles);
            m_moduleEnabled = (bool[])m_moduleEnabled.Clone();
        }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this, 0); } }
        public ShapeModule shape { get { return new ShapeModule(this, 1); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this, 2); } }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get { return new LimitVelocityOverLifetimeModule(this, 3); } }
        public InheritVelocityModule inheritVelocity { get { return new InheritVelocityModule(this, 4); } }
        public ForceOverLifetimeModule forceOverLifetime { get { return new ForceOverLifetimeModule(this, 5); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this, 6); } }
        public ColorBySpeedModule colorBySpeed { get { return new ColorBySpeedModule(this, 7); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this, 8); } }
        public SizeBySpeedModule sizeBySpeed { get { return new SizeBySpeedModule(this, 9); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { return new RotationOverLifetimeModule(this, 10); } }
        public RotationBySpeedModule rotationBySpeed { get { return new RotationBySpeedModule(this, 11); } }
        public ExternalForcesModule externalForces { get { return new ExternalForcesModule(this, 12); } }
        public NoiseModule noise { get { return new NoiseModule(this, 13); } }
        public CollisionModule collision { get { return new CollisionModule(this, 14); } }
        public TriggerModule trigger { get { return new TriggerModule(this, 15); } }
        public SubEmittersModule subEmitters { get { return new SubEmittersModule(this, 16); } }
        public LightsModule lights { get { return new LightsModule(this, 17); } }
        public TrailModule trails { get { return new TrailModule(this, 18); } }

        /// <summary>
        /// Both seeds are only stored: this stub draws no random numbers, so neither changes any
        /// result, while Unity uses them to vary what a system emits.
        /// </summary>
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        // Adds count particles at the system's position, living one second.
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_particles.Count < m_maxParticles; i++)
            {
                Vector3 at = m_simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
                // Unlike Unity, where start size, lifetime and color come from the main module and
                // the position from the shape module, every particle here gets size 1, one second
                // of life, white, and the single point chosen above.
                m_particles.Add(new Particle { position = at, startSize = 1f, startLifetime = 1f, remainingLifetime = 1f, startColor = Color.white });
            }
        }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        /// <summary>
        /// Setting time only stores the number: unlike Unity, where it seeks the playback position,
        /// no particle is aged or emitted.
        /// </summary>
        public float time { get; set; }
        public int particleCount { get { return m_particles.Count; } }

        /// <summary>
        /// Only the flags change: nothing is emitted and time does not advance, whereas Unity
        /// starts emitting over the following frames; this stub also has no withChildren overload,
        /// while Unity's Play also plays child systems by default.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            isPaused = false;
        }

        /// <summary>
        /// withChildren is ignored here, while Unity also stops child systems; as with Unity's
        /// default stop, the particles already out are kept.
        /// </summary>
        public void Stop(bool withChildren)
        {
            isPlaying = false;
            isPaused = false;
        }

        /// <summary>
        /// withChildren is ignored, unlike Unity, which pauses child systems as well.
        /// </summary>
        public void Pause(bool withChildren)
        {
            isPlaying = false;
            isPaused = true;
        }

        /// <summary>
        /// withChildren is ignored, unlike Unity, which also clears child systems when it is true.
        /// </summary>
        public void Clear(bool withChildren)
        {
            m_particles.Clear();
        }

        // Advances the system's time and ages its particles, dropping the ones whose life ran out.
        public void Simulate(float t, bool withChildren, bool restart)
        {
            // Unity's Simulate also emits new particles and moves them for the elapsed time; this
            // stub emits nothing, leaves positions alone and ignores withChildren. Example: a
            // particle with 1 s left keeps 0.5 s after Simulate(0.5f) and is dropped by a second
            // Simulate(0.5f), reaching 0.
            if (restart)
            {
                time = 0f;
                m_particles.Clear();
            }
            time += t;
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= t;
                if (p.remainingLifetime <= 0f) m_particles.RemoveAt(i);
                else m_particles[i] = p;
            }
            isPaused = true;
        }

        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            int count = Math.Min(Math.Min(size, particles.Length), m_maxParticles);
            m_particles = new List<Particle>(count);
            for (int i = 0; i < count; i++) m_particles.Add(particles[i]);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }

            /// <summary>
            /// Returns startSize unchanged; Unity also applies the size-over-lifetime and
            /// size-by-speed modules.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) { return startSize; }
            /// <summary>
            /// Returns startColor unchanged; Unity also applies color over lifetime and color by
            /// speed.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) { return startColor; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system) { m_system = system; }

            public float duration
            {
                get { return m_system.m_duration; }
                // No check on play state: Unity refuses a new duration with an error while the
                // system is still playing or has live particles.
                set { m_system.m_duration = value; }
            }

            public bool loop
            {
                get { return m_system.m_loop; }
                set { m_system.m_loop = value; }
            }

            public bool playOnAwake
            {
                get { return m_system.m_playOnAwake; }
                set { m_system.m_playOnAwake = value; }
            }

            public int maxParticles
            {
                get { return m_system.m_maxParticles; }
                set { m_system.m_maxParticles = value; }
            }

            public ParticleSystemScalingMode scalingMode
            {
                get { return m_system.m_scalingMode; }
                set { m_system.m_scalingMode = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return m_system.m_simulationSpace; }
                set { m_system.m_simulationSpace = value; }
            }

            public Transform customSimulationSpace
            {
                get { return m_system.m_customSimulationSpace; }
                set { m_system.m_customSimulationSpace = value; }
            }

            public bool startSize3D
            {
                get { return m_system.m_startSize3D; }
                set { m_system.m_startSize3D = value; }
            }

            public bool startRotation3D
            {
                get { return m_system.m_startRotation3D; }
                set { m_system.m_startRotation3D = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal EmissionModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            /// <summary>
            /// The flag is only recorded; neither Emit nor Simulate reads any module flag, so
            /// turning a module on or off changes nothing here, unlike Unity.
            /// </summary>
            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal ShapeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal VelocityOverLifetimeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal LimitVelocityOverLifetimeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct InheritVelocityModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal InheritVelocityModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal ForceOverLifetimeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal ColorOverLifetimeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal ColorBySpeedModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal SizeOverLifetimeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct SizeBySpeedModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal SizeBySpeedModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal RotationOverLifetimeModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct RotationBySpeedModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal RotationBySpeedModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct ExternalForcesModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal ExternalForcesModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal NoiseModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal CollisionModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal TriggerModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal SubEmittersModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal LightsModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_system;
            private readonly int m_index;

            internal TrailModule(ParticleSystem system, int index)
            {
                m_system = system;
                m_index = index;
            }

            public bool enabled
            {
                get { return m_system.m_moduleEnabled[m_index]; }
                set { m_system.m_moduleEnabled[m_index] = value; }
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float normalDirection { get; set; } = 1f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemScalingMode
    {
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    public enum ParticleSystemRenderSpace
    {
        View = 0
    }

    public enum ParticleSystemSortMode
    {
    }
}
