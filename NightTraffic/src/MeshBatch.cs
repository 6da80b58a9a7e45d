/*
 * Draws many copies of one mesh through a single particle system that never emits on its own.
 * Callers write transforms into Buffer, then call Submit with a count and tint, so the particle
 * array is the only per-frame data. Ensure must succeed before Submit draws anything. Reserve
 * sizes the buffer and can run before or after Ensure. Hide and Dispose undo the drawing and the
 * objects.
 */
using System;
using UnityEngine;

namespace NightTraffic {
/// <summary>Draws many copies of one mesh as particles of a single particle system.</summary>
internal sealed class MeshBatch : IDisposable {
    readonly string _name; readonly bool _additive; readonly int _queue;
    readonly Func<Mesh> _makeMesh; readonly Func<Texture2D> _makeTexture;
    GameObject _go; ParticleSystem _system; ParticleSystemRenderer _renderer; Material _material; Mesh _mesh; Texture2D _texture;
    ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[0];
    /// <summary>
    /// Sentinel with a negative red, which differs from ordinary tints, so the first Submit after
    /// each rebuild always pushes the tint to the new material.
    /// </summary>
    Color _color = new Color(-1f, 0f, 0f);
    public ParticleSystem.Particle[] Buffer => _particles; public Mesh Mesh => _mesh;
    public bool Valid => _system != null && _renderer != null && _material != null && _mesh != null;
    public MeshBatch(string name, Func<Mesh> makeMesh, bool additive, int renderQueue, Func<Texture2D> makeTexture = null) { _name = name; _makeMesh = makeMesh; _additive = additive; _queue = renderQueue; _makeTexture = makeTexture; }
    /// <summary>
    /// Rebuilds the system, renderer and material only when one is missing, while keeping the mesh
    /// and texture made earlier. It returns false if the material or mesh could not be created.
    /// </summary>
    public bool Ensure() {
        if (Valid) return true;
        DisposeObjects();
        if (_mesh == null) _mesh = _makeMesh();
        if (_texture == null && _makeTexture != null) _texture = _makeTexture();
        _material = Valdaren.Shared.ParticleMaterials.Create(_name, _texture, _additive, _queue);
        if (_material == null || _mesh == null) return false;
        _go = new GameObject(_name); UnityEngine.Object.DontDestroyOnLoad(_go); _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        _system = _go.AddComponent<ParticleSystem>(); _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Particles come only from SetParticles, so speed, gravity and emission are off, and the
        // 1000-second lifetime keeps them from expiring between submits. maxParticles follows the
        // current buffer length, which Reserve updates later.
        var main = _system.main; main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.Local; main.scalingMode = ParticleSystemScalingMode.Local; main.startSpeed = 0f; main.gravityModifier = 0f; main.startLifetime = 1000f; main.startRotation3D = true; main.startSize3D = true; main.maxParticles = Mathf.Max(1, _particles.Length); main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emit = _system.emission; emit.enabled = false; var shape = _system.shape; shape.enabled = false;
        // The renderer starts disabled, and only Submit turns it on once there is something to
        // draw.
        _renderer = _go.GetComponent<ParticleSystemRenderer>(); _renderer.renderMode = ParticleSystemRenderMode.Mesh; _renderer.mesh = _mesh; _renderer.alignment = ParticleSystemRenderSpace.World; _renderer.sortMode = ParticleSystemSortMode.None; _renderer.sharedMaterial = _material; _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _renderer.receiveShadows = false; _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera; _renderer.enableGPUInstancing = false; _renderer.minParticleSize = 0f; _renderer.maxParticleSize = 1f; _renderer.enabled = false;
        _system.Play(false);
        return true;
    }
    /// <summary>
    /// Grows the buffer and never shrinks it, with a floor of 64. Reserve(10) gives 64, and
    /// Reserve(100) on a 64-slot buffer gives 100. The new array does not copy the old entries, so
    /// callers must refill it after growing.
    /// </summary>
    public void Reserve(int capacity) {
        capacity = Mathf.Max(64, capacity); if (_particles.Length >= capacity) return; var next = new ParticleSystem.Particle[capacity];
        // Each slot gets a long lifetime, unit size and opaque white so that callers only need to
        // set position, rotation and size.
        for (int i = 0; i < next.Length; i++) { next[i].startLifetime = 1000f; next[i].remainingLifetime = 1000f; next[i].startSize3D = Vector3.one; next[i].startColor = new Color32(255,255,255,255); }
        _particles = next; if (_system != null) { var main = _system.main; main.maxParticles = capacity; }
    }
    /// <summary>
    /// A count of zero or less hides the batch. Any other count is clamped to the buffer length, so
    /// a count of 200 on a 64-slot buffer draws 64.
    /// </summary>
    public void Submit(int count, Color tint) {
        if (!Valid) return; if (count <= 0) { Hide(); return; }
        if (!_system.isPlaying) _system.Play(false);
        _system.SetParticles(_particles, Mathf.Clamp(count, 0, _particles.Length));
        // The tint is sent to the material only when it changes.
        if (tint != _color) { _color = tint; Valdaren.Shared.ParticleMaterials.SetTint(_material, tint); }
        if (!_renderer.enabled) _renderer.enabled = true;
    }
    public void Hide() { if (_renderer != null && _renderer.enabled) { _renderer.enabled = false; if (_system != null) _system.SetParticles(_particles, 0); } }
    /// <summary>
    /// Resets the tint sentinel so the material built next gets its color applied.
    /// </summary>
    void DisposeObjects() { if (_go != null) UnityEngine.Object.Destroy(_go); if (_material != null) UnityEngine.Object.Destroy(_material); _go = null; _system = null; _renderer = null; _material = null; _color = new Color(-1f,0f,0f); }
    /// <summary>
    /// Also destroys the mesh and texture, which Ensure keeps across rebuilds.
    /// </summary>
    public void Dispose() { DisposeObjects(); if (_mesh != null) UnityEngine.Object.Destroy(_mesh); if (_texture != null) UnityEngine.Object.Destroy(_texture); _mesh = null; _texture = null; }
}
}
