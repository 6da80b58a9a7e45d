using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Valdaren.Shared
{
    /// <summary>
    /// Many glowing points drawn as the billboard particles of one particle system: the caller fills
    /// <see cref="Buffer"/> (position, startSize, startColor) and submits a count with a tint that
    /// scales every point. The material is additive, drawn <c>queueOffset</c> after the transparent
    /// queue's start.
    /// </summary>
    internal sealed class GlowBatch : IDisposable
    {
        private readonly string _name;
        private readonly int _queueOffset;
        private readonly Func<Texture2D> _makeTexture;
        private GameObject _go;
        private ParticleSystem _system;
        private ParticleSystemRenderer _renderer;
        private Material _material;
        private Texture2D _texture;
        private ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[0];
        // Never a real tint, so the first Submit always writes it.
        private Color _tint = new Color(-1f, 0f, 0f);

        public GlowBatch(string name, int queueOffset, Func<Texture2D> makeTexture)
        {
            _name = name;
            _queueOffset = queueOffset;
            _makeTexture = makeTexture;
        }

        public ParticleSystem.Particle[] Buffer => _particles;
        public string ShaderName => _material != null && _material.shader != null ? _material.shader.name : "none";

        // A destroyed object compares equal to null, so this turns false after a scene tears it down.
        private bool Valid => _system != null && _renderer != null && _material != null;

        /// <summary>Builds the particle system on first use or after it was destroyed; false without a shader.</summary>
        public bool Ensure()
        {
            if (Valid) return true;
            DisposeObjects();
            if (_texture == null && _makeTexture != null) _texture = _makeTexture();
            _material = ParticleMaterials.Additive(_name, _texture, _queueOffset);
            if (_material == null) return false;

            _go = new GameObject(_name);
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _system = _go.AddComponent<ParticleSystem>();
            _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.startLifetime = 1000f;
            main.maxParticles = Mathf.Max(1, _particles.Length);
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = _system.emission;
            emission.enabled = false;
            var shape = _system.shape;
            shape.enabled = false;

            _renderer = _go.GetComponent<ParticleSystemRenderer>();
            _renderer.renderMode = ParticleSystemRenderMode.Billboard;
            _renderer.alignment = ParticleSystemRenderSpace.View;
            _renderer.sortMode = ParticleSystemSortMode.None;
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _renderer.minParticleSize = 0f;
            _renderer.maxParticleSize = 1f;
            _renderer.enabled = false;
            _system.Play(false);
            return true;
        }

        /// <summary>Grows the buffer to at least <paramref name="capacity"/> points (never shrinks; growing drops its contents).</summary>
        public void Reserve(int capacity)
        {
            capacity = Mathf.Max(64, capacity);
            if (_particles.Length >= capacity) return;
            var next = new ParticleSystem.Particle[capacity];
            for (int i = 0; i < next.Length; i++)
            {
                next[i].startLifetime = 1000f;
                next[i].remainingLifetime = 1000f;
                next[i].startSize = 1f;
                next[i].startColor = new Color32(255, 255, 255, 255);
            }
            _particles = next;
            if (_system != null)
            {
                var main = _system.main;
                main.maxParticles = capacity;
            }
        }

        /// <summary>Draws the first <paramref name="count"/> points of the buffer, each scaled by <paramref name="tint"/>.</summary>
        public void Submit(int count, Color tint)
        {
            if (!Valid) return;
            if (count <= 0)
            {
                Hide();
                return;
            }
            if (!_system.isPlaying) _system.Play(false);
            _system.SetParticles(_particles, Mathf.Min(count, _particles.Length));
            if (tint != _tint)
            {
                _tint = tint;
                ParticleMaterials.SetTint(_material, tint);
            }
            if (!_renderer.enabled) _renderer.enabled = true;
        }

        public void Hide()
        {
            if (_renderer == null || !_renderer.enabled) return;
            _renderer.enabled = false;
            if (_system != null) _system.SetParticles(_particles, 0);
        }

        private void DisposeObjects()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _go = null;
            _system = null;
            _renderer = null;
            _material = null;
            _tint = new Color(-1f, 0f, 0f);
        }

        public void Dispose()
        {
            DisposeObjects();
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
        }
    }
}
