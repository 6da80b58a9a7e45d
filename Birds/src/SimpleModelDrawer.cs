using UnityEngine;

namespace Birds;

/// <summary>
/// Draws birds with a small procedural model. The fallback whenever the game's gull model
/// can't be used.
///
/// One MeshRenderer per bird, the four shared poses, one shared material per species,
/// nothing per frame but matrices. The materials only change when the light does, and
/// then all species are re-tinted at once.
/// </summary>
internal sealed class SimpleModelDrawer : IBirdDrawer
{
    private readonly Mesh[] _poses = new Mesh[4];
    /// <summary>
    /// Each species keeps one single-element array for its whole life. The pool compares arrays by
    /// reference, so a fresh array per frame would reassign every renderer.
    /// </summary>
    private readonly Material[][] _materials = new Material[Species.All.Length][];
    private readonly RendererPool _pool;
    /// <summary>
    /// A negative red never matches a real light colour, so the first Add always tints the
    /// materials.
    /// </summary>
    private Color _light = new Color(-1f, 0f, 0f);

    public string Name
    {
        get { return "simple model"; }
    }

    public bool Valid { get; }

    public int Submitted
    {
        get { return _pool.Submitted; }
    }

    public int OnScreen
    {
        get { return _pool.OnScreen; }
    }

    public bool SeenEver
    {
        get { return _pool.SeenEver; }
    }

    public SimpleModelDrawer(int layer)
    {
        for (int i = 0; i < _poses.Length; i++)
        {
            _poses[i] = SimpleBirdModel.Build(i);
        }

        bool allMade = true;

        for (int i = 0; i < _materials.Length; i++)
        {
            Material m = ParticleMaterials.Create("Birds (" + Species.All[i].Name + ")", null, transparent: false);

            if (m == null)
            {
                allMade = false;
            }

            _materials[i] = new[] { m };
        }

        _pool = new RendererPool("Birds (simple model)", layer, Matrix4x4.identity, lit: false);
        // One missing material invalidates the whole drawer. Supports then turns every species
        // away, not just some.
        Valid = allMade && _pool.Valid;
    }

    public bool Supports(Species species)
    {
        return Valid;
    }

    public void Begin()
    {
        _pool.Begin();
    }

    public void Add(Species species, Vector3 position, Quaternion rotation, float span, bool flapping, float phase, float glideTime, Color light)
    {
        if (!Valid)
        {
            return;
        }

        // One tint per species, scaled by the lighting of the moment.
        if (light != _light)
        {
            _light = light;

            for (int s = 0; s < _materials.Length; s++)
            {
                // Tint times light, with alpha forced to 1 because these materials are built
                // opaque.
                Color c = Species.All[s].Tint * light;
                c.a = 1f;
                Material m = _materials[s][0];

                // Only the colour property the chosen shader exposes is written.
                if (m.HasProperty("_BaseColor"))
                {
                    m.SetColor("_BaseColor", c);
                }

                if (m.HasProperty("_Color"))
                {
                    m.SetColor("_Color", c);
                }
            }
        }

        // Flapping birds take the pose for their wing phase; gliders hold the last pose.
        int pose = flapping ? SimpleBirdModel.PoseAt(phase) : 3;

        _pool.Add(_poses[pose], _materials[(int)species.Id], position, rotation, span);
    }

    public void End()
    {
        _pool.End();
    }

    public void Hide()
    {
        _pool.Hide();
    }

    public void Dispose()
    {
        _pool.Dispose();

        // Both the materials and the pose meshes were made by this drawer, so it destroys them.
        foreach (Material[] set in _materials)
        {
            if (set != null && set[0] != null)
            {
                UnityEngine.Object.Destroy(set[0]);
            }
        }

        foreach (Mesh mesh in _poses)
        {
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
    }
}
