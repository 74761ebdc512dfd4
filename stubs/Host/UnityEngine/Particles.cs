// Stand-in for the Unity engine: ParticleSystem (value-type modules writing through, a particle count simulation), its renderer, curves.
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Duration and the particle cap keep these values (5 s and 1000). This MainModule has no duration
/// or maxParticles property, while Unity's MainModule exposes both.
/// </summary>
public enum ParticleSystemCurveMode { Constant = 0, TwoConstants = 3 }
public enum ParticleSystemSimulationSpace { World = 1 }
public enum ParticleSystemScalingMode { Local = 1, Shape = 2 }
public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, SkinnedMeshRenderer = 14 }
public enum ParticleSystemMeshShapeType { Triangle = 2 }
public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
public enum ParticleSystemRenderMode { Billboard = 0 }

[RequireComponent(typeof(ParticleSystemRenderer)), DisallowMultipleComponent]
public sealed class ParticleSystem : Component
{
    public struct MinMaxCurve
    {
        ParticleSystemCurveMode m_Mode;
        float m_Multiplier, m_Min, m_Max;
        public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_Max = constant; }
        public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; }
        public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
        public float constant { get => m_Max; set => m_Max = value; }
        public float constantMin { get => m_Min; set => m_Min = value; }
        public float constantMax { get => m_Max; set => m_Max = value; }
        public float curveMultiplier { get => m_Multiplier; set => m_Multiplier = value; }
        bool Constants => m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants;
        // What the modules' ...Multiplier properties read and write: the constant, or the curve multiplier.
        internal float Scalar { get => Constants ? m_Max : m_Multiplier; set { if (Constants) m_Max = value; else m_Multiplier = value; } }
        internal float Largest => m_Mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Max(m_Min, m_Max) : Scalar;
        // A value drawn at lerpFactor (0..1) between the bounds; curves (whose shapes are not kept here) give their multiplier.
        internal float Evaluate(float lerpFactor) => m_Mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(m_Min, m_Max, lerpFactor) : Scalar;
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MainModule
    {
        readonly ParticleSystem s;
        internal MainModule(ParticleSystem s) { this.s = s; }
        public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
        public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
        public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
        public float startLifetimeMultiplier { get => s.m_StartLifetime.Scalar; set => s.m_StartLifetime.Scalar = value; }
        public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
        public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
        public float startSizeMultiplier { get => s.m_StartSize.Scalar; set => s.m_StartSize.Scalar = value; }
        public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
        public ParticleSystemScalingMode scalingMode { get => s.m_Scaling; set => s.m_Scaling = value; }
    }

    public struct EmissionModule
    {
        readonly ParticleSystem s;
        internal EmissionModule(ParticleSystem s) { this.s = s; }
        public MinMaxCurve rateOverTime { get => s.m_Rate; set => s.m_Rate = value; }
        public float rateOverTimeMultiplier { get => s.m_Rate.Scalar; set => s.m_Rate.Scalar = value; }
    }

    public struct ShapeModule
    {
        readonly ParticleSystem s;
        internal ShapeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
        public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
        public ParticleSystemMeshShapeType meshShapeType { get => s.m_MeshShapeType; set => s.m_MeshShapeType = value; }
        public SkinnedMeshRenderer skinnedMeshRenderer { get => s.m_Skinned; set => s.m_Skinned = value; }
        public float radius { get => s.m_Radius; set => s.m_Radius = value; }
        public float radiusThickness { get => s.m_RadiusThickness; set => s.m_RadiusThickness = value; }
        public Vector3 position { get => s.m_ShapePosition; set => s.m_ShapePosition = value; }
        public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
        public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
        public Vector3 boxThickness { get => s.m_BoxThickness; set => s.m_BoxThickness = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.m_VelocityOn; set => s.m_VelocityOn = value; }
        public MinMaxCurve x { get => s.m_Velocity[0]; set => s.m_Velocity[0] = value; }
        public MinMaxCurve y { get => s.m_Velocity[1]; set => s.m_Velocity[1] = value; }
        public MinMaxCurve z { get => s.m_Velocity[2]; set => s.m_Velocity[2] = value; }
    }

    public struct ForceOverLifetimeModule
    {
        readonly ParticleSystem s;
        internal ForceOverLifetimeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.m_ForceOn; set => s.m_ForceOn = value; }
        public MinMaxCurve x { get => s.m_Force[0]; set => s.m_Force[0] = value; }
        public MinMaxCurve y { get => s.m_Force[1]; set => s.m_Force[1] = value; }
        public MinMaxCurve z { get => s.m_Force[2]; set => s.m_Force[2] = value; }
    }

    public struct NoiseModule
    {
        readonly ParticleSystem s;
        internal NoiseModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.m_NoiseOn; set => s.m_NoiseOn = value; }
        public MinMaxCurve strength { get => s.m_NoiseStrength; set => s.m_NoiseStrength = value; }
    }

    // Serialized settings (Unity's defaults); copied by Instantiate.
    float m_Duration = 5f, m_Radius = 1f, m_RadiusThickness = 1f;
    bool m_Loop = true, m_PlayOnAwake = true, m_ShapeOn = true, m_VelocityOn, m_ForceOn, m_NoiseOn;
    MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_Gravity = 0f, m_Rate = 10f, m_NoiseStrength = 1f;
    MinMaxCurve[] m_Velocity = { 0f, 0f, 0f }, m_Force = { 0f, 0f, 0f };
    ParticleSystemSimulationSpace m_Space;
    ParticleSystemScalingMode m_Scaling = ParticleSystemScalingMode.Local;
    int m_MaxParticles = 1000;
    ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
    ParticleSystemMeshShapeType m_MeshShapeType;
    SkinnedMeshRenderer m_Skinned;
    Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one, m_BoxThickness;

    // Live state: each particle's (age, lifetime).
    [NonSerialized] readonly List<(float age, float life)> particles = new List<(float, float)>();
    [NonSerialized] bool playing, emitting;
    [NonSerialized] float timeInCycle, toEmit;

    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
    public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
    public NoiseModule noise => new NoiseModule(this);

    public bool isEmitting => playing && emitting;
    public int particleCount => particles.Count;

    ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    public void Play(bool withChildren = true)
    {
        foreach (var ps in Family(withChildren))
        {
            if (ps.playing && ps.emitting) continue;
            if (!ps.playing) { ps.timeInCycle = 0f; ps.toEmit = 0f; }
            ps.playing = ps.emitting = true;
        }
    }
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var ps in Family(withChildren))
        {
            ps.emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
            ps.playing = ps.particles.Count > 0 && ps.playing;
        }
    }

    void OnEnable() { if (m_PlayOnAwake) Play(false); }
    void OnDisable() { particles.Clear(); playing = emitting = false; }

    // One frame: particles age and die; while emitting, rateOverTime new ones a second; a non-looping system stops after its duration.
    internal void Simulate(float dt)
    {
        // Particles hold only an age and a lifetime, with no position or velocity. Start speed,
        // gravity and the velocity, force and noise modules therefore change nothing in this
        // simulation, unlike Unity, which moves each particle by them.
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            if (p.age + dt >= p.life) particles.RemoveAt(i);
            else particles[i] = (p.age + dt, p.life);
        }
        if (playing && emitting)
        {
            toEmit += Mathf.Max(0f, m_Rate.Evaluate(Random.value)) * dt;
            for (; toEmit >= 1f; toEmit -= 1f)
                if (particles.Count < m_MaxParticles) particles.Add((0f, Mathf.Max(0f, m_StartLifetime.Evaluate(Random.value))));
            timeInCycle += dt;
            if (timeInCycle >= m_Duration)
            {
                if (!m_Loop) emitting = false;
                timeInCycle = m_Duration > 0f ? timeInCycle % m_Duration : 0f;
            }
        }
        if (!emitting && particles.Count == 0) playing = false;
    }

    // Where the live particles can be, in the system's local space: the emitter shape grown by size and travel.
    internal Bounds LocalBounds()
    {
        if (particles.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
        Vector3 ext = Vector3.zero;
        if (m_ShapeOn)
            ext = m_ShapeType == ParticleSystemShapeType.Box ? m_ShapeScale * 0.5f
                : m_ShapeType == ParticleSystemShapeType.SkinnedMeshRenderer && m_Skinned ? m_Skinned.localBounds.extents
                : Vector3.Scale(m_ShapeScale, Vector3.one * m_Radius);
        float life = 0f;
        foreach (var p in particles) life = Mathf.Max(life, p.age);
        float grow = m_StartSize.Largest * 0.5f + Mathf.Abs(m_StartSpeed.Largest) * life;
        return new Bounds(m_ShapeOn ? m_ShapePosition : Vector3.zero, (ext + Vector3.one * grow) * 2f);
    }
}

[DisallowMultipleComponent]
public sealed class ParticleSystemRenderer : Renderer
{
    public ParticleSystemRenderMode renderMode;
    internal override Bounds MeshBounds { get { var ps = GetComponent<ParticleSystem>(); return ps ? ps.LocalBounds() : default; } }
}
