using System;
using UnityEngine;

namespace Birds;

/// <summary>
/// Draws birds with the game's own gull model.
///
/// One renderer per bird and one shared material set per species. The mesh's pivot is
/// baked into every slot's local matrix (`meshOffset`), so nothing else in the simulation
/// needs to know it's there. Flap frames follow the wing phase; glide frames play at the
/// model's own rate.
/// </summary>
internal sealed class GameModelDrawer : IBirdDrawer
{
    private readonly GameBirdModel _model;
    private readonly Mesh[] _meshes; // flap frames first, then glide frames
    private readonly Material[][] _materials; // one per species, indexed by id

    private readonly RendererPool _pool;

    public string Name { get; }

    public bool Valid
    {
        get { return _model != null && _meshes.Length > 0 && _pool.Valid; }
    }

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

    public GameModelDrawer(GameBirdModel model, int layer)
    {
        _model = model;
        // Flap frames fill indices 0 to flaps-1 and the glide frames follow, so Add can turn a
        // pose number straight into a mesh index.
        _meshes = new Mesh[model.FlapFrames.Length + model.GlideFrames.Length];
        model.FlapFrames.CopyTo(_meshes, 0);
        model.GlideFrames.CopyTo(_meshes, model.FlapFrames.Length);

        // Each species gets its tint baked into a copy of the model's materials.
        int count = Species.All.Length;
        // A null entry means the species can't be tinted here, and Supports turns it away. A white
        // species holds the model's own array, which Dispose recognises by reference and leaves
        // alone.
        _materials = new Material[count][];
        for (int i = 0; i < count; i++)
        {
            _materials[i] = MaterialsFor(Species.All[i], model.Materials);
        }

        _pool = new RendererPool("Birds (game gull)", layer, model.MeshOffset, lit: true);
        Name = model.Description;
    }

    private static Material[] MaterialsFor(Species species, Material[] originals)
    {
        if (species.Tint == Color.white)
        {
            return originals;
        }

        // A white species shares the original materials; any other tint gets its own copies.
        Material[] copies = new Material[originals.Length];

        for (int i = 0; i < originals.Length; i++)
        {
            Material copy = new Material(originals[i]) { name = originals[i].name + " (" + species.Name + ")" };

            // Tint every colour property the shader actually has.
            bool tinted = false;
            foreach (string prop in new[] { "_BaseColor", "_Color", "_MainColor", "_Tint", "_TintColor" })
            {
                if (copy.HasProperty(prop))
                {
                    Color c = copy.GetColor(prop);
                    // Colour is multiplied and alpha kept: a base of 0.9 grey under a crow tint of
                    // 0.1 gives 0.09.
                    copy.SetColor(prop, new Color(c.r * species.Tint.r, c.g * species.Tint.g, c.b * species.Tint.b, c.a));
                    tinted = true;
                }
            }

            if (!tinted)
            {
                // The shader has no colour property at all: drop the copies made so far
                // and leave this species to the simple model.
                UnityEngine.Object.Destroy(copy);
                for (int j = 0; j < i; j++)
                {
                    UnityEngine.Object.Destroy(copies[j]);
                }

                Plugin.LogOnce("tint", "The game's bird material has no colour to tint; " + species.Name.ToLowerInvariant() + " and other dark birds use the simple model.");
                return null;
            }

            copies[i] = copy;
        }

        return copies;
    }

    public bool Supports(Species species)
    {
        // Add draws nothing for an unsupported species, so callers must route it to another
        // drawer.
        return _materials[(int)species.Id] != null;
    }

    public void Begin()
    {
        _pool.Begin();
    }

    public void Add(Species species, Vector3 position, Quaternion rotation, float span, bool flapping, float phase, float glideTime, Color light)
    {
        Material[] material = _materials[(int)species.Id];

        if (material == null)
        {
            return;
        }

        int flaps = _model.FlapFrames.Length;
        int glides = _model.GlideFrames.Length;

        // Flapping scales the phase onto the flap frames and clamps it: with 8 flap frames, a
        // phase of 0.5 picks frame 4 and 1.0 still picks 7. Gliding at GlideFps 10 with 6 glide
        // frames, 1.25 s in gives flaps + (12 % 6), the first glide frame. A single glide frame is
        // simply held.
        int pose = flapping
            ? Mathf.Clamp((int)(phase * flaps), 0, flaps - 1)
            : flaps + (glides <= 1 ? 0 : (int)(glideTime * _model.GlideFps) % glides);

        // The same per-species array goes in every frame, so the pool reassigns materials only
        // when a slot changes species.
        _pool.Add(_meshes[pose], material, position, rotation, span);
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

        // Only our tinted copies — the originals belong to the model record.
        for (int i = 0; i < _materials.Length; i++)
        {
            Material[] set = _materials[i];

            if (set != null && set != _model.Materials)
            {
                foreach (Material m in set)
                {
                    if (m != null)
                    {
                        UnityEngine.Object.Destroy(m);
                    }
                }
            }
        }
    }
}
