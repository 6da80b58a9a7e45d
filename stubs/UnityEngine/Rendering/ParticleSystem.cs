// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: nothing is drawn; the system keeps its module
// settings and counts its live particles (emitted at the emission rate, each living its start lifetime) on the
// frame loop's scaled clock.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps particle settings and counts live particles, which never move. The shape, speed, size
    /// and colour settings are only stored. Systems advance only when the tick runs them.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public struct MinMaxCurve
    {
        public float constantMin, constantMax;
        public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
        public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
        public float constant { get { return constantMax; } set { constantMin = constantMax = value; } }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public Color color;
        public MinMaxGradient(Color color) { this.color = color; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
    }

    public sealed partial class ParticleSystem : Component
    {
        List<float> _deaths = new List<float>();
        float _owed;
        bool _playing, _emitting;
        internal MainData Main = new MainData();
        internal EmissionData Emission = new EmissionData();
        internal ShapeData Shape = new ShapeData();

        internal sealed partial class MainData
        {
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            internal MainData Copy() => (MainData)MemberwiseClone();
        }
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            internal EmissionData Copy() => (EmissionData)MemberwiseClone();
        }
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            internal ShapeData Copy() => (ShapeData)MemberwiseClone();
        }

        public partial struct MainModule
        {
            internal MainData D;
            public MinMaxCurve startLifetime { get { return D.startLifetime; } set { D.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return D.startSpeed; } set { D.startSpeed = value; } }
            public MinMaxCurve startSize { get { return D.startSize; } set { D.startSize = value; } }
            public MinMaxGradient startColor { get { return D.startColor; } set { D.startColor = value; } }
            public int maxParticles { get { return D.maxParticles; } set { D.maxParticles = value; } }
            public bool loop { get { return D.loop; } set { D.loop = value; } }
            public bool playOnAwake { get { return D.playOnAwake; } set { D.playOnAwake = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return D.simulationSpace; } set { D.simulationSpace = value; } }
        }
        public struct EmissionModule
        {
            internal EmissionData D;
            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public MinMaxCurve rateOverTime { get { return D.rateOverTime; } set { D.rateOverTime = value; } }
        }
        public struct ShapeModule
        {
            internal ShapeData D;
            public bool enabled { get { return D.enabled; } set { D.enabled = value; } }
            public ParticleSystemShapeType shapeType { get { return D.shapeType; } set { D.shapeType = value; } }
            public float angle { get { return D.angle; } set { D.angle = value; } }
            public float radius { get { return D.radius; } set { D.radius = value; } }
        }

        public MainModule main => new MainModule { D = Main };
        public EmissionModule emission => new EmissionModule { D = Emission };
        public ShapeModule shape => new ShapeModule { D = Shape };

        public int particleCount => _deaths.Count;
        public bool isPlaying => _playing;
        public bool isEmitting => _playing && _emitting;

        /// <summary>
        /// Nothing calls this on its own: playOnAwake is stored but never acted on, unlike Unity,
        /// which starts such a system when it is enabled.
        /// </summary>
        public void Play() { _playing = true; _emitting = true; }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        /// <summary>
        /// withChildren is ignored, and there are no child systems.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear() { _deaths.Clear(); _owed = 0f; }
        public void Emit(int count)
        {
            for (int i = 0; i < count && _deaths.Count < Main.maxParticles; i++)
                _deaths.Add(Time.time + Random.Range(Main.startLifetime.constantMin, Main.startLifetime.constantMax));
        }

        public ParticleSystem() { StandIn.ParticleWorld.Systems.Add(this); }

        internal void Advance(float dt)
        {
            if (!gameObject.activeInHierarchy) return;
            _deaths.RemoveAll(t => t <= Time.time);
            if (_playing && _deaths.Count == 0 && !_emitting) _playing = false;
            // loop is ignored and there is no duration, so emission goes on until Stop, unlike
            // Unity. The rate uses only constantMax.
            if (!isEmitting || !Emission.enabled || dt <= 0f) return;
            _owed += Emission.rateOverTime.constantMax * dt;
            int n = (int)_owed;
            _owed -= n;
            Emit(n);
        }

        // An instantiated copy has its own settings and particles, and runs as every system does.
        internal override Object CloneObject()
        {
            var copy = (ParticleSystem)base.CloneObject();
            copy._deaths = new List<float>(_deaths);
            copy.Main = Main.Copy();
            copy.Emission = Emission.Copy();
            copy.Shape = Shape.Copy();
            StandIn.ParticleWorld.Systems.Add(copy);
            return copy;
        }

        internal override void OnDestroyed() { StandIn.ParticleWorld.Systems.Remove(this); }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}

namespace StandIn
{
    internal static class ParticleWorld
    {
        internal static readonly List<UnityEngine.ParticleSystem> Systems = new List<UnityEngine.ParticleSystem>();

        internal static void Tick(float dt)
        {
            foreach (UnityEngine.ParticleSystem s in Systems.ToArray()) s.Advance(dt);
        }
    }
}
